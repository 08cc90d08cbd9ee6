/*
 * Tests the language dialog and links, which switch culture by going to the SetCulture address. It
 * also tests the translator screen, which lists locale files, edits, searches, fills missing texts
 * and backs the files up as a zip. The constructor gives every test fresh en-US and zh-CN files,
 * and Dispose removes them, so edits in one test never reach the next. en-US lists the keys and
 * zh-CN lacks one of their texts; the row, save, fill and search checks all build on that.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pelbenor.Components.Core;
using PelteTor.Common;

namespace Pelbenor.Tests;

/// <summary>
/// Language switching and the translator screen, over a locale folder of its own under the program folder.
/// </summary>
public class LanguageTests : IDisposable
{
    /// <summary>
    /// The folder sits under the program folder, so the translator lists its files as
    /// LanguageTests/… paths.
    /// </summary>
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "LanguageTests");

    private static string ZhFile => Path.Combine(Folder, "zh-CN.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test.
    /// </summary>
    public LanguageTests()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "en-US.json"), """{ "Sample.Section": { "Hello": "Hello", "Bye": "Bye" } }""");
        // "Bye" has no Chinese text.
        File.WriteAllText(ZhFile, """{ "Sample.Section": { "Hello": "你好" } }""");
    }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>
    /// The translator screen with the test folder's file chosen.
    /// </summary>
    private static IRenderedComponent<BootstrapBlazorRoot> OpenTranslator(PelbenorTestContext ctx)
    {
        // The browser's screen size would pick the table view; without it the table shows cards.
        ctx.Services.Configure<BootstrapBlazorOptions>(o => o.TableSettings.TableRenderMode = TableRenderMode.Table);
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<PelbenorTranslator>());
        // Choosing the en-US file fills the table with its keys beside the Chinese texts.
        cut.WaitForAssertion(() => cut.FindAll(".translator-card .dropdown-item").Single(i => i.TextContent == "LanguageTests/en-US.json").Click());
        // The two rows are the two keys of en-US; waiting for them means the table has loaded.
        cut.WaitForAssertion(() => Assert.Equal(2, Rows(cut).Count));
        return cut;
    }

    /// <summary>
    /// The files map section to key to text.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Read(string file) =>
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))!;

    /// <summary>
    /// Each row reads as its display cells joined by spaces: section, then key.
    /// </summary>
    private static List<string> Rows(IRenderedComponent<BootstrapBlazorRoot> cut) =>
        cut.FindAll(".table-language tbody tr").Select(r => string.Join(" ", r.QuerySelectorAll(".is-display").Select(c => c.TextContent))).ToList();

    /// <summary>
    /// Matches the trimmed caption exactly, retrying until exactly one such button exists.
    /// </summary>
    private static void Click(IRenderedComponent<BootstrapBlazorRoot> cut, string text) =>
        cut.WaitForAssertion(() => cut.FindAll(".translator-card button").Single(b => b.TextContent.Trim() == text).Click());

    [Fact]
    public async Task LangDialog_AndLinks_SwitchTheCultureThroughSetCulture()
    {
        await using var ctx = new PelbenorTestContext();
        try
        {
            // With a Chinese UI culture, the dialog offers the switch to en-US.
            CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
            var dialog = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<LangDialog>());
            Assert.Equal("选择界面语言", dialog.Find("h5").TextContent);
            dialog.WaitForAssertion(() => dialog.FindAll("button").Single(b => b.TextContent == "切换").Click());
            // The switch goes to the SetCulture address with the other culture.
            dialog.WaitForAssertion(() => Assert.EndsWith("/Culture/SetCulture?culture=en-US", ctx.Services.GetRequiredService<NavigationManager>().Uri));
        }
        finally
        {
            // Restoring en-US keeps the culture from leaking into later tests.
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        }
        var links = ctx.Render<MultipleLang>(p => p.Add(l => l.redirectUri, "system"));
        // Each link names its culture in its lang attribute and carries redirectUri on to
        // SetCulture.
        Assert.Equal("./Culture/SetCulture?culture=zh-CN&redirectUri=system", links.Find("a[lang=zh-CN]").GetAttribute("href"));
    }

    [Fact]
    public async Task Translator_ListsTheFilesAndSavesAnEditedText_AMissingTextStaysMissing()
    {
        await using var ctx = new PelbenorTestContext();
        var cut = OpenTranslator(ctx);
        Assert.Equal(["Sample.Section Hello", "Sample.Section Bye"], Rows(cut));
        var texts = cut.FindAll(".table-language tbody input[type=text]");
        // Bye has no Chinese text, so its box is empty; a missing value attribute counts as empty.
        Assert.Equal(["你好", ""], texts.Select(i => i.GetAttribute("value") ?? ""));

        texts[0].Change("您好");
        Click(cut, "Save");
        // The saved file has the edited Hello and still no Bye entry, because an empty text is not
        // written.
        TestRoot.Eventually(() => Assert.Equal(new() { ["Sample.Section"] = new() { ["Hello"] = "您好" } }, Read(ZhFile)));
    }

    [Fact]
    public async Task Translator_SearchesSectionKeyAndText_NoHitShowsNoRow()
    {
        await using var ctx = new PelbenorTestContext();
        var cut = OpenTranslator(ctx);
        var search = cut.FindComponent<PelbenorTranslatorSearch>();
        // Search fields by index are 0 for section, 1 for key and 2 for text; the table's search
        // button then applies them.
        void Search(int field, string text)
        {
            search.FindAll("input")[field].Change(text);
            cut.FindAll(".table-language .btn-table-search").Last().Click();
        }
        // Lower-case "bye" still finds Bye, so the key search ignores case.
        Search(1, "bye");
        cut.WaitForAssertion(() => Assert.Equal(["Sample.Section Bye"], Rows(cut)));
        // Clears the key filter so the text search stands alone.
        Search(1, "");
        Search(2, "你");
        cut.WaitForAssertion(() => Assert.Equal(["Sample.Section Hello"], Rows(cut)));
        // An unknown section leaves no row rather than all rows.
        Search(0, "Other.Section");
        cut.WaitForAssertion(() => Assert.Empty(Rows(cut)));
    }

    [Fact]
    public async Task Translator_FillMissing_FillsOnlyTheMissingTextsAndTellsTheUser()
    {
        await using var ctx = new PelbenorTestContext();
        var cut = OpenTranslator(ctx);
        Click(cut, "Fill missing texts");
        // Only Bye was missing, so one of one is filled.
        cut.WaitForAssertion(() => Assert.Contains("filled 1 of 1 missing texts", cut.Find(".toast-body").TextContent));
        // The filled text, copied from en-US, goes to a separate zh-CN.fix file that holds just
        // the filled key.
        Assert.Equal(new() { ["Sample.Section"] = new() { ["Bye"] = "Bye" } }, Read(Path.Combine(Folder, "zh-CN.fix")));
        // The table shows the filled text in place of the empty one.
        Assert.Equal(["你好", "Bye"], cut.FindAll(".table-language tbody input[type=text]").Select(i => i.GetAttribute("value") ?? ""));
    }

    [Fact]
    public async Task Translator_BacksUpTheLocaleFilesAsAZip_NothingFoundMakesNoZip()
    {
        // Starting without the backup folder makes the single zip found later this test's own.
        var backups = Path.Combine(mConfig.GetRootPath(), "Locales_backup");
        if (Directory.Exists(backups)) Directory.Delete(backups, true);
        await using var ctx = new PelbenorTestContext();
        var cut = OpenTranslator(ctx);
        Click(cut, "Back up");
        cut.WaitForAssertion(() => Assert.Contains("backed up as a zip file", cut.Find(".toast-body").TextContent));
        using (var zip = ZipFile.OpenRead(Directory.GetFiles(backups).Single()))
        {
            // Entries keep their path below the locale root, folder included.
            Assert.Contains("LanguageTests/en-US.json", zip.Entries.Select(e => e.FullName));
            Assert.Contains("LanguageTests/zh-CN.json", zip.Entries.Select(e => e.FullName));
        }
        // The temporary folder used to build the zip is removed afterwards.
        Assert.False(Directory.Exists(Path.Combine(mConfig.GetRootPath(), "LocalesBackup-Temp")));

        Directory.Delete(backups, true);
        // The helper is internal: a search that finds no file, then a backup.
        var helper = typeof(PelbenorTranslator).Assembly.GetType("Pelbenor.Components.Core.LanguageSearchHelper")!;
        helper.GetMethod("SearchResource")!.Invoke(null, [ctx.Services.GetRequiredService<IConfiguration>(), new List<string> { "xx-XX" }]);
        // BackupAsync returns its Task as an object through reflection, so it is cast before being
        // awaited.
        await (Task)helper.GetMethod("BackupAsync")!.Invoke(null, [ctx.Services.GetRequiredService<IZipArchiveService>(), new List<SelectedItem> { new("zh-CN", "") }])!;
        // No file found means no zip, and not even the backup folder is created.
        Assert.False(Directory.Exists(backups));
    }
}
