/*
 * Runs the builder's single window: a splash while game files are searched for, then one page at a
 * time for choosing a source, building or updating, the result, a problem, a launcher and DLSS.
 * Start finds the files, ApplySettings restores the last choices, CheckAll verifies each file in
 * the background, and RefreshMode decides what the main button does from the folder's game
 * version, the builder's version and the latest tag. StartBuild either hands over to Updater or
 * calls Run, which starts a Runner and marshals each driver line to Line on the UI thread. Line
 * and Number turn those lines into stage, file and time counters that SetProgress and the
 * one-second Tick draw, and Ended picks the ready, files or problem page. The field runner is
 * non-null exactly while a driver is followed, and updating marks an update; many methods check
 * both before repainting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace HarpiaBuilder;

public partial class MainWindow : Window
{
    // NVIDIA DLSS, offered after a build or an update. The page uses the
    // same window for the licence, the download and the remove choice.
    private enum DlssStep { Offer, Downloading, Licence, Remove, Done }
    /// <summary>
    /// The DLSS page's current state. DlssGoClick does a different thing for each value, so every
    /// method that relabels the DLSS button sets this first.
    /// </summary>
    private DlssStep dlssStep;
    /// <summary>
    /// The page the DLSS page returns to; DlssBackClick falls back to the files page when this is
    /// still null.
    /// </summary>
    private FrameworkElement? dlssFrom;
    /// <summary>
    /// Cancels a running DLSS download, either from the button during Downloading or from
    /// DlssBackClick.
    /// </summary>
    private CancellationTokenSource? dlssCancel;
    /// <summary>
    /// Fixed when the DLSS page opens, so install and remove act on the folder named on the page
    /// even if the output path changes meanwhile.
    /// </summary>
    private string dlssFolder = "";
    /// <summary>
    /// The game's language, sent to the driver as --language; the builder's own page language is
    /// kept by Ui and changes separately.
    /// </summary>
    private Language lang = Strings.Default();
    /// <summary>
    /// Ticks every second while a driver runs so the time notes move; Run starts it and Ended stops
    /// it.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Time of the whole build or update, shown on the ready page and compared with the last build
    /// by Against.
    /// </summary>
    private readonly Stopwatch elapsed = new();
    /// <summary>
    /// Restarted when the compile stage begins; with the compiled fraction it gives the fallback
    /// time-left estimate in Tick.
    /// </summary>
    private readonly Stopwatch compileClock = new();
    /// <summary>
    /// Step rows keyed by stage key, rebuilt by MakeRows. A build has no download row, so code that
    /// may run in either flow uses TryGetValue or GetValueOrDefault.
    /// </summary>
    private readonly Dictionary<string, StepRow> rows = new();
    // A build needs 60 GB free on the game's drive; the page says so
    // before one starts.
    private const long NeededBytes = 60L << 30;
    /// <summary>
    /// Set in Run and cleared in Ended. RefreshMode, Dropped, RefreshUiTexts, CloseWindow and Tick
    /// read it to know whether a driver is running.
    /// </summary>
    private Runner? runner;
    private string? current;
    /// <summary>
    /// The chosen game file. It and the romfs/exefs pair exclude each other: Choose and AddDump
    /// clear the folders, UseFolders clears this.
    /// </summary>
    private string? chosenNup;
    /// <summary>
    /// Extracted game folders; both must be set for SourceReady to accept them.
    /// </summary>
    private string? romfs, exefs;
    private string finished = "";
    /// <summary>
    /// updating is true from BeginUpdate until Back, a cancelled run, or a Run that builds fresh
    /// rows; it switches titles and notes to update wording. checking stops CheckAll from running
    /// twice at once.
    /// </summary>
    private bool updating, checking;
    // Which game version each file is, checked one at a time in the
    // background so the screen opens at once.
    private readonly Dictionary<string, (bool Ok, string Detail)?> checks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Game files found by the search or added later; added and remembered files go in at index 0
    /// so they head the list.
    /// </summary>
    private readonly List<Dump> dumps = new();
    /// <summary>
    /// The driver's text for the whole run, trimmed by AddLog; the details view, the problem
    /// details and the copied report read it.
    /// </summary>
    private readonly StringBuilder log = new();
    // How the build is going, read from the driver's lines: the files
    // planned and compiled, how many compilers run in parallel, the
    // estimate, and how long this and the last build took.
    private int filesChanged = -1;
    private double compileEta = -1;
    private double compiled;
    private int filesDone, filesOf, filesCompiled;
    /// <summary>
    /// Parallel compilers from the files line; 0 keeps the count out of the row text.
    /// </summary>
    private int compilers;
    private long thisCompile;
    private long previousTotal = -1;
    /// <summary>
    /// The last failure text, repeated in the copied report.
    /// </summary>
    private string lastFailure = "";
    /// <summary>
    /// Folder given by --launch; the launcher's play, update and open-folder buttons act on it.
    /// </summary>
    private string launchFolder = "";
    /// <summary>
    /// One line per PC check item with its mark, then a blank line and the summary, joined for the
    /// details popup.
    /// </summary>
    private List<string> pcCheckLines = new();

    // The steps of a build or an update, and the part of the single
    // progress bar each one takes.
    private static readonly (string Key, string Label, string Working)[] Stages =
    {
        ("download", "", "Download the update"),
        ("read", "Read your game files", "Read the game files kept in the folder"),
        ("lift", "Translate the game to PC code", "Translate the game to PC code"),
        ("compile", "Compile", "Compile changed files"),
        ("finish", "Put the game together", "Swap in the new game"),
    };
    private static readonly Dictionary<string, (double From, double Width)> Weight = new()
    {
        ["download"] = (0, 0.04),
        ["read"] = (0.04, 0.04),
        ["lift"] = (0.08, 0.14),
        ["compile"] = (0.22, 0.74),
        ["finish"] = (0.96, 0.04),
    };
    /// <summary>
    /// Source of the running PC check. A new check cancels the old one, and only the check still
    /// stored here turns the button back on.
    /// </summary>
    private CancellationTokenSource? pcCheck;
    /// <summary>
    /// The last finished PC report; null until one finishes, which leaves the estimate blank and
    /// the DLSS note empty.
    /// </summary>
    private PcCheck.Report? pcReport;
    private bool problemIsTools;

    // The driver's plain lines: the file count with how many compilers
    // run, and one line per compiled file.
    private static readonly Regex FileLine = new(@"^\s+\S+\s+\d+ MB\s+\d+s");
    /// <summary>
    /// "58 files, 8 jobs" sets filesOf to 58 and compilers to 8; the jobs part is optional, so "58
    /// files, " sets only the total.
    /// </summary>
    private static readonly Regex FilesLine = new(@"^(\d+) files, (?:(\d+) jobs)?");

    /// <summary>
    /// Fills defaults before the window loads; the search, settings and checks wait for Start on
    /// Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Where the game goes unless the player picks another folder.
        OutPath.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "Harpia");
        LanguageBox.ItemsSource = Strings.All;
        LanguageBox.SelectedItem = lang;
        // The speed choices depend on the processor count; the first entry is the default.
        WorkerBox.ItemsSource = BuildWorkers.Choices(Environment.ProcessorCount);
        WorkerBox.SelectedIndex = 0;
        clock.Tick += (_, _) => Tick();
        // Files and folders dropped anywhere on the window are read where
        // they are.
        Drop += Dropped;
        // Glass where Windows offers it, the theme's page colour otherwise.
        SourceInitialized += (_, _) =>
        {
            // Glass.Apply returns false where the effect is not offered; the window and the root
            // then get the opaque page brush from resources.
            if (!Glass.Apply(this))
            {
                Background = (Brush)FindResource("Page");
                Root.Background = (Brush)FindResource("Page");
            }
        };
        // Start runs on Loaded so the splash is drawn before the awaited work begins.
        Loaded += (_, _) => Start();
        SetStep(0);   // "Game files" first, before anything is known
        RefreshUiTexts(false);   // the page's texts, in Portuguese or English
    }

    /// <summary>
    /// Picks one path at start: the shortcut test, finishing an update, the launcher, a UI preview,
    /// or the normal search, checks and version query.
    /// </summary>
    private async void Start()
    {
        // Test mode: make the desktop and Start menu shortcuts and close,
        // so the link code can be checked without anyone watching.
        string? tag = Environment.GetEnvironmentVariable("HARPIA_TEST_SHORTCUTS");
        if (!string.IsNullOrEmpty(tag))
        {
            Finder.Shortcuts(tag, true, true);
            // Writes whether both links exist and any error beside the program, so a script can
            // read the result after the window closes.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "shortcut-test.txt"),
                $"desktop {File.Exists(Finder.DesktopLink)} start {File.Exists(Finder.StartLink)} error {Finder.ShortcutError}");
            Application.Current.Shutdown();
            return;
        }
        Animate();
        // Measures the search so the splash stays for at least 1.7 seconds in all.
        var started = Stopwatch.StartNew();

        // "Update and reopen": the new version finishes the job it was given.
        if (Environment.GetCommandLineArgs().Contains("--update"))
        {
            SplashText.Text = Ui.L("Getting the update…");
            await Task.Delay(900);
            ShowMain();
            Updater.FromCommandLine(this);
            return;
        }

        // A shortcut to a folder that already holds a game: no builder, just
        // the launch page.
        string? launchFolder = LaunchArg();
        if (launchFolder != null)
        {
            SplashText.Text = Ui.L("Starting Harpia…");
            await Task.Delay(700);
            ShowMain();
            ShowLauncher(launchFolder);
            return;
        }

        // Look for game files while the splash shows, for at least 1.7 seconds.
        SplashText.Text = Ui.L("Looking for your game files…");
        // The search runs on the thread pool so the splash animation keeps moving.
        var found = await Task.Run(Finder.FindDumps);
        dumps.AddRange(found);
        SplashText.Text = found.Count switch
        {
            0 => Ui.L("No game files found yet"),
            1 => Ui.L("Found 1 game file"),
            _ => Ui.F("Found {0} game files", found.Count),
        };
        // If the search took 400 ms this waits 1,300 ms more; if it took 1,700 ms or longer there
        // is no wait.
        int rest = 1700 - (int)started.ElapsedMilliseconds;
        if (rest > 0) await Task.Delay(rest);

        // Remember the folders the game is in, or the last game file used.
        ApplySettings();
        FillDumps();
        ShowMain();

        // Screenshots of a page, without running a build.
        string? preview = Environment.GetEnvironmentVariable("HARPIA_UI_PREVIEW");
        // A preview stops here: no version checks and no latest-version query.
        if (!string.IsNullOrEmpty(preview))
        {
            Preview(preview);
            return;
        }
        // Not awaited: the checks redraw the list and call Refresh as each one finishes.
        CheckAll();   // which game version each file is, in the background
        // Then look for a newer version while the first page is up.
        string? scripted = Environment.GetEnvironmentVariable("HARPIA_LATEST_TAG");
        // An environment tag replaces the online query: "none" means no newer version is known,
        // any other non-empty value is taken as the latest, and an empty or unset variable asks
        // Updater.
        latestTag = scripted != null && scripted.Length > 0
            ? (scripted == "none" ? null : scripted)
            : await Updater.LatestTag();
        // Painted after the tag is known, so update and up-to-date offers can appear.
        RefreshMode();
    }

    // The version a folder holds has to live in files the Builder writes and
    // only when a game build succeeds: the game's own ExeFS and RomFS folders
    // and a marker the builder wrote after that build. Anything less and
    // pressing Update with no files selected could offer to "update" a folder
    // that never held a game.
    private static string? GameVersion(string folder)
    {
        // The checks run in order: both folders must exist, then the first "version=" line of the
        // marker decides. A missing marker throws and gives null, as does an empty value;
        // "version= abc " gives "abc".
        try
        {
            if (!Directory.Exists(Path.Combine(folder, ".harpia_exefs"))
                || !Directory.Exists(Path.Combine(folder, "romfs")))
                return null;
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "harpia_version.txt")))
                if (line.StartsWith("version="))
                    return line[8..].Trim() is { Length: > 0 } tag ? tag : null;
        }
        catch (Exception) { /* no version mark */ }
        return null;
    }

    // What the page is for right now.
    private enum Mode { Build, UpdateGame, UpToDate, UpdateBuilder }
    /// <summary>
    /// Chosen by RefreshMode; StartBuild, RefreshDlss and the about text all follow it.
    /// </summary>
    private Mode mode;
    /// <summary>
    /// Null while the query has not answered, when it failed, or when the test tag is "none".
    /// </summary>
    private string? latestTag;
    /// <summary>
    /// The version an update would reach: the latest tag when known, otherwise the builder's own
    /// tools version.
    /// </summary>
    private string? updateTarget;
    // A source only counts once the player has chosen one on this page: a
    // previous session's file or folders must not make the button lie.
    private bool sourcePicked;

    // Paints the page for where it is in the update story.
    private void RefreshMode()
    {
        // Does nothing during an update or a build so the running page keeps its texts. The null
        // check covers calls made before the named elements exist.
        if (BuildButton == null || updating || runner != null) return;
        // A path of three characters or more, such as a drive root, is needed before the folder is
        // read.
        string? game = OutPath.Text.Length > 2 ? GameVersion(OutPath.Text) : null;

        // Null when the build tools are not found.
        string? tool = Tools.Find()?.Version;
        updateTarget = latestTag ?? tool;
        // Order matters: with no source picked, a game whose version differs from the target gets
        // UpdateGame (game "a", target "b") and a matching game gets UpToDate; once a source is
        // picked both are skipped, so a fresh build wins. Only then is an older builder offered an
        // update.
        if (game != null && updateTarget != null && game != updateTarget && !sourcePicked)
            mode = Mode.UpdateGame;
        else if (game != null && !sourcePicked)
            mode = Mode.UpToDate;
        else if (latestTag != null && tool != null && tool != latestTag)
            mode = Mode.UpdateBuilder;
        else
            mode = Mode.Build;

        switch (mode)
        {
            case Mode.UpdateGame:
                FilesTitle.Text = Ui.L("Update available");
                FilesSub.Text = Ui.F("Harpia {0} is available. Your game is {1}: Update builds it again from the game files kept in its folder, compiling only what changed.",
                    updateTarget, game);
                BuildButton.Content = Ui.L("Update");
                break;
            case Mode.UpToDate:
                FilesTitle.Text = Ui.L("Your game is up to date");
                FilesSub.Text = latestTag == null
                    ? (Updater.Enabled ? Ui.F("Your game is {0}, as this builder. GitHub did not answer, so newer versions could not be checked.", game)
                        : Ui.F("Your game is {0}, the same version as this builder.", game))
                    : Ui.F("{0} is the latest version. Pick game files below only to build it again from scratch.", game);
                BuildButton.Content = Ui.L("Play");
                break;
            case Mode.UpdateBuilder:
                FilesTitle.Text = Ui.L("Build your game");
                FilesSub.Text = Ui.F("Harpia Builder {0} is available (this one is {1}): update it first, then build.", latestTag, tool);
                BuildButton.Content = Ui.L("Update builder");
                break;
            default:
                // A top-level harpia.exe or image.bin marks a folder holding a build, even without
                // the version marker GameVersion needs.
                bool holds = OutPath.Text.Length > 2
                             && (File.Exists(Path.Combine(OutPath.Text, "harpia.exe"))
                                 || File.Exists(Path.Combine(OutPath.Text, "image.bin")));
                FilesTitle.Text = Ui.L("Build your game");
                FilesSub.Text = holds
                    ? Ui.L("This folder already holds a Harpia game: only the game's program (harpia.exe and its libraries) and image.bin are replaced. Your settings, saves, shader caches and NVIDIA's DLLs stay.")
                    : Ui.L("Pick your game files and where the game goes. Harpia does the rest, once.");
                BuildButton.Content = holds ? Ui.L("Update the game in this folder") : Ui.L("Build the game");
                break;
        }
        // Update, play and builder-update modes always allow the button; a build needs a ready
        // source and an output path.
        BuildButton.IsEnabled = mode != Mode.Build
            || (SourceReady && OutPath.Text.Length > 2);
        // The time estimate only belongs to a build, so it is hidden in the other modes.
        AboutText.Visibility = mode == Mode.Build ? Visibility.Visible : Visibility.Collapsed;
        // The files page's DLSS button shows only in the up-to-date mode, which was just decided.
        RefreshDlss();
    }

    // The shortcut's folder, read before any window is made so a broken
    // settings file can never block the player from updating.
    private static string? LaunchArg()
    {
        // "--launch C:\Games\Harpia\" gives "C:\Games\Harpia" with the trailing slash removed; a
        // flag with nothing after it gives null.
        var a = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, "--launch");
        return i >= 0 && i + 1 < a.Length ? a[i + 1].TrimEnd('\\', '/') : null;
    }

    /// <summary>
    /// Shows the launch page at once and fills in its update line once the latest tag arrives.
    /// </summary>
    private async void ShowLauncher(string folder)
    {
        launchFolder = folder;
        OutPath.Text = folder;
        StepPill.Visibility = Visibility.Collapsed;
        // A folder without the game folders still gets its version named if its marker has one.
        string? game = GameVersion(folder) ?? ReadVersion(folder);
        LaunchVersion.Text = (game != null ? "Harpia " + game : "Harpia") + " · " + folder;
        // Play is only enabled when harpia.exe exists in bin or in the folder itself.
        LaunchPlay.IsEnabled = File.Exists(GameExe(folder));
        ShowPage(LaunchPage);

        string? scripted = Environment.GetEnvironmentVariable("HARPIA_LATEST_TAG");
        latestTag = scripted != null && scripted.Length > 0
            ? (scripted == "none" ? null : scripted)
            : await Updater.LatestTag();
        updateTarget = latestTag ?? Tools.Find()?.Version;

        // Four outcomes: no known target, an update that can be done here, a newer version that
        // needs a full rebuild, or up to date.
        if (updateTarget == null)
            LaunchStatus.Text = Updater.Enabled ? Ui.L("Could not check for updates (GitHub did not answer)") : Ui.L("Automatic updates are off");
        else if (game != null && game != updateTarget && GameVersion(folder) != null)
        {
            LaunchStatus.Text = Ui.F("Update available: {0}", updateTarget);
            LaunchStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 200, 255));
            LaunchStatus.FontWeight = FontWeights.SemiBold;
            LaunchUpdate.Visibility = Visibility.Visible;
        }
        else if (game != null && game != updateTarget)
            LaunchStatus.Text = Ui.F("{0} is out: build this folder again with the Harpia Builder to get it", updateTarget);
        else
            LaunchStatus.Text = latestTag == null ? Ui.L("Up to date with this builder (GitHub did not answer)") : Ui.L("Up to date");
    }

    /// <summary>
    /// Reads only the marker, without GameVersion's folder test, so the launcher can name a version
    /// for folders GameVersion rejects.
    /// </summary>
    private static string? ReadVersion(string folder)
    {
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "harpia_version.txt")))
                if (line.StartsWith("version="))
                    return line[8..].Trim() is { Length: > 0 } tag ? tag : null;
        }
        catch (Exception) { /* no version mark */ }
        return null;
    }

    // The game's program, in bin when the build put it there.
    internal static string GameExe(string folder)
    {
        // The copy in bin is preferred; otherwise the path points at the folder's top level even
        // when that file is missing.
        string inBin = Path.Combine(folder, "bin", "harpia.exe");
        return File.Exists(inBin) ? inBin : Path.Combine(folder, "harpia.exe");
    }

    // The game started from here does not look for updates itself.
    private static void StartGame(string folder)
    {
        // Environment only applies to the child because UseShellExecute is false; the variable
        // stops the game's own update check.
        Process.Start(new ProcessStartInfo(GameExe(folder))
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
            Environment = { ["HARPIA_NO_UPDATE_CHECK"] = "1" },
        });
    }

    private void LaunchUpdateClick(object sender, RoutedEventArgs e)
        => Updater.UpdateFolder(this, launchFolder, updateTarget, false);

    private void LaunchPlayClick(object sender, RoutedEventArgs e)
    {
        // The launcher's work ends once the game starts, so the builder exits.
        StartGame(launchFolder);
        Application.Current.Shutdown();
    }

    private void LaunchFolderClick(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(launchFolder) { UseShellExecute = true });

    // What the builder remembers between sessions: where the game goes, and
    // the game folders or game file of the last build (left exactly where
    // they were used). Displayed texts are never stored: they rebuild from
    // what the player picked.
    private sealed class BuilderSettings
    {
        public string? Out { get; set; }
        public string? Nup { get; set; }
        public string? Romfs { get; set; }
        public string? Exefs { get; set; }
        public string? WindowLanguage { get; set; }
    }

    /// <summary>
    /// Kept under the user's local application data, beside the builder's other files.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HarpiaBuilder", "builder-settings.json");

    private void ApplySettings()
    {
        BuilderSettings? saved = null;
        // A missing or unreadable file leaves saved null and every default in place.
        try { saved = JsonSerializer.Deserialize<BuilderSettings>(File.ReadAllText(SettingsPath)); }
        catch (Exception) { /* no saved settings yet */ }
        if (saved == null) return;

        // Only a saved English choice is applied here, and only if the page is currently
        // Portuguese.
        if (saved.WindowLanguage == "en" && Ui.Pt)
        {
            Ui.Use(Strings.English);
            RefreshUiTexts();
        }
        if (!string.IsNullOrEmpty(saved.Out))
            OutPath.Text = saved.Out;

        // The folders are kept exactly where they were used.
        if (saved.Romfs != null && saved.Exefs != null
            && Directory.Exists(saved.Romfs) && File.Exists(Path.Combine(saved.Exefs, "main")))
        {
            romfs = saved.Romfs;
            exefs = saved.Exefs;
            // A note above the file list says which folders are used.
            DumpList.Children.Insert(0, new TextBlock
            {
                Text = Ui.F("Using the folders {0} and {1} (as last time)", romfs, exefs),
                Style = (Style)FindResource("Note"),
                Margin = new Thickness(16, 12, 16, 12),
            });
        }
        else
        {
            // The game file the last build used appears at the top of the
            // list, checked, so the player pressing Build builds the same.
            if (saved.Nup != null && File.Exists(saved.Nup))
            {
                // A file the search already found is not added twice; otherwise it goes to the
                // top, labelled "Last time".
                if (!dumps.Any(d => string.Equals(d.Path, saved.Nup, StringComparison.OrdinalIgnoreCase)))
                {
                    var info = new FileInfo(saved.Nup);
                    dumps.Insert(0, new Dump(info.FullName, Ui.L("Last time"), info.Length, info.LastWriteTime));
                }
                // Chosen without setting sourcePicked, so RefreshMode can still offer an update or
                // Play for the output folder.
                chosenNup = saved.Nup;
            }
        }
    }

    /// <summary>
    /// Called before builds and updates and on a language change. The file is stored only when no
    /// folders are in use, so the next start restores one kind of source.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            var s = new BuilderSettings
            {
                Out = OutPath.Text,
                Nup = romfs == null ? chosenNup : null,
                Romfs = romfs, Exefs = exefs,
                WindowLanguage = Ui.Pt ? "pt" : "en",
            };
            // The folder may not exist on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(s));
        }
        catch (Exception) { /* memory is a convenience, never blocks */ }
    }

    // A page shown together with one stage in progress, so that
    // screenshots of screens the test suite cannot reach can be produced.
    private void Preview(string what)
    {
        switch (what)
        {
            case "build":
                MakeRows();
                SetStep(1);
                ShowPage(BuildPage);
                rows["read"].Begin(); rows["read"].Done();
                rows["read"].Small("Version checked");
                rows["lift"].Begin(); rows["lift"].Done();
                rows["compile"].Begin();
                rows["compile"].Small("31 of 58 files");
                SetProgress(0.54);
                BuildNote.Text = "About 19 minutes left · your PC stays usable";
                break;
            case "ready":
                finished = OutPath.Text;
                ShowReady();
                break;
            case "problem":
                ShowProblem("Files of the builder's own compiler are missing (clang.exe in tools\\llvm-mingw\\bin).", true);
                break;
            case "update":
                // The tag here is only a label for the version chip.
                BeginUpdate(OutPath.Text, "honest-eta");
                rows["download"].Done();
                rows["download"].Small("3 MB · build tools unchanged");
                rows["read"].Begin(); rows["read"].Done();
                rows["lift"].Begin(); rows["lift"].Done();
                rows["compile"].Begin();
                rows["compile"].Small("7 of 516 files");
                SetProgress(0.62);
                BuildNote.Text = "About 3 minutes left. Your current game stays as it is until the new one is complete.";
                break;
        }
    }

    // ---- Splash animation ---------------------------------------------

    private void Animate()
    {
        // All six loops last 1.2 seconds; five reverse, while the sweep jumps back to its start
        // each time. StopSplash removes them.
        var loop = RepeatBehavior.Forever;
        var breathe = new SineEase { EasingMode = EasingMode.EaseInOut };

        HaloScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.94, 1.04, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = loop, EasingFunction = breathe });
        HaloScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.94, 1.04, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = loop, EasingFunction = breathe });
        Halo.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.6, 1.0, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = loop, EasingFunction = breathe });
        BobLift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, -6, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = loop, EasingFunction = breathe });
        BobTurn.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(-4, 2, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = loop, EasingFunction = breathe });
        Sweep.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-88, 208, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = loop, EasingFunction = breathe });
    }

    // ---- Checking this PC before anything is done ---------------------

    // Runs once the window is showing: what this PC offers for a build,
    // next to the build files folder, and the speed that fits it.
    private async Task RunPcCheck()
    {
        // Cancels any running check, so only the newest report is shown.
        pcCheck?.Cancel();
        var cts = pcCheck = new CancellationTokenSource();
        PcCheckButton.IsEnabled = false;
        PcCheckText.Text = Ui.L("Checking this PC…");
        try
        {
            var report = await PcCheck.Run(Storage.Work, Tools.Find(), cts.Token);
            // The summary is the verdict plus the recommended speed, with the count in singular or
            // plural.
            string summary = report.Verdict + " " + (report.RecommendedJobs == 1
                ? Ui.L("Recommended speed: 1 compiler")
                : Ui.F("Recommended speed: {0} compilers", report.RecommendedJobs));
            // Ok is three-valued: true ✓, false ✗, null ·. Only failed items reach the short line,
            // placed before the summary.
            var bad = report.Items.Where(i => i.Ok == false).Select(i => "✗ " + i.Label).ToList();
            pcCheckLines = report.Items.Select(i => $"{(i.Ok == true ? "✓" : i.Ok == false ? "✗" : "·")} {i.Label}: {i.Value}")
                .Append("").Append(summary).ToList();
            PcCheckText.Text = bad.Count > 0 ? string.Join(" · ", bad) + ". " + summary : summary;
            PcCheckDetails.Visibility = Visibility.Visible;
            // Only an explicit false for CanBuild turns the text red.
            PcCheckText.Foreground = report.CanBuild == false ? (Brush)FindResource("Bad") : (Brush)FindResource("InkSoft");
            pcReport = report;
            // Both depend on pcReport, which was only just stored.
            ShowEstimate();
            RefreshDlss();
        }
        catch (OperationCanceledException) { /* a newer check took over */ }
        finally { if (ReferenceEquals(pcCheck, cts)) PcCheckButton.IsEnabled = true; }
    }

    private void PcCheckAgain(object sender, RoutedEventArgs e) => RunPcCheck();

    /// <summary>
    /// The text is refilled every time, so the popup shows the latest check.
    /// </summary>
    private void PcCheckShowDetails(object sender, RoutedEventArgs e)
    {
        PcCheckFull.Text = string.Join("\n", pcCheckLines);
        PcCheckPopup.IsOpen = !PcCheckPopup.IsOpen;
    }

    private void ShowMain()
    {
        // The PC check starts as the main page appears and is not awaited.
        RunPcCheck();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(450));
        // The looping splash animations are removed only after the 450 ms fade finishes.
        fade.Completed += (_, _) => { Splash.Visibility = Visibility.Collapsed; StopSplash(); };
        Splash.BeginAnimation(OpacityProperty, fade);
        SplashScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.04, TimeSpan.FromMilliseconds(500)));
        SplashScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.04, TimeSpan.FromMilliseconds(500)));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The main page fades in and rises 150 ms after the splash starts fading, then accepts
        // clicks.
        Main.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(500)) { BeginTime = TimeSpan.FromMilliseconds(150) });
        MainLift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(600)) { BeginTime = TimeSpan.FromMilliseconds(150), EasingFunction = ease });
        Main.IsHitTestVisible = true;
    }

    private void StopSplash()
    {
        // Calling BeginAnimation with null removes the animation from each property, so the hidden
        // splash stops animating.
        foreach (var (anim, prop) in new (Animatable, DependencyProperty)[]
        {
            (HaloScale, ScaleTransform.ScaleXProperty), (HaloScale, ScaleTransform.ScaleYProperty),
            (BobLift, TranslateTransform.YProperty), (BobTurn, RotateTransform.AngleProperty),
            (Sweep, TranslateTransform.XProperty),
        }) anim.BeginAnimation(prop, null);
        Halo.BeginAnimation(OpacityProperty, null);
    }

    // ---- Navigation ----------------------------------------------------

    // Which step the page is on, written in words (numbers alone say
    // nothing about "Game files" or "Play"). Drawn as a 30 pixel rounded
    // pill with the active label on a gold gradient, and done steps marked
    // with a green tick.
    private void SetStep(int on)
    {
        // on is 0, 1 or 2; steps before it get a tick, it gets the gold pill, and later steps are
        // faint. With on = 1, "Game files" is done, "Build" is current and "Play" is faint.
        StepItems.Children.Clear();
        string[] labels = { Ui.L("Game files"), Ui.L("Build"), Ui.L("Play") };
        for (int i = 0; i < labels.Length; i++)
        {
            if (i > 0)
                StepItems.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M0,0 L4,4 L0,8"), Stroke = (Brush)FindResource("InkSoft"),
                    StrokeThickness = 1.6, Opacity = 0.45, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 5, 0),
                });
            bool done = i < on;
            var text = new TextBlock
            {
                Text = labels[i], FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = i == on ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = (Brush)FindResource(i == on ? "Ink" : done ? "InkSoft" : "InkFaint"),
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (done)
            {
                // a green disc with a tick on a done step
                var mark = new Grid { Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0) };
                mark.Children.Add(new Ellipse { Fill = (Brush)FindResource("GoSoft") });
                mark.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M0,4 L3.5,7.5 L10,0"), Stroke = (Brush)FindResource("Go"),
                    StrokeThickness = 1.8, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                content.Children.Add(mark);
            }
            content.Children.Add(text);
            var cell = new Border
            {
                Height = 30, CornerRadius = new CornerRadius(15),
                Padding = done ? new Thickness(4, 0, 14, 0) : new Thickness(14, 0, 14, 0),
                Child = content,
            };
            if (i == on)
            {
                text.Foreground = (Brush)FindResource("BrandOn");
                cell.Background = new LinearGradientBrush(Color.FromRgb(246, 204, 120), Color.FromRgb(217, 168, 72), 90);
                cell.Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(232, 184, 96), BlurRadius = 18, ShadowDepth = 6,
                    Direction = 270, Opacity = 0.35,
                };
            }
            StepItems.Children.Add(cell);
        }
        // The step pill and the update's version chip swap places; BeginUpdate does the reverse.
        StepPill.Visibility = Visibility.Visible;
        VersionChip.Visibility = Visibility.Collapsed;
    }

    private void ShowPage(FrameworkElement page)
    {
        // Exactly one of the six pages is left visible.
        foreach (var p in new FrameworkElement[] { FilesPage, BuildPage, ReadyPage, ProblemPage, LaunchPage, DlssPage })
            p.Visibility = ReferenceEquals(p, page) ? Visibility.Visible : Visibility.Collapsed;
        // Fades the shown page in over 250 ms from transparent.
        page.Opacity = 0;
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));
    }

    // ---- NVIDIA DLSS ---------------------------------------------------

    // A button on the files and ready pages: it downloads the pinned
    // official package, shows NVIDIA's notice, and only installs when the
    // player accepts it. Both flows end without leaving the page.
    private void DlssOpen(object sender, RoutedEventArgs e)
    {
        // The button pressed decides both the page to return to and the folder, which on the ready
        // page is the finished build when there is one.
        dlssFrom = sender == DlssReadyButton ? ReadyPage : FilesPage;
        dlssFolder = sender == DlssReadyButton && finished.Length > 2 ? finished : OutPath.Text;
        // Hides the licence, checkbox and bar left over from an earlier visit.
        DlssLicenceBox.Visibility = DlssAccept.Visibility = DlssBar.Visibility = Visibility.Collapsed;
        DlssAccept.IsChecked = false;
        DlssGo.IsEnabled = true;
        // A folder that already has the files goes straight to the remove choice; otherwise the
        // offer is shown.
        if (NvidiaDlss.Installed(dlssFolder))
        {
            dlssStep = DlssStep.Remove;
            DlssSub.Text = Ui.F("NVIDIA DLSS is on in {0}.", dlssFolder);
            DlssStatus.Text = Ui.L("Remove DLSS deletes only NVIDIA's files the Builder copied (9 DLLs and their 2 licence files). The game keeps working, without DLSS.");
            DlssGo.Content = Ui.L("Remove DLSS");
        }
        else
        {
            dlssStep = DlssStep.Offer;
            DlssSub.Text = Ui.L("NVIDIA's DLSS sharpens the image and raises the frame rate on RTX cards; Frame Generation (RTX 40 and newer) shows extra frames.");
            DlssStatus.Text = Ui.F("It comes from NVIDIA's official package (Streamline {0}, {1} MB, github.com/NVIDIA-RTX/Streamline), checked by its SHA-256, and goes only into your game folder. NVIDIA's terms are shown before any file is copied: you read and accept them yourself.",
                "2.14.16", 263L);
            // The label says Continue when the package file is already on disk, otherwise it names
            // the download size.
            DlssGo.Content = File.Exists(NvidiaDlss.Zip)
                ? Ui.L("Continue") : Ui.F("Download from NVIDIA ({0} MB)", 263L);
        }
        ShowPage(DlssPage);
    }

    private async void DlssGoClick(object sender, RoutedEventArgs e)
    {
        // One button drives the whole page; its action depends on dlssStep.
        switch (dlssStep)
        {
            case DlssStep.Offer:
                await DlssFetch();
                break;
            case DlssStep.Downloading:
                dlssCancel?.Cancel();
                break;
            case DlssStep.Licence:
                // Besides the disabled button, the click itself checks that the terms were
                // accepted.
                if (DlssAccept.IsChecked != true) return;
                DlssGo.IsEnabled = false;
                DlssStatus.Text = Ui.L("Copying NVIDIA's files and checking their signatures…");
                try
                {
                    // The folder is copied into a local before the background install, so the
                    // install uses the value fixed at the click.
                    string folder = dlssFolder;
                    await Task.Run(() => NvidiaDlss.Install(folder));
                    DlssDone(Ui.L("NVIDIA DLSS is on. In the game, open the menu (Insert) and choose DLSS in Graphics."));
                }
                catch (Exception ex)
                {
                    AddLog("DLSS not installed: " + ex.Message);
                    // An InvalidDataException's message is shown as it is; other errors are
                    // wrapped in the generic sentence.
                    DlssDone(ex is InvalidDataException
                        ? ex.Message
                        : Ui.F("NVIDIA DLSS could not be installed ({0}). The game works without it.", ex.Message));
                }
                break;
            case DlssStep.Remove:
                try
                {
                    // Removal runs on the UI thread; any error keeps the page on Done with the
                    // retry advice.
                    NvidiaDlss.Remove(dlssFolder);
                    DlssDone(Ui.L("DLSS removed. The game works as before, without DLSS."));
                }
                catch (Exception ex)
                {
                    DlssDone(Ui.F("DLSS could not be removed ({0}). Close the game and try again.", ex.Message));
                }
                break;
            case DlssStep.Done:
                // On Done the button acts like Back.
                DlssBackClick(sender, e);
                break;
        }
    }

    private async Task DlssFetch()
    {
        // The step changes first, so a second click while downloading cancels instead of starting
        // another download.
        dlssStep = DlssStep.Downloading;
        dlssCancel = new CancellationTokenSource();
        DlssGo.Content = Ui.L("Cancel download");
        DlssBar.Value = 0;
        DlssBar.Visibility = Visibility.Visible;
        DlssStatus.Text = Ui.L("Downloading NVIDIA's package…");
        // Progress reports come back on the UI thread. The megabytes are the fraction times
        // NvidiaDlss.Size over 1,048,576; for example 0.25 of 104,857,600 bytes shows 25.
        var progress = new Progress<double>(f =>
        {
            DlssBar.Value = f;
            DlssStatus.Text = Ui.F("Downloading NVIDIA's package… {0:0} of {1} MB",
                f * NvidiaDlss.Size / 1048576.0, 263L);
        });
        try
        {
            await NvidiaDlss.Fetch(progress, dlssCancel.Token);
            DlssStatus.Text = Ui.L("Checking the package…");
            // The licence text is read off the UI thread once the package is fetched.
            DlssLicence.Text = await Task.Run(NvidiaDlss.LicenceText);
            dlssStep = DlssStep.Licence;
            DlssBar.Visibility = Visibility.Collapsed;
            DlssLicenceBox.Visibility = DlssAccept.Visibility = Visibility.Visible;
            DlssAccept.IsChecked = false;
            DlssStatus.Text = Ui.L("NVIDIA's package is here and checked. Read NVIDIA's terms below: DLSS is installed only if you accept them.");
            DlssGo.Content = Ui.L("Enable DLSS");
            // Stays off until the checkbox is ticked; DlssAcceptChanged enables it.
            DlssGo.IsEnabled = false;
        }
        catch (OperationCanceledException)
        {
            DlssOffer(Ui.L("Download cancelled. Nothing was installed."));
        }
        catch (HttpRequestException ex)
        {
            AddLog("DLSS download: " + ex.Message);
            DlssOffer(Ui.L("Could not reach NVIDIA's download (no internet, or GitHub did not answer). Nothing was installed: the game works without DLSS."));
        }
        catch (Exception ex)
        {
            AddLog("DLSS download: " + ex.Message);
            DlssOffer(ex is InvalidDataException
                ? ex.Message
                : Ui.F("The download failed ({0}). Nothing was installed: the game works without DLSS.", ex.Message));
        }
    }

    // Back to the offer page with a different fallback line.
    private void DlssOffer(string status)
    {
        // Back on Offer, the next click downloads again.
        dlssStep = DlssStep.Offer;
        DlssBar.Visibility = Visibility.Collapsed;
        DlssStatus.Text = status;
        DlssGo.Content = Ui.L("Try again");
        DlssGo.IsEnabled = true;
    }

    // A page that says how it went; Done button returns to where it came from.
    private void DlssDone(string status)
    {
        // On Done the button only returns to the previous page.
        dlssStep = DlssStep.Done;
        DlssLicenceBox.Visibility = DlssAccept.Visibility = DlssBar.Visibility = Visibility.Collapsed;
        DlssStatus.Text = status;
        DlssGo.Content = Ui.L("Done");
        DlssGo.IsEnabled = true;
    }

    private void DlssAcceptChanged(object sender, RoutedEventArgs e)
        => DlssGo.IsEnabled = dlssStep == DlssStep.Licence && DlssAccept.IsChecked == true;

    private void DlssBackClick(object sender, RoutedEventArgs e)
    {
        // Leaving cancels any download in progress and relabels the buttons before returning.
        dlssCancel?.Cancel();
        RefreshDlss();
        ShowPage(dlssFrom ?? FilesPage);
    }

    // Whether the buttons show at all (see NvidiaDlss.Supported). On the
    // Ready page, Installed means the folder ended on DLSS; on the files
    // page, that the selected folder already has it.
    private void RefreshDlss()
    {
        // Whether DLSS is offered depends on the GPU in the PC report; before a report exists, a
        // null GPU is passed.
        bool offer = NvidiaDlss.Supported(pcReport?.Gpu);
        string ready = finished.Length > 2 ? finished : OutPath.Text;
        // Each button names what it does for its own folder: the ready page uses the finished
        // build or the output path, the files page uses only the output path.
        DlssReadyButton.Content = ready.Length > 2 && NvidiaDlss.Installed(ready)
            ? Ui.L("Remove DLSS") : Ui.L("Enable NVIDIA DLSS (optional)");
        DlssFilesButton.Content = OutPath.Text.Length > 2 && NvidiaDlss.Installed(OutPath.Text)
            ? Ui.L("Remove DLSS") : Ui.L("Enable NVIDIA DLSS (optional)");
        DlssReadyButton.Visibility = offer ? Visibility.Visible : Visibility.Collapsed;
        // On the files page the button appears only when the output folder is up to date.
        DlssFilesButton.Visibility = offer && mode == Mode.UpToDate ? Visibility.Visible : Visibility.Collapsed;
        // The note explains a missing button only once a PC report exists.
        DlssReadyNote.Text = offer || pcReport == null ? ""
            : Ui.F("NVIDIA DLSS needs an NVIDIA RTX card (this PC: {0}).", pcReport.Gpu ?? Ui.L("unknown"));
    }

    // ---- Game files ----------------------------------------------------

    // The list of game files found or picked, each with its version chip.
    private void FillDumps()
    {
        // The note on the folders in use stays above the rebuilt list.
        var note = romfs != null && DumpList.Children.Count > 0 ? DumpList.Children[0] as TextBlock : null;
        DumpList.Children.Clear();
        if (note != null) DumpList.Children.Add(note);
        // With no files, one note replaces the list.
        if (dumps.Count == 0)
        {
            DumpList.Children.Add(new TextBlock
            {
                Text = Ui.L("No .nup files in Downloads, Desktop, Documents or the top folders of your drives. Browse to yours, or drop it on this window."),
                Style = (Style)FindResource("Note"),
                Margin = new Thickness(16, 14, 16, 14),
            });
            return;
        }
        for (int i = 0; i < dumps.Count; i++)
        {
            Dump dump = dumps[i];
            if (i > 0)
                DumpList.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("GlassLine") });
            var name = new TextBlock
            {
                Text = Path.GetFileName(dump.Path), FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var about = new TextBlock
            {
                Text = $"{Ui.L(dump.Where)} · {Finder.Size(dump.Size)} · {Finder.Ago(dump.Modified)}",
                Style = (Style)FindResource("Faint"),
            };
            var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            text.Children.Add(name);
            text.Children.Add(about);
            // a file that can't be read says why under its name
            if (checks.TryGetValue(dump.Path, out var check) && check?.Ok == false
                && !check.Value.Detail.StartsWith("This is build"))
                text.Children.Add(new TextBlock
                {
                    Text = check.Value.Detail, Style = (Style)FindResource("Faint"),
                    TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Bad"),
                    Margin = new Thickness(0, 4, 0, 0),
                });
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var chip = Chip(dump.Path);
            Grid.SetColumn(chip, 1);
            row.Children.Add(text);
            row.Children.Add(chip);
            // IsChecked is set before the handler is attached, so redrawing the list does not run
            // Choose or set sourcePicked.
            var pick = new RadioButton
            {
                Style = (Style)FindResource("DumpRow"), GroupName = "Dumps",
                Content = row, Tag = dump.Path, ToolTip = dump.Path,
                IsChecked = string.Equals(dump.Path, chosenNup, StringComparison.OrdinalIgnoreCase),
            };
            pick.Checked += (_, _) => Choose(dump.Path);
            DumpList.Children.Add(pick);
        }
    }

    // What the version check said about one file.
    private Border Chip(string path)
    {
        // Four chips: no result yet or running, supported, a message starting "This is build" (a
        // different version), or any other failure.
        checks.TryGetValue(path, out var check);
        string text, brush;
        if (check == null) { text = Ui.L("Checking…"); brush = "InkFaint"; }
        else if (check.Value.Ok) { text = Ui.L("✓ Supported version"); brush = "Go"; }
        else if (check.Value.Detail.StartsWith("This is build")) { text = Ui.L("Not the supported version"); brush = "Warn"; }
        else { text = Ui.L("Can't be read"); brush = "Bad"; }
        var chip = new Border
        {
            Style = (Style)FindResource("Chip"),
            Child = new TextBlock
            {
                Text = text, FontSize = 12, Foreground = (Brush)FindResource(brush),
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Failures carry their full message as a tooltip.
        if (check?.Ok == false) chip.ToolTip = check.Value.Detail;
        if (check?.Ok == true) chip.Background = (Brush)FindResource("GoSoft");
        return chip;
    }

    // Checks the files one at a time; the first good one is chosen unless
    // the player already chose.
    private async void CheckAll()
    {
        // AddDump can call this while checks run; the running loop picks the new file up, because
        // each pass looks for the first file without an entry.
        if (checking) return;
        checking = true;
        // Without build tools the loop never runs and no file is checked.
        var tools = Tools.Find();
        while (tools != null)
        {
            var dump = dumps.FirstOrDefault(d => !checks.ContainsKey(d.Path));
            if (dump == null) break;
            // Marking the file null first makes its chip say "Checking…" during the check.
            checks[dump.Path] = null;
            FillDumps();
            var (ok, detail) = await Runner.Check(tools, new[] { "--check", "--nup", dump.Path });
            checks[dump.Path] = (ok, detail);
            // A failure that mentions the antivirus stops all checks and opens the tools problem
            // page.
            if (!ok && detail.Contains("antivirus", StringComparison.OrdinalIgnoreCase))
            {
                checking = false;
                ShowProblem(detail, true);
                return;
            }
            // The first supported file is chosen only when nothing was chosen before.
            if (chosenNup == null && ok) chosenNup = dump.Path;
            FillDumps();
            Refresh();
        }
        // If none was supported, the first file is chosen anyway; SourceReady still stays false
        // until a check passes.
        if (chosenNup == null && dumps.Count > 0 && tools != null)
        {
            chosenNup = dumps[0].Path;
            FillDumps();
        }
        checking = false;
        Refresh();
    }

    /// <summary>
    /// Picking a file drops any folders and marks the source as chosen on this page.
    /// </summary>
    private void Choose(string path)
    {
        sourcePicked = true;
        chosenNup = path;
        romfs = exefs = null;
        Refresh();
    }

    private void AddDump(string path, string where)
    {
        // The full path keeps one entry per file however it was written; a new file goes to the
        // top and is checked.
        var info = new FileInfo(path);
        if (!dumps.Any(d => string.Equals(d.Path, info.FullName, StringComparison.OrdinalIgnoreCase)))
            dumps.Insert(0, new Dump(info.FullName, where, info.Length, info.LastWriteTime));
        sourcePicked = true;
        chosenNup = info.FullName;
        romfs = exefs = null;
        FillDumps();
        CheckAll();
        Refresh();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: a complete folder pair, or a chosen file whose check
    /// finished as supported. A running or failed check keeps the button off.
    /// </summary>
    private bool SourceReady => romfs != null && exefs != null
        || chosenNup != null && checks.TryGetValue(chosenNup, out var check) && check?.Ok == true;

    private void PathsChanged(object sender, RoutedEventArgs e) => Refresh();

    // The Build button, the build files note and the free space line.
    private void Refresh()
    {
        if (BuildButton == null) return;
        BuildButton.IsEnabled = SourceReady && OutPath.Text.Length > 2;
        ShowWork();
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(OutPath.Text))!;
            long free = new DriveInfo(root).AvailableFreeSpace;
            // The bar shows needed over free, capped at 1: 120 GB free fills half of it, and 30 GB
            // free fills it in red. Math.Max avoids dividing by zero on a full drive.
            SpaceBar.Value = Math.Min(1, (double)NeededBytes / Math.Max(1, free));
            SpaceBar.Foreground = (Brush)FindResource(free >= NeededBytes ? "Go" : "Bad");
            // free >> 30 gives whole gigabytes, rounded down.
            SpaceText.Text = Ui.F("Needs 60 GB · {0} has {1} GB free", root.TrimEnd('\\'), free >> 30);
            SpaceText.Foreground = (Brush)FindResource(free >= NeededBytes ? "InkSoft" : "Bad");
        }
        catch (Exception)
        {
            SpaceText.Text = Ui.L("Needs 60 GB");
        }
        RefreshMode();
    }

    private void Dropped(object sender, DragEventArgs e)
    {
        // Drops are ignored while a driver runs. Each dropped .nup is added, and each folder
        // holding romfs and exefs is used; when several are dropped, the last one is the choice.
        if (runner != null || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        foreach (string path in paths)
        {
            if (path.EndsWith(".nup", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                AddDump(path, "Dropped");
            else if (Directory.Exists(Path.Combine(path, "romfs")) && Directory.Exists(Path.Combine(path, "exefs")))
                UseFolders(Path.Combine(path, "romfs"), Path.Combine(path, "exefs"));
        }
    }

    private void BrowseNup(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = Ui.L("Game file (*.nup)|*.nup"),
            Title = Ui.L("Choose your game file"),
        };
        if (dialog.ShowDialog(this) == true)
            AddDump(dialog.FileName, "Chosen");
    }

    // A folder holding romfs and exefs, or the romfs folder and then exefs.
    private void BrowseFolders(object sender, RoutedEventArgs e)
    {
        // The first folder is either a parent of both folders or romfs itself, in which case exefs
        // is asked for next.
        string? first = PickFolder(Ui.L("Choose the folder with romfs and exefs (or the romfs folder)"));
        if (first == null) return;
        if (Directory.Exists(Path.Combine(first, "romfs")) && Directory.Exists(Path.Combine(first, "exefs")))
        {
            UseFolders(Path.Combine(first, "romfs"), Path.Combine(first, "exefs"));
            return;
        }
        string? exefsFolder = PickFolder(Ui.L("Now choose the exefs folder"));
        if (exefsFolder != null)
            UseFolders(first, exefsFolder);
    }

    private void UseFolders(string romfsFolder, string exefsFolder)
    {
        // exefs must hold main; otherwise nothing changes.
        if (!File.Exists(Path.Combine(exefsFolder, "main")))
        {
            MessageBox.Show(this, Ui.L("That exefs folder has no file named main."), "Harpia");
            return;
        }
        sourcePicked = true;
        romfs = romfsFolder;
        exefs = exefsFolder;
        chosenNup = null;
        // Unchecking the radio buttons does not run Choose, so the folders stay the source.
        foreach (var pick in DumpList.Children.OfType<RadioButton>())
            pick.IsChecked = false;
        // FillDumps keeps this note at the top of the list while folders are in use.
        DumpList.Children.Insert(0, new TextBlock
        {
            Text = Ui.F("Using the folders {0} and {1}", romfsFolder, exefsFolder),
            Style = (Style)FindResource("Note"),
            Margin = new Thickness(16, 12, 16, 12),
        });
        Refresh();
    }

    private static string? PickFolder(string title)
    {
        // Returns null when the dialog is cancelled.
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    private void BrowseOut(object sender, RoutedEventArgs e)
        => OutPath.Text = PickFolder(Ui.L("Choose where the game goes")) ?? OutPath.Text;

    private void BrowseWork(object sender, RoutedEventArgs e)
    {
        string? picked = PickFolder(Ui.L("Choose where Harpia keeps its build files"));
        if (picked == null) return;
        ChangeWork(picked);
    }

    private void ResetWork(object sender, RoutedEventArgs e) => ChangeWork(null);

    /// <summary>
    /// null returns the build files to their default place; IO or access errors are shown, and the
    /// note is redrawn either way.
    /// </summary>
    private void ChangeWork(string? picked)
    {
        try { Storage.MoveWork(picked); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            MessageBox.Show(this, Ui.F("Harpia cannot keep its build files there: {0}", ex.Message), "Harpia");
        }
        Refresh();
    }

    // Where the build files live, and whether their drive has room.
    private void ShowWork()
    {
        // Says where the build files are and turns red when that drive has less than 4 GB free (4L
        // << 30 bytes).
        if (WorkNote == null) return;
        string work = Storage.Work;
        WorkReset.Visibility = Storage.WorkChosen ? Visibility.Visible : Visibility.Collapsed;
        WorkNote.Text = Ui.F("Build files: about {0}, kept in {1} so that updates are quick. They can be freed after the build.",
            Storage.Gb(4L << 30), work);
        WorkNote.Foreground = (Brush)FindResource("InkSoft");
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(work))!;
            long free = new DriveInfo(root).AvailableFreeSpace;
            if (free < 4L << 30)
            {
                WorkNote.Text += Ui.F(" {0} has only {1} free.", root.TrimEnd('\\'), Storage.Gb(free));
                WorkNote.Foreground = (Brush)FindResource("Bad");
            }
        }
        catch (Exception) { /* drive unknown: the note stays as it is */ }
    }

    // ---- Language ------------------------------------------------------

    // The page's language (Strings.cs): defaults to Portuguese or English
    // from the computer's regional settings, and remembers the choice.
    private static Language UiLang => Ui.Pt ? Strings.Default() : Strings.English;
    /// <summary>
    /// Strings missing from the current language's table come from the English table.
    /// </summary>
    private string T(UiKey s) => s < (UiKey)UiLang.Text.Length ? UiLang.Text[(int)s] : Strings.English.Text[(int)s];

    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the game's language changes here; the page texts stay as they are.
        if (LanguageBox.SelectedItem is Language l)
            lang = l;
    }

    // The builder's own language, separate from the game's: two buttons,
    // Portuguese and English.
    private void UiLanguage(object sender, RoutedEventArgs e)
    {
        // The button's Tag is "pt" or another value for English; pressing the language already in
        // use does nothing.
        if ((sender as FrameworkElement)?.Tag is not string tag || (tag == "pt") == Ui.Pt) return;
        Ui.Use(tag == "pt" ? Strings.Default() : Strings.English);
        SaveSettings();
        RefreshUiTexts(true);
    }

    // Every page text that the Builder writes itself, paintable any time.
    private void RefreshUiTexts(bool check = false)
    {
        // The speed list is rebuilt so its labels follow the language, keeping the chosen index;
        // Math.Max turns "none selected" (-1) into the first entry.
        int selected = WorkerBox.SelectedIndex;   // preserved across the rebuild
        WorkerBox.ItemsSource = BuildWorkers.Choices(Environment.ProcessorCount);
        WorkerBox.SelectedIndex = Math.Max(0, selected);
        UiPt.Foreground = (Brush)FindResource(Ui.Pt ? "Brand" : "InkFaint");
        UiEn.Foreground = (Brush)FindResource(Ui.Pt ? "InkFaint" : "Brand");
        ToolsNote.Text = Tools.Find() != null
            ? Ui.L("Nothing else to install: Harpia's own build tools came with its installer, each one checked.")
            : Ui.L("Harpia's build tools are missing from its folder. Press Build and Harpia offers to download them again.");
        RefreshMode();   // the versions named on the page move with the tools
        Refresh();       // the free-space line and the folder labels
        // The PC check's lines again in the new language, when asked.
        if (check && runner == null && !updating) RunPcCheck();
        CancelButton.Content = T(UiKey.Cancel);
        BackButton.Content = T(UiKey.Back);
        OpenButton.Content = T(UiKey.OpenFolder);
        PlayText.Text = T(UiKey.Play);
        ShowLog.Content = T(ShowLog.IsChecked == true ? UiKey.HideDetails : UiKey.ShowDetails);
    }

    // ---- Building or downloading an update ------------------------------

    private async void StartBuild(object sender, RoutedEventArgs e)
    {
        // Update, play and builder-update modes end here; only Build mode goes on to start the
        // driver.
        switch (mode)
        {
            case Mode.UpdateGame:
                SaveSettings();
                Updater.UpdateFolder(this, OutPath.Text, updateTarget, false);
                return;
            case Mode.UpToDate:
                finished = OutPath.Text;
                Play(sender, e);   // straight to the game
                return;
            case Mode.UpdateBuilder:
                SaveSettings();
                BuildButton.IsEnabled = false;
                BuildButton.Content = Ui.L("Getting the new builder…");
                // If fetching or starting the new setup fails, the message is shown and the page
                // goes back to its mode.
                try { await Updater.RunLatestSetup(this, []); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message + Ui.L(" You can also download HarpiaBuilder.exe from the releases page."), "Harpia");
                    RefreshMode();
                }
                return;
        }
        SaveSettings();
        var tools = Tools.Find();
        // Without tools, the repair page opens instead of a build.
        if (tools == null)
        {
            ShowProblem(Ui.L("The build tools are not in Harpia's folder."), true);
            return;
        }
        var args = new List<string>();
        // A complete folder pair wins over a chosen file; with neither, nothing starts.
        if (romfs != null && exefs != null)
            args.AddRange(new[] { "--romfs", romfs, "--exefs", exefs });
        else if (chosenNup != null)
            args.AddRange(new[] { "--nup", chosenNup });
        else
            return;
        // For example "--nup D:\game.nup --out C:\Games\Harpia --language" and the game language's
        // code.
        args.AddRange(new[] { "--out", OutPath.Text, "--language", lang.Code });
        Run(tools, args);
    }

    // ---- The build itself --------------------------------------------

    private void MakeRows(bool update = false)
    {
        StageList.Children.Clear();
        rows.Clear();
        // A build drops the download stage, so its rows are numbered 1 to 4; an update shows all
        // five with the update wording.
        var steps = Stages.Where(s => update || s.Key != "download").ToList();
        for (int i = 0; i < steps.Count; i++)
        {
            // The last row is flagged as last.
            var row = new StepRow(i + 1, Ui.L(update ? steps[i].Working : steps[i].Label), i == steps.Count - 1);
            rows[steps[i].Key] = row;
            StageList.Children.Add(row.Root);
        }
        // An update keeps the game files exactly where they are: the .nup
        // of the build is not needed, and saying so saves the question.
        if (update) rows["read"].Small(Ui.L("Your game files are kept: the .nup isn't needed"));
    }

    // Starts the build driver and follows its lines on the build page.
    private void Run(Tools tools, List<string> args, bool keepRows = false)
    {
        // The check would measure the PC while the build loads it, so it stops.
        pcCheck?.Cancel();   // its results no longer match what the build uses

        int? workers;
        // An unreadable speed choice is shown and stops the start before any state changes.
        try { workers = BuildWorkers.Selected(WorkerBox.SelectedItem); }
        catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "Harpia"); return; }

        // An update keeps its rows, including the finished download, and its update flag; a build
        // starts clean.
        if (!keepRows)
        {
            updating = false;
            MakeRows();
            SetStep(1);
            BuildTitle.Text = Ui.L("Building your game");
            UpdateBar.Visibility = Visibility.Collapsed;
            RingBox.Visibility = Visibility.Visible;
        }
        // Every counter goes back to "not known yet", so the previous run's numbers cannot appear.
        log.Clear();
        Log.Clear();
        current = null;
        finished = "";
        compiled = 0;
        filesDone = filesOf = 0;
        filesChanged = -1;
        filesCompiled = 0;
        compileEta = -1;
        thisCompile = 0;
        previousTotal = -1;
        ShowPage(BuildPage);
        CancelButton.Visibility = Visibility.Visible;
        // An update starts at read's position (0.04), since the download part of the bar is
        // already done.
        SetProgress(updating ? Weight["read"].From : 0);
        elapsed.Restart();
        compileClock.Reset();
        clock.Start();
        Tick();

        // A build files folder the player chose goes to the driver too.
        if (Storage.WorkChosen && !args.Contains("--work"))
            args.AddRange(new[] { "--work", Storage.Work });
        runner = new Runner(tools, args, workers);
        // The runner's events are raised off the UI thread; BeginInvoke queues each one for the UI
        // thread in the order raised.
        runner.Line += l => Dispatcher.BeginInvoke(new Action(() => Line(l)));
        runner.Finished += f => Dispatcher.BeginInvoke(new Action(() => Ended(f)));
        runner.Start();
    }

    /// <summary>
    /// Empty until the driver reports its compiler count.
    /// </summary>
    private string Compilers => compilers > 0 ? " · " + Ui.F("{0} compilers", compilers) : "";

    private void Line(string line)
    {
        // A new stage closes the previous row, starts its own, restarts the compile clock for
        // compile, and moves the bar to the stage's start.
        if (line.StartsWith("@@stage "))
        {
            string next = line.Split(' ')[1];
            if (current != null && rows.TryGetValue(current, out var done)) done.Done();
            current = next;
            if (rows.TryGetValue(next, out var now)) now.Begin();
            if (next == "compile") compileClock.Restart();
            if (Weight.TryGetValue(next, out var w)) SetProgress(w.From);
        }
        else if (line.StartsWith("@@progress "))
        {
            // line[11..] skips "@@progress "; the invariant culture reads "0.5" with a dot
            // whatever the regional settings. Progress lines are not logged.
            if (double.TryParse(line[11..], NumberStyles.Float, CultureInfo.InvariantCulture, out double f)
                && current != null && Weight.TryGetValue(current, out var w))
            {
                if (current == "compile") compiled = f;
                SetProgress(w.From + w.Width * Math.Clamp(f, 0, 1));
            }
            return;
        }
        else if (line.StartsWith("@@plan ") || line.StartsWith("@@file ")
                 || line.StartsWith("@@eta ") || line.StartsWith("@@times "))
        {
            Number(line);
            return;
        }
        else if (line.StartsWith("@@done "))
        {
            // line[7..] skips "@@done " and leaves the game folder; Ended treats it as success.
            finished = line[7..];
        }
        else
        {
            // Any other line is a message; the files line sets the total and compilers, and each
            // compiled-file line adds one.
            var m = FilesLine.Match(line);
            if (m.Success) { filesOf = int.Parse(m.Groups[1].Value); if (m.Groups[2].Success) compilers = int.Parse(m.Groups[2].Value); }
            else if (FileLine.IsMatch(line)) filesDone++;
        }
        // The plain counts appear only until an @@plan line arrives; after that ChangedFiles
        // writes the row.
        if (current == "compile" && filesChanged < 0 && filesOf > 0 && rows.TryGetValue("compile", out var row))
            row.Small(Ui.F("{0} of {1} files", filesDone, filesOf) + Compilers);
        AddLog(line);
    }

    // What a build's driver prints besides messages: the plan, each file's
    // result and the estimate. Kept out of the log and read into numbers.
    private void Number(string line)
    {
        // Lines whose part count or values do not fit are ignored, since no case matches them.
        var p = line.Split(' ');
        switch (p[0])
        {
            // "@@plan 12 516": 12 files to compile out of 516, resetting the compiled count.
            case "@@plan" when p.Length == 3 && int.TryParse(p[1], out int c) && int.TryParse(p[2], out int all):
                filesChanged = c; filesOf = all; filesCompiled = 0; ChangedFiles();
                break;
            // Only files marked new or again count as compiled.
            case "@@file" when p.Length == 4 && p[3] is "new" or "again":
                filesCompiled++; ChangedFiles();   // every file the driver compiled
                break;
            case "@@eta" when p.Length == 2
                              && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                compileEta = seconds;
                break;
            // The second part is not read; failed parses store 0, which hides both figures.
            case "@@times" when p.Length == 4:
                long.TryParse(p[2], out thisCompile);
                long.TryParse(p[3], out previousTotal);
                break;
        }
    }

    // How many of the planned files are being compiled now, under the bar.
    private void ChangedFiles()
    {
        if (filesChanged < 0 || !rows.TryGetValue("compile", out var row)) return;
        // No changed files says everything is built; a plan changing all files says "3 of 516
        // files"; a partial one says "3 of 12 changed files".
        row.Small(filesChanged == 0 ? Ui.L("Everything is already built")
            : filesChanged >= filesOf ? Ui.F("{0} of {1} files", filesCompiled, filesChanged) + Compilers
            : Ui.F("{0} of {1} changed files", filesCompiled, filesChanged) + Compilers);
    }

    private void AddLog(string line)
    {
        log.AppendLine(line);
        // Past 600,000 characters only the last 400,000 are kept, so trimming happens rarely
        // rather than on every line.
        if (log.Length > 600_000) log.Remove(0, log.Length - 400_000);
        // A hidden log is filled all at once by LogToggled instead of line by line.
        if (Log.Visibility == Visibility.Visible)
        {
            Log.AppendText(line + "\n");
            Log.ScrollToEnd();
        }
    }

    private void SetProgress(double f)
    {
        // The percentage is truncated: 0.999 shows 99%.
        f = Math.Clamp(f, 0, 1);
        RingText.Text = $"{(int)(f * 100)}%";
        UpdateBar.Value = f;
        // An arc that ends where it starts draws nothing, so a full bar is drawn as a whole
        // circle.
        if (f >= 0.999)
        {
            RingArc.Data = new EllipseGeometry(new Point(60, 60), 55, 55);
            return;
        }
        // the ring fills clockwise from the top
        double a = f * 2 * Math.PI;
        // Angle 0 is at the top of the 120-pixel box (centre 60,60, radius 55); for example 0.25
        // gives angle π/2 and an end point of (115, 60).
        var end = new Point(60 + 55 * Math.Sin(a), 60 - 55 * Math.Cos(a));
        var figure = new PathFigure { StartPoint = new Point(60, 5), IsClosed = false };
        // The large-arc flag is needed once more than half is done.
        figure.Segments.Add(new ArcSegment(end, new Size(55, 55), 0, f > 0.5, SweepDirection.Clockwise, true));
        // Below 0.2% nothing is drawn.
        RingArc.Data = f < 0.002 ? null : new PathGeometry(new[] { figure });
    }

    private void Tick()
    {
        // Rows tick even without a driver.
        foreach (var row in rows.Values) row.Tick();
        if (runner == null) return;
        string format = updating ? Ui.L(". Your current game stays as it is until the new one is complete.") : Ui.L(" · your PC stays usable");
        if (current == "compile")
        {
            // The driver's estimate wins; otherwise after 3% of compiling the rest is extrapolated
            // plus a minute: 120 s at 0.25 gives 120 / 0.25 × 0.75 + 60 = 420 s, "About 7 minutes
            // left".
            string left = compileEta >= 0 ? TimeLeft(compileEta)
                : compiled > 0.03 ? TimeLeft(compileClock.Elapsed.TotalSeconds / compiled * (1 - compiled) + 60)
                : Ui.L("Estimating…");
            BuildNote.Text = Ui.F("Compiling {0} · {1}{2}", Clock(compileClock.Elapsed), left, format);
        }
        else
        {
            // Before compiling: the PC check's estimate for the whole build.
            BuildNote.Text = (updating ? Ui.L("Working…") : EstimateMinutes() is { } m ? Ui.F("About {0:0} minutes in all", m) : Ui.L("Estimating…")) + format;
        }
    }

    // Minutes in all, for this PC as the PC check measured it: the
    // full-speed figure when every core compiles.
    private double? EstimateMinutes()
    {
        // Null until a PC report exists.
        if (pcReport == null) return null;
        int? jobs = null;
        try { jobs = BuildWorkers.Selected(WorkerBox.SelectedItem); }
        catch (ArgumentException) { /* unreadable choice: the usual estimate */ }
        // MaxMinutes when the chosen speed uses every core or more; no explicit count, or fewer,
        // uses Minutes.
        return jobs is { } n && n >= Environment.ProcessorCount ? pcReport.MaxMinutes : pcReport.Minutes;
    }

    // One estimate, shown before the build starts and updated with the speed.
    private void ShowEstimate() => AboutText.Text = EstimateMinutes() is { } m ? Ui.F("About {0:0} min", m) : "";

    private void WorkerChanged(object sender, SelectionChangedEventArgs e) => ShowEstimate();

    /// <summary>
    /// 125 s shows "2:05"; minutes keep counting past an hour, so 3,725 s shows "62:05".
    /// </summary>
    private static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    private static string TimeLeft(double seconds)
    {
        // 100 s rounds to 2 minutes, and 5,400 s to 90 minutes, shown as "About 1 h 30 min left".
        if (seconds < 45) return Ui.L("Less than a minute left");
        if (seconds < 90) return Ui.L("About a minute left");
        int minutes = (int)Math.Round(seconds / 60);
        return minutes < 60 ? Ui.F("About {0} minutes left", minutes)
            : Ui.F("About {0} h {1} min left", minutes / 60, minutes % 60);
    }

    private void Ended(string? failure)
    {
        clock.Stop();
        elapsed.Stop();
        runner = null;
        // A reported game folder means success whatever the failure text; an exact "cancelled"
        // returns to the files page; anything else marks the current row stopped and shows the
        // problem.
        if (finished.Length > 0) { foreach (var r in rows.Values) r.Done(); SetProgress(1); ShowReady(); }
        else if (failure == "cancelled") { updating = false; SetStep(0); ShowPage(FilesPage); Refresh(); }
        else
        {
            if (current != null && rows.TryGetValue(current, out var row)) row.Stopped();
            // A failure that mentions the antivirus gets the tools advice and Repair.
            ShowProblem(failure ?? Ui.L("The build tools stopped without saying why."),
                failure?.Contains("antivirus", StringComparison.OrdinalIgnoreCase) == true);
        }
    }

    private void LogToggled(object sender, RoutedEventArgs e)
    {
        bool show = ShowLog.IsChecked == true;
        // The log and the step card take turns in the same place.
        Log.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        StepCard.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        ShowLog.Content = T(show ? UiKey.HideDetails : UiKey.ShowDetails);
        if (show) { Log.Text = log.ToString(); Log.ScrollToEnd(); }
    }

    // The download token, ending with any step (build, update, problem).
    private CancellationTokenSource? download;

    private void CancelBuild(object sender, RoutedEventArgs e)
    {
        // Cancels whichever is running: the update download or the driver.
        download?.Cancel();
        runner?.Cancel();
    }

    private void ShowReady()
    {
        SetStep(2);
        // Each line is worded for either a build or an update.
        ReadyTitle.Text = updating ? Ui.L("Your game is updated") : Ui.L("Your game is ready");
        string inThis = thisCompile > 0 ? Ui.F(" (compiled in {0})", Span(TimeSpan.FromSeconds(thisCompile))) : "";
        ReadyNote.Text = Ui.F(updating ? "Updated in {0}{1}{2} · {3}" : "Built in {0}{1}{2} · {3}", Span(elapsed.Elapsed), inThis, Against(elapsed.Elapsed), finished);
        // A fresh build makes the shortcuts the ticks ask for; an update sets the ticks from the
        // links that exist and only repoints them. Previews make no shortcuts.
        if (!updating && Environment.GetEnvironmentVariable("HARPIA_UI_PREVIEW") == null)
            Finder.Shortcuts(finished, DesktopTick.IsChecked == true, StartTick.IsChecked == true);
        else if (updating && Environment.GetEnvironmentVariable("HARPIA_UI_PREVIEW") == null)
        {
            // update keeps the player's own shortcuts as they are; only where
            // they point changes
            DesktopTick.IsChecked = File.Exists(Finder.DesktopLink);
            StartTick.IsChecked = File.Exists(Finder.StartLink);
            Finder.RefreshShortcuts(finished);
        }
        if (Finder.ShortcutError != null)
            AddLog("shortcut not made: " + Finder.ShortcutError);
        RefreshDlss();     // the DLSS button names the folder this build ended in
        ShowPage(ReadyPage);
        // Measured in the background and not awaited, so the ready page shows at once.
        ShowStorageUse();
    }

    // ---- Storage managed by Harpia Builder and freeing it ---------------

    private async Task ShowStorageUse()
    {
        StorageRow.Visibility = Visibility.Collapsed;
        var (total, removable) = await Task.Run(Storage.Measure);
        // Under 100 MB (100 << 20 = 104,857,600 bytes) in all, the storage row stays hidden.
        if (total < 100 << 20) return;   // too small to matter
        StorageNote.Text = removable >= 100 << 20
            ? Ui.F("Harpia Builder keeps {0} on this PC ({1}). {2} of it only makes the next update quicker and can be freed: your game keeps playing, and the next update then takes about as long as this build.",
                Storage.Gb(total), Storage.Base, Storage.Gb(removable))
            : Ui.F("Harpia Builder keeps {0} on this PC ({1}): the builder itself.",
                Storage.Gb(total), Storage.Base);
        // The free button appears only when at least 100 MB can be removed.
        FreeButton.Visibility = removable >= 100 << 20 ? Visibility.Visible : Visibility.Collapsed;
        FreeButton.IsEnabled = true;
        FreeButton.Content = Ui.L("Free up space");
        StorageRow.Visibility = Visibility.Visible;
    }

    private async void FreeSpace(object sender, RoutedEventArgs e)
    {
        FreeButton.IsEnabled = false;
        FreeButton.Content = Ui.L("Freeing…");
        // Free returns the bytes it could not delete; the row is measured again before the note
        // about them is added.
        long left = await Task.Run(Storage.Free);
        await ShowStorageUse();
        if (left >= 100 << 20)
            StorageNote.Text += Ui.F(" ({0} could not be deleted: a file is in use. Close the game and the builder, and delete the folder's contents by hand.)", Storage.Gb(left));
    }

    private void ShowStorage(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Storage.Base + "\"") { UseShellExecute = true });

    // The ticks make or remove the shortcuts for the game just built.
    private void ShortcutsChanged(object sender, RoutedEventArgs e)
    {
        // Only once a build has finished, since the shortcuts point at its folder.
        if (finished.Length > 0)
            Finder.Shortcuts(finished, DesktopTick.IsChecked == true, StartTick.IsChecked == true);
    }

    private static string Span(TimeSpan t)
        => t.TotalHours >= 1 ? Ui.F("{0} h {1} min", (int)t.TotalHours, t.Minutes)
            : t.TotalMinutes >= 1 ? Ui.F("{0} minutes", (int)t.TotalMinutes) : Ui.F("{0} seconds", t.Seconds);

    // How long the last build took, beside how long this one took.
    private string Against(TimeSpan now)
    {
        // Empty when no earlier time is known.
        if (previousTotal <= 0) return "";
        var was = TimeSpan.FromSeconds(previousTotal);
        double diff = was.TotalSeconds - now.TotalSeconds;
        // Within 30 seconds the two count as the same; a last build of 1,200 s against 900 s now
        // gives "5 minutes faster".
        string verdict = Math.Abs(diff) < 30 ? Ui.L("about the same")
            : diff > 0 ? Ui.F("{0} faster", Span(TimeSpan.FromSeconds(diff)))
            : Ui.F("{0} slower", Span(TimeSpan.FromSeconds(-diff)));
        return Ui.F(" · last time {0} ({1})", Span(was), verdict);
    }

    private void OpenFolder(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + finished + "\"") { UseShellExecute = true });

    private void Play(object sender, RoutedEventArgs e)
    {
        StartGame(finished);
        // The builder stays open, minimized, after starting the game.
        WindowState = WindowState.Minimized;
    }

    // ---- Problems -------------------------------------------------------

    private static bool NeedsBuildTools(string why)
        => new[] { "Visual Studio", "Windows SDK", "Build Tools", "vcvars", "stdio.h", "windows.h" }
            .Any(k => why.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Three layouts: tools removed (antivirus steps and Repair), the C++ compiler missing (install
    /// steps), or the bare message.
    /// </summary>
    internal void ShowProblem(string why, bool tools)
    {
        lastFailure = why;
        problemIsTools = tools;
        ProblemSteps.Children.Clear();
        // The subtitle says whether the current game was left as it was or the folder untouched.
        ProblemSub.Text = updating ? Ui.L("Your current game is unchanged and still plays.") : Ui.L("Nothing was changed in your game folder.");
        if (tools)
        {
            ProblemTitle.Text = Ui.L("The build tools need repairing");
            ProblemHead.Text = Ui.L("Your antivirus removed part of the build tools");
            ProblemText.Text = why + "\n\n" + Ui.L("Antivirus programs sometimes flag unsigned developer tools by mistake.");
            // The exclusion step names the builder's own local data folder.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HarpiaBuilder");
            foreach (var (n, line) in new[] { (1, Ui.L("Open Windows Security → Protection history, and restore the removed files.")),
                (2, Ui.F("Or add {0} to its exclusions.", folder)),
                (3, Ui.L("Then press Repair: Harpia downloads the tools again from their official releases and checks each one.")) })
                ProblemSteps.Children.Add(new TextBlock { Text = $"{n}.  {line}", Style = (Style)FindResource("Note"), FontSize = 14, Margin = new Thickness(0, 6, 0, 0) });
        }
        else if (NeedsBuildTools(why))
        {
            ProblemTitle.Text = Ui.L("The build stopped");
            ProblemHead.Text = Ui.L("Visual Studio Build Tools or the Windows SDK is missing");
            ProblemText.Text = Ui.L("Harpia compiles the game with Microsoft's C++ compiler, which Microsoft does not allow to be bundled.") + "\n\n" + why;
            foreach (var (n, line) in new[] { (1, Ui.L("Install Visual Studio Build Tools: visualstudio.microsoft.com/downloads (Tools for Visual Studio).")),
                (2, Ui.L("In its installer, choose \"Desktop development with C++\" and keep the Windows SDK it selects.")),
                (3, Ui.L("Then press Build again: nothing needs to be downloaded twice.")) })
                ProblemSteps.Children.Add(new TextBlock { Text = $"{n}.  {line}", Style = (Style)FindResource("Note"), FontSize = 14, Margin = new Thickness(0, 6, 0, 0) });
        }
        else
        {
            ProblemTitle.Text = updating ? Ui.L("The update stopped") : Ui.L("The build stopped");
            ProblemHead.Text = Ui.L("What went wrong");
            ProblemText.Text = why;
        }
        RepairButton.Visibility = tools ? Visibility.Visible : Visibility.Collapsed;
        ProblemDetails.Content = Ui.L("Show details");
        // The step pill is hidden during an update, so only a build moves it back to Build.
        if (!updating) SetStep(1);
        ShowPage(ProblemPage);
    }

    // The log's last 80 lines, in place of the advice.
    private void ProblemShowDetails(object sender, RoutedEventArgs e)
    {
        // The last 80 lines of the log replace the advice steps.
        string[] lines = log.ToString().Split('\n');
        ProblemSteps.Children.Clear();
        ProblemSteps.Children.Add(new TextBox
        {
            Text = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 80))),
            IsReadOnly = true, FontFamily = (FontFamily)FindResource("Mono"), FontSize = 11,
            Foreground = (Brush)FindResource("InkSoft"), Background = new SolidColorBrush(Color.FromArgb(51, 0, 0, 0)),
            BorderThickness = new Thickness(0), Padding = new Thickness(8),
            TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
    }

    private void CopyForReport(object sender, RoutedEventArgs e)
    {
        string[] lines = log.ToString().Split('\n');
        // The header gives the tools version, or "(source)" when no tools are found, then the
        // problem title with the failure and the last 200 log lines.
        string report = $"Harpia Builder {Tools.Find()?.Version ?? "(source)"} on Windows {Environment.OSVersion.Version}\n" +
                        $"{ProblemTitle.Text}: {lastFailure}\n\n" +
                        string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 200)));
        // A clipboard that cannot be opened leaves the button unchanged.
        try { Clipboard.SetText(report); CopyReport.Content = Ui.L("Copied"); } catch (Exception) { /* clipboard busy */ }
    }

    private void Back(object sender, RoutedEventArgs e)
    {
        // Clearing the flag lets RefreshMode paint the files page again, since it does nothing
        // during an update.
        updating = false;   // a stopped update is over: the page shows its mode again
        SetStep(0);
        ShowPage(FilesPage);
        Refresh();
    }

    // Runs Setup again, which downloads and checks the build tools; without
    // it, the releases page opens.
    private void Repair(object sender, RoutedEventArgs e)
    {
        // Setup beside the builder runs with --repair, and the builder closes; without Setup the
        // releases page opens in the browser.
        string setup = Path.Combine(AppContext.BaseDirectory, "HarpiaBuilder-Setup.exe");
        if (File.Exists(setup))
        {
            Process.Start(new ProcessStartInfo(setup, "--repair") { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
            Application.Current.Shutdown();
            return;
        }
        Process.Start(new ProcessStartInfo("https://github.com/example-dev/HarpiaBr/releases/latest") { UseShellExecute = true });
    }

    // ---- Updating the game: the same builder, down to the diff ---------

    public void BeginUpdate(string folder, string tag)
    {
        // Called by Updater: the build page switches to update form with its five rows, the linear
        // bar instead of the ring, and the download row started.
        updating = true;
        OutPath.Text = folder;
        // The version chip names what the folder holds now and what it
        // becomes.
        finished = "";
        string target = tag ?? Ui.L("the latest version");
        // The current version comes from the folder, or from the builder when the folder has no
        // version; when it equals the target the chip shows only the target.
        string? installed = GameVersion(folder) ?? Tools.Find()?.Version;
        StepPill.Visibility = Visibility.Collapsed;
        VersionChip.Visibility = Visibility.Visible;
        VersionChipText.Text = installed != null && installed != target ? $"{installed} → {target}" : target;
        // Fresh rows, so nothing from an earlier run remains.
        MakeRows(true);                        // fresh: no leftovers from before
        BuildTitle.Text = Ui.L("Updating your game");
        BuildNote.Text = Ui.L("Getting the update…");
        RingBox.Visibility = Visibility.Collapsed;
        UpdateBar.Visibility = Visibility.Visible;
        SetProgress(0);
        rows["download"].Begin();
        CancelButton.Visibility = Visibility.Visible;
        ShowPage(BuildPage);
    }

    // The download drives the same steps list, like the build's setup stage.
    public CancellationToken DownloadToken => (download = new()).Token;

    public void DownloadProgress(double f)
    {
        rows.GetValueOrDefault("download")?.Small($"{(int)(f * 100)}%");
        // The download fills the first 4% of the bar: half done sets 0.02 and shows "50%".
        SetProgress(Weight["download"].Width * f);
    }

    /// <summary>
    /// Each update message goes to the log and under the download row.
    /// </summary>
    public void Note(string line) { AddLog(line); rows.GetValueOrDefault("download")?.Small(line); }

    public void DownloadFailed(string why)
    {
        // Clearing the source first means a later cancel has nothing left to cancel.
        download = null;
        rows.GetValueOrDefault("download")?.Stopped();
        ShowProblem(why, false);
        ProblemTitle.Text = Ui.L("The update could not be downloaded");
    }

    // The downloaded builder takes over and compiles only what changed.
    internal void UpdateBuild(Tools tools, string folder)
    {
        download = null;
        // The download row closes with its note, then the driver runs with --update in the same
        // rows.
        if (rows.TryGetValue("download", out var row)) { row.Done(); row.Small(Ui.L("Build tools checked")); }
        Run(tools, new List<string> { "--update", folder }, true);
    }

    // ---- Window ------------------------------------------------------

    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        // The question is asked only while a driver runs; answering anything but Yes keeps the
        // window open.
        if (runner != null
            && MessageBox.Show(this, T(UiKey.CloseQuestion), "Harpia", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        // The PC check and the driver are cancelled before the window closes.
        pcCheck?.Cancel();
        runner?.Cancel();
        Close();
    }
}
