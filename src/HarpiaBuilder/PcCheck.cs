/*
 * Inspects the local machine and judges whether it can run the build. Run gathers each fact in
 * turn: processor details from the registry and a PowerShell CIM query, a timed arithmetic loop,
 * physical memory from kernel32, a timed probe file on the work drive, and a Vulkan query. It also
 * asks the build tools to check themselves. Each result becomes a labelled Item whose Ok is pass,
 * fail or no verdict. These flags, a recommended job count and projected minutes are folded into a
 * three-way verdict. Cancellation escapes from the CPU and disk timings, while query failures
 * become "unknown" values.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace HarpiaBuilder;

// Checks the machine before anything is downloaded: processor, memory, build drive, graphics card
// and build tools. The build needs about 60 GB on the work drive. Build times are projected from a
// reference machine's multi-thread CPU score and the minutes it took under the automatic tune and
// at the maximum, scaled by this machine's score.
internal static class PcCheck
{
    /// <summary>
    /// 60 × 2^30 = 64,424,509,440 bytes, compared against the drive's available free space in Run.
    /// </summary>
    const long NeededWorkBytes = 60L << 30;
    /// <summary>
    /// Minutes scale inversely with the multi-thread score: a machine scoring 32400 projects 21.4 ×
    /// 16200 / 32400 = 10.7 minutes automatic and 8.1 at maximum.
    /// </summary>
    const double RefMultiScore = 16200;
    const double RefAutoMinutes = 21.4;
    const double RefMaxMinutes = 16.2;

    /// <summary>
    /// The struct's Length must hold its own size before the call, which Memory sets.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx m);

    // The graphics-card query: Vulkan 1.3 comes from the device's API version, mesh shaders
    // from the VK_EXT_mesh_shader device extension. If the library fails to load, the check
    // reports unknown.
    [DllImport("vulkan-1.dll", CallingConvention = CallingConvention.Winapi)]
    static extern int vkCreateInstance(ref InstanceInfo info, nint alloc, out nint instance);
    [DllImport("vulkan-1.dll", CallingConvention = CallingConvention.Winapi)]
    static extern void vkDestroyInstance(nint instance, nint alloc);
    [DllImport("vulkan-1.dll", CallingConvention = CallingConvention.Winapi)]
    static extern int vkEnumeratePhysicalDevices(nint instance, ref uint count, [Out] nint[]? devices);
    [DllImport("vulkan-1.dll", CallingConvention = CallingConvention.Winapi)]
    static extern void vkGetPhysicalDeviceProperties(nint device, [Out] byte[] properties);
    /// <summary>
    /// Each returned entry is 260 bytes: a 256-byte name followed by a 4-byte spec version.
    /// </summary>
    [DllImport("vulkan-1.dll", CallingConvention = CallingConvention.Winapi)]
    static extern int vkEnumerateDeviceExtensionProperties(nint device, nint layer, ref uint count, [Out] byte[]? properties);

    /// <summary>
    /// Measurements run one after another, so the report takes several seconds. Each Item's Ok is
    /// true for pass, false for fail, and null when no verdict is given.
    /// </summary>
    public static async Task<Report> Run(string workFolder, Tools? tools, CancellationToken token)
    {
        var items = new List<Item>();

        // If the PowerShell query fails, Wmi returns "unknown" strings and zero cores rather than
        // throwing.
        var (cpu, cores, gpuName, driver, diskKind, gpus) = await Task.Run(() => Wmi(workFolder), token);
        int threads = Environment.ProcessorCount;
        items.Add(new Item(Ui.L("Processor"), $"{cpu} · {(cores > 0 ? cores.ToString() : Ui.L("unknown"))} {Ui.L("cores")} · {threads} threads",
            threads >= 4));

        // Blocks a pool thread for about 1.5 s single-threaded, then about 1.5 s on all threads.
        var (single, multi) = await Task.Run(() => CpuScore(token), token);
        items.Add(new Item(Ui.L("CPU speed"),
            Ui.F("{0:0} single · {1:0} all threads (points)", single, multi), null));

        var (total, free) = Memory();
        // Dividing by 2^30 gives GB. The pass threshold uses total memory, while free memory
        // drives the job count below.
        items.Add(new Item(Ui.L("Memory"), Ui.F("{0:0.0} GB total · {1:0.0} GB free", total / 1073741824.0, free / 1073741824.0),
            total >= 12L << 30));

        // For "D:\work" the root is "D:\". The folder itself is the fallback when no root can be
        // taken.
        string root = Path.GetPathRoot(Path.GetFullPath(workFolder)) ?? workFolder;
        long diskFree = -1;
        // If DriveInfo throws, diskFree stays -1, so the item shows "?" and gets no verdict
        // instead of failing.
        try { diskFree = new DriveInfo(root).AvailableFreeSpace; } catch { }
        var (writeMBs, readMBs, randomReads) = await Task.Run(() => DiskSpeed(workFolder, token), token);
        // Shifting by 30 truncates to whole GB, so 59.9 GB shows as 59.
        items.Add(new Item(Ui.L("Build drive"), Ui.F("{0} · {1} · {2} GB free (needs 60)", root.TrimEnd('\\'), diskKind, diskFree >= 0 ? (diskFree >> 30).ToString() : "?"),
            diskFree >= 0 ? diskFree >= NeededWorkBytes : null));
        items.Add(new Item(Ui.L("Drive speed"),
            writeMBs > 0 ? Ui.F("write {0:0} MB/s · read {1:0} MB/s · {2:0} random reads/s", writeMBs, readMBs, randomReads) : Ui.L("unknown"),
            writeMBs > 0 ? writeMBs >= 100 : null));

        var (vulkan13, meshShader, vkDevice) = Vulkan();
        // WMI's default card is the one with the most AdapterRAM, which may differ from the card
        // Vulkan picked, so the driver is taken from the WMI entry whose name matches. When
        // nothing matches, the default tuple has a null name and the pattern fails, leaving driver
        // unchanged.
        if (gpus.FirstOrDefault(g => vkDevice != null && g.name.Equals(vkDevice, StringComparison.OrdinalIgnoreCase)) is { name: not null } hit)
            driver = hit.driver;
        items.Add(new Item(Ui.L("Graphics card"), $"{vkDevice ?? gpuName} · {Ui.L("driver")} {driver}", null));
        items.Add(new Item("Vulkan 1.3 / mesh shaders",
            vulkan13 is not null ? ((vulkan13.Value ? "✓" : "✗") + " Vulkan 1.3 · " + (meshShader!.Value ? "✓" : "✗") + " mesh shaders") : Ui.L("unknown"),
            vulkan13 is not null ? vulkan13.Value && meshShader!.Value : null));

        // Without tools the check fails outright; otherwise the tools' own success flag and
        // message are used.
        var (toolOk, toolMessage) = tools is null
            ? (false, Ui.L("The build tools are not in Harpia's folder."))
            : await Runner.Check(tools, ["--check-pc"]);
        items.Add(new Item(Ui.L("Compiler and Windows SDK"), toolOk ? Ui.L("found") : toolMessage, toolOk));

        // Recommended parallel jobs: one job per ~1.5 GB of free memory after keeping 1.5 GB back,
        // at least one and no more than the thread count.
        int recJobs = Math.Clamp((int)((free / (1024.0 * 1024) - 1536) / 1500), 1, threads);

        // Projected minutes at the two tunes, scaled off the reference machine (see the
        // constants above). Null when the CPU score could not be measured.
        double? autoMinutes = multi <= 0 ? null : RefAutoMinutes * RefMultiScore / multi;
        // A score of 8100 projects 16.2 × 16200 / 8100 = 32.4 minutes at maximum and 42.8
        // automatic.
        double? maxMinutes = multi <= 0 ? null : RefMaxMinutes * RefMultiScore / multi;

        // Failing any of four items (graphics API, tools, drive space, memory) gives false. The
        // Vulkan label is compared unlocalized because it is added as a literal. Any other
        // failure, an HDD, or fewer than 4 jobs gives null. For example, 6 GB free is 6144 MB, and
        // (6144 − 1536) / 1500 = 3.07 gives 3 jobs, so the verdict is slow; 8 GB free gives 4
        // jobs.
        bool? canBuild = items.Any(i => i.Ok is false && (i.Label == "Vulkan 1.3 / mesh shaders" || i.Label == Ui.L("Compiler and Windows SDK") || i.Label == Ui.L("Build drive") || i.Label == Ui.L("Memory"))) ? false
            : items.Any(i => i.Ok is false) || diskKind.Contains("HDD") || recJobs < 4 ? null
            : true;
        string verdict = canBuild == false ? Ui.L("Won't work on this PC: fix the item marked ✗ first.")
            : canBuild == null ? Ui.L("Will compile, but slowly.")
            : Ui.L("Compiles fine on this PC.");
        // Both projections come from the same score, so they are present together or not at all.
        if (autoMinutes is { } auto && maxMinutes is { } max) verdict += " " + Ui.F("Automatic: about {0:0} min · Maximum: about {1:0} min.", auto, max);

        // The GPU name prefers Vulkan's device name over the WMI default card.
        return new Report(items, verdict, canBuild, recJobs, autoMinutes, maxMinutes, vkDevice ?? gpuName);
    }

    // CPU score: a ~1.5s run of a shift-xor-multiply loop per thread, counted against the clock.
    // Single-thread is a build's link step and serial TUs; multi-thread is compile throughput.
    static (double single, double multi) CpuScore(CancellationToken token)
    {
        // The score is millions of loop iterations per second. For example, 30 million iterations
        // in 1.5 s scores 20.
        var sw = Stopwatch.StartNew();
        double single = RunBenchmarkLoop(sw, token) / sw.Elapsed.TotalSeconds / 1e6;
        // A cancel during the first loop ends it early; this line then throws before the parallel
        // run starts.
        token.ThrowIfCancellationRequested();
        long all = 0;
        // One stopwatch is shared by all threads, so each stops at the same 1.5 s mark on that
        // clock.
        var sw2 = Stopwatch.StartNew();
        Parallel.For(0, Environment.ProcessorCount, new ParallelOptions { CancellationToken = token },
            _ => { Interlocked.Add(ref all, RunBenchmarkLoop(sw2, token)); });
        return (single, all / sw2.Elapsed.TotalSeconds / 1e6);
    }

    /// <summary>
    /// The clock and token are checked only between batches of 100000 iterations, so the count is
    /// always a multiple of 100000. The run can overshoot 1.5 s by up to one batch.
    /// </summary>
    internal static long RunBenchmarkLoop(Stopwatch w, CancellationToken t)
    {
        ulong x = 0x9E3779B97F4A7C15; long n = 0;
        while (w.ElapsedMilliseconds < 1500 && !t.IsCancellationRequested)
        { for (int i = 0; i < 100000; i++) { x = (x ^ x >> 31) * 0xBF58476D1CE4E5B9 + (ulong)i; } n += 100000; }
        // Making the return depend on x keeps the loop's result in use.
        return x == 42 ? n + 1 : n;
    }

    public static (long total, long free) Memory()
    {
        // Length is set before the call. On failure both values are 0, which fails the memory
        // item, makes canBuild false and clamps the job count to 1.
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref m) ? ((long)m.TotalPhys, (long)m.AvailPhys) : (0, 0);
    }

    // Sequential write and read of 256 MB, plus 2000 random 4 KB reads within that file
    // (the OS file cache can still answer). Drives under 100 MB/s sequential write are
    // marked as too slow.
    static (double write, double read, double random) DiskSpeed(string folder, CancellationToken token)
    {
        string? probe = null;
        try
        {
            // The probe file is written inside the work folder, so the folder must exist first.
            Directory.CreateDirectory(folder);
            probe = Path.Combine(folder, $"harpia-pc-check-{Guid.NewGuid():N}.tmp");
            // A 4 MB buffer written 64 times makes the 256 MB that the rate calculations divide
            // by.
            var buf = new byte[4 << 20];
            new Random(1).NextBytes(buf);
            var sw = Stopwatch.StartNew();
            // CreateNew refuses an existing file, and the GUID name keeps it unique. WriteThrough
            // asks for writes to go to the drive instead of waiting in the cache.
            using (var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough))
                for (int i = 0; i < 64; i++) { token.ThrowIfCancellationRequested(); fs.Write(buf); }
            double write = 256 / sw.Elapsed.TotalSeconds;
            var sw2 = Stopwatch.StartNew();
            using (var fs = new FileStream(probe, FileMode.Open, FileAccess.Read, FileShare.None, 1 << 20, FileOptions.SequentialScan))
                while (fs.Read(buf) > 0) token.ThrowIfCancellationRequested();
            double read = 256 / sw2.Elapsed.TotalSeconds;
            // 65536 blocks × 4096 bytes span exactly the 256 MB file, so every offset leaves a
            // full block for ReadExactly.
            var rng = new Random(2); var buf4 = new byte[4096];
            var sw3 = Stopwatch.StartNew();
            using (var fs = new FileStream(probe, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.RandomAccess))
                for (int i = 0; i < 2000; i++)
                { token.ThrowIfCancellationRequested(); fs.Position = rng.Next(0, 65536) * 4096L; fs.ReadExactly(buf4); }
            // Any error other than cancellation returns zeros, which Run shows as unknown speed.
            // The probe file is deleted whether the measurement succeeds or not.
            return (write, read, 2000 / sw3.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException) { throw; }
        catch { return (0, 0, 0); }
        finally { try { if (probe is not null) File.Delete(probe); } catch { } }
    }

    // One PowerShell/WMI round-trip for the core count, the graphics cards and the build drive's
    // media and bus type; the processor name comes from the registry. The bus type tells NVMe from SATA.
    static (string cpu, int cores, string gpu, string driver, string diskKind, List<(string name, string driver)> gpus) Wmi(string folder)
    {
        // GetValue gives null when the key is missing, which later becomes "unknown".
        string? cpu = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string;
        // Takes the drive letter, for example "D" from "D:\". The partition lookup in the script
        // uses it.
        string drive = (Path.GetPathRoot(Path.GetFullPath(folder)) ?? "C").Substring(0, 1);
        var gpus = new List<(string, string)>();
        // The script chains partition to disk number to physical disk. If any of these fails, $d
        // stays null and media and bus come out as empty strings.
        string ps = "$c=(Get-CimInstance Win32_Processor|Select -First 1).NumberOfCores;$all=@(Get-CimInstance Win32_VideoController);$g=$all|Sort-Object AdapterRAM -Descending|Select -First 1;$d=$null;"
            + "try{$n=(Get-Partition -DriveLetter " + drive + " -ErrorAction Stop|Get-Disk).Number;$d=Get-PhysicalDisk|Where-Object DeviceId -eq \"$n\"|Select -First 1 MediaType,BusType}catch{};"
            + "@{cores=$c;gpu=$g.Name;driver=$g.DriverVersion;media=\"$($d.MediaType)\";bus=\"$($d.BusType)\";"
            + "gpus=@($all|ForEach-Object{@{name=$_.Name;driver=$_.DriverVersion}})}|ConvertTo-Json -Compress -Depth 3";
        try
        {
            // Double quotes inside the script are escaped so the whole script stays one -Command
            // argument.
            var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -Command \"{ps.Replace("\"", "\\\"")}\"")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // Read while waiting, so that a stalled query ends at the limit and not never.
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(20000)) p.Kill(entireProcessTree: true);
            // Result waits for the output stream to close, which follows the exit or the kill.
            string json = output.Result;
            // Empty or partial output makes Parse throw, and the catch returns the fallback
            // values.
            using var doc = JsonDocument.Parse(json);
            int cores = doc.RootElement.TryGetProperty("cores", out var cc) && cc.ValueKind == JsonValueKind.Number ? cc.GetInt32() : 0;
            string media = S("media"), bus = S("bus");
            // NVMe bus wins regardless of media. SSD on SATA gives "SATA SSD". Other combinations,
            // such as media "Unspecified" and bus "USB", are joined as "Unspecified USB".
            string diskKind = bus == "NVMe" ? "NVMe SSD" : media == "SSD" ? bus == "SATA" ? "SATA SSD" : "SSD"
                : media == "HDD" ? "HDD" : (media.Length > 0 || bus.Length > 0) ? (media + " " + bus).Trim() : Ui.L("unknown");
            if (doc.RootElement.TryGetProperty("gpus", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var g in arr.EnumerateArray()) gpus.Add((g.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "", g.TryGetProperty("driver", out var dr) ? dr.GetString() ?? "" : ""));
            return (cpu?.Trim() ?? Ui.L("unknown"), cores, S("gpu"), S("driver"),
                diskKind, gpus);
            // Returns "" for a missing key or a non-string value, such as a JSON null.
            string S(string k) => doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        }
        catch { return (cpu?.Trim() ?? Ui.L("unknown"), 0, Ui.L("unknown"), Ui.L("unknown"), Ui.L("unknown"), gpus); }
    }

    // Returns (vulkan13, meshShader, device) for a discrete GPU if there is one, else for the
    // first device: Vulkan 1.3 from the device's API version and mesh shaders from the
    // VK_EXT_mesh_shader device extension.
    static (bool? vulkan13, bool? meshShader, string? device) Vulkan()
    {
        nint inst = 0;
        // sType 0 and 1 are Vulkan's application-info and instance-create-info structure types.
        var app = new AppInfo { sType = 0, apiVersion = 4206592 /* VK_API_VERSION_1_3 */ };
        // InstanceInfo holds a pointer to the application info, so the info is copied to unmanaged
        // memory that the finally block frees.
        nint appPtr = Marshal.AllocHGlobal(Marshal.SizeOf<AppInfo>());
        try
        {
            Marshal.StructureToPtr(app, appPtr, false);
            var info = new InstanceInfo { sType = 1, pApp = appPtr };
            // Unlike a load failure, a failed create reports false rather than unknown.
            if (vkCreateInstance(ref info, 0, out inst) != 0) return (false, false, null);
            uint n = 0; vkEnumeratePhysicalDevices(inst, ref n, null);
            if (n == 0) return (false, false, null);
            var devs = new nint[n]; vkEnumeratePhysicalDevices(inst, ref n, devs);
            (nint dev, uint api, string name) pick = default;
            foreach (var d in devs)
            {
                // 2048 bytes covers the properties struct. apiVersion sits at offset 0, deviceType
                // at 16, and the 256-byte device name at 20.
                var props = new byte[2048];
                vkGetPhysicalDeviceProperties(d, props);
                uint api = BitConverter.ToUInt32(props, 0);
                int type = BitConverter.ToInt32(props, 16);
                string name = System.Text.Encoding.UTF8.GetString(props, 20, 256).TrimEnd('\0');
                // The first device is taken, then replaced by each discrete device, so with
                // several discrete GPUs the last one wins.
                if (pick.dev == 0 || type == 2 /* discrete */) pick = (d, api, name);
            }
            uint en = 0; vkEnumerateDeviceExtensionProperties(pick.dev, 0, ref en, null);
            var eb = new byte[en * 260];
            vkEnumerateDeviceExtensionProperties(pick.dev, 0, ref en, eb);
            bool meshShader = false;
            for (int i = 0; i < en; i++)
                if (System.Text.Encoding.ASCII.GetString(eb, i * 260, 256).TrimEnd('\0') == "VK_EXT_mesh_shader")
                    meshShader = true;
            // The major version is bits 22 and up, and the minor version is the next 10 bits down.
            // For 4206592 = (1 << 22) | (3 << 12), the major is 1 and the minor is 3, so the
            // result is true; a 1.2 device gives false.
            return (pick.api >> 22 > 1 || (pick.api >> 22 == 1 && ((pick.api >> 12 & 0x3FF) >= 3)), meshShader, pick.name);
        }
        catch { return (null, null, null); }
        finally
        {
            // The instance is destroyed only if it was created; the application info is freed
            // either way.
            if (inst != 0) vkDestroyInstance(inst, 0);
            Marshal.FreeHGlobal(appPtr);
        }
    }

    /// <summary>
    /// Field order mirrors Vulkan's VkApplicationInfo, with pointers as nint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct AppInfo { public int sType; public nint pNext, pName; public uint ver; public nint pEngine; public uint engineVer, apiVersion; }
    /// <summary>
    /// Field order mirrors VkInstanceCreateInfo. No layers or extensions are requested.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct InstanceInfo { public int sType; public nint pNext; public uint flags; public nint pApp; public uint layers; public nint ppLayers; public uint exts; public nint ppExts; }

    public sealed record Item(string Label, string Value, bool? Ok);

    /// <summary>
    /// Minutes is the automatic projection, and both projections are null when the CPU score is not
    /// positive.
    /// </summary>
    public sealed record Report(List<Item> Items, string Verdict, bool? CanBuild, int RecommendedJobs,
        double? Minutes, double? MaxMinutes, string Gpu);

    /// <summary>
    /// Mirrors Win32 MEMORYSTATUSEX. Length must be its own size for the call to succeed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatusEx
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
}
