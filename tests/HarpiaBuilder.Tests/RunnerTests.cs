using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace HarpiaBuilder.Tests;

// Runner against the stand-in driver that the build puts in the tests' tools
// folder, found by Tools.Find() as the program finds it. Every test has its
// own work and game folders, never the real %LOCALAPPDATA%.
public sealed class RunnerTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("harpia-runner-").FullName;
    readonly Tools tools = Tools.Find() ?? throw new InvalidOperationException("No driver in the tests' tools folder.");

    string Work => Path.Combine(root, "work");
    string Game => Path.Combine(root, "game");

    public void Dispose() => Directory.Delete(root, recursive: true);

    // A .nup as the stand-in reads it: a zip of romfs/… and exefs/main.
    string Nup(int files, bool main = true)
    {
        string path = Path.Combine(root, Path.GetRandomFileName() + ".nup");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        for (int i = 0; i < files; i++) Put(zip, $"romfs/data/file{i}.bin", $"content {i}");
        if (main) Put(zip, "exefs/main", "main");
        return path;
    }

    static void Put(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name).Open());
        w.Write(text);
    }

    // A run through Runner with two workers: its lines and what Finished said.
    async Task<(List<string> Lines, string? Failure)> Run(List<string> args, Action<Runner, string>? onLine = null)
    {
        var lines = new List<string>();
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var runner = new Runner(tools, args, 2);
        runner.Line += l => { lines.Add(l); onLine?.Invoke(runner, l); };
        runner.Finished += f => done.SetResult(f);
        runner.Start();
        return (lines, await done.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task CheckTellsAGoodNupFromBrokenOnes()
    {
        var good = await Runner.Check(tools, ["--check", "--nup", Nup(3)]);
        Assert.True(good.Ok, good.Detail);

        string text = Path.Combine(root, "text.nup");
        File.WriteAllText(text, "not a zip");
        var notZip = await Runner.Check(tools, ["--check", "--nup", text]);
        Assert.False(notZip.Ok);
        Assert.Contains("not a zip", notZip.Detail);

        var noMain = await Runner.Check(tools, ["--check", "--nup", Nup(3, main: false)]);
        Assert.False(noMain.Ok);
        Assert.Contains("exefs/main", noMain.Detail);
    }

    [Fact]
    public async Task ABuildMakesTheGameFolder()
    {
        var (lines, failure) = await Run(["--nup", Nup(4), "--out", Game, "--language", "pt-BR", "--work", Work]);

        Assert.Null(failure);
        Assert.Equal(["@@stage read", "@@stage lift", "@@stage compile", "@@stage finish"], lines.Where(l => l.StartsWith("@@stage ")));
        Assert.Contains("5 files, 2 jobs", lines);   // the workers went to the driver
        Assert.Contains("@@plan 5 5", lines);
        Assert.Equal(5, lines.Count(l => Regex.IsMatch(l, @"^\s+\S+\s+\d+ MB\s+\d+s")));
        Assert.Equal("@@done " + Game, lines[^1]);
        // What the program's GameVersion and GameExe look for.
        Assert.True(File.Exists(Path.Combine(Game, ".harpia_exefs", "main")));
        Assert.True(File.Exists(Path.Combine(Game, "romfs", "data", "file3.bin")));
        Assert.Equal(["version=test-tag", "language=pt-BR"], File.ReadAllLines(Path.Combine(Game, "harpia_version.txt")));
        Assert.True(File.Exists(Path.Combine(Game, "harpia.exe")) && File.Exists(Path.Combine(Game, "image.bin")));
    }

    [Fact]
    public async Task AnUpdateCompilesOnlyWhatChanged()
    {
        await Run(["--nup", Nup(4), "--out", Game, "--work", Work]);
        var (lines, failure) = await Run(["--update", Game, "--work", Work]);

        Assert.Null(failure);
        Assert.Contains("@@plan 0 5", lines);
        Assert.Matches(@"^@@times \d+ \d+ \d+$", lines.Single(l => l.StartsWith("@@times ")));   // the last build's total
        Assert.Equal("@@done " + Game, lines[^1]);
    }

    [Fact]
    public async Task AFailedBuildFinishesWithTheDriversReason()
    {
        string blocker = Path.Combine(root, "blocker");
        File.WriteAllText(blocker, "");
        var (lines, failure) = await Run(["--nup", Nup(2), "--out", Path.Combine(blocker, "game"), "--work", Work]);

        Assert.NotNull(failure);
        Assert.Contains("blocker", failure);
        Assert.Equal(failure, lines[^1]);
        Assert.DoesNotContain(lines, l => l.StartsWith("@@done"));

        // A driver that dies without a word on stderr has still failed.
        var (_, killed) = await Run(["--nup", Nup(200), "--out", Game, "--work", Work],
            (_, line) => { if (line.StartsWith("@@file ")) foreach (var p in Process.GetProcessesByName("harpia-build")) p.Kill(); });
        Assert.NotNull(killed);
    }

    [Fact]
    public async Task CancelEndsTheBuild()
    {
        var (lines, failure) = await Run(["--nup", Nup(200), "--out", Game, "--work", Work],
            (runner, line) => { if (line.StartsWith("@@file ")) runner.Cancel(); });

        Assert.Equal("cancelled", failure);
        Assert.DoesNotContain(lines, l => l.StartsWith("@@done"));
    }
}
