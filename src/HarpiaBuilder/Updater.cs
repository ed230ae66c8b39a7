/*
 * Finds and installs newer builds of this builder from a GitHub repository's latest release, and
 * acts only when the HARPIA_UPDATES variable is exactly 1. LatestTag reads the release tag and
 * falls back to a tag line in a text asset. RunLatestSetup and UpdateFolder both call
 * DownloadLatest, which reads the release metadata through GetWithRetries. It then saves the named
 * asset into a fixed folder under local application data through DownloadWithRetries and
 * DownloadOnce, which share the RetryDelays schedule. UpdateFolder, also reached from
 * FromCommandLine, either relaunches a freshly unpacked builder with --update, --tag and --fetched
 * and shuts down, or hands the game folder to the local tools.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Threading;

namespace HarpiaBuilder;

/// <summary>
/// Looks for a new build on GitHub's release API and downloads and starts the
/// setup or the zipped folder that the newest release carries.
/// </summary>
static partial class Updater
{
    /// <summary>
    /// Release metadata address read by LatestTag and DownloadLatest. Its JSON is expected to carry
    /// tag_name, plus an assets array whose items have name, browser_download_url, url and size.
    /// </summary>
    const string Latest = "https://api.github.com/repos/example-owner/HarpiaBr/releases/latest";

    // One build = the portable folder in a zip.
    const string Asset = "HarpiaBuilder.zip";

    const string SetupAsset = "HarpiaBuilder.exe";
    /// <summary>
    /// LatestTag falls back to this text asset, where a line starting with "tag " gives the release
    /// tag.
    /// </summary>
    const string SetupList = "harpia-setup.txt";

    /// <summary>
    /// Four delays give five attempts, with no wait after the last one. A request that never
    /// succeeds therefore waits 3 + 6 + 12 + 20 = 41 seconds on top of the time the attempts
    /// themselves take.
    /// </summary>
    static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(6),
        TimeSpan.FromSeconds(12),
        TimeSpan.FromSeconds(20)
    ];

    // Updates are off unless HARPIA_UPDATES is set to 1.
    public static bool Enabled => Environment.GetEnvironmentVariable("HARPIA_UPDATES") == "1";

    /// <summary>Resumes a folder update asked for on the command line.</summary>
    public static void FromCommandLine(MainWindow w)
    {
        string[] argv = Environment.GetCommandLineArgs();
        string? update = null, tag = null;
        bool fetched = false;
        for (int i = 1; i < argv.Length; i++)
        {
            // Each value flag consumes the next argument through ++i, so that value is never
            // examined as a flag. A flag with no value after it is ignored, and a repeated flag
            // keeps its later value. For example, "--update D:\Game --tag v3 --fetched" yields
            // D:\Game, v3 and true.
            if (argv[i] == "--update" && i + 1 < argv.Length) update = argv[++i];
            else if (argv[i] == "--tag" && i + 1 < argv.Length) tag = argv[++i];
            else if (argv[i] == "--fetched") fetched = true;
        }
        if (update == null) return;

        // With updates off, fetched is passed as true, which sends UpdateFolder straight to the
        // local rebuild whatever the tag says.
        UpdateFolder(w, update, tag, fetched || !Enabled);
    }

    /// <summary>The current release's tag, or null when there is none or it cannot be reached.</summary>
    public static async Task<string?> LatestTag()
    {
        if (!Enabled) return null;

        // Each request in both loops below is cut off after eight seconds. GitHub's API rejects
        // requests that have no User-Agent header.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HarpiaBuilder");

        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, Latest);
                request.Headers.Accept.ParseAdd("application/vnd.github+json");
                using var response = await http.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    return doc.RootElement.GetProperty("tag_name").GetString();
                }
                // A status below 500, such as 403 or 404, ends the API loop at once, skipping the
                // delay, and the text-asset fallback runs. A 5xx status, a network failure, a
                // timeout or a body without tag_name is retried instead.
                if ((int)response.StatusCode < 500) break;
            }
            catch (Exception) { }
            // 2 << attempt doubles the wait each time: 2, 4 and then 8 seconds. The delay also
            // follows the third failure, so an unreachable API costs 14 seconds before the
            // fallback starts.
            await Task.Delay(TimeSpan.FromSeconds(2 << attempt));
        }

        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // Returns the text after the first line that starts with "tag ". Splitting on '\n'
                // leaves a trailing '\r' from Windows line endings, which Trim removes, so "tag
                // v3\r" yields "v3".
                var marker = await http.GetStringAsync(
                    "https://github.com/example-owner/HarpiaBr/releases/latest/download/" + SetupList);
                foreach (var line in marker.Split('\n'))
                    if (line.StartsWith("tag ")) return line[4..].Trim();
            }
            catch (Exception) { }
            // The two-second pause also runs after the second failure, before null is returned.
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        return null;
    }

    /// <summary>
    /// Downloads the setup the newest release carries, starts it with the given
    /// arguments and closes this program.
    /// </summary>
    public static async Task RunLatestSetup(MainWindow w, IEnumerable<string> args)
    {
        var token = w.DownloadToken;
        string exe = await DownloadLatest(w, SetupAsset, token);
        string dir = Path.GetDirectoryName(exe)!;

        // Start the setup only once it exists.
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir };
        // ArgumentList quotes each value on its own, so a path containing spaces reaches the setup
        // as a single argument.
        foreach (var argument in args) start.ArgumentList.Add(argument);
        Process.Start(start);
        // The setup is not waited on; this program exits right after starting it.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Updates a built game: when this builder is not the target, the newest
    /// builder is downloaded and takes over; else this one's tools rebuild the
    /// folder from the game files kept in it.
    /// </summary>
    public static async void UpdateFolder(MainWindow w, string folder, string? tag, bool fetched)
    {
        w.BeginUpdate(folder, tag);
        var token = w.DownloadToken;
        try
        {
            // With updates off, the target is this builder's own version.
            if (Enabled && !fetched && tag != Tools.Find()?.Version)
            {
                // This branch runs only when the requested tag differs from the local tools'
                // Version; a null tag with no tools found counts as equal. The relaunched builder
                // is given --fetched, so it takes the rebuild path instead of downloading again.
                string zip = await DownloadLatest(w, Asset, token, w.DownloadProgress);
                // A folder of its own, never over the running builder.
                string builder = await Unpack(zip, Path.Combine(Path.GetDirectoryName(zip)!, "HarpiaBuilder-" + (tag ?? "latest")));
                // The unpacked builder sits beside the zip, for example in
                // update\HarpiaBuilder-v3, or in HarpiaBuilder-latest when no tag was given.
                var start = new ProcessStartInfo(Path.Combine(builder, "HarpiaBuilder.exe"))
                    { UseShellExecute = false, WorkingDirectory = builder };
                start.ArgumentList.Add("--update");
                start.ArgumentList.Add(folder);
                if (tag != null)
                {
                    start.ArgumentList.Add("--tag");
                    start.ArgumentList.Add(tag);
                }
                start.ArgumentList.Add("--fetched");
                Process.Start(start);
                // Shutdown does not stop this method on the spot, so the return is what keeps the
                // local rebuild from also starting in this process.
                Application.Current.Shutdown();
                return;
            }

            var tools = Tools.Find();
            if (tools == null) w.ShowProblem(Ui.L("The build tools are not in Harpia's folder."), true);
            else w.UpdateBuild(tools, folder);
        }
        catch (Exception error)
        {
            // Catches every failure in the download, unpack and launch steps, including
            // OperationCanceledException from a cancelled token, and reports only its message. An
            // exception that escaped an async void method would instead be raised on the calling
            // synchronization context.
            w.DownloadFailed(error.Message);
        }
    }

    /// <summary>Downloads the newest release's asset of that name into the update folder.</summary>
    static async Task<string> DownloadLatest(MainWindow w, string name, CancellationToken token,
        Action<double>? progress = null)
    {
        // There is no client-wide timeout, because a large asset can outlast HttpClient's default
        // of 100 seconds. The metadata request gets a 30-second limit per attempt, and the body
        // download is bounded only by the token.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HarpiaBuilder");
        w.Note("Asking GitHub for the latest release");
        string? url = null, apiUrl = null;
        long size = 0;
        using (var response = await GetWithRetries(w, http, Latest, token, "application/vnd.github+json", TimeSpan.FromSeconds(30)))
        using (var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token)))
            foreach (var entry in doc.RootElement.GetProperty("assets").EnumerateArray())
            {
                // The loop does not stop at a match, so if several assets share the name, the last
                // one's addresses and size win.
                if (entry.GetProperty("name").GetString() == name)
                {
                    url = entry.GetProperty("browser_download_url").GetString();
                    apiUrl = entry.GetProperty("url").GetString();
                    size = entry.GetProperty("size").GetInt64();
                }
            }
        if (url == null) throw new InvalidOperationException("The latest release has no " + name + ".");

        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "HarpiaBuilder", "update");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, name);
        w.Note("Downloading the new Harpia Builder");
        await DownloadWithRetries(w, http, url, apiUrl, path, size, token, progress);
        return path;
    }

    /// <summary>
    /// GitHub's release servers sometimes refuse a connection for a moment even though
    /// nothing is wrong with the program or the user's connection.
    /// </summary>
    static async Task<HttpResponseMessage> GetWithRetries(MainWindow w, HttpClient http, string url,
        CancellationToken token, string? accept = null, TimeSpan? timeout = null)
    {
        Exception? last = null;
        for (int attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (accept != null) request.Headers.Accept.ParseAdd(accept);
                // With a timeout, each attempt gets its own countdown linked to the caller's
                // token, so either one cancels the request. Without a timeout, only the caller's
                // token applies.
                using var ask = timeout == null ? null : new CancellationTokenSource(timeout.Value);
                using var both = ask == null ? null : CancellationTokenSource.CreateLinkedTokenSource(token, ask.Token);
                // ResponseContentRead buffers the whole body before returning, so the per-attempt
                // limit also covers reading the JSON. The returned response is undisposed, and the
                // caller owns it.
                var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead,
                                                    both?.Token ?? token);
                if (response.IsSuccessStatusCode) return response;
                var failure = HttpFailure(response);
                response.Dispose();
                // A non-transient status such as 404 is thrown inside the try but matches neither
                // catch filter, so it leaves the method without further attempts.
                if (!IsTransient(failure)) throw failure;
                last = failure;
            }
            catch (OperationCanceledException error) when (!token.IsCancellationRequested && timeout != null)
            {
                // Only this attempt's own timeout is retried. When the caller's token is
                // cancelled, or no timeout was given, the exception passes the filter by and
                // propagates.
                last = error;
            }
            catch (HttpRequestException error) when (IsTransient(error))
            {
                last = error;
            }

            if (attempt == RetryDelays.Length) break;
            w.Note($"GitHub did not answer{StatusDetail(last)}. Retrying in {(int)RetryDelays[attempt].TotalSeconds} s...");
            await Task.Delay(RetryDelays[attempt], token);
        }
        throw new HttpRequestException(
            $"GitHub's release API did not respond after {RetryDelays.Length + 1} attempts: {last?.Message}", last,
            (last as HttpRequestException)?.StatusCode);
    }

    /// <summary>
    /// Tries the release's /download/ address and then the API asset address,
    /// with retries between the rounds.
    /// </summary>
    static async Task DownloadWithRetries(MainWindow w, HttpClient http, string url, string? apiUrl, string path,
        long size, CancellationToken token, Action<double>? progress = null)
    {
        Exception? last = null;
        for (int attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            try { await DownloadOnce(http, url, path, size, token, progress, false); return; }
            catch (Exception error) when (IsTransient(error))
            {
                // After a transient failure on the download address, the API address is tried at
                // once in the same round. A non-transient failure on either address ends the whole
                // download.
                last = error;
                if (apiUrl != null)
                    w.Note("Release download failed" + StatusDetail(error) + "; trying GitHub's API asset URL.");
            }

            if (apiUrl != null)
            {
                // apiAsset makes DownloadOnce ask for application/octet-stream, which GitHub's
                // asset API needs before it returns the file itself instead of JSON.
                try { await DownloadOnce(http, apiUrl, path, size, token, progress, true); return; }
                catch (Exception error) when (IsTransient(error)) { last = error; }
            }

            // A round holds up to two downloads, so the five rounds allow up to ten attempts in
            // all.
            if (attempt == RetryDelays.Length) break;
            w.Note($"GitHub's download servers did not answer{StatusDetail(last)}. Retrying in {(int)RetryDelays[attempt].TotalSeconds} s...");
            await Task.Delay(RetryDelays[attempt], token);
        }
        throw new HttpRequestException(
            $"GitHub's asset download failed after {RetryDelays.Length + 1} attempts: {last?.Message}", last,
            (last as HttpRequestException)?.StatusCode);
    }

    internal static async Task DownloadOnce(HttpClient http, string url, string path, long size,
        CancellationToken token, Action<double>? progress, bool apiAsset)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (apiAsset) request.Headers.Accept.ParseAdd("application/octet-stream");
        // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to disk
        // in 1 MiB chunks instead of being buffered in memory first.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw HttpFailure(response);

        // Content-Length takes precedence over the listed size. If neither is known, total is 0,
        // progress is never reported, and the final length check is skipped.
        long total = response.Content.Headers.ContentLength ?? size;
        await using var from = await response.Content.ReadAsStreamAsync(token);
        // File.Create truncates any existing file, so every retry starts again from the first byte
        // rather than resuming.
        await using var to = File.Create(path);
        var buffer = new byte[1 << 20];
        long have = 0;
        var shown = DateTime.MinValue;

        while (true)
        {
            int n;
            // An IOException from a dropped connection becomes a status-less HttpRequestException,
            // which IsTransient treats as retryable.
            try { n = await from.ReadAsync(buffer, token); }
            catch (IOException ex) { throw new HttpRequestException("The download connection ended unexpectedly.", ex); }
            if (n == 0) break;
            await to.WriteAsync(buffer.AsMemory(0, n), token);
            have += n;
            if (progress != null && total > 0)
            {
                // Progress is reported at most once every 200 milliseconds. Math.Min keeps the
                // fraction at 1 when more bytes arrive than expected, so 600 MiB of an expected
                // 500 reports 1, not 1.2.
                if (DateTime.UtcNow - shown > TimeSpan.FromMilliseconds(200))
                {
                    shown = DateTime.UtcNow;
                    progress(Math.Min(1, (double)have / total));
                }
            }
        }
        // A byte count that differs from the total in either direction throws a retryable,
        // status-less error. The >> 20 shift gives whole MiB, so 314,572,800 of 536,870,912 bytes
        // shows as "300 of 512 MB".
        if (total > 0 && have != total)
            throw new HttpRequestException($"The download ended early ({have >> 20} of {total >> 20} MB).");
    }

    static HttpRequestException HttpFailure(HttpResponseMessage response)
        => new($"GitHub returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).", null, response.StatusCode);

    /// <summary>
    /// A failure counts as transient when it has no status code, such as a connection failure or a
    /// short download, or when the status is 500 or above. So 503 is retried, while 403, 404 and
    /// 429 are not.
    /// </summary>
    static bool IsTransient(Exception error)
        => error is HttpRequestException { StatusCode: null or >= HttpStatusCode.InternalServerError };

    static string StatusDetail(Exception? error)
        => error is HttpRequestException { StatusCode: { } code } ? $" (HTTP {(int)code})" : "";

    /// <summary>
    /// Unpacks the zip beside the target, then moves the unpacked folder (or the
    /// HarpiaBuilder folder inside it) into the target's place.
    /// </summary>
    static async Task<string> Unpack(string zip, string target)
    {
        // Extracting into a sibling .part folder first leaves the existing target untouched if
        // extraction fails.
        string part = target + ".part";
        // ExtractToDirectory will not overwrite existing files, so leftovers from an interrupted
        // run are removed first.
        if (Directory.Exists(part)) Directory.Delete(part, recursive: true);
        await Task.Run(() => ZipFile.ExtractToDirectory(zip, part));
        // If the zip wraps everything in a top-level HarpiaBuilder folder, only that inner folder
        // becomes the target, and the rest of .part is deleted afterwards.
        string inside = Path.Combine(part, "HarpiaBuilder");
        // Directory.Move fails when the destination already exists, so an older copy of this
        // folder is removed first.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        Directory.Move(Directory.Exists(inside) ? inside : part, target);
        if (Directory.Exists(part)) Directory.Delete(part, recursive: true);
        return target;
    }
}
