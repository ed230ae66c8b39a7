using System.IO;
using Xunit;

namespace HarpiaBuilder.Tests;

// Storage keeps its folders under %LOCALAPPDATA% (XDG_DATA_HOME on Linux):
// each test points that at a temporary folder of its own.
public sealed class StorageTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("harpia-storage-").FullName;

    public StorageTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // Both variables are set so that Base lands in the temporary folder on Windows and on
        // Linux alike.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    static string Write(string folder, string name, int bytes)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void MoveWorkMovesTheBuildFilesAndBackToTheDefault()
    {
        string home = Storage.Work;
        Assert.StartsWith(Storage.Base, home);
        Write(home, "obj/a.o", 10);
        string picked = Path.Combine(root, "picked");

        Storage.MoveWork(picked);
        Assert.True(Storage.WorkChosen);
        Assert.Equal(picked, Storage.Work);
        Assert.True(File.Exists(Path.Combine(picked, "obj/a.o")));
        Assert.False(Directory.Exists(home));

        Storage.MoveWork(null);
        Assert.False(Storage.WorkChosen);
        Assert.Equal(home, Storage.Work);
        Assert.True(File.Exists(Path.Combine(home, "obj/a.o")));
        Assert.False(Directory.Exists(picked));
    }

    [Fact]
    public void ARefusedFolderLeavesTheOldChoice()
    {
        string picked = Path.Combine(root, "picked");
        Storage.MoveWork(picked);
        Write(picked, "a.o", 10);
        string blocker = Write(root, "blocker", 1);

        // blocker is a file, so no folder can be created beneath it and the move must fail.
        Assert.ThrowsAny<IOException>(() => Storage.MoveWork(Path.Combine(blocker, "work")));
        // A folder inside the current choice is refused as well; after both refusals, Work and its
        // files stay where they were.
        Assert.ThrowsAny<IOException>(() => Storage.MoveWork(Path.Combine(picked, "inside")));
        Assert.Equal(picked, Storage.Work);
        Assert.True(File.Exists(Path.Combine(picked, "a.o")));
    }

    [Fact]
    public void MeasureCountsTheBuildFilesApart()
    {
        Write(Storage.Base, "builder-settings.json", 100);
        Write(Storage.Work, "a.o", 1000);
        // The pair is (total, build files): 100 bytes of settings plus 1000 bytes of a.o gives
        // 1100 in all, of which 1000 are build files.
        Assert.Equal((1100L, 1000L), Storage.Measure());

        // Outside Base, the build files still count once in the total.
        Storage.MoveWork(Path.Combine(root, "picked"));
        // Base is measured rather than assumed to be 100 bytes, so the check holds whatever Base
        // holds after the move.
        long builder = new DirectoryInfo(Storage.Base).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        Assert.Equal((builder + 1000, 1000L), Storage.Measure());
    }

    [Fact]
    public void FreeEmptiesOnlyTheBuildFiles()
    {
        string settings = Write(Storage.Base, "builder-settings.json", 100);
        Write(Storage.Work, "a.o", 1000);
        // A nested file checks that emptying reaches subfolders, not just the top level.
        Write(Storage.Work, "deep/er/b.o", 1000);

        Assert.Equal(0, Storage.Free());
        Assert.Empty(Directory.GetFileSystemEntries(Storage.Work));
        Assert.True(File.Exists(settings));
    }
}
