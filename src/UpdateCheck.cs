using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MonitorAgentDemo;

/// <summary>What an agent update check learned: what's out, plus the installer/package to get it.</summary>
internal sealed record UpdateInfo(Version Latest, Version Minimum, string Url, string Sha256, string Notes, string FileName)
{
    /// <summary>
    /// Only major.minor.build is kept, so the comparisons below ignore the revision part of the
    /// assembly version.
    /// </summary>
    public static readonly Version Current = Version.Parse(typeof(UpdateInfo).Assembly.GetName().Version!.ToString(3));
    public bool Available => Latest > Current;     // an update exists
    public bool Required => Minimum > Current;     // this one's out of date and can't keep talking
}

/// <summary>
/// Finds out whether there's a newer agent and gets it. Reads /downloads/latest.json, which
/// the publish scripts write: what's out (<c>version</c>), the oldest version still
/// accepted (<c>minimum</c>), and the file to get for this machine (<c>files</c>).
/// </summary>
internal static class UpdateCheck
{
    // One client for the manifest check and the download; the long timeout is for the download.
    // GET only, so nothing it sent twice could be harmful.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>Which prebuilt package is this machine's build, by what it actually runs on.</summary>
    public static string PlatformKey => "win-" + RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        _ => "x64",
    };

    /// <summary>The latest.json on the server, or null if it can't be reached or read.</summary>
    public static async Task<UpdateInfo?> FetchAsync(string server)
    {
        try
        {
            var origin = server.TrimEnd('/');
            if (origin.EndsWith("/api")) origin = origin[..^4];     // the manifest sits next to the agent
            // The tick count makes every URL unique, and together with no-cache it keeps a proxy
            // or cache from serving an old manifest.
            using var req = new HttpRequestMessage(HttpMethod.Get, origin + "/downloads/latest.json?t=" + DateTime.UtcNow.Ticks);
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            // This is a separate 20-second limit for the manifest check only. The client's
            // 15-minute timeout would be far too long to wait here.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var res = await Http.SendAsync(req, cts.Token);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(cts.Token));
            var root = doc.RootElement;
            // A missing "version" throws and ends up as null from the catch. A value that is
            // present but can't be parsed returns null directly.
            if (!Version.TryParse(root.GetProperty("version").GetString(), out var latest)) return null;
            // Without a readable minimum, 0.0 is used, so Required is never true.
            var minimum = root.TryGetProperty("minimum", out var m) && Version.TryParse(m.GetString(), out var mv) ? mv : new Version(0, 0);

            // This machine's package may carry its own version numbers; where it does, they
            // win over the general ones.
            if (!root.TryGetProperty("files", out var files) || !files.TryGetProperty(PlatformKey, out var pkg))
                return null;
            if (pkg.TryGetProperty("version", out var pv) && Version.TryParse(pv.GetString(), out var pvv)) latest = pvv;
            if (pkg.TryGetProperty("minimum", out var pm) && Version.TryParse(pm.GetString(), out var pmv)) minimum = pmv;
            // A missing "url" throws and yields null. An empty url makes the Uri constructor
            // throw, which also yields null.
            var url = pkg.GetProperty("url").GetString() ?? "";
            // A root-relative url is resolved against the same origin the manifest came from.
            if (url.StartsWith('/')) url = origin + url;
            var sha = (pkg.TryGetProperty("sha256", out var s) ? s.GetString() : null) ?? "";
            var notes = root.TryGetProperty("notes", out var n) ? (n.GetString() ?? "") : "";
            var name = Path.GetFileName(new Uri(url).AbsolutePath);
            // The sha is normalised to trimmed lowercase to match the lowercase hex computed in
            // DownloadAsync. A url ending in "/" has no file name and gives null.
            return name.Length == 0 ? null : new UpdateInfo(latest, minimum, url, sha.Trim().ToLowerInvariant(), notes, name);
        }
        catch { return null; } // can't reach it, or it said something we can't read - just means "no news"
    }

    // ---- the auto-update gate -------------------------------------------------
    // The agent updates itself, but it doesn't get to retry forever: at most one automatic
    // attempt per version per install folder. A new version, or a different install folder,
    // opens the door again.

    /// <summary>Where this install folder keeps its note of the last automatic attempt.</summary>
    private static string AutoMarker(string folder) =>
        folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "-auto.txt";

    /// <summary>Has the agent already automatically tried this exact version in this folder?</summary>
    public static bool AutoTried(string folder, string version)
    {
        // A missing or unreadable marker counts as not tried. Only an exact match on the version
        // string counts as tried.
        try { return File.ReadAllText(AutoMarker(folder)).Trim() == version; } catch { return false; }
    }

    public static void MarkAutoTried(string folder, string version)
    {
        try
        {
            // The marker sits beside the folder as "<folder>-auto.txt", not inside it, so it
            // survives DownloadAsync clearing the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(AutoMarker(folder))!);
            // This overwrites the earlier version, so only the most recent attempt is remembered.
            File.WriteAllText(AutoMarker(folder), version);
        }
        catch { }
    }

    /// <summary>
    /// The whole of the Windows relaunch, as the arguments for <c>cmd</c>.
    /// <list type="bullet">
    /// <item>It first waits a few seconds, so the running agent can exit and release its executable.</item>
    /// <item><c>/passive /norestart</c> rather than the silent <c>/quiet</c>: an install that doesn't
    /// take is visible.</item>
    /// <item>It ends with a <c>start</c> whichever way the install went: the agent if its executable
    /// is there, otherwise <paramref name="failUrl"/>.</item>
    /// </list>
    /// </summary>
    public static string WindowsRelaunchCommand(string msi, string exe, string failUrl) =>
        "/c ping -n 6 127.0.0.1 >nul"
        + " & msiexec /i \"" + msi + "\" /passive /norestart"
        + " & if exist \"" + exe + "\" (start \"\" \"" + exe + "\") else (start \"\" \"" + failUrl + "\")";

    /// <summary>Fetch the package into a clean folder and check it. Null on any failure - better
    /// to stay on the version we have than run a half-downloaded or tampered binary.</summary>
    public static async Task<string?> DownloadAsync(UpdateInfo u, string folder, IProgress<int> progress, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(folder);

            // Clear out whatever an earlier attempt left in the folder, so a partial file
            // from it can't get in the way of this one.
            foreach (var leftover in Directory.GetFiles(folder))
                try { File.Delete(leftover); } catch { }

            var path = Path.Combine(folder, u.FileName);
            // Reading from the headers onward streams the body to disk instead of buffering the
            // whole installer in memory.
            using var res = await Http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode) return null;
            var total = res.Content.Headers.ContentLength ?? -1;
            long done = 0;
            int last = -1;
            await using (var src = await res.Content.ReadAsStreamAsync(ct))
            await using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                var buf = new byte[65536];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    // Without a Content-Length, progress stays at 0 until the end. The report only
                    // fires when the whole percent changes, so at most about 101 calls are made.
                    var pct = total > 0 ? (int)(done * 100 / total) : 0;
                    if (pct != last) { last = pct; progress.Report(pct); }
                }
            }

            // The checksum isn't a nicety: it's what stops a tampered package being installed.
            if (u.Sha256.Length != 64) { try { File.Delete(path); } catch { } return null; }
            string actual;
            await using (var f = File.OpenRead(path))
                actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f, ct)).ToLowerInvariant();
            // Both sides are lowercase hex, so a plain ordinal comparison is enough here.
            if (actual != u.Sha256) { try { File.Delete(path); } catch { } return null; }
            return path;
        }
        catch { return null; }
    }
}
