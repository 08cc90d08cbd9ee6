using Bunit;
using Pelbenor.Components.Core;
using PelteTor.Logger;

namespace Pelbenor.Tests;

public class LogTests
{
    [Fact]
    public async Task LogViewer_ListsTheDayFolderAndShowsEachFileColouredByLevel()
    {
        Log.Error(new IOException("disk gone"));
        Log.Info("started");
        using var ctx = new PelbenorTestContext();
        var today = DateTime.Now.ToString("yyyy-MM-dd");

        var browse = ctx.Render<PelbenorFilesBrowse>(p => p.Add(x => x.LogPath, Log.LogPath).Add(x => x.LogFolder, true));
        Assert.Contains(today, browse.Find(".log-text").TextContent);

        string? shown = null;
        var tabs = ctx.Render<LogsTab>(p => p.Add(x => x.LogsPath, Path.Combine(Log.LogPath, today))
            .Add(x => x.OnDownloadNameChanged, name => shown = name));
        Assert.Contains("ERROR.log", tabs.Markup);
        Assert.Contains("INFO.log", tabs.Markup);
        Assert.EndsWith("ERROR.log", shown);
        tabs.WaitForAssertion(() => Assert.Equal("LVL_ERROR", tabs.Find(".pelbenor-filter-log .text-danger").TextContent));

        // Another tab shows its own file, which the download then fetches.
        await tabs.FindAll(".tabs-item").Single(t => t.TextContent == "INFO.log").ClickAsync(new());
        Assert.EndsWith("INFO.log", shown);
        tabs.WaitForAssertion(() => Assert.Contains("LVL_INFO", tabs.Find(".pelbenor-filter-log").TextContent));
        Assert.DoesNotContain("LVL_ERROR", tabs.Find(".pelbenor-filter-log").TextContent);
    }

    [Fact]
    public void LogViewer_CopesWithMissingFoldersFilesAndUnmarkedLines()
    {
        using var ctx = new PelbenorTestContext();
        var missing = Path.Combine(TestRoot.Path, "NoLogsHere");
        Assert.Empty(ctx.Render<PelbenorFilesBrowse>(p => p.Add(x => x.LogPath, missing)).FindAll(".log-body"));
        Assert.Empty(ctx.Render<LogsTab>(p => p.Add(x => x.LogsPath, missing)).FindAll(".pelbenor-filter-log"));

        // A file deleted after it was listed opens as an empty log.
        var gone = ctx.Render<FilterLog>(p => p.Add(x => x.FileName, Path.Combine(missing, "gone.log")));
        Assert.Empty(gone.FindAll(".pelbenor-filter-log > div:not([aria-hidden])"));

        var file = Path.Combine(TestRoot.Path, "plain.log");
        File.WriteAllLines(file, ["just text", "LVL_WARNING"]);
        var log = ctx.Render<FilterLog>(p => p.Add(x => x.FileName, file));
        log.WaitForAssertion(() => Assert.Equal("just text", log.Find(".pelbenor-filter-log > div:not([aria-hidden])").OuterHtml[5..^6]));
    }
}
