/*
 * Shows a log file in a virtualized list, reading it on a background task while a progress bar
 * tracks how far it has read. OnInitialized starts ReadLogs, whose task appends lines to the
 * locked Logs list and pushes a floored percentage to the captured ReadFileProgress. Virtualize
 * pulls pages from that list through LoadLogs. RenderLine styles each line, checking known log
 * prefixes first and falling back to the optional LineFormatter. Disposing the component cancels
 * the shared token source, which the reader checks between lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace Pelbenor.Components.Core
{
    public class FilterLog:ComponentBase,IDisposable
    {
        protected override void OnInitialized()
        {
            base.OnInitialized();
            ReadLogs();
        }

        void ReadLogs()
        {
            // Reading starts only for a non-empty name of an existing file; otherwise Logs stays
            // empty and LoadLogs waits about a second before reporting zero items.
            if (!string.IsNullOrEmpty(FileName)&& System.IO.File.Exists(FileName))
            {
                // The token source is created before the reader starts, so a Dispose that runs
                // first cancels it.
                CancellationTokenSource ??= new CancellationTokenSource();
                // A failure to open or read the file is shown in a toast titled with the file's
                // name, instead of ending the task unobserved.
                Task.Run(async () =>
                {
                    using var fs = new StreamReader(File.OpenRead(FileName));
                    // An empty file ends this loop at once, so the percentage below is never
                    // computed against a zero length.
                    while (!fs.EndOfStream && !CancellationTokenSource.IsCancellationRequested)
                    {
                        var line = await fs.ReadLineAsync();
                        // A line that finishes reading after cancellation is dropped rather than
                        // added.
                        if (!CancellationTokenSource.IsCancellationRequested)
                        {
                            lock (Logs) Logs.Add(line);
                        }
                        // Position counts bytes the StreamReader has already buffered, so it can
                        // run ahead of the lines returned; 512 of 2048 bytes gives Floor(25.0) =
                        // 25.
                        var value = Math.Floor(fs.BaseStream.Position * 100d / fs.BaseStream.Length);
                        // Only a change of whole percent reaches the UI, so a large file sends
                        // about one update per percent rather than one per line.
                        if (Value != value)
                        {
                            Value = value;
                           // InvokeAsync runs SetValue on the renderer's context, because the
                           // StateHasChanged inside it must not be called from the pool thread.
                           await InvokeAsync(()=>ReadProgress.SetValue(Value));
                            
                        }
                    }
                    // Virtualize asks for lines only when its view changes, so the lines read after
                    // its last request are announced once the file has been read.
                    if (!CancellationTokenSource.IsCancellationRequested)
                        await InvokeAsync(async () => { await LogList.RefreshDataAsync(); StateHasChanged(); });
                }).ContinueWith(t => InvokeAsync(() => ToastService.Error(Path.GetFileName(FileName), t.Exception!.InnerException!.Message)),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Items provider for Virtualize. Logs keeps growing while this runs, so the total count it
        /// reports is a snapshot; ReadLogs asks for a refresh once the whole file is read.
        /// </summary>
        async ValueTask<ItemsProviderResult<string>> LoadLogs(ItemsProviderRequest request)
        {
            int tryCount = 0;
            // The loop waits at most twice for 500 ms, with tryCount 0 and 1, giving the reader
            // time to add its first lines before an empty page is reported.
            while (Logs.Count ==0 && tryCount++<2)
            {
                await Task.Delay(500);
            }
            // The reader adds lines on its own thread, so the count and the page are taken under
            // the list's lock and the page is copied before it is let go.
            lock (Logs)
            {
                var numProducts = Logs.Count;
                var numToReturn = Math.Min(request.Count, numProducts - request.StartIndex);
                var products =Logs.Skip(request.StartIndex).Take(numToReturn).ToList();
                return new ItemsProviderResult<string>(products, numProducts);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pelbenor-filter-log");
            // Virtualize renders only the visible rows at a fixed 24 px height, plus 10 overscan
            // rows. Its reference is captured into LogList for the refresh at the end of ReadLogs.
            builder.OpenComponent<Virtualize<string>>(2);
            builder.AddAttribute(3, "ItemsProvider", new ItemsProviderDelegate<string>(LoadLogs));
            builder.AddAttribute(4, "OverscanCount", 10);
            builder.AddAttribute(5, "ItemSize", 24f);
            builder.AddAttribute(6, "ChildContent", (RenderFragment<string>)RenderLine);
            builder.AddAttribute(7, "Placeholder", (RenderFragment<PlaceholderContext>)(_ => placeholder => placeholder.AddMarkupContent(0, "<div>loading</div>")));
            builder.AddComponentReferenceCapture(12, component => LogList = (Virtualize<string>)component);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n");
            // The bar's reference is captured into ReadProgress so the reader can push percentages
            // without rerendering this component.
            builder.OpenComponent<ReadFileProgress>(9);
            builder.AddAttribute(10, "Value", Value);
            builder.AddComponentReferenceCapture(11, component => ReadProgress = (ReadFileProgress)component);
            builder.CloseComponent();
        }

        RenderFragment RenderLine(string line) => builder =>
        {
            // Prefix classes win over every other form, so a line that matches one is never passed
            // to LineFormatter.
            var cssClass = GetLineClass(line);
            if (cssClass != null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", cssClass);
                builder.AddContent(2, line);
                builder.CloseElement();
            }
            else if (line.StartsWith("StackTrace Information"))
            {
                builder.OpenElement(3, "b");
                builder.AddContent(4, line);
                builder.CloseElement();
                builder.AddMarkupContent(5, "\r\n                <br>");
            }
            else if (line == "General Information ")
            {
                // Only a line equal to the header text, including its trailing space, becomes this
                // heading.
                builder.OpenElement(6, "h4");
                builder.OpenElement(7, "b");
                builder.AddContent(8, line);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (LineFormatter != null)
            {
                builder.OpenElement(9, "div");
                // The formatter's result is cast to MarkupString, so it is inserted as HTML
                // without escaping.
                builder.AddContent(10, (MarkupString)LineFormatter(line));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(11, "div");
                builder.AddContent(12, line);
                builder.CloseElement();
            }
        };

        static string? GetLineClass(string line)
        {
            // The level prefixes ignore case, while the later checks use the default comparison.
            // Their order decides overlaps: "Message: Exception Information" ends with the
            // exception text and gets logExcepMsg, not logMsg.
            if (line.StartsWith("LVL_INFO", StringComparison.OrdinalIgnoreCase)) return "text-success";
            if (line.StartsWith("LVL_ERROR", StringComparison.OrdinalIgnoreCase)) return "text-danger";
            if (line.StartsWith("LVL_WARNING", StringComparison.OrdinalIgnoreCase)) return "text-warning";
            if (line.StartsWith("TimeStamp:", StringComparison.OrdinalIgnoreCase)) return "logTs";
            if (line.EndsWith("Exception Information")) return "logExcepMsg";
            if (line.StartsWith("Message:")) return "logMsg";
            if (line.StartsWith("Exception Type:")) return "logExcep";
            return null;
        }

        /// <summary>
        /// The reader task and LoadLogs both use this list, and each takes its lock.
        /// </summary>
        private List<string> Logs { get; } = new List<string>();

        [Parameter]
        public string FileName { get; set; }

        [Parameter]
        public Func<string, string> LineFormatter { get; set; }

        double Value { get; set; }

        /// <summary>
        /// ReadLogs creates this lazily and Dispose cancels it; the reader checks it between lines.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; set; }

        private ReadFileProgress ReadProgress { [return: NotNull] get; set; }

        private Virtualize<string> LogList { get; set; }

        [Inject, NotNull]
        private ToastService? ToastService { get; set; }
    #region Implementation of IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling before disposing lets a running reader see the request and stop
                // adding lines.
                CancellationTokenSource?.Cancel();
                CancellationTokenSource?.Dispose();
            }
        }


        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
