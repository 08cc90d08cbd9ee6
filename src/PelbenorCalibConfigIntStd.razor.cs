/*
 * Gathers the internal-standard peaks configured on each channel of the bound data package, keeps
 * the first peak found for each name, and shows them in an editable Excel-style dynamic table.
 * OnParametersSet rebuilds the IntStdTable from the package and then rebuilds the table context
 * from it, so the context follows the current table. IntStdTable fills a DataTable whose rows
 * follow its peak list index for index. UpdateTable relies on that order to write an edited Amount
 * back into the peak at the same index.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;


namespace Pelbenor.Components.Core {

    public class PelbenorCalibConfigIntStd : ComponentBase {
        [Inject][NotNull] private IPelbenorLocalizationResolve? PelbenorLocalizer { get; set; }
        [Parameter][NotNull] public ChromDataPackage? DataSource { get; set; }

        /// <summary>
        /// Null when there is no data source, and BuildRenderTree then renders nothing.
        /// </summary>
        DataTableDynamicContext? _stdDynamicContext;
        IntStdTable? _intStdTable;
        protected override void OnParametersSet() {
            base.OnParametersSet();
            if (DataSource != null) {
                List<IntegCalibs> _intCalibcfgs = DataSource.Channels.Select(a => a.Calibs).ToList();
                List<PeakStruct> _intstds= new List<PeakStruct>();
                foreach (var _intcalibcfg in _intCalibcfgs) {
                    foreach (var _intstd in _intcalibcfg.SampleCoefCfg.IntStds) {
                        // Names are deduplicated in channel order. If channel A lists IS1 and IS2
                        // and channel B lists IS2 and IS3, the list holds IS1 and IS2 from A, then
                        // IS3. Unique names matter because the row key used by UpdateTable is the
                        // name.
                        if (_intstds.FirstOrDefault(a=>a.name==_intstd.name)==null) {
                            _intstds.Add(_intstd);
                        }
                    }
                }
                _intStdTable = new IntStdTable(_intstds);
            } else {
                _intStdTable = null;
            }
            // Runs even when the table was set to null, which leaves the context null.
            InitDynamicIntStdContext();
        }

        public void InitDynamicIntStdContext() {
            // The callback handed to the table rebuilds the context from the same table and
            // re-renders. Because it re-enters this method, each rebuilt context gets a fresh
            // callback.
            _stdDynamicContext = _intStdTable?.InitDataTableContext(this, PelbenorLocalizer, () => {
                InitDynamicIntStdContext();
                StateHasChanged();
            });
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            if (_stdDynamicContext == null) {
                return;
            }
            builder.OpenComponent<Table<DynamicObject>>(0);
            builder.AddAttribute(1, "DynamicContext", (IDynamicObjectContext)_stdDynamicContext);
            builder.AddAttribute(2, "class", "table-std");
            builder.AddAttribute(3, "IsFixedHeader", true);
            builder.AddAttribute(4, "IsExcel", true);
            builder.AddAttribute(5, "AllowResizing", true);
            builder.AddAttribute(6, "IsBordered", true);
            builder.CloseComponent();
        }

    }
    class IntStdTable : IPelbenorTableData {
        public string Name { get; set; } = "IntStdTable";
        /// <summary>
        /// Row i of the DataTable built by GetTable always shows entry i of this list.
        /// </summary>
        List<PeakStruct> _intStds = new List<PeakStruct>();


        private readonly TableData _tableData = new TableData();
        public IntStdTable(List<PeakStruct> intstds)
        {
            _intStds = intstds;
        }
        public TableType TableType { get; set; }

        private DataRow CreateIntStdRow(DataTable datas,PeakStruct peak) {
            DataRow tempRow = datas.NewRow();
            // The Guid column holds the peak name rather than a GUID, so UpdateTable finds rows by
            // name.
            tempRow[0] = peak.name;
            tempRow[1] = peak.name;
            tempRow[2] = peak.rawCon;
            return tempRow;
        }



        public TableData GetTable() {
            // Columns are defined only on the first call. Later calls reuse them and only refill
            // the rows.
            if (_tableData.ColParams.Count == 0) {
                _tableData.ColParams.AddRange(new List<TableColParam> {
                    new TableColParam("Guid",typeof(string)){ Visible = false}
                    ,new TableColParam("Name",typeof(string)){Editable=false}
                    , new TableColParam("Amount", typeof(string)){ Editable=true}

                });
                foreach (TableColParam col in _tableData.ColParams) {
                    _tableData.Items.Columns.Add(col.Name, col.Type);
                }
            }
            // Rows are cleared and rebuilt from _intStds in list order, which keeps row index and
            // list index aligned.
            _tableData.Items.Rows.Clear();
            foreach (PeakStruct intstd in _intStds) {
                _tableData.Items.Rows.Add(CreateIntStdRow(_tableData.Items, intstd));
            }

            return _tableData;
        }

        public TableData UpdateTable(TableData datas,string guid, string sortName, DataProcessType? dptype) {
            try
            {

                // With no process type, the stored table is returned instead of the passed one.
                if (dptype == null) { return _tableData; }
                // 当前列行
                int _row = -1;
                var _datas=datas.Items.Rows;
                // Takes the first row whose Guid column equals guid. _row stays -1 when no row
                // matches, and the update is then skipped.
                for(int i = 0; i < _datas.Count;i++)
                {
                    if(_datas[i]["Guid"].ToString()== guid)
                    {
                        _row = i; break;
                    }
                }
                switch(dptype)
                {
                    case DataProcessType.unknown:
                    case DataProcessType.batch:
                    case DataProcessType.queue:
                        break;
                    case DataProcessType.Update:
                    case DataProcessType.sampling:
                        // Bounds check so that a row index from a passed table longer than the
                        // peak list is ignored.
                        if (_row >= 0 && _row < _intStds.Count)
                        {
                            // Reads the Amount column of the found row and writes it into the
                            // _intStds entry at the same index.
                            _intStds[_row].rawCon = datas.Items.Rows[_row][2].ToString().ToDouble();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the passed table is still returned.
                Log.Error(ex);
            }
            return datas;

        }
    }
}
