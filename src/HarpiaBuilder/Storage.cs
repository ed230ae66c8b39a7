using System.IO;

namespace HarpiaBuilder;

/// <summary>
/// Where the builder keeps itself, its settings, its downloads and the build
/// files, and how much of it can be freed. Uses neither WPF nor Ui, so that
/// the tests compile it on Linux.
/// </summary>
static class Storage
{
    public static string Base => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HarpiaBuilder");

    // The build files folder the player chose, remembered between runs.
    static string ChoicePath => Path.Combine(Base, "work-folder.txt");

    static string? Chosen => File.Exists(ChoicePath) && File.ReadAllText(ChoicePath).Trim() is { Length: > 0 } path
        ? path : null;

    public static bool WorkChosen => Chosen != null;

    public static string Work => Chosen ?? Path.Combine(Base, "work");

    /// <summary>
    /// Moves the build files to the picked folder (null: the default one) and
    /// remembers it. A folder that can't be used throws before anything moves,
    /// and the old choice stays in force.
    /// </summary>
    public static void MoveWork(string? picked)
    {
        string from = Path.GetFullPath(Work);
        string to = Path.GetFullPath(picked ?? Path.Combine(Base, "work"));
        if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            // Moving a folder into itself would delete what it just moved.
            if (to.StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"{to} is inside the build files folder {from}.");
            Directory.CreateDirectory(to);
            string probe = Path.Combine(to, $"harpia-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);

            if (Directory.Exists(from))
            {
                foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(to, Path.GetRelativePath(from, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(file, target, overwrite: true);
                }
                Directory.Delete(from, recursive: true);
            }
        }
        Directory.CreateDirectory(Base);
        if (picked == null) File.Delete(ChoicePath);
        else File.WriteAllText(ChoicePath, to);
    }

    public static string Gb(long bytes) => $"{bytes / 1073741824.0:0.0} GB";

    /// <summary>
    /// The bytes the builder keeps on this PC, and the part of them that only
    /// makes the next update quicker (the build files).
    /// </summary>
    public static (long Total, long Removable) Measure()
    {
        long work = Bytes(Work);
        bool outside = !Path.GetFullPath(Work).StartsWith(Path.GetFullPath(Base) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
        return (Bytes(Base) + (outside ? work : 0), work);
    }

    /// <summary>Deletes the build files; returns the bytes of those in use, which stay.</summary>
    public static long Free()
    {
        if (!Directory.Exists(Work)) return 0;
        long left = 0;
        foreach (var file in new DirectoryInfo(Work).GetFiles("*", SearchOption.AllDirectories))
        {
            try { file.Delete(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { left += file.Length; }
        }
        foreach (string folder in Directory.GetDirectories(Work))
        {
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { /* a file in use */ }
        }
        return left;
    }

    static long Bytes(string folder) => Directory.Exists(folder)
        ? new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Sum(f => f.Length)
        : 0;
}
