/*
 * Turns loaded history records into a BootstrapBlazor DataTableDynamicContext. GetDataTable starts
 * the load, blocks until it ends and builds a DataTable with a hidden Guid column, the inject
 * time, the sample name and one column per cell of the first record, padded to six columns. The
 * caller's dataProcess may then reshape that table. A per-column callback applies the stored
 * column settings, adds a header with a chart icon that calls nav, and renders cells: the inject
 * time as a link to onClickCallback, other values as text with any bracketed unit split off.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Data;
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using static System.Net.Mime.MediaTypeNames;

namespace Pelbenor.Components.Core
{
    public static class HisDataTableExtensions
    {
        public static DataTableDynamicContext InitDataTableContext(this HistoryData hisdata,
            ComponentBase component, string CtrlName,
            HistoryDataParam dataparam, 
            Action callback,
            Func<DynamicObject, Task> onClickCallback,
            Func<string, Task> nav,            
            Func<DataTable, DataTable> dataProcess)
        {
            // Column titles are enum descriptions in this language, the same ones GetDataTable
            // uses, so the lookups by field name below match.
            var lan = CultureInfo.CurrentUICulture.ToLanguageDef();

            var tableData = hisdata.GetDataTable(CtrlName,dataparam);

            DataTable dt = dataProcess(tableData.Items);

            // These lists come from ColParams, not from dt, so columns that dataProcess adds get
            // no entry in them.
            var invisibleColumns = tableData.ColParams.Where(a => a.Visible == false).Select(b => b.Name).ToList();
            var readonlyColumns = tableData.ColParams.Where(a => a.Editable == false).Select(b => b.Name).ToList();
            // Lists the columns whose DefaultVisible is false. It is passed
            // where BootstrapBlazor expects that list.
            var hiddenColumns = tableData.ColParams.Where(a => a.DefaultVisible == false).Select(b => b.Name).ToList();
            var centerColumns = tableData.ColParams.Where(a => a.Icons != null).ToList();
            // A column whose name equals one of these descriptions is fixed, and fixed columns get
            // no header template below.
            var fixedColumns = EnumExtension.GetDescs<HistoryDataColumn>(lan);

            var context = new DataTableDynamicContext(dt,
                (context, col) =>
                {
                    var fieldName = col.GetFieldName();
                    col.Readonly = readonlyColumns.Any(i=>i== fieldName);
                    col.Fixed = fixedColumns.Any(i => i == fieldName);
                    var colParam = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName);
                    if (colParam != null)
                    {
                        // A stored width of zero or below counts as unset, and 164 is used
                        // instead.
                        if (colParam.Width > 0)
                            col.Width = colParam.Width;
                        else
                            col.Width = 164;																  
                        col.Align = colParam.Align switch
                        {
                            AlignDef.Left => Alignment.Left,
                            AlignDef.Center => Alignment.Center,
                            AlignDef.Right => Alignment.Right,
                            _ => Alignment.None,
                        };
                        col.FormatString = colParam.FormatString;
                    }
                    // This runs after the switch, so a column with icons is centered even when its
                    // stored Align says otherwise.
                    if (centerColumns.Any(i => i.Name == fieldName))
                        col.Align=Alignment.Center;

                    //标题
                    if (!col.Fixed&&!col.GetFieldName().Contains(HistoryDataColumn.Operation.GetDescription(lan, true)))
                        col.HeaderTemplate = column => builder => BuilderHeader(component,builder, col, nav);

                    // 设置表格单元格自定义 RenderFragment 内容
                    col.Template = row => builder =>
                    {
                        if (row is DynamicObject model)
                        {
                            var value = model.GetValue(fieldName);

                            if (col.GetFieldName() == HistoryDataColumn.InjectTime.GetDescription(lan, true))
                            {
                                builder .OnClick(component,model, value, onClickCallback);
                            }
                            else
                            {
                                var content = value?.ToString();
                                if (!string.IsNullOrEmpty(content))
                                {
                                    // Text such as "12.5(mg)" is rendered as "12.5" plus "mg" in a
                                    // unit span; text that does not end in the closing bracket is
                                    // shown whole. Both parts are HTML-encoded before being
                                    // wrapped in MarkupString.
                                    int idx = content.IndexOf('(');
                                    if (idx > -1 && content.EndsWith(')'))
                                    {
                                        // For "12.5(mg)": length 8 and idx 4 give "12.5" and a
                                        // unit of length 8-4-2 = 2, "mg". The split is at the
                                        // first '(', so "a(b)(c)" yields "a" and the unit "b)(c".
                                        content = System.Net.WebUtility.HtmlEncode(content.Substring(0, idx)) + "<span class=\"pelbenor-unit\">" + System.Net.WebUtility.HtmlEncode(content.Substring(idx + 1, content.Length - idx - 2)) + "</span>";
                                    }
                                    else
                                    {
                                        content = System.Net.WebUtility.HtmlEncode(content);
                                    }
                                }
                                // An empty value still renders an empty div, so every cell has the
                                // same markup shape.
                                builder.OpenElement(1, "div");
                                if (!string.IsNullOrEmpty(content))
                                    builder.AddContent(2, new MarkupString(content));
                                builder.CloseElement();
                            }
                        }
                    };
                }, invisibleColumns, null, hiddenColumns);

            return context;
        }//public static DataTableDynamicContext InitDataTableContext

        
        /// <summary>
        /// 构建表头展示
        /// </summary>
        private static void BuilderHeader(ComponentBase component, RenderTreeBuilder builder, ITableColumn col, Func<string, Task> nav)
        {
            // Writes the title span, aligned through TableCss, then a chart icon whose click
            // passes the column's field name to nav.
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", TableCss(col));
            builder.AddContent(2, col.GetFieldName());
            builder.CloseElement();		  
            builder.OpenElement(3, "i");
            builder.AddAttribute(4, "class", "fa-solid fa-line-chart");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(component, async e =>
            {
                await nav(col.GetFieldName());
            }));
            builder.CloseElement();
        }
        public static void OnClick(this RenderTreeBuilder builder, ComponentBase component, DynamicObject model, object? v, Func<DynamicObject, Task> onClickCallback)
        {
            // The href keeps the link from navigating, so a click only awaits onClickCallback with
            // the row's model.
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(component, async e =>
            {
                await onClickCallback(model);
            }));
            builder.AddAttribute(2, "href", "javascript:void(0)");
            builder.AddContent(3, v);
            builder.CloseElement();
        }

        /// <summary>
        /// 读取历史数据并生成表格数据.
        /// </summary>
        private static TableData GetDataTable(this HistoryData hisdata, string ctrlname,
            HistoryDataParam dataparam)
        {
            var lan = CultureInfo.CurrentUICulture.ToLanguageDef();

            TableData table = new TableData();
            // "all" means no sample filter, and the caller's dataparam is changed in place.
            if (dataparam.Sample == "all")
                dataparam.Sample = "";
            hisdata.BeginLoadData(dataparam.Sample, dataparam.BeginTime, dataparam.EndTime, dataparam.PageIndex, dataparam.DataCount);
            // Blocks the calling thread, rechecking IsLoading every 100 ms, until the load started
            // above reports done.
            while (hisdata.IsLoading)
            {
                Thread.Sleep(100);
            }
            var datas = hisdata.GetDatas();
            hisdata.Convert2ShowData(ref datas, dataparam.ParamName, dataparam.Decimal);
            table.Items.Columns.Add("Guid", typeof(string));
            table.ColParams.Add(new TableColParam("Guid") { Visible=false});
            table.Items.Columns.Add(HistoryDataColumn.InjectTime.GetDescription(lan, true), typeof(string));
            table.ColParams.Add(new TableColParam(HistoryDataColumn.InjectTime.GetDescription(lan, true)) { Editable=false});
            table.Items.Columns.Add(HistoryDataColumn.SampleName.GetDescription(lan, true), typeof(string));
            table.ColParams.Add(new TableColParam(HistoryDataColumn.SampleName.GetDescription(lan, true)) {  Editable = false });
            if (datas.Count > 0)
            {
                // Only the first record's cells define columns, so with no records the table has
                // just the three fixed columns before padding.
                foreach (var cell in datas[0].Cells)
                {
                    table.Items.Columns.Add(cell.Name, typeof(string));
                    table.ColParams.Add(new TableColParam(cell.Name) { Editable = false });
                }
            }
            int cols = 0;
            // Pads to six columns. One cell gives four columns, so "<Operation>1" and
            // "<Operation>2" are added, and zero records add three.
            while (table.Items.Columns.Count < 6)
            {
                table.Items.Columns.Add(HistoryDataColumn.Operation.GetDescription(lan, true) + (++cols), typeof(string));
                table.ColParams.Add(new TableColParam("  ") { Editable = false });
            }
            // ColParams is complete at this point and is handed over with the control name before
            // any row is added.
            ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlname, table.ColParams);
            foreach (var data in datas)
            {
                var row = table.Items.NewRow();
                row["Guid"] = data.Guid;
                row[HistoryDataColumn.InjectTime.GetDescription(lan, true)] = data.InjectTime;
                row[HistoryDataColumn.SampleName.GetDescription(lan, true)] = data.SampleName;
                foreach (var cell in data.Cells)
                {
                    // Cells with blank names are skipped, and the cell's Comment is what fills its
                    // column.
                    if (!string.IsNullOrWhiteSpace(cell.Name))
                    {
                        row[cell.Name] = cell.Comment;
                    }
                }
                table.Items.Rows.Add(row);
            }
            table.Result = true;
            return table;
        }

        /// <summary>
        /// Produces "table-text" plus at most one alignment class, and Alignment.None adds none.
        /// </summary>
        internal static string TableCss(ITableColumn tableColumns) => CssBuilder.Default("table-text")
            .AddClass("text-start", tableColumns.Align == Alignment.Left)
            .AddClass("text-end", tableColumns.Align == Alignment.Right)
            .AddClass("text-center", tableColumns.Align == Alignment.Center)
            .Build();
    }
}
