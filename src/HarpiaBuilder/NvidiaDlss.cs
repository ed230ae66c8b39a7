using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace HarpiaBuilder;

// NVIDIA DLSS, Frame Generation and Reflex for the game: NVIDIA's official
// Streamline package, pinned to one release and checked by its SHA-256, from
// which only NVIDIA-signed DLLs are copied next to the game's program.
internal static class NvidiaDlss
{
    private const string Release = "https://api.github.com/repos/NVIDIA-RTX/Streamline/releases/tags/v2.14.16";
    // The release's Windows SDK zip; its size is pinned, its SHA-256 is the
    // one GitHub publishes for that asset.
    internal const long Size = 276016170;

    // What the game loads under Vulkan (Streamline's runtime, then NVIDIA's
    // DLSS, Frame Generation and Reflex), and the two licence files that
    // travel with them: all Install copies and all Remove deletes.
    private static readonly string[] Files =
    {
        "sl.interposer.dll", "sl.common.dll", "sl.dlss.dll", "sl.dlss_g.dll", "sl.reflex.dll", "sl.pcl.dll",
        "nvngx_dlss.dll", "nvngx_dlssg.dll", "NvLowLatencyVk.dll",
        "license.txt", "nvidia-rtx-sdks-license.txt",
    };
    private static readonly string[] Dlls = Files[..9];
    private static readonly string[] Licences = Files[9..];

    // Where the downloaded package stays, once checked.
    public static string Zip => Path.Combine(Storage.Base, "streamline-sdk-v2.14.16.zip");

    // The PC check's graphics card is an NVIDIA RTX card.
    public static bool Supported(string? gpu)
        => gpu != null && gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                       && gpu.Contains("RTX", StringComparison.OrdinalIgnoreCase);

    // Downloads the pinned package to a part file and keeps it at Zip only
    // when its size and SHA-256 are the ones GitHub publishes for it.
    public static async Task Fetch(IProgress<double> progress, CancellationToken token)
    {
        if (File.Exists(Zip)) return;   // already here and checked
        // No timeout: a slow line may take long, and Cancel ends it.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HarpiaBuilder");

        string? url = null, digest = null;
        using (var request = new HttpRequestMessage(HttpMethod.Get, Release))
        {
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            using var response = await http.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            foreach (var asset in doc.RootElement.GetProperty("assets").EnumerateArray())
                if (asset.GetProperty("size").GetInt64() == Size)
                {
                    url = asset.GetProperty("browser_download_url").GetString();
                    digest = asset.TryGetProperty("digest", out var d) ? d.GetString() : null;
                }
        }
        if (url == null)
            throw new InvalidOperationException($"NVIDIA's Streamline v2.14.16 release has no package of {Size} bytes.");

        Directory.CreateDirectory(Storage.Base);
        string part = Zip + ".part";
        try
        {
            await Updater.DownloadOnce(http, url, part, Size, token, progress.Report, false);
            // A missing digest is a failed check: the file is never trusted
            // on its size alone.
            bool right = digest != null && digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                         && new FileInfo(part).Length == Size
                         && Convert.ToHexString(await Sha256(part, token)).Equals(digest[7..], StringComparison.OrdinalIgnoreCase);
            if (!right)
                throw new InvalidDataException(Ui.L("The NVIDIA package did not pass the check (its SHA-256 differs). Nothing was installed: the game works without DLSS."));
            File.Move(part, Zip, true);
        }
        catch (Exception)
        {
            File.Delete(part);   // a wrong or half-downloaded package is not kept
            throw;
        }
    }

    // NVIDIA's terms, from the package's two licence files, shown before
    // anything is copied.
    public static string LicenceText()
    {
        using var zip = ZipFile.OpenRead(Zip);
        return string.Join("\n\n", Licences.Select(name =>
        {
            using var reader = new StreamReader(Find(zip, name).Open());
            return name + "\n\n" + reader.ReadToEnd().Trim();
        }));
    }

    // Copies the nine DLLs and the two licence files next to the game's
    // program, only once every DLL is in the package and signed by NVIDIA.
    public static void Install(string folder)
    {
        string target = Target(folder);
        var temp = Directory.CreateTempSubdirectory("HarpiaBuilder-dlss-");
        try
        {
            using (var zip = ZipFile.OpenRead(Zip))
                foreach (string name in Files)
                    Find(zip, name).ExtractToFile(Path.Combine(temp.FullName, name), true);
            foreach (string name in Dlls)
                if (!SignedByNvidia(Path.Combine(temp.FullName, name)))
                    throw new InvalidDataException(Ui.F("{0} is not signed by NVIDIA Corporation. Nothing was installed: the game works without DLSS.", name));
            foreach (string name in Files)
                File.Copy(Path.Combine(temp.FullName, name), Path.Combine(target, name), true);
        }
        finally
        {
            temp.Delete(true);
        }
    }

    // DLSS is on where all nine DLLs are next to the game's program.
    public static bool Installed(string folder)
    {
        string target = Target(folder);
        return Dlls.All(name => File.Exists(Path.Combine(target, name)));
    }

    // Deletes only the eleven files Install copies.
    public static void Remove(string folder)
    {
        string target = Target(folder);
        foreach (string name in Files)
            File.Delete(Path.Combine(target, name));
    }

    // Next to the game's program, in bin when the build put it there.
    private static string Target(string folder) => Path.GetDirectoryName(MainWindow.GameExe(folder))!;

    // The package's layout is not fixed: a file is found by its name, the
    // release build (shortest path, bin/x64/ before bin/x64/development/)
    // first.
    private static ZipArchiveEntry Find(ZipArchive zip, string name)
        => zip.Entries.Where(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
               .OrderBy(e => e.FullName.Length).FirstOrDefault()
           ?? throw new InvalidDataException(Ui.F("{0} is missing from NVIDIA's package.", name));

    private static async Task<byte[]> Sha256(string path, CancellationToken token)
    {
        // read asynchronously: 263 MB would hold up the window otherwise
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        return await SHA256.HashDataAsync(file, token);
    }

    // A valid Authenticode signature (Windows' own check) whose signer is
    // NVIDIA Corporation.
    private static bool SignedByNvidia(string path)
    {
        if (!Trusted(path)) return false;
        try
        {
            // X509CertificateLoader has no way to read a signed file's signer.
#pragma warning disable SYSLIB0057
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            var subject = signer.SubjectName.EnumerateRelativeDistinguishedNames()
                .Where(n => !n.HasMultipleElements)
                .ToLookup(n => n.GetSingleElementType().Value, n => n.GetSingleElementValue());
            return subject["2.5.4.3"].Contains("NVIDIA Corporation")      // CN
                   && subject["2.5.4.10"].Contains("NVIDIA Corporation"); // O
        }
        catch (CryptographicException)
        {
            return false;   // no signer certificate to read
        }
    }

    // WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2, without any UI.
    private static bool Trusted(string path)
    {
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        IntPtr name = Marshal.StringToHGlobalUni(path);
        IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo
            {
                Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = name,
            }, file, false);
            var data = new WinTrustData
            {
                Size = Marshal.SizeOf<WinTrustData>(),
                UIChoice = 2,        // WTD_UI_NONE
                RevocationChecks = 0, // WTD_REVOKE_NONE
                UnionChoice = 1,     // WTD_CHOICE_FILE
                File = file,
            };
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UIChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UIContext;
        public IntPtr SignatureSettings;
    }
}
