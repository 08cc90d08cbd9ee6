/*
 * Exercises the sequence page through bUnit. Each test builds a PelbenorTestContext, stores
 * sequences through ISeqService, renders the page and drives it by publishing ribbon commands,
 * picking list items or clicking dialog markup. It then checks the service's EditingSeq and CurSeq
 * and the .sq files under TestRoot.Path. Commands that open a dialog are started without being
 * awaited, so the test can answer the dialog first and await the command afterwards. With no
 * browser to report it, a dialog is closed by calling its Modal's CloseCallback by hand after each
 * answer.
 */
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Pelbenor.Components.Core;
using PelbenorAdmin.Authentication;
using PelteTor.Common;
using PelteTor.DataDef;
using SequencePage = PelbenorWeb.App.Components.Pages.Sequence;

namespace Pelbenor.Tests;

/// <summary>
/// The ReportHost fixture is shared by every test in the class; only the download test reads its
/// AdminUrl.
/// </summary>
public class SequenceTests(ReportHost host) : IClassFixture<ReportHost>
{
    /// <summary>
    /// Builds the path of a stored sequence on disk, e.g. "TbList" gives TestRoot.Path +
    /// "/Sequences/TbList.sq", so tests can check that saves and deletes reached the file system.
    /// </summary>
    private static string SeqFile(string name) => $"{TestRoot.Path}/Sequences/{name}.sq";

    /// <summary>
    /// The sequence page inside the root that hosts its dialogs, toasts and swals.
    /// </summary>
    private static IRenderedComponent<BootstrapBlazorRoot> RenderPage(PelbenorTestContext ctx)
    {
        // The data folder, which the data path picker lists, is made by the program's start.
        Directory.CreateDirectory(TestRoot.Path + "/Data");
        return ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent<SequencePage>());
    }

    /// <summary>
    /// Sends the same ribbon message the toolbar would, carrying only a Command, on the renderer's
    /// dispatcher. The returned task ends only when the page's handler ends, so for a command that
    /// opens a dialog the caller must answer the dialog before awaiting it.
    /// </summary>
    private static Task Publish(IRenderedComponent<BootstrapBlazorRoot> cut, string command) =>
        cut.InvokeAsync(() => cut.Services.GetRequiredService<IRibbonTabEventBus>().PublishAsync(new RibbonTabEventMessage { TabItem = new RibbonTabItem { Command = command } }));

    /// <summary>
    /// Calls the Select's change callback directly, the value being the list key and the text that
    /// key without its two-character prefix, e.g. "0-TbList" shows "TbList"; "0-" keys are stored
    /// entries and "1-" the applied one.
    /// </summary>
    private static Task Select(IRenderedComponent<BootstrapBlazorRoot> cut, string value) =>
        cut.InvokeAsync(() => cut.FindComponent<Select<string>>().Instance.OnSelectedItemChanged!(new SelectedItem(value, value[2..])));

    /// <summary>
    /// Answers the swal, then reports it hidden as the browser does.
    /// </summary>
    private static async Task Confirm(IRenderedComponent<BootstrapBlazorRoot> cut, bool yes)
    {
        // The swal is rendered asynchronously, so its buttons are waited for before one is picked.
        cut.WaitForElement(".swal button");
        // The last swal button is taken as the yes answer and the first as the no answer.
        await (yes ? cut.FindAll(".swal button").Last() : cut.FindAll(".swal button").First()).ClickAsync(new());
        // The last Modal is the one just answered, because modals opened earlier stay in the
        // markup.
        await cut.InvokeAsync(() => cut.FindComponents<Modal>().Last().Instance.CloseCallback());
    }

    [Fact]
    public async Task Toolbar_ListsSelectsAppliesDownloadsAndDeletesSequences()
    {
        await using var ctx = new PelbenorTestContext();
        // Points admin authentication at the fixture's host, so the download reaches the server
        // whose audit log is read below.
        ctx.Services.Configure<AdminAuthenticationOptions>(options => options.AdminUrl = host.AdminUrl);
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        // Stored before the page renders so the page's list already contains it.
        seqs.SaveAs(seqs.CreateSeq(), "TbList");
        var cut = RenderPage(ctx);

        // Selecting a stored entry loads it as EditingSeq only; the following SeqApply makes it
        // CurSeq and writes Applied.cur.
        await Select(cut, "0-TbList");
        Assert.Equal("TbList", seqs.EditingSeq.Name);
        await Publish(cut, "SeqApply");
        Assert.Equal("TbList", seqs.CurSeq!.Name);
        Assert.True(File.Exists($"{TestRoot.Path}/Sequences/Applied.cur"));
        // The applied sequence is listed first as "1-", and again as a stored "0-" entry.
        var items = cut.FindComponent<Select<string>>().Instance.Items.Select(i => i.Value).ToList();
        Assert.Equal("1-TbList", items[0]);
        Assert.Contains("0-TbList", items);

        // The toast text is rendered after the download finishes, so it is waited for rather than
        // read at once.
        await Publish(cut, "SeqDownload");
        cut.WaitForAssertion(() => Assert.Contains("TbList downloaded", cut.Markup));
        // The admin server's audit records it as a download ("load"), not as an upload.
        TestRoot.Eventually(() => Assert.Contains("\"Module\":\"SequnceSet\",\"Operation\":\"load\"", File.ReadAllText($"{TestRoot.Path}/Audit/audit.jsonl")));

        // The applied entry cannot be deleted; the stored one can, after confirming.
        await Publish(cut, "SeqDelete");
        // After applying, the selected entry is the applied "1-" one, so the page refuses with a
        // message and no confirmation.
        cut.WaitForAssertion(() => Assert.Contains("The applied sequence cannot be deleted", cut.Markup));
        await Select(cut, "0-TbList");
        // Not awaited yet: the delete waits on the confirmation swal, and awaiting it first would
        // never return.
        var delete = Publish(cut, "SeqDelete");
        await Confirm(cut, true);
        await delete;
        Assert.False(File.Exists(SeqFile("TbList")));
    }

    [Fact]
    public async Task Toolbar_AddsASequenceThroughTheEditorOnlyWithAName()
    {
        await using var ctx = new PelbenorTestContext();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        var cut = RenderPage(ctx);

        var add = Publish(cut, "SeqAdd");
        // Submitting with an empty name marks the name input invalid and leaves the dialog open.
        await cut.WaitForElement(".modal-dialog form").SubmitAsync(new());
        Assert.Contains("is-invalid", cut.Find(".modal-dialog input").ClassName);
        cut.Find(".modal-dialog input").Change("TbAdded");
        // The first switch in the editor sets OpenSeq2, which is read back from the stored file
        // below.
        cut.FindAll(".modal-dialog .switch-core")[0].Click();
        await cut.Find(".modal-dialog form").SubmitAsync(new());
        // The browser reports the dialog hidden.
        await cut.InvokeAsync(() => cut.FindComponent<Modal>().Instance.CloseCallback());
        // The add command ends only after the dialog is reported hidden.
        await add;

        Assert.True(File.Exists(SeqFile("TbAdded")));
        Assert.True(seqs.LoadFromName("TbAdded")!.OpenSeq2);
        Assert.Equal("TbAdded", seqs.EditingSeq.Name);
    }

    [Fact]
    public async Task SaveAs_OverAnExistingNameOnlyAfterConfirming()
    {
        await using var ctx = new PelbenorTestContext();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        seqs.SaveAs(seqs.CreateSeq(), "TbTarget");
        var cut = RenderPage(ctx);
        // EditingSeq is replaced after rendering with a source whose first sample differs from the
        // default "Sample", so an overwrite of TbTarget shows in its stored data.
        seqs.EditingSeq = seqs.CreateSeq();
        seqs.EditingSeq.Name = "TbSource";
        seqs.EditingSeq.List[0].Sample = "Changed";

        // Opens Save As, enters the existing name through the AutoComplete, clicks the last footer
        // button, closes the modal, then answers the overwrite question with confirm.
        async Task SaveAs(bool confirm)
        {
            var saveAs = Publish(cut, "SeqSaveAs");
            cut.WaitForElement(".modal-dialog .modal-body input");
            await cut.InvokeAsync(() => cut.FindComponent<AutoComplete>().Instance.ValueChanged.InvokeAsync("TbTarget"));
            await cut.FindAll(".modal-dialog .modal-footer button").Last().ClickAsync(new());
            await cut.InvokeAsync(() => cut.FindComponent<Modal>().Instance.CloseCallback());
            await Confirm(cut, confirm);
            await saveAs;
        }
        // Declining keeps the stored file's default sample; confirming writes "Changed" over it.
        await SaveAs(false);
        Assert.Equal("Sample", seqs.LoadFromName("TbTarget")!.List[0].Sample);
        await SaveAs(true);
        Assert.Equal("Changed", seqs.LoadFromName("TbTarget")!.List[0].Sample);
    }

    /// <summary>
    /// A file the browser hands over.
    /// </summary>
    private sealed class BrowserFile(string name, string content) : IBrowserFile
    {
        public string Name => name;
        public DateTimeOffset LastModified => DateTimeOffset.Now;
        /// <summary>
        /// Size is the string's character count, which matches the streamed UTF-8 byte count only
        /// for ASCII content.
        /// </summary>
        public long Size => content.Length;
        public string ContentType => "";
        /// <summary>
        /// Each call returns a new stream over the same text, so the file can be read more than
        /// once.
        /// </summary>
        public Stream OpenReadStream(long maxAllowedSize, CancellationToken cancellationToken) => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
    }

    [Fact]
    public void Upload_TakesOnlySqFiles()
    {
        using var ctx = new PelbenorTestContext();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        var cut = RenderPage(ctx);
        // The text of the first stored sequence is reused so both uploads carry valid sequence
        // content and differ only in name.
        var content = File.ReadAllText(SeqFile(seqs.GetSeqNameList()[0]));
        // The upload component names the file from the browser's file.
        UploadFile Picked(string name)
        {
            var file = new UploadFile { File = new BrowserFile(name, content) };
            // OriginFileName is written through reflection so the page sees the name the component
            // would have set.
            typeof(UploadFile).GetProperty(nameof(UploadFile.OriginFileName))!.SetValue(file, name);
            return file;
        }
        // Not awaited; the test waits on the page's result with WaitForAssertion instead.
        void Upload(string name) => cut.InvokeAsync(() => cut.FindComponent<InputUpload<string>>().Instance.OnChange!(Picked(name)));

        // A .txt name is rejected with a message and nothing is written; a .sq name is stored
        // under its name without the extension and becomes EditingSeq.
        Upload("TbBad.txt");
        cut.WaitForAssertion(() => Assert.Contains("is not a sequence file", cut.Markup));
        Assert.False(File.Exists(SeqFile("TbBad")));
        Upload("TbUp.sq");
        cut.WaitForAssertion(() => Assert.Equal("TbUp", seqs.EditingSeq.Name));
        Assert.True(File.Exists(SeqFile("TbUp")));
    }

    [Fact]
    public async Task Table_EditsRowsOfTheEditedSequenceThenShowsThemApplied()
    {
        await using var ctx = new PelbenorTestContext();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        seqs.SaveAs(seqs.CreateSeq(), "TbEdit");
        var cut = RenderPage(ctx);
        await Select(cut, "0-TbEdit");

        // Each edit reaches the sequence, the second one too.
        cut.WaitForElement(".table-seq input[value='Sample']").Change("Vial7");
        cut.Find(".table-seq input[value='1']").Change("3");
        Assert.Equal(("Vial7", 3), (seqs.EditingSeq.List[0].Sample, seqs.EditingSeq.List[0].Count));
        await Publish(cut, "SeqApply");
        Assert.Equal("Vial7", seqs.CurSeq!.List[0].Sample);
        // Applying resets the rows of CurSeq to Pending.
        Assert.Equal(SeqState.Pending, seqs.CurSeq.List[0].State);
        // The applied sequence is shown read-only with its states.
        cut.WaitForAssertion(() => Assert.Contains("Pending", cut.Find(".table-seq").TextContent));
        // No input holds Vial7 any more because the applied table has no editors.
        Assert.Empty(cut.FindAll(".table-seq input[value='Vial7']"));
    }

    [Fact]
    public async Task Sheet_SavesIntoTheTableItShowsButNotIntoTheRunningSequence()
    {
        await using var ctx = new PelbenorTestContext();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        var seq = seqs.CreateSeq();
        // OpenSeq2 gives the sequence a second table backed by List2, shown on a second tab.
        seq.OpenSeq2 = true;
        seqs.SaveAs(seq, "TbSheet");
        var cut = RenderPage(ctx);
        await Select(cut, "0-TbSheet");
        // Returns one character per tab, "A" for the active one and "-" for the others, e.g. "-A"
        // means the second tab is active.
        string Tabs() => string.Concat(cut.FindAll(".pelbenor-sequence .tabs-item-wrap").Select(t => t.ClassList.Contains("active") ? "A" : "-"));
        async Task<IFrame> OpenSecondSheet()
        {
            // Clicks the second tab, then the table icon of the last sequence table, which opens
            // its sheet in an IFrame.
            await cut.FindAll(".tabs-item")[1].ClickAsync(new());
            await cut.FindAll(".table-seq .fa-table").Last().ParentElement!.ClickAsync(new());
            return cut.FindComponent<IFrame>().Instance;
        }
        // Simulates the sheet posting one row as a JSON array, with the sample in the third field
        // and the method of the first row kept.
        Task Post(IFrame sheet, string sample) => cut.InvokeAsync(() => sheet.OnPostDataAsync!(System.Text.Json.JsonDocument.Parse(
            $"[[true, \"Modified\", \"{sample}\", \"{seq.List[0].Method}\", 1, \"Data\", \"\"]]").RootElement));

        // Saving the sequence under another name while the second table's sheet is open keeps that sheet.
        var sheet = await OpenSecondSheet();
        var saveAs = Publish(cut, "SeqSaveAs");
        // Accepts the proposed name with the primary button, then reports the dialog hidden.
        await cut.WaitForElement(".modal-dialog .modal-footer .btn-primary").ClickAsync(new());
        await cut.InvokeAsync(() => cut.FindComponent<Modal>().Instance.CloseCallback());
        await saveAs;
        await Post(sheet, "Sheet");
        // The posted row reaches List2 of EditingSeq while List keeps its default sample.
        Assert.Equal(("Sample", "Sheet"), (seqs.EditingSeq.List[0].Sample, seqs.EditingSeq.List2[0].Sample));
        // The second tab shows again once, then the tab the user picks stays through later renders.
        Assert.Equal("-A", Tabs());
        await cut.FindAll(".tabs-item")[0].ClickAsync(new());
        // Run all forces later renders, which must not bring the second tab back.
        await cut.FindAll(".table-seq .table-toolbar button").First(b => b.TextContent == "Run all").ClickAsync(new());
        Assert.Equal("A-", Tabs());

        // The running sequence's sheet is shown but not saved.
        await Publish(cut, "SeqApply");
        // After applying, the sheet opened again shows CurSeq; posting "Changed" must leave its
        // List2 row as it was saved and still Pending.
        await Post(await OpenSecondSheet(), "Changed");
        Assert.Equal(("Sheet", SeqState.Pending), (seqs.CurSeq!.List2[0].Sample, seqs.CurSeq.List2[0].State));
    }

    [Fact]
    public void NewRows_RunTheAppliedMethodOnlyWhileItIsStored()
    {
        using var ctx = new PelbenorTestContext();
        var methods = ctx.Services.GetRequiredService<IMethodService>();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        var applied = methods.CreateMtdValues();
        methods.SaveAs(applied, "SqApplied");
        methods.Apply(methods.LoadFromName("SqApplied", false)!);
        // New rows take the name of the applied method while that method is stored.
        Assert.Equal("SqApplied", seqs.CreateSeq().List[0].Method);
        methods.Delete(methods.CurMtd!);
        // Once it is deleted, new rows take a method name that is still listed.
        Assert.Contains(seqs.CreateSeq().List[0].Method, methods.GetMtdNameList(""));
    }

    [Fact]
    public void Table_MovesRowsWithinTheEnds()
    {
        using var ctx = new PelbenorTestContext();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        var localizer = ctx.Services.GetRequiredService<IPelbenorLocalizationResolve>();
        var seq = seqs.CreateSeq();
        // Three rows A, B and C sharing the default method, so only their order differs.
        seq.List = new[] { "A", "B", "C" }.Select(s => new SeqItem { Sample = s, Method = seq.List[0].Method }).ToList();
        seqs.EditingSeq = seq;
        string Move(string sample, DataProcessType type)
        {
            // Passing a row Guid and a DataProcessType makes InitDataTableContext move that row in
            // seq.List; Move returns the order afterwards as a string.
            seqs.InitDataTableContext(new PelbenorSequenceTable(), "GridSeq1", 0, () => { }, localizer, seq.List.Find(i => i.Sample == sample)!.Guid, type);
            return string.Concat(seq.List.Select(i => i.Sample));
        }
        // Trace: A up at the top stays ABC; C down at the bottom stays ABC; C to the top gives
        // CAB; C to the bottom gives ABC; A down gives BAC.
        Assert.Equal("ABC", Move("A", DataProcessType.MoveUp));
        Assert.Equal("ABC", Move("C", DataProcessType.MoveDown));
        Assert.Equal("CAB", Move("C", DataProcessType.MoveTop));
        Assert.Equal("ABC", Move("C", DataProcessType.MoveBottom));
        Assert.Equal("BAC", Move("A", DataProcessType.MoveDown));

        // A row of the table built again from the stored sequence is the same row, matched by its Guid.
        seqs.SaveAs(seq, "TbMove");
        // The first shown row is B, taken from the in-memory sequence before it is reloaded from
        // disk.
        var shown = seqs.InitDataTableContext(new PelbenorSequenceTable(), "GridSeq1", 0, () => { }, localizer)!.GetItems().First();
        seqs.EditingSeq = seqs.LoadFromName("TbMove")!;
        var rebuilt = seqs.InitDataTableContext(new PelbenorSequenceTable(), "GridSeq1", 0, () => { }, localizer)!;
        Assert.True(rebuilt.EqualityComparer!(shown, rebuilt.GetItems().First()));
    }

    [Fact]
    public async Task RunDialog_StartsTheChosenSequenceWithTheCountOfItsModeAndStopsIt()
    {
        await using var ctx = new PelbenorTestContext();
        var seqs = ctx.Services.GetRequiredService<ISeqService>();
        var sysCtrl = ctx.Services.GetRequiredService<ISysCtrl>();
        seqs.SaveAs(seqs.CreateSeq(), "TbRun");
        // The run control and its footer are rendered side by side inside the root; the last
        // button in the markup is the one that stops a run.
        var cut = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent(b =>
        {
            b.OpenComponent<PelbenorRunControl>(0);
            b.CloseComponent();
            b.OpenComponent<PelbenorRunControlFooter>(1);
            b.CloseComponent();
        }));
        cut.FindAll(".pelbenor-runcontrol .dropdown-item").First(i => i.TextContent == "TbRun").Click();

        // Each run mode is paired with the SeqNum it must start with: mode 0 gives -1, mode 1
        // gives 1, mode 2 gives the typed count of 3.
        foreach (var (mode, count) in new[] { (0, -1), (1, 1), (2, 3) })
        {
            cut.FindAll(".pelbenor-runcontrol .form-check-input")[mode].Click();
            if (mode == 2) cut.Find(".pelbenor-runcontrol input[type=number]").Change("3");
            cut.FindAll(".pelbenor-runcontrol button")[0].Click();
            cut.WaitForAssertion(() => Assert.NotEqual(RUNState.Idle, sysCtrl.GetState()));
            Assert.Equal("TbRun", sysCtrl.Status!.SeqName);
            Assert.Equal(count, sysCtrl.Status.SeqNum);
            // Stopping and waiting for Idle before the next mode means each run starts from an
            // idle instrument.
            cut.FindAll("button").Last().Click();
            cut.WaitForAssertion(() => Assert.Equal(RUNState.Idle, sysCtrl.GetState()));
        }
    }
}
