using System.IO;
using System.Runtime.InteropServices;

namespace HarpiaBuilder;

/// <summary>A game file: where it is, the place the list names, its size and when it changed.</summary>
internal sealed record Dump(string Path, string Where, long Size, DateTime Modified);

/// <summary>
/// Finds the game files on this PC, says their size and age, and makes the
/// game's shortcuts.
/// </summary>
internal static class Finder
{
    /// <summary>
    /// The .nup files in Downloads, Desktop, Documents, the home folder and
    /// the top folders of each fixed drive, newest first.
    /// </summary>
    public static List<Dump> FindDumps()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var places = new List<(string Folder, string Where)>
        {
            (Path.Combine(home, "Downloads"), "Downloads"),
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop"),
            (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents"),
            (home, "Home"),
        };
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                string name = drive.Name.TrimEnd('\\');
                places.Add((drive.RootDirectory.FullName, name));
                foreach (string folder in Directory.GetDirectories(drive.RootDirectory.FullName))
                    places.Add((folder, name));
            }
            catch (Exception) { /* a drive that can't be read is skipped */ }
        }

        var found = new Dictionary<string, Dump>(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, where) in places)
        {
            try
            {
                foreach (var file in new DirectoryInfo(folder).GetFiles("*.nup"))
                    found.TryAdd(file.FullName, new Dump(file.FullName, where, file.Length, file.LastWriteTime));
            }
            catch (Exception) { /* a folder that can't be read is skipped */ }
        }
        return found.Values.OrderByDescending(d => d.Modified).ToList();
    }

    public static string Size(long bytes)
        => bytes >= 1L << 30 ? $"{bytes / 1073741824.0:0.0} GB" : $"{Math.Max(1, bytes >> 20)} MB";

    public static string Ago(DateTime modified)
    {
        int days = (DateTime.Today - modified.Date).Days;
        return days <= 0 ? Ui.L("modified today")
            : days == 1 ? Ui.L("modified yesterday")
            : days < 14 ? Ui.F("{0} days ago", days)
            : days < 60 ? Ui.F("{0} weeks ago", days / 7)
            : Ui.F("{0} months ago", days / 30);
    }

    public static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Harpia.lnk");

    public static string StartLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Harpia.lnk");

    // Why the last shortcut could not be made or removed; null when all went well.
    public static string? ShortcutError { get; private set; }

    /// <summary>Makes each ticked shortcut to the game in the folder and deletes each unticked one.</summary>
    public static void Shortcuts(string folder, bool desktop, bool start)
    {
        ShortcutError = null;
        Link(DesktopLink, desktop ? folder : null);
        Link(StartLink, start ? folder : null);
    }

    /// <summary>After an update: the shortcuts that exist point at the folder; none is made.</summary>
    public static void RefreshShortcuts(string folder)
    {
        ShortcutError = null;
        foreach (string link in new[] { DesktopLink, StartLink })
            if (File.Exists(link)) Link(link, folder);
    }

    // A link starts this builder with --launch, which shows the launch page
    // for the folder (MainWindow.LaunchArg); Windows writes .lnk files
    // through its shell's COM object.
    private static void Link(string path, string? folder)
    {
        object? shell = null, link = null;
        try
        {
            if (folder == null)
            {
                File.Delete(path);
                return;
            }
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
            link = ((dynamic)shell).CreateShortcut(path);
            dynamic made = link;
            made.TargetPath = Environment.ProcessPath!;
            made.Arguments = $"--launch \"{folder}\"";
            made.WorkingDirectory = folder;
            string game = MainWindow.GameExe(folder);
            if (File.Exists(game)) made.IconLocation = game + ",0";
            made.Save();
        }
        catch (Exception ex) { ShortcutError = ex.Message; }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }
}
