/*
 * Blazor component that lists the steps of a method run as a table: each step's localized name,
 * its time, its parameters as HTML lines, and its context text. OnParametersSet can take the steps
 * from Value, deserializing the JSON after a single "Content:" marker into RunningModel; otherwise
 * RunningModel is used as passed. The steps fill a DataTable, which is wrapped in a
 * DataTableDynamicContext whose parameter column renders raw markup. When there are no steps,
 * BuildRenderTree shows a localized message instead.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    public class PelbenorRunningArgs : PelbenorComponentBase
    {
        [Parameter, NotNull]
        public string? Value { get; set; }
        [Parameter]
        public MtdValues? RunningModel { get; set; }
        [Inject]
        private IStringLocalizer<PelbenorRunningArgs>? Localizer { get; set; }
        [Inject, NotNull]
        private IStringLocalizer<DataStruct>? DataLocalizer { get; set; }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (!string.IsNullOrEmpty(Value))
            {
                // Exactly one marker must be present, giving two parts; with none or several, the
                // method returns and keeps the table from the earlier call.
                var arr = Value.Split("Content:", StringSplitOptions.None);
                if (arr.Length != 2)
                {
                    return;
                }
                RunningModel = JsonConvert.DeserializeObject<MtdValues>(arr[1]);

            }
            if (!HasMtdValue)
            {
                return;
            }
            RunningArgs = new DataTable();
            RunningArgs.Columns.Add("ArgsName");//显示梯度段
            RunningArgs.Columns.Add("TimePoint", typeof(double));
            RunningArgs.Columns.Add("ArgsDescAll");//显示梯度参数
            RunningArgs.Columns.Add("StepDesc");
            if (RunningModel == null || RunningModel.List == null)
            {
                return;
            }
            // The last column receives the step context, so StepDesc must stay the last column
            // added.
            var colCount = (RunningArgs.Columns.Count);
            foreach (var s in RunningModel.List)
            {
                object[] row = new object[colCount];
                row[0] = DataLocalizer![s.Name];
                row[1] = s.Time;
                var allArg = "";
                for (var i = 0; i < s.Params.Count; i++)
                {
                    var par = s.Params[i];
                    object val = par.Value;
                    // Boolean values are shown as localized On/Off text rather than True/False.
                    if (par.Value is bool enable)
                    {
                        val = enable ? Localizer!["On"] : Localizer!["Off"];
                    }
                    // Names and values are HTML-encoded before joining with <br />, because this
                    // column is later rendered as raw markup.
                    allArg += WebUtility.HtmlEncode(DataLocalizer![par.Name].ToString()) + "=" + WebUtility.HtmlEncode(val == null ? null : val.ToString()) + "<br />";
                }
                row[2] = allArg;
                row[colCount - 1] = s.Context;
                RunningArgs.Rows.Add(row);
            }

            // Every column header is looked up in this component's localizer by its DataTable
            // column name.
            DataTableDynamicContext = new DataTableDynamicContext(RunningArgs, (context, column) =>
            {
                var name = column.GetFieldName();
                column.Text = Localizer![name].ToString();
                if (name == "ArgsDescAll")
                {
                    // Only this column gets a template, which renders the pre-encoded HTML so the
                    // <br /> separators become line breaks.
                    column.Template = (row) => builder =>
                    {
                        var r = row as DataTableDynamicObject;
                        if (r != null)
                        {
                            builder.AddMarkupContent(0, r.GetValue(column.GetFieldName())?.ToString());

                        }
                    };
                }

            });
        }
        /// <summary>
        /// True only when a model exists and holds at least one step; both OnParametersSet and
        /// BuildRenderTree stop early otherwise.
        /// </summary>
        private bool HasMtdValue { get { return RunningModel != null && RunningModel.List?.Count > 0; } }
        [NotNull]
        private DataTableDynamicContext? DataTableDynamicContext { get; set; }
        private DataTable? RunningArgs { get; set; }
        private List<int>? Arr { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!HasMtdValue)
            {
                builder.OpenElement(0, "span");
                builder.AddContent(1, Localizer!["NoMtdValue"].Value);
                builder.CloseElement();
                return;
            }
            builder.OpenComponent<Table<DynamicObject>>(2);
            builder.AddAttribute(3, "DynamicContext", DataTableDynamicContext);
            builder.AddAttribute(4, "class", "table-run");
            builder.AddAttribute(5, "IsBordered", true);
            builder.AddAttribute(6, "IsStriped", true);
            builder.AddAttribute(7, "IsFixedHeader", true);
            builder.AddAttribute(8, "AllowResizing", true);
            builder.CloseComponent();
        }
    }
}
