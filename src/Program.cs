using System.Diagnostics;
using System.Globalization;

namespace MonitorAgentDemo;

/// <summary>The agent's start: each job of <see cref="WorkDay"/> and <see cref="UpdateCheck"/> as a typed command.</summary>
internal static class Program
{
    private const string Usage =
        "usage: day <time> <dayStartMin> | split <boundary> <now> [<lastSeen>] | gap <gapStart> <sessionIn> <now> | update <server> <folder>";

    public static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["day", var t, var m]:
                    var (time, dayStartMin) = (Time(t), int.Parse(m, CultureInfo.InvariantCulture));
                    Console.WriteLine($"key {WorkDay.Key(time, dayStartMin)}, start {Show(WorkDay.StartOf(time, dayStartMin))}, "
                        + $"next start {Show(WorkDay.NextStart(time, dayStartMin))}");
                    return 0;
                case ["split", var boundary, var now, .. var rest] when rest.Length <= 1:
                    var (endAt, nextAt) = WorkDay.SplitAtBoundary(Time(boundary), Time(now), rest is [var l] ? Time(l) : null);
                    Console.WriteLine($"end {Show(endAt)}, next start {Show(nextAt)}");
                    return 0;
                case ["gap", var gapStart, var sessionIn, var now]:
                    Console.WriteLine($"{WorkDay.GapInside(Time(gapStart), Time(sessionIn), Time(now))} s");
                    return 0;
                case ["update", var server, var folder]:
                    return await UpdateAsync(server, folder);
            }
        }
        // Only the argument parsing throws these; the update job keeps its own failures to itself.
        catch (Exception e) when (e is FormatException or OverflowException) { }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    private static DateTime Time(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

    private static string Show(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>The self-update in the order UpdateCheck lays it out: check, the one-attempt gate,
    /// download and check, then hand over to the installer.</summary>
    private static async Task<int> UpdateAsync(string server, string folder)
    {
        var u = await UpdateCheck.FetchAsync(server);
        if (u is not { Available: true })
        {
            Console.WriteLine($"no update: {UpdateInfo.Current} is current");
            return 0;
        }
        Console.WriteLine($"latest {u.Latest}{(u.Required ? ", required" : "")}: {u.Notes}");
        var version = u.Latest.ToString();
        if (UpdateCheck.AutoTried(folder, version))
        {
            Console.WriteLine($"{version} was already tried here");
            return 0;
        }
        // Marked before the download, so an attempt that fails or crashes still counts as the one.
        UpdateCheck.MarkAutoTried(folder, version);
        var path = await UpdateCheck.DownloadAsync(u, folder, new ShowProgress(), CancellationToken.None);
        Console.WriteLine();
        if (path is null)
        {
            Console.WriteLine("the download failed or did not check out");
            return 1;
        }
        // The agent exits right away, so the installer can replace its executable.
        Process.Start("cmd", UpdateCheck.WindowsRelaunchCommand(path, Environment.ProcessPath ?? "", u.Url));
        return 0;
    }

    /// <summary>Shows the download's progress as it comes, on the same line.</summary>
    private sealed class ShowProgress : IProgress<int>
    {
        public void Report(int value) => Console.Write($"\rdownloading {value}%");
    }
}
