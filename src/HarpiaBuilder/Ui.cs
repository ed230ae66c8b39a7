/*
 * Translates interface text between its English source and Brazilian Portuguese, and keeps
 * translated labels current when the language changes. XAML labels that use the L markup extension
 * go through ProvideValue, which registers the target object and property with Track and returns
 * the current translation. Code-built text goes straight through L or F. Use flips the shared Pt
 * flag and writes the new translation into every tracked property whose object is still alive.
 * Text from L or F in code is never registered, so it changes only where the caller asks for it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace HarpiaBuilder;

// Interface translation. Text is ALWAYS authored in English; each label picks
// its own text through the L markup extension, and is remembered with its weak
// reference and property so picking another language re-translates it at once
// and lets the garbage collector free it.
internal static class Ui
{
	/// <summary>
	/// Each entry pairs a label with the dependency property to rewrite and its English key. The
	/// weak reference keeps a closed window's labels from staying in memory just because they are
	/// listed. Tracking the same object and property twice adds two entries, and Use sets them in
	/// list order, so the later text wins.
	/// </summary>
	private static readonly List<(WeakReference<DependencyObject> Object, DependencyProperty Property, string En)> Tracked = new();

	// Starts from the default language.
	public static bool Pt { get; private set; } = Strings.Default().Code.StartsWith("pt");

	/// <summary>
	/// An English string missing from PtText comes back unchanged, so untranslated text shows in
	/// English and never fails. For example, with Pt true, L("Cancel") gives "Cancelar", and
	/// L("Found 1 game file") gives "1 arquivo do jogo encontrado". Static initializers run in
	/// textual order and PtText is declared last, so an initializer placed above it must not call L
	/// while Pt is true.
	/// </summary>
	public static string L(string en) => Pt && PtText.TryGetValue(en, out string? pt) ? pt : en;

	/// <summary>
	/// The text is translated first, so the Portuguese entry decides where the arguments land. For
	/// example, F("{0} of {1} files", 3, 10) gives "3 de 10 arquivos" in Portuguese. The current
	/// culture formats specifiers such as {0:0.0}, so it also decides the decimal separator.
	/// string.Format throws FormatException if a translation uses a placeholder index beyond the
	/// values passed.
	/// </summary>
	public static string F(string en, params object[] values) => string.Format(CultureInfo.CurrentCulture, L(en), values);

	// The entries of freed labels are dropped each time the list doubles, so it grows only with the live ones.
	private static int pruneAt = 256;

	/// <summary>
	/// Called by the L markup extension for each label it can update later. Dead entries stay in
	/// the list between prunes, where Use simply skips them.
	/// </summary>
	public static void Track(DependencyObject on, DependencyProperty property, string en)
	{
		// The cost of a prune is spread out. A full scan runs only when the count reaches the
		// threshold, not on every add.
		if (Tracked.Count >= pruneAt)
		{
			// TryGetTarget fails once the garbage collector has freed the label, so only live
			// labels survive this pass.
			Tracked.RemoveAll(t => !t.Object.TryGetTarget(out _));
			// The next prune waits until the surviving count has doubled, with 256 as the floor.
			// For example, if 200 of 256 entries survive, the next prune comes at 400 entries. If
			// only 50 survive, it comes at 256 again, because twice 50 is below the floor.
			pruneAt = Math.Max(256, Tracked.Count * 2);
		}
		// The label is held only weakly, so this entry never decides how long the label lives.
		Tracked.Add((new WeakReference<DependencyObject>(on), property, en));
	}

	/// <summary>
	/// Only tracked labels are rewritten. Strings that callers built earlier with L or F keep their
	/// old language until they are produced again.
	/// </summary>
	public static void Use(Language language)
	{
		// Any language code starting with "pt" selects Portuguese, and every other code falls back
		// to English. The flag is set before the loop so each L call below already uses the new
		// language.
		Pt = language.Code.StartsWith("pt");
		// The list is read but not pruned here, so entries for freed labels are only skipped.
		foreach ((WeakReference<DependencyObject> reference, DependencyProperty property, string en) in Tracked)
		{
			// Labels that were collected are skipped. SetValue on a WPF DependencyObject checks
			// the calling thread, so Use has to run on the thread that owns the labels. The value
			// written is a local value and replaces what the markup extension first supplied.
			if (reference.TryGetTarget(out DependencyObject? on)) on.SetValue(property, L(en));
		}
	}

	/// <summary>
	/// Brazilian Portuguese for the interface English above. Values whose text holds
	/// a placeholder are used through F().
	/// </summary>
	private static readonly Dictionary<string, string> PtText = new()
	{
		["Starting…"] = "Iniciando…",
		["Build your game"] = "Monte o seu jogo",
		["Pick your game files and where the game goes. Harpia does the rest, once."] = "Escolha os arquivos do seu jogo e onde ele vai ficar. A Harpia faz o resto, uma vez só.",
		["Uses your own copy of the game (.nup). Free software (GPL-3.0)."] = "Usa a sua própria cópia do jogo (.nup). Software livre (GPL-3.0).",
		["FOUND ON THIS PC"] = "ENCONTRADOS NESTE PC",
		["Not listed?"] = "Não está na lista?",
		["Browse…"] = "Procurar…",
		[" · or drop the file on this window · "] = " · ou solte o arquivo nesta janela · ",
		["romfs and exefs folders"] = "pastas romfs e exefs",
		["INSTALL THE GAME TO"] = "INSTALAR O JOGO EM",
		["Change"] = "Alterar",
		["Default"] = "Padrão",
		["GAME LANGUAGE"] = "IDIOMA DO JOGO",
		["Language"] = "Idioma",
		["SPEED"] = "VELOCIDADE",
		["Speed"] = "Velocidade",
		["Automatic: one compiler per CPU thread while free memory holds it. Maximum: every thread, using more RAM."] = "Automático: um compilador por thread enquanto a memória livre aguenta. Máximo: todos os threads, usando mais RAM.",
		["About 45 min"] = "Cerca de 45 min",
		["Build the game"] = "Montar o jogo",
		["Building your game"] = "Montando o seu jogo",
		["Show details"] = "Mostrar detalhes",
		["Hide details"] = "Ocultar detalhes",
		["Cancel"] = "Cancelar",
		["Your game is ready"] = "O seu jogo está pronto",
		["Play"] = "Jogar",
		["Open folder"] = "Abrir pasta",
		["Desktop shortcut"] = "Atalho na área de trabalho",
		["Start menu entry"] = "Item no menu Iniciar",
		["Free up space"] = "Liberar espaço",
		["Show folder"] = "Mostrar pasta",
		["Checking for updates…"] = "Procurando atualizações…",
		["Update"] = "Atualizar",
		["Open the game folder"] = "Abrir a pasta do jogo",
		["The build stopped"] = "A montagem parou",
		["Nothing was changed in your game folder."] = "Nada foi alterado na pasta do seu jogo.",
		["Copy for a bug report"] = "Copiar para relatar um problema",
		["Back"] = "Voltar",
		["Repair"] = "Reparar",
		["Minimize"] = "Minimizar",
		["Close"] = "Fechar",
		["Nothing else to install: Harpia's own build tools came with its installer, each one checked."] = "Nada mais a instalar: as ferramentas de montagem da Harpia vieram com o instalador, cada uma conferida.",
		["Harpia's build tools are missing from its folder. Press Build and Harpia offers to download them again."] = "As ferramentas de montagem da Harpia não estão na pasta dela. Clique em Montar e a Harpia oferece baixá-las de novo.",
		["Getting the update…"] = "Buscando a atualização…",
		["Starting Harpia…"] = "Iniciando a Harpia…",
		["Looking for your game files…"] = "Procurando os arquivos do seu jogo…",
		["No game files found yet"] = "Nenhum arquivo do jogo encontrado ainda",
		["Found 1 game file"] = "1 arquivo do jogo encontrado",
		["Found {0} game files"] = "{0} arquivos do jogo encontrados",
		["Update available"] = "Atualização disponível",
		["Harpia {0} is available. Your game is {1}: Update builds it again from the game files kept in its folder, compiling only what changed."] = "A Harpia {0} está disponível. O seu jogo é {1}: Atualizar o monta de novo a partir dos arquivos guardados na pasta dele, compilando só o que mudou.",
		["Your game is up to date"] = "O seu jogo está atualizado",
		["Your game is {0}, as this builder. GitHub did not answer, so newer versions could not be checked."] = "O seu jogo é {0}, como este builder. O GitHub não respondeu, então não deu para procurar versões novas.",
		["{0} is the latest version. Pick game files below only to build it again from scratch."] = "{0} é a versão mais nova. Escolha os arquivos do jogo abaixo só para montá-lo de novo do zero.",
		["Harpia Builder {0} is available (this one is {1}): update it first, then build."] = "O Harpia Builder {0} está disponível (este é o {1}): atualize-o primeiro e depois monte.",
		["Update builder"] = "Atualizar o builder",
		["Could not check for updates (GitHub did not answer)"] = "Não deu para procurar atualizações (o GitHub não respondeu)",
		["Automatic updates are off"] = "Atualizações automáticas desligadas",
		["Update available: {0}"] = "Atualização disponível: {0}",
		["{0} is out: build this folder again with the Harpia Builder to get it"] = "Saiu a {0}: monte esta pasta de novo com o Harpia Builder para tê-la",
		["Up to date with this builder (GitHub did not answer)"] = "Atualizado em relação a este builder (o GitHub não respondeu)",
		["Up to date"] = "Atualizado",
		["Using the folders {0} and {1} (as last time)"] = "Usando as pastas {0} e {1} (como da última vez)",
		["Last time"] = "Da última vez",
		["Game files"] = "Arquivos do jogo",
		["Build"] = "Montar",
		["No .nup files in Downloads, Desktop, Documents or the top folders of your drives. Browse to yours, or drop it on this window."] = "Nenhum arquivo .nup em Downloads, Área de Trabalho, Documentos ou nas pastas principais dos seus discos. Procure o seu ou solte-o nesta janela.",
		["Checking…"] = "Conferindo…",
		["✓ Supported version"] = "✓ Versão compatível",
		["Not the supported version"] = "Não é a versão compatível",
		["Can't be read"] = "Não pode ser lido",
		["Needs 60 GB · {0} has {1} GB free"] = "Precisa de 60 GB · {0} tem {1} GB livres",
		["Needs 60 GB"] = "Precisa de 60 GB",
		["Game file (*.nup)|*.nup"] = "Arquivo do jogo (*.nup)|*.nup",
		["Choose your game file"] = "Escolha o arquivo do seu jogo",
		["Choose the folder with romfs and exefs (or the romfs folder)"] = "Escolha a pasta com romfs e exefs (ou a pasta romfs)",
		["Now choose the exefs folder"] = "Agora escolha a pasta exefs",
		["That exefs folder has no file named main."] = "Essa pasta exefs não tem um arquivo chamado main.",
		["Using the folders {0} and {1}"] = "Usando as pastas {0} e {1}",
		["Choose where the game goes"] = "Escolha onde o jogo vai ficar",
		["Choose where Harpia keeps its build files"] = "Escolha onde a Harpia guarda os arquivos de montagem",
		["Harpia cannot keep its build files there: {0}"] = "A Harpia não pode guardar os arquivos de montagem aí: {0}",
		["Build files: about {0}, kept in {1} so that updates are quick. They can be freed after the build."] = "Arquivos de montagem: cerca de {0}, guardados em {1} para as atualizações serem rápidas. Podem ser liberados depois da montagem.",
		[" {0} has only {1} free."] = " {0} tem só {1} livres.",
		["Getting the new builder…"] = "Buscando o builder novo…",
		[" You can also download HarpiaBuilder.exe from the releases page."] = " Você também pode baixar o HarpiaBuilder.exe na página de releases.",
		["The build tools are not in Harpia's folder."] = "As ferramentas de montagem não estão na pasta da Harpia.",
		["Download the update"] = "Baixar a atualização",
		["Read your game files"] = "Ler os arquivos do seu jogo",
		["Read the game files kept in the folder"] = "Ler os arquivos do jogo guardados na pasta",
		["Translate the game to PC code"] = "Traduzir o jogo para código de PC",
		["Compile"] = "Compilar",
		["Compile changed files"] = "Compilar os arquivos que mudaram",
		["Put the game together"] = "Montar a pasta do jogo",
		["Swap in the new game"] = "Trocar pelo jogo novo",
		["Your game files are kept: the .nup isn't needed"] = "Os arquivos do seu jogo estão guardados: o .nup não é necessário",
		["{0} of {1} files"] = "{0} de {1} arquivos",
		["{0} of {1} changed files"] = "{0} de {1} arquivos que mudaram",
		["Everything is already built"] = "Tudo já está montado",
		["{0} compilers"] = "{0} compiladores",
		[". Your current game stays as it is until the new one is complete."] = ". O seu jogo atual fica como está até o novo ficar pronto.",
		[" · your PC stays usable"] = " · o seu PC continua utilizável",
		["Estimating…"] = "Calculando…",
		["Compiling {0} · {1}{2}"] = "Compilando {0} · {1}{2}",
		["Working…"] = "Trabalhando…",
		["Usually about 45 minutes"] = "Normalmente cerca de 45 minutos",
		["Less than a minute left"] = "Falta menos de um minuto",
		["About a minute left"] = "Falta cerca de um minuto",
		["About {0} h {1} min left"] = "Faltam cerca de {0} h {1} min",
		["About {0} minutes left"] = "Faltam cerca de {0} minutos",
		["The build tools stopped without saying why."] = "As ferramentas de montagem pararam sem dizer por quê.",
		["Your game is updated"] = "O seu jogo foi atualizado",
		[" (compiled in {0})"] = " (compilado em {0})",
		["Updated in {0}{1}{2} · {3}"] = "Atualizado em {0}{1}{2} · {3}",
		["Built in {0}{1}{2} · {3}"] = "Montado em {0}{1}{2} · {3}",
		["Harpia Builder keeps {0} on this PC ({1}). {2} of it only makes the next update quicker and can be freed: your game keeps playing, and the next update then takes about as long as this build."] = "O Harpia Builder ocupa {0} neste PC ({1}). {2} disso só deixa a próxima atualização mais rápida e pode ser liberado: o seu jogo continua funcionando, e a próxima atualização demora mais ou menos o mesmo que esta montagem.",
		["Harpia Builder keeps {0} on this PC ({1}): the builder itself."] = "O Harpia Builder ocupa {0} neste PC ({1}): é o próprio builder.",
		["Freeing…"] = "Liberando…",
		[" ({0} could not be deleted: a file is in use. Close the game and the builder, and delete the folder's contents by hand.)"] = " ({0} não pôde ser apagado: um arquivo está em uso. Feche o jogo e o builder e apague o conteúdo da pasta à mão.)",
		["{0} h {1} min"] = "{0} h {1} min",
		["{0} minutes"] = "{0} minutos",
		["{0} seconds"] = "{0} segundos",
		["about the same"] = "mais ou menos o mesmo",
		["{0} faster"] = "{0} mais rápido",
		["{0} slower"] = "{0} mais devagar",
		[" · last time {0} ({1})"] = " · da última vez {0} ({1})",
		["Your current game is unchanged and still plays."] = "O seu jogo atual não mudou e continua funcionando.",
		["The build tools need repairing"] = "As ferramentas de montagem precisam de reparo",
		["Your antivirus removed part of the build tools"] = "O seu antivírus removeu parte das ferramentas de montagem",
		["Antivirus programs sometimes flag unsigned developer tools by mistake."] = "Às vezes os antivírus marcam por engano ferramentas de desenvolvimento sem assinatura.",
		["Open Windows Security → Protection history, and restore the removed files."] = "Abra Segurança do Windows → Histórico de proteção e restaure os arquivos removidos.",
		["Or add {0} to its exclusions."] = "Ou adicione {0} às exclusões dele.",
		["Then press Repair: Harpia downloads the tools again from their official releases and checks each one."] = "Depois clique em Reparar: a Harpia baixa as ferramentas de novo das versões oficiais e confere cada uma.",
		["The update stopped"] = "A atualização parou",
		["What went wrong"] = "O que deu errado",
		["Visual Studio Build Tools or the Windows SDK is missing"] = "Faltam o Visual Studio Build Tools ou o Windows SDK",
		["Harpia compiles the game with Microsoft's C++ compiler, which Microsoft does not allow to be bundled."] = "A Harpia compila o jogo com o compilador C++ da Microsoft, que a Microsoft não permite distribuir junto.",
		["Install Visual Studio Build Tools: visualstudio.microsoft.com/downloads (Tools for Visual Studio)."] = "Instale o Visual Studio Build Tools: visualstudio.microsoft.com/downloads (Ferramentas para o Visual Studio).",
		["In its installer, choose \"Desktop development with C++\" and keep the Windows SDK it selects."] = "No instalador, escolha \"Desenvolvimento para desktop com C++\" e mantenha o Windows SDK que ele marca.",
		["Then press Build again: nothing needs to be downloaded twice."] = "Depois clique em Montar de novo: nada precisa ser baixado duas vezes.",
		["Copied"] = "Copiado",
		["the latest version"] = "a versão mais nova",
		["Updating your game"] = "Atualizando o seu jogo",
		["The update could not be downloaded"] = "A atualização não pôde ser baixada",
		["Build tools checked"] = "Ferramentas de montagem conferidas",
		["Stop the build and close?"] = "Parar a montagem e fechar?",
		["PC CHECK"] = "VERIFICAÇÃO DO PC",
		["PC check:"] = "Verificação do PC:",
		["modified today"] = "modificado hoje",
		["modified yesterday"] = "modificado ontem",
		["{0} days ago"] = "há {0} dias",
		["{0} weeks ago"] = "há {0} semanas",
		["{0} months ago"] = "há {0} meses",
		["Desktop"] = "Área de trabalho",
		["Documents"] = "Documentos",
		["Home"] = "Pasta pessoal",
		["Recommended speed: 1 compiler"] = "Velocidade recomendada: 1 compilador",
		["Enable NVIDIA DLSS (optional)"] = "Ativar NVIDIA DLSS (opcional)",
		["Remove DLSS"] = "Remover DLSS",
		["NVIDIA DLSS needs an NVIDIA RTX card (this PC: {0})."] = "O NVIDIA DLSS precisa de uma placa NVIDIA RTX (este PC: {0}).",
		["NVIDIA DLSS (optional)"] = "NVIDIA DLSS (opcional)",
		["NVIDIA terms"] = "Termos da NVIDIA",
		["I have read and accept the NVIDIA terms"] = "Li e aceito os termos da NVIDIA",
		["NVIDIA DLSS is on in {0}."] = "O NVIDIA DLSS está ativo em {0}.",
		["Remove DLSS deletes only NVIDIA's files the Builder copied (9 DLLs and their 2 licence files). The game keeps working, without DLSS."] = "Remover DLSS apaga só os arquivos da NVIDIA que o Builder copiou (9 DLLs e os 2 arquivos de licença). O jogo continua funcionando, sem DLSS.",
		["NVIDIA's DLSS sharpens the image and raises the frame rate on RTX cards; Frame Generation (RTX 40 and newer) shows extra frames."] = "O DLSS da NVIDIA deixa a imagem mais nítida e aumenta o fps em placas RTX; a Geração de Quadros (RTX 40 em diante) mostra quadros extras.",
		["It comes from NVIDIA's official package (Streamline {0}, {1} MB, github.com/NVIDIA-RTX/Streamline), checked by its SHA-256, and goes only into your game folder. NVIDIA's terms are shown before any file is copied: you read and accept them yourself."] = "Ele vem do pacote oficial da NVIDIA (Streamline {0}, {1} MB, github.com/NVIDIA-RTX/Streamline), conferido pelo SHA-256, e vai só para a pasta do seu jogo. Os termos da NVIDIA aparecem antes de qualquer arquivo ser copiado: você mesmo lê e aceita.",
		["Continue"] = "Continuar",
		["Download from NVIDIA ({0} MB)"] = "Baixar da NVIDIA ({0} MB)",
		["Copying NVIDIA's files and checking their signatures…"] = "Copiando os arquivos da NVIDIA e conferindo as assinaturas…",
		["NVIDIA DLSS is on. In the game, open the menu (Insert) and choose DLSS in Graphics."] = "O NVIDIA DLSS está ativo. No jogo, abra o menu (Insert) e escolha o DLSS em Gráficos.",
		["NVIDIA DLSS could not be installed ({0}). The game works without it."] = "Não foi possível instalar o NVIDIA DLSS ({0}). O jogo funciona sem ele.",
		["DLSS removed. The game works as before, without DLSS."] = "DLSS removido. O jogo funciona como antes, sem DLSS.",
		["DLSS could not be removed ({0}). Close the game and try again."] = "Não foi possível remover o DLSS ({0}). Feche o jogo e tente de novo.",
		["Cancel download"] = "Cancelar download",
		["Downloading NVIDIA's package…"] = "Baixando o pacote da NVIDIA…",
		["Downloading NVIDIA's package… {0:0} of {1} MB"] = "Baixando o pacote da NVIDIA… {0:0} de {1} MB",
		["Checking the package…"] = "Conferindo o pacote…",
		["NVIDIA's package is here and checked. Read NVIDIA's terms below: DLSS is installed only if you accept them."] = "O pacote da NVIDIA chegou e foi conferido. Leia os termos da NVIDIA abaixo: o DLSS só é instalado se você aceitar.",
		["Enable DLSS"] = "Ativar DLSS",
		["Download cancelled. Nothing was installed."] = "Download cancelado. Nada foi instalado.",
		["Could not reach NVIDIA's download (no internet, or GitHub did not answer). Nothing was installed: the game works without DLSS."] = "Não foi possível acessar o download da NVIDIA (sem internet, ou o GitHub não respondeu). Nada foi instalado: o jogo funciona sem DLSS.",
		["The download failed ({0}). Nothing was installed: the game works without DLSS."] = "O download falhou ({0}). Nada foi instalado: o jogo funciona sem DLSS.",
		["Try again"] = "Tentar de novo",
		["Done"] = "Concluir",
		["The NVIDIA package did not pass the check (its SHA-256 differs). Nothing was installed: the game works without DLSS."] = "O pacote da NVIDIA não passou na conferência (o SHA-256 é diferente). Nada foi instalado: o jogo funciona sem DLSS.",
		["{0} is missing from NVIDIA's package."] = "{0} não está no pacote da NVIDIA.",
		["{0} is not signed by NVIDIA Corporation. Nothing was installed: the game works without DLSS."] = "{0} não tem a assinatura da NVIDIA Corporation. Nada foi instalado: o jogo funciona sem DLSS.",
		["Automatic"] = "Automático",
		["Maximum"] = "Máximo",
		["Your game is {0}, the same version as this builder."] = "O seu jogo é a versão {0}, a mesma deste builder.",
		["Check again"] = "Verificar de novo",
		["Checking this PC…"] = "Verificando este PC…",
		["Processor"] = "Processador",
		["unknown"] = "desconhecido",
		["cores"] = "núcleos",
		["CPU speed"] = "Velocidade da CPU",
		["{0:0} single · {1:0} all threads (points)"] = "{0:0} em 1 thread · {1:0} em todos (pontos)",
		["Memory"] = "Memória",
		["{0:0.0} GB total · {1:0.0} GB free"] = "{0:0.0} GB no total · {1:0.0} GB livres",
		["Build drive"] = "Disco da montagem",
		["{0} · {1} · {2} GB free (needs 60)"] = "{0} · {1} · {2} GB livres (precisa de 60)",
		["Drive speed"] = "Velocidade do disco",
		["write {0:0} MB/s · read {1:0} MB/s · {2:0} random reads/s"] = "escrita {0:0} MB/s · leitura {1:0} MB/s · {2:0} leituras aleatórias/s",
		["Graphics card"] = "Placa de vídeo",
		["driver"] = "driver",
		["Compiler and Windows SDK"] = "Compilador e Windows SDK",
		["found"] = "encontrados",
		["Won't work on this PC: fix the item marked ✗ first."] = "Não vai funcionar neste PC: resolva primeiro o item marcado com ✗.",
		["Will compile, but slowly."] = "Vai compilar, mas devagar.",
		["Compiles fine on this PC."] = "Compila bem neste PC.",
		["About {0:0} minutes."] = "Cerca de {0:0} minutos.",
		["Automatic: about {0:0} min · Maximum: about {1:0} min."] = "Automático: cerca de {0:0} min · Máximo: cerca de {1:0} min.",
		["About {0:0} min"] = "Cerca de {0:0} min",
		["About {0:0} minutes in all"] = "Cerca de {0:0} minutos no total",
		["This folder already holds a Harpia game: only the game's program (harpia.exe and its libraries) and image.bin are replaced. Your settings, saves, shader caches and NVIDIA's DLLs stay."] = "Esta pasta já tem um jogo Harpia: só o programa do jogo (harpia.exe e suas bibliotecas) e o image.bin são trocados. Suas configurações, saves, caches de shaders e as DLLs da NVIDIA ficam.",
		["Update the game in this folder"] = "Atualizar o jogo nesta pasta",
		["Recommended speed: {0} compilers"] = "Velocidade recomendada: {0} compiladores",
	};
}

/// <summary>
/// <c>{u:L En}</c> markup: the English text becomes the string's value in the
/// current language, and binding it also registers it for re-translation when
/// another language is picked.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class L : MarkupExtension
{
	/// <summary>
	/// Receives the positional argument in markup such as {u:L Build}, so the English text is both
	/// the key and the fallback.
	/// </summary>
	public L(string text) => Text = text;

	/// <summary>
	/// Ties Text to the constructor's "text" parameter, so XAML serialization writes it back as the
	/// positional argument instead of a named property.
	/// </summary>
	[ConstructorArgument("text")]
	public string Text { get; set; }

	/// <summary>
	/// Runs when the XAML loader applies the extension. The value it returns is what the property
	/// receives at that moment.
	/// </summary>
	public override object ProvideValue(IServiceProvider services)
	{
		// Registration happens only when the loader reports a DependencyObject and a
		// DependencyProperty as the target. Any other target, such as a plain CLR property, still
		// gets translated text once but is not updated when Use switches language.
		if (services.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target && target.TargetObject is DependencyObject on && target.TargetProperty is DependencyProperty property) Ui.Track(on, property, Text);
		// Returns the text in the language active at load time. A label loaded after a Use call
		// therefore starts in the newly chosen language.
		return Ui.L(Text);
	}
}
