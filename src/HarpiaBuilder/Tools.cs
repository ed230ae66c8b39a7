using System.IO;

namespace HarpiaBuilder;

// Harpia's build tools, which the installer puts in the tools folder beside
// the program: the build driver and the release tag they build. Uses neither
// WPF nor Ui, so that the tests compile it on Linux.
internal sealed class Tools
{
    // The build driver that Runner starts.
    public string Driver { get; }

    // The release tag these tools build, the same mark as a game folder's.
    public string? Version { get; }

    private Tools(string driver, string? version)
    {
        Driver = driver;
        Version = version;
    }

    // The tools beside the program, or null when the driver isn't there.
    // The stand-in driver has no .exe on Linux, where the tests run it.
    public static Tools? Find()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "tools");
        string driver = Path.Combine(folder, OperatingSystem.IsWindows() ? "harpia-build.exe" : "harpia-build");
        return File.Exists(driver) ? new Tools(driver, ReadVersion(Path.Combine(folder, "harpia_version.txt"))) : null;
    }

    private static string? ReadVersion(string file)
    {
        try
        {
            foreach (string line in File.ReadAllLines(file))
                if (line.StartsWith("version="))
                    return line[8..].Trim() is { Length: > 0 } tag ? tag : null;
        }
        catch (Exception) { /* no version mark */ }
        return null;
    }
}
