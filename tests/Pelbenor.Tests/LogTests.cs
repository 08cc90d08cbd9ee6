/*
 * Drives the log viewer components under bUnit against real files on disk. Log writes date-named
 * day folders of per-level files under Log.LogPath. PelbenorFilesBrowse lists those folders, and
 * LogsTab opens one tab per file of a day and reports the file to download through
 * OnDownloadNameChanged. FilterLog renders one file's lines, colouring each by its level marker.
 * The tests also cover missing paths, a locked file and a very long file, and they check the
 * results through the markup and the JS interop calls bUnit records.
 */
using BootstrapBlazor.Components;
using Bunit;
using Pelbenor.Components.Core;
using PelteTor.Logger;

namespace Pelbenor.Tests;

public class LogTests
{
    [Fact]
    public async Task LogViewer_ListsTheDayFolderAndShowsEachFileColouredByLevel()
    {
        // One error entry and one info entry make sure today's folder holds both ERROR.log and
        // INFO.log before anything is rendered.
        Log.Error(new IOException("disk gone"));
        Log.Info("started");
        using var ctx = new PelbenorTestContext();
        // Uses the same yyyy-MM-dd form as the day-folder names, so it matches today's entry and
        // builds today's folder path.
        var today = DateTime.Now.ToString("yyyy-MM-dd");

        var browse = ctx.Render<PelbenorFilesBrowse>(p => p.Add(x => x.LogPath, Log.LogPath).Add(x => x.LogFolder, true));
        Assert.Contains(today, browse.Find(".log-text").TextContent);

        string? shown = null;
        var tabs = ctx.Render<LogsTab>(p => p.Add(x => x.LogsPath, Path.Combine(Log.LogPath, today))
            .Add(x => x.OnDownloadNameChanged, name => shown = name));
        Assert.Contains("ERROR.log", tabs.Markup);
        Assert.Contains("INFO.log", tabs.Markup);
        // The first tab is open as soon as it renders, so the download name already points at
        // ERROR.log without any click.
        Assert.EndsWith("ERROR.log", shown);
        // Lines carrying the LVL_ERROR marker get the text-danger class; the lines arrive after
        // the first render, hence the wait.
        tabs.WaitForAssertion(() => Assert.Equal("LVL_ERROR", tabs.Find(".pelbenor-filter-log .text-danger").TextContent));

        // Another tab shows its own file, which the download then fetches.
        await tabs.FindAll(".tabs-item").Single(t => t.TextContent == "INFO.log").ClickAsync(new());
        Assert.EndsWith("INFO.log", shown);
        tabs.WaitForAssertion(() => Assert.Contains("LVL_INFO", tabs.Find(".pelbenor-filter-log").TextContent));
        // Switching tabs replaces the shown file's lines rather than adding to them.
        Assert.DoesNotContain("LVL_ERROR", tabs.Find(".pelbenor-filter-log").TextContent);
    }

    [Fact]
    public void LogViewer_CopesWithMissingFoldersFilesAndUnmarkedLines()
    {
        using var ctx = new PelbenorTestContext();
        var missing = Path.Combine(TestRoot.Path, "NoLogsHere");
        // A missing log folder lists no entries and a missing day folder opens no tabs; neither
        // throws.
        Assert.Empty(ctx.Render<PelbenorFilesBrowse>(p => p.Add(x => x.LogPath, missing)).FindAll(".log-body"));
        Assert.Empty(ctx.Render<LogsTab>(p => p.Add(x => x.LogsPath, missing)).FindAll(".pelbenor-filter-log"));

        // A file deleted after it was listed opens as an empty log.
        var gone = ctx.Render<FilterLog>(p => p.Add(x => x.FileName, Path.Combine(missing, "gone.log")));
        // Divs with aria-hidden are spacers, so only the others count as text lines.
        Assert.Empty(gone.FindAll(".pelbenor-filter-log > div:not([aria-hidden])"));

        var file = Path.Combine(TestRoot.Path, "plain.log");
        File.WriteAllLines(file, ["just text", "LVL_WARNING"]);
        var log = ctx.Render<FilterLog>(p => p.Add(x => x.FileName, file));
        // OuterHtml[5..^6] strips exactly "<div>" and "</div>", so the equality also proves that a
        // line with no level marker gets no class or other attribute.
        log.WaitForAssertion(() => Assert.Equal("just text", log.Find(".pelbenor-filter-log > div:not([aria-hidden])").OuterHtml[5..^6]));

        // A long file: once it is read, the rows shown and the space below them hold every line.
        var longFile = Path.Combine(TestRoot.Path, "long.log");
        File.WriteAllLines(longFile, Enumerable.Range(0, 200000).Select(i => $"line {i}"));
        var longLog = ctx.Render<FilterLog>(p => p.Add(x => x.FileName, longFile));
        // The last aria-hidden div is a spacer 24px high for each line not rendered: with 30 rows
        // shown it must start with "height: 4799280px;", since (200000 - 30) * 24 = 4799280.
        longLog.WaitForAssertion(() => Assert.StartsWith($"height: {(200000 - longLog.FindAll(".pelbenor-filter-log > div:not([aria-hidden])").Count) * 24}px;",
            longLog.Find(".pelbenor-filter-log > div[aria-hidden]:last-child").GetAttribute("style")));

        // A file another program holds locked shows why it can't be read.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            var root = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<FilterLog>(l => l.Add(x => x.FileName, file)));
            // The exclusive lock lasts until the using block ends, so the read fails and the toast
            // carries the IOException's message.
            root.WaitForAssertion(() => Assert.Contains("used by another process", root.Find(".toast").TextContent));
        }
    }

    [Fact]
    public async Task FilesBrowse_DownloadsTheShownFileAndDeletesAnEntry()
    {
        using var ctx = new PelbenorTestContext();
        // The folder is named relative to the working folder.
        var logs = Path.GetFullPath("BrowseLogs");
        Directory.CreateDirectory(Path.Combine(logs, "2024-01-02"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(logs, "2024-01-01")).FullName, "INFO.log"), "LVL_INFO");
        // LogPath is given relative as "BrowseLogs", while the test's own checks use the full path
        // of the same folder.
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorFilesBrowse>(b => b.Add(x => x.LogPath, "BrowseLogs").Add(x => x.LogFolder, true)));
        Task Open(string day) => cut.FindAll(".log-body").Single(b => b.TextContent.Contains(day)).ClickAsync(new());
        Task Download() => cut.FindAll(".modal-footer button").Last(b => b.InnerHtml.Contains("fa-cloud-download")).ClickAsync(new());

        await Open("2024-01-01");
        await Download();
        // The first argument of the downloadFileFromStream interop call is the file name.
        cut.WaitForAssertion(() => Assert.Equal("INFO.log", Assert.Single(ctx.JSInterop.Invocations["downloadFileFromStream"]).Arguments[0]));

        // A folder with no files downloads nothing, not the file of the folder opened before.
        await Open("2024-01-02");
        await Download();
        // Still one invocation: the empty folder added no download call of its own.
        Assert.Single(ctx.JSInterop.Invocations["downloadFileFromStream"]);

        // A file deleted while its dialog is open is not made again.
        await Open("2024-01-01");
        File.Delete(Path.Combine(logs, "2024-01-01", "INFO.log"));
        await Download();
        Assert.False(File.Exists(Path.Combine(logs, "2024-01-01", "INFO.log")));

        // The entry's delete confirmed.
        await cut.FindAll(".log-body").Single(b => b.TextContent.Contains("2024-01-02")).QuerySelector(".btn-danger")!.ClickAsync(new());
        cut.WaitForAssertion(() => Assert.DoesNotContain("2024-01-02", cut.Find(".pelbenor-logs").TextContent));
        Assert.False(Directory.Exists(Path.Combine(logs, "2024-01-02")));
        // The folder sits under the working folder rather than TestRoot.Path, so the test removes
        // it itself.
        Directory.Delete(logs, true);
    }
}
