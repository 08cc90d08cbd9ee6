/*
 * Shows the steps of a sequence held by the injected sequence service. It shows either the
 * sequence being edited or, when ShowCurSeq is set, the current one, as one table or as two tables
 * under tabs when the edited sequence opens a second list. Each toolbar move, run flag, column
 * toggle or save changes the service's lists, then rebuilds the dynamic table contexts through
 * InitDataTableContext before re-rendering. A spreadsheet mode swaps the tables for an embedded
 * page: SwitchExcel flattens the chosen table into column names, rows and state flags, and the
 * page posts edited rows back to OnPostDataAsync. CurrentIndex and IsExcel are the shared state
 * that ties that round trip to the right table.
 */
using System.Data;
using System.Text.Json;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Diagnostics.CodeAnalysis;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// The component's script module is loaded from this path; ToggleLoading calls its load
    /// function.
    /// </summary>
    [JSModuleAutoLoader("./_content/Pelbenor.Components.Core/Components/PelbenorSequenceTable.razor.js")]
    public class PelbenorSequenceTable : PelbenorComponentBase
    {
        /// <summary>
        /// SeqService
        /// </summary>
        [Inject]
        [NotNull]
        private ISeqService? SeqService { get; set; }
        /// <summary>
        /// PelbenorLocalizer
        /// </summary>
        [Inject]
        [NotNull]
        private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }
        /// <summary>
        /// Localizer
        /// </summary>
        [Inject]
        [NotNull]
        private IStringLocalizer<PelbenorSequenceTable>? Localizer { get; set; }


        /// <summary>
        /// Table contexts built by the service for the first and second list; InitDataTableContext
        /// replaces them with new ones on each rebuild.
        /// </summary>
        [NotNull]
        private DataTableDynamicContext? DataTableDynamicContext1 { get; set; }
        [NotNull]
        private DataTableDynamicContext? DataTableDynamicContext2 { get; set; }

        /// <summary>
        /// When true, the current sequence is shown: add, delete, move and run buttons are hidden,
        /// spreadsheet posts are not saved, and the first-render loop rebuilds the tables every two
        /// seconds.
        /// </summary>
        [Parameter]
        public bool ShowCurSeq { get; set; }
        /// <summary>
        /// True while the spreadsheet page replaces the tables; set by SwitchExcel and cleared when
        /// the page posts back.
        /// </summary>
        private bool IsExcel { get; set; }
        private object? ExcelData { get; set; }
        /// <summary>
        /// Which table the spreadsheet works on, 0 for the first list and 1 for the second; also
        /// read after the spreadsheet closes to reselect the second tab.
        /// </summary>
        private int CurrentIndex { get; set; }

        /// <summary>
        /// 是否显示第二个表格
        /// </summary>
        private bool ShowTable2 => SeqService.EditingSeq is { OpenSeq2: true };
        /// <summary>
        /// Captured from the tab strip while rendering, so it is null until the two-table layout
        /// has rendered.
        /// </summary>
        private Tab _tab;
        /// <summary>
        /// Control names that key each table's column layout in the service and in ViewConfigs.
        /// </summary>
        private string CtrlName1 { get; set; } = "GridSeq1";
        private string CtrlName2 { get; set; } = "GridSeq2";
      

        [CascadingParameter(Name = "UpdatedCount")] private int UpdatedCount { get; set; }

        /// <summary>
        /// Null until the first render completes, so ToggleLoading makes no script call before the
        /// element with Id exists.
        /// </summary>
        private bool? _loaded; // 记录组件是否加载完毕

        /// <summary>
        /// Each parameter update, including a new cascaded value, reloads the tables or the
        /// spreadsheet data.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
            await Reload();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender) _loaded = true;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            if (firstRender)
            {
                // The pattern is false once the token source is null or cancelled, which ends the
                // polling; because the loop runs inside the first-render call, the tab check below
                // is reached in that call only after polling stops.
                while (CancellationTokenSource is { IsCancellationRequested: false })
                {
                    await Task.Delay(2 * 1000);

                    // The edited sequence is not polled; the loop keeps waiting without rendering.
                    if (ShowCurSeq)
                    {
                        InitDataTableContext();
                        StateHasChanged();
                    }
                }
            }

            // The tab strip is built anew when the spreadsheet closes, so the second tab is
            // activated once when the second table was the one in use; later renders keep the
            // tab the user picks.
            if (CurrentIndex == 1 && !IsExcel)
            {
                _tab?.ActiveTab(1);
                CurrentIndex = 0;
            }
        }

        /// <summary>
        /// Calls the script module's load function with the container Id and the given state, but
        /// only after the first render.
        /// </summary>
        private async Task ToggleLoading(bool state)
        {
            if (_loaded is true)
            {
                await InvokeVoidAsync("load", Id, state);
            }
        }
        private void InitDataTableContext()
        {
            // No context is built when the service has no sequence for the chosen mode, so the
            // tables keep their previous contexts.
            if (SeqService.GetSequence(ShowCurSeq) != null)
            {
                // Index 0 selects the first list; the callback lets the service request the same
                // rebuild and re-render later.
                DataTableDynamicContext1 = SeqService.InitDataTableContext(this, CtrlName1, 0, () =>
                {
                    InitDataTableContext();
                    StateHasChanged();
                }, PelbenorLocalizer, ActiveRowGuid, ProcessType, ShowCurSeq);
                // The second context is rebuilt only when the edited sequence opens a second list;
                // otherwise DataTableDynamicContext2 keeps whatever it held.
                if (ShowTable2)
                {
                    DataTableDynamicContext2 = SeqService.InitDataTableContext(this, CtrlName2, 1, () =>
                    {
                        InitDataTableContext();
                        StateHasChanged();
                    }, PelbenorLocalizer, ActiveRowGuid, ProcessType, ShowCurSeq);
                }

                // The pending action and row are used by one rebuild only, so later rebuilds, such
                // as the two-second poll, pass null for both.
                ProcessType = null;
                ActiveRowGuid = null;
            }
        }


        /// <summary>
        /// Public refresh entry point; unlike OnParametersSetAsync, it asks for a render itself
        /// after reloading.
        /// </summary>
        public override async Task Render()
        {
            await Reload();
            StateHasChanged();
        }
        private async Task Reload()
        {
            if (IsExcel)
            {
                // In spreadsheet mode a reload rebuilds the sheet data instead of the table
                // contexts, of the table in use, or of the first when there is no second table.
                await SwitchExcel(ShowTable2 ? CurrentIndex : 0);
            }
            else
            {
                // The loading toggle is skipped before the first render, so the initial reload
                // only builds the contexts.
                await ToggleLoading(true);

                InitDataTableContext();

                await ToggleLoading(false);
            }



        }

        /// <summary>
        /// Column names arrive in the display language, so the stored table is localized to the
        /// current UI culture before the name lookup and de-localized before it is stored again. If
        /// no column matches, the table is still stored back unchanged and the view refreshed.
        /// </summary>
        private Task OnToggleColumnVisible(string columnName, bool visible, int index)
        {

            var list = index > 0 ? SeqService.EditingSeq.List2 : SeqService.EditingSeq.List;
            var ctrl = index > 0 ? CtrlName2 : CtrlName1;
            var table = SeqService.GetSeqTable(list, ctrl);
            table = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.Seq, table, System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef());
            var col = table.ColParams.FirstOrDefault(col => col.Name == columnName);
            if (col != null)
            {
                col.DefaultVisible = visible;
            }
            table = PelbenorLocalizer.DeLocalizedTableByCulture(TableType.Seq, table, System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef());
            SeqService.ApplySeqTable(list, table, ctrl);
            // The column settings are also pushed to the shared view configuration under the same
            // control name.
            ViewConfigs.GetInstance().RefreshTableColumnConfig(ctrl, table.ColParams);
            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Set by a toolbar action and handed to the next InitDataTableContext, which clears both
        /// after one use.
        /// </summary>
        private DataProcessType? ProcessType { get; set; } = null;
        private string? ActiveRowGuid { get; set; } = null;
        /// <summary>
        /// Only the first item is used; the move buttons are registered to enable with one selected
        /// row, and that row's Guid and the move kind are kept for the next rebuild, which passes
        /// them to the service.
        /// </summary>
        private Task MoveData(IEnumerable<DynamicObject> items, DataProcessType dataProcessType)
        {
            ProcessType = dataProcessType;
            ActiveRowGuid = items.First().GetValue("Guid")?.ToString();

            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the run flag on the selected row only and clears it on every other row of the
        /// chosen list; for rows A, B, C with B selected, the flags become false, true, false. The
        /// Guid is also kept as the active row for the rebuild.
        /// </summary>
        private Task RunSingleLine(IEnumerable<DynamicObject> items, int index)
        {
            var list = index > 0 ? SeqService.EditingSeq.List2 : SeqService.EditingSeq.List;
            ActiveRowGuid = items.First().GetValue("Guid")?.ToString();
            foreach (var item in list)
            {
                item.RunFlag = item.Guid == ActiveRowGuid ? true : false;
            }
            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the run flag on every row of the chosen list; no flag is cleared.
        /// </summary>
        private Task RunAllLine(int index)
        {
            var list = index > 0 ? SeqService.EditingSeq.List2 : SeqService.EditingSeq.List;
            foreach (var item in list)
            {
                item.RunFlag = true;
            }
            InitDataTableContext();
            StateHasChanged();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Switches to spreadsheet mode for table index and builds ExcelData from that table
        /// localized to the UI culture, so headers and state texts match the tables. Each row
        /// yields its cells in column order plus a state entry whose Color is true unless the row's
        /// state text equals the localized Pending text. The toolbar button passes render true
        /// because OnClickWithoutRender does not re-render; Reload passes false.
        /// </summary>
        private Task SwitchExcel(int index, bool render = false)
        {
            CurrentIndex = index;
            IsExcel = true;
            // The current sequence falls back to the edited one when the service has none.
            var seq = ShowCurSeq ? SeqService.CurSeq : SeqService.EditingSeq;
            seq ??= SeqService.EditingSeq!;
            var seqTable = CurrentIndex == 0 ? SeqService.GetSeqTable(seq.List, CtrlName1) : SeqService.GetSeqTable(seq.List2, CtrlName2);
            seqTable = PelbenorLocalizer.GetLocalizedTableByCulture(TableType.Seq, seqTable, System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef());
            // The state column is found by its localized header, which matches the localized table
            // built above.
            var stateKeyStr = PelteTor.DataDef.EnumExtension.GetDescription(SeqParamID.State, System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef(), true);

            // The capacity of 50 is only an initial size; the lists grow with the table.
            var colNames = new List<object>(50);
            foreach (DataColumn col in seqTable.Items.Columns)
            {
                colNames.Add(col.ColumnName);
            }


            var rows = new List<List<object?>>(50);
            var states = new List<object>(50);
            foreach (DataRow row in seqTable.Items.Rows)
            {
                var cells = new List<object?>(colNames.Count);
                foreach (DataColumn col in seqTable.Items.Columns)
                {
                    cells.Add(row[col]);
                }
                rows.Add(cells);
                var flag = row[stateKeyStr]?.ToString() != SeqState.Pending.GetDescription(System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef(), true);
                states.Add(new { Color = flag });
            }

            // ColWidths carries the table's ColParams as they stand.
            ExcelData = new
            {
                ColNames = colNames,
                Rows = rows,
                ColWidths = seqTable.ColParams,
                States = states
            };

            if (render)
            {
                StateHasChanged();
            }
            return Task.CompletedTask;
        }
        private Task OnPostDataAsync(object data)
        {
            if (data is JsonElement root && !ShowCurSeq)
            {
                SaveDataFromExcel(root);
            }

            // The component leaves spreadsheet mode even when the posted data is not a JSON
            // element or the sheet shows the running sequence, which is read-only; then nothing is
            // saved.
            IsExcel = false;

            StateHasChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called only when ShowCurSeq is false, so seq resolves to the edited sequence. The JSON
        /// is an array of row arrays written by position, so cell i lands in column i, and the
        /// emptied table ends up holding only the posted rows. A row that fails to convert, such as
        /// one with more cells than columns, is logged and left out, while the other rows are still
        /// saved.
        /// </summary>
        private void SaveDataFromExcel(JsonElement root)
        {
            var seq = ShowCurSeq ? SeqService.CurSeq : SeqService.EditingSeq;
            seq ??= SeqService.EditingSeq;

            var ctrl = CurrentIndex == 0 ? CtrlName1 : CtrlName2;
            var seqTable = CurrentIndex == 0 ? SeqService.GetSeqTable(seq.List, CtrlName1) : SeqService.GetSeqTable(seq.List2, CtrlName2);
            seqTable.Items.Clear();
            // 遍历 JSON 数组
            foreach (var element in root.EnumerateArray())
            {
                var seqItem = seqTable.Items.NewRow();

                try
                {
                    for (int i = 0; i < element.EnumerateArray().Count(); i++)
                    {
                        // Nulls and non-scalar cells are stored as DBNull, the DataTable form of
                        // an empty value.
                        seqItem[i] = GetValue(element.EnumerateArray().ElementAt(i)) ?? DBNull.Value;
                    }
                    seqTable.Items.Rows.Add(seqItem);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            // The rows are then de-localized, recorded as a modification and applied to the list
            // under the same control name before the contexts are rebuilt.
            seqTable = PelbenorLocalizer.DeLocalizedTableByCulture(TableType.Seq, seqTable, System.Globalization.CultureInfo.CurrentUICulture.ToLanguageDef());
            var list = CurrentIndex == 0 ? seq.List : seq.List2;
            SeqService.UpdateSeqTable(list, seqTable, "", ctrl, DataProcessType.Modify);
            SeqService.ApplySeqTable(list, seqTable, ctrl);
            InitDataTableContext();
            StateHasChanged();
        }

        /// <summary>
        /// Extracts the value from the given JSON element.
        /// </summary>
        /// <param name="element">The JSON element.</param>
        /// <returns>The extracted value.</returns>
        private static object? GetValue(JsonElement element)
        {
            object? val;
            // Strings, numbers and booleans map to their .NET values; null, objects, arrays and
            // undefined map to null, which the caller stores as DBNull.
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    val = element.GetString();
                    break;
                case JsonValueKind.Number:
                    val = GetNumber(element);
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    val = element.GetBoolean();
                    break;
                default:
                    val = null;
                    break;
            }

            return val;
        }

        /// <summary>
        /// GetNumber
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private static object? GetNumber(JsonElement element)
        {
            object? val = null;

            // The double attempt comes first, so a whole number such as 3 is returned as the
            // double 3.0 and the Int32 branch is reached only when that parse fails; null means
            // neither parse succeeded.
            if (element.TryGetDouble(out var doubleVal))
            {
                val = doubleVal;
            }
            else if (element.TryGetInt32(out var intVal))
            {
                val = intVal;
            }
            return val;
        }

        [Parameter]
        public Func<Task>? OnEditAsync { get; set; }

        private async Task OnClickEditAsync()
        {
            // Does nothing when no edit handler is set.
            if (OnEditAsync != null)
            {
                await OnEditAsync();
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With ShowCurSeq and no current sequence, only the localized NoSeq message renders.
            if (ShowCurSeq && SeqService.CurSeq == null)
            {
                builder.OpenElement(0, "div");
                builder.AddContent(1, Localizer["NoSeq"].Value);
                builder.CloseElement();
                return;
            }

            // In spreadsheet mode the embedded page replaces all tables; it receives ExcelData and
            // posts edits back through OnPostDataAsync.
            if (IsExcel)
            {
                builder.OpenComponent<IFrame>(2);
                builder.AddAttribute(3, "Src", "./luckysheet/sequence/index.html");
                builder.AddAttribute(4, "Data", ExcelData);
                builder.AddAttribute(5, "OnPostDataAsync", new Func<object, Task>(OnPostDataAsync));
                builder.CloseComponent();
                return;
            }

            // Two lists render as tab items; the Tab reference is captured so OnAfterRenderAsync
            // can reselect the second tab after the spreadsheet closes.
            if (ShowTable2)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "style", "height: 100%;");
                // This id is the one the script module receives from ToggleLoading.
                builder.AddAttribute(8, "id", Id);
                builder.OpenComponent<Tab>(9);
                builder.AddAttribute(10, "IsBorderCard", true);
                builder.AddAttribute(11, "ChildContent", (RenderFragment)(tabs =>
                {
                    BuildTabItem(tabs, 0, Localizer["Seq1"].Value, 0);
                    BuildTabItem(tabs, 1, Localizer["Seq2"].Value, 1);
                }));
                builder.AddComponentReferenceCapture(12, tab => _tab = (Tab)tab);
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "style", "height: 100%");
            builder.AddAttribute(15, "id", Id);
            // The table renders only when the service lists at least one sequence name; the
            // container div is emitted either way.
            if (SeqService.GetSeqNameList("").Count > 0)
            {
                builder.AddContent(16, RenderTable);
            }
            builder.CloseElement();
        }

        private RenderFragment RenderTable => builder => BuildSeqTable(builder, 0);

        /// <summary>
        /// The region gives each tab item its own sequence-number scope, so both calls can use the
        /// same inner numbers 0 to 2.
        /// </summary>
        private void BuildTabItem(RenderTreeBuilder builder, int sequence, string text, int index)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<TabItem>(0);
            builder.AddAttribute(1, "Text", text);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                if (SeqService.GetSeqNameList("").Count > 0)
                {
                    // The first tab reuses RenderTable, the same fragment as the single-table
                    // layout.
                    if (index > 0)
                    {
                        BuildSeqTable(content, index);
                    }
                    else
                    {
                        content.AddContent(0, RenderTable);
                    }
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds one dynamic table bound to the context for index; only the first table sets
        /// RenderMode to Table, the second keeps the component's default. Add and delete buttons
        /// are hidden for the current sequence.
        /// </summary>
        private void BuildSeqTable(RenderTreeBuilder builder, int index)
        {
            builder.OpenComponent<Table<DynamicObject>>(0);
            builder.AddAttribute(1, "DynamicContext", index > 0 ? DataTableDynamicContext2 : DataTableDynamicContext1);
            builder.AddAttribute(2, "class", "table-seq");
            builder.AddAttribute(3, "AllowResizing", true);
            if (index == 0)
            {
                builder.AddAttribute(4, "RenderMode", TableRenderMode.Table);
            }
            builder.AddAttribute(5, "ClientTableName", "privevex-table-seq");
            builder.AddAttribute(6, "IsBordered", true);
            builder.AddAttribute(7, "IsExcel", true);
            builder.AddAttribute(8, "ShowToolbar", true);
            builder.AddAttribute(9, "IsFixedHeader", true);
            builder.AddAttribute(10, "ShowRefresh", false);
            builder.AddAttribute(11, "ShowColumnList", true);
            // Column visibility changes carry this table's index so the matching list and control
            // name are updated.
            builder.AddAttribute(12, "OnColumnVisibleChanged", new Func<string, bool, Task>((name, visible) => OnToggleColumnVisible(name, visible, index)));
            builder.AddAttribute(13, "ShowAddButton", !ShowCurSeq);
            builder.AddAttribute(14, "ShowDeleteButton", !ShowCurSeq);
            builder.AddAttribute(15, "TableToolbarTemplate", (RenderFragment)(toolbar => BuildToolbarButtons(toolbar, index)));
            builder.AddAttribute(16, "TableExtensionToolbarBeforeTemplate", (RenderFragment)(extension =>
            {
                // The spreadsheet button appears on the second table always, and on the first only
                // when the edited sequence is shown.
                if (index > 0 || !ShowCurSeq)
                {
                    extension.OpenComponent<Button>(0);
                    extension.AddAttribute(1, "Color", Color.Secondary);
                    extension.AddAttribute(2, "Icon", "fa-solid fa-table");
                    extension.AddAttribute(3, "Text", Localizer["Excel"].Value);
                    extension.AddAttribute(4, "OnClickWithoutRender", new Func<Task>(() => SwitchExcel(index, true)));
                    extension.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The Edit button appears only with ShowCurSeq, while the move and run buttons appear only
        /// for the edited sequence; every button except Edit and AllRun is registered to enable
        /// with one selected row.
        /// </summary>
        private void BuildToolbarButtons(RenderTreeBuilder builder, int index)
        {
            BuildToolbarButton(builder, 0, Color.Primary, "fa-solid fa-fw fa-edit", "Edit", _ => OnClickEditAsync(), false, ShowCurSeq, "EditButtonTooltipText");
            BuildToolbarButton(builder, 1, Color.Primary, "fa-solid fa-fw fa-angle-double-up", "Top", items => MoveData(items, DataProcessType.MoveTop), true, !ShowCurSeq, "MoveTopButtonTooltipText");
            BuildToolbarButton(builder, 2, Color.Success, "fa-solid fa-fw fa-angle-up", "MoveUp", items => MoveData(items, DataProcessType.MoveUp), true, !ShowCurSeq, "MoveUpButtonTooltipText");
            BuildToolbarButton(builder, 3, Color.Success, "fa-solid fa-fw fa-angle-down", "MoveDown", items => MoveData(items, DataProcessType.MoveDown), true, !ShowCurSeq, "MoveDownButtonTooltipText");
            BuildToolbarButton(builder, 4, Color.Primary, "fa-solid fa-fw fa-angle-double-down", "Bottom", items => MoveData(items, DataProcessType.MoveBottom), true, !ShowCurSeq, "MoveBottomButtonTooltipText");
            BuildToolbarButton(builder, 5, Color.Primary, "fa-solid fa-vial-circle-check", "Single", items => RunSingleLine(items, index), true, !ShowCurSeq, "SingleLineButtonTooltipText");
            BuildToolbarButton(builder, 6, Color.Primary, "fa-solid fa-vials", "AllRun", _ => RunAllLine(index), false, !ShowCurSeq, "AllLineButtonTooltipText");
        }

        /// <summary>
        /// Adds one toolbar button inside its own region so each button can reuse sequence numbers
        /// 0 to 9; textKey and tooltipKey are looked up in the component's localizer.
        /// </summary>
        private void BuildToolbarButton(RenderTreeBuilder builder, int sequence, Color color, string icon, string textKey,
            Func<IEnumerable<DynamicObject>, Task> onClick, bool enableWhenSelectedOneRow, bool isShow, string tooltipKey)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<TableToolbarButton<DynamicObject>>(0);
            builder.AddAttribute(1, "Color", color);
            builder.AddAttribute(2, "Icon", icon);
            builder.AddAttribute(3, "Text", Localizer[textKey].Value);
            builder.AddAttribute(4, "OnClickCallback", onClick);
            if (enableWhenSelectedOneRow)
            {
                builder.AddAttribute(5, "IsEnableWhenSelectedOneRow", true);
            }
            builder.AddAttribute(6, "IsShow", isShow);
            builder.AddAttribute(7, "TooltipPlacement", Placement.Top);
            builder.AddAttribute(8, "TooltipText", Localizer[tooltipKey].Value);
            builder.AddAttribute(9, "TooltipTrigger", "hover");
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
