/*
 * Builds the DataTable-backed grids for a channel's calibration peaks, its per-compound
 * calibration levels and its result peaks, and writes grid edits back to the channel data. Each
 * calibration grid runs one cycle: a Get method fills a TableData from the peak list using a
 * per-channel column cache, an Update method changes the rows for one grid action, and an Apply
 * method rebuilds PeakStruct entries from the rows. The Init methods attach that cycle to
 * BootstrapBlazor grid events, showing localized column names and switching back to stored names
 * before each update. Three static dictionaries keyed by channel index hold the column layouts for
 * every caller.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using PelteTor.Chroma;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;
namespace Pelbenor.Components.Core
{
    public static class PelbenorChromaExtensions
    {
        /// <summary>
        /// Recalibrates one channel, or every channel when chanIndex is -1, through ProCalib, then
        /// runs ProCalib.ReCalibDataAfterCalibChan once over the whole package. A null DataSource
        /// skips all work and returns a RespMsg from its parameterless constructor. Any exception
        /// is logged and becomes a failed RespMsg with the key CalibFailed and the exception text.
        /// </summary>
        public static RespMsg ReApply(ChromDataPackage DataSource, int chanIndex)
        {
            RespMsg resp = new RespMsg();

            try
            {
                if (DataSource != null)
                {
                    // The calibration source is stored relative to the string from
                    // mConfig.GetRootPath(). Every occurrence of that string is removed from
                    // RawPath, so a root of /data/ and a raw path of /data/run1.raw give run1.raw.
                    DataSource.ChromInfo.CalibSource = DataSource.ChromInfo.RawPath.Replace(mConfig.GetRootPath(), "");

                    for (int i = 0; i < DataSource.Channels.Count; i++)
                    {
                        // A chanIndex other than -1 that lies outside 0 to Channels.Count - 1
                        // matches no channel. In that case nothing is recalibrated per channel,
                        // and only the after-channel step below runs.
                        if (chanIndex == -1 || i == chanIndex)
                        {
                            resp = ProCalib.ReCalibChan(DataSource, i);
                            if (!resp.Result)
                            {
                                // The first failing channel ends the method with its own response.
                                // Later channels and ReCalibDataAfterCalibChan are then not run,
                                // so that step only ever follows a run in which every selected
                                // channel succeeded.
                                return resp;
                            }
                        }
                    }
                    resp = ProCalib.ReCalibDataAfterCalibChan(DataSource);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                resp = new RespMsg(false, "CalibFailed", ex.Message);
            }
            return resp;
        }
        /// <summary>
        /// Returns the calibration curve names of the channel whose ChromInfo.List entry carries
        /// the given name, or an empty list when no entry matches. The position found in
        /// ChromInfo.List is used directly as an index into Channels, so both lists must hold the
        /// channels in the same order.
        /// </summary>
        public static List<string> GetComponentNames(this ChromDataPackage data,string channelName)
        {
            var names = new List<string>();
            var index=data.ChromInfo.List.FindIndex(a=>a.Name== channelName);
            if(index>=0)
            {
                names = data.Channels[index].Calibs.Curve.Select(a => a.Name).ToList();
            }
            return names;
        }


        /// <summary>
        /// Builds a grid context for the multi-chroma report of one channel, as returned by the
        /// chroma service. Column flags, widths, alignment and formats come from the report's
        /// ColParams. The edit template renders cells, but its value callback stores nothing.
        /// </summary>
        public static DataTableDynamicContext InitMultiReportTableContext(this IChromaService chroma, ComponentBase component, string ctrlName, Action callback, IStringLocalizer localizer, IPelbenorLocalizationResolve pelbenorLocalizer,int chan)
        {
            TableData tableData = chroma.GetMultiChromaReport(ctrlName, chan);
            // Localization for the current UI culture happens before the column lists below are
            // taken, so those lists hold the names as they are after localization, which are the
            // names the grid columns carry.
            tableData = pelbenorLocalizer.GetLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
            DataTable items = tableData.Items;

            // Four name lists drive the grid. Columns with Visible false go in as the invisible
            // set and those with DefaultVisible false as the hidden set. The Editable and Sortable
            // lists are checked per column in AddColumnAttributes.
            var invisibleColumns = tableData.ColParams.Where(a => a.Visible == false).Select(b => b.Name).ToList();
            var hiddenColumns = tableData.ColParams.Where(a => a.DefaultVisible == false).Select(b => b.Name).ToList();
            var readonlyColumns = tableData.ColParams.Where(a => a.Editable == false).Select(b => b.Name).ToList();
            var sortColumns = tableData.ColParams.Where(a => a.Sortable == true).Select(b => b.Name).ToList();

            // Called by DataTableDynamicContext for each column it creates. A column is sortable
            // or read-only only when its name is in the matching list, and its header text is
            // looked up in the injected IStringLocalizer by field name.
            void AddColumnAttributes(DataTableDynamicContext context, ITableColumn col)
            {
                string fieldName = col.GetFieldName();
                col.Sortable = sortColumns.Any(i => i == fieldName);
                col.Readonly = readonlyColumns.Any(i => i == fieldName);
                col.Text = localizer[col.GetFieldName()];

                var col_cfg = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName);
                if (col_cfg != null)
                {
                    // A configured width of zero or less leaves the grid's own width in place.
                    // AlignDef.Mid maps to centered, and any AlignDef value other than Left, Mid
                    // or Right gives Alignment.None.
                    if (col_cfg.Width > 0)
                    {
                        col.Width = col_cfg.Width;
                    }
                    col.Align = col_cfg.Align switch
                    {
                        AlignDef.Left => Alignment.Left,
                        AlignDef.Mid => Alignment.Center,
                        AlignDef.Right => Alignment.Right,
                        _ => Alignment.None
                    };
                    col.FormatString = col_cfg.FormatString;
                }
                //编辑状态
                col.EditTemplate = (row) => builder =>
                {
                    // Only DynamicObject rows get an editor. Drop-down items come from the first
                    // ColParam with this name that has any Items, each string serving as both
                    // value and text. Columns without items keep whatever Items they already had.
                    if (row is DynamicObject dyobj)
                    {
                        string fieldName = col.GetFieldName();
                        List<string> _Items;
                        _Items = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName && i.Items.Any())?.Items;
                        if (_Items != null)
                        {
                            col.Items = _Items.Select(i => new SelectedItem(i, i));
                        }

                        var val = dyobj.GetValue(fieldName);
                        // The value-changed callback returns a completed task without touching
                        // tableData or the channel, and null and 0 go in the last two arguments,
                        // unlike the editable calibration grid.
                        builder.CreateCellComponent(component, dyobj, col, val, (model, col, val) =>
                        {
                            return Task.CompletedTask;
                        }, null, 0);
                    }
                };
            }

            // The context is built over the DataTable itself, with the invisible and hidden lists
            // from above. The list slot between them is passed as null.
            var context = new DataTableDynamicContext(items, AddColumnAttributes, invisibleColumns, null, hiddenColumns);
            // Rows are compared by their Guid cell, so two row objects built from the same peak
            // count as the same row when the grid compares them.
            context.EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid"));
            return context;
        }

        /// <summary>
        /// Same grid setup as InitMultiReportTableContext, but over the report of the single peak
        /// named peakname in the chosen channel. Its edit callback likewise stores nothing.
        /// </summary>
        public static DataTableDynamicContext InitSinglePeakReportTableContext(this IChromaService chroma, ComponentBase component, string ctrlName, string peakname, Action callback, IStringLocalizer localizer, IPelbenorLocalizationResolve pelbenorLocalizer,int chan)
        {
            TableData tableData = chroma.GetSinglePeakReport(ctrlName, chan, peakname);
            tableData = pelbenorLocalizer.GetLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
            DataTable items = tableData.Items;

            var invisibleColumns = tableData.ColParams.Where(a => a.Visible == false).Select(b => b.Name).ToList();
            var hiddenColumns = tableData.ColParams.Where(a => a.DefaultVisible == false).Select(b => b.Name).ToList();
            var readonlyColumns = tableData.ColParams.Where(a => a.Editable == false).Select(b => b.Name).ToList();
            var sortColumns = tableData.ColParams.Where(a => a.Sortable == true).Select(b => b.Name).ToList();

            void AddColumnAttributes(DataTableDynamicContext context, ITableColumn col)
            {
                string fieldName = col.GetFieldName();
                col.Sortable = sortColumns.Any(i => i == fieldName);
                col.Readonly = readonlyColumns.Any(i => i == fieldName);
                col.Text = localizer[col.GetFieldName()];

                var col_cfg = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName);
                if (col_cfg != null)
                {
                    if (col_cfg.Width > 0)
                    {
                        col.Width = col_cfg.Width;
                    }
                    col.Align = col_cfg.Align switch
                    {
                        AlignDef.Left => Alignment.Left,
                        AlignDef.Mid => Alignment.Center,
                        AlignDef.Right => Alignment.Right,
                        _ => Alignment.None
                    };
                    col.FormatString = col_cfg.FormatString;
                }
                //编辑状态
                col.EditTemplate = (row) => builder =>
                {
                    if (row is DynamicObject dyobj)
                    {
                        string fieldName = col.GetFieldName();
                        List<string> _Items;
                        _Items = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName && i.Items.Any())?.Items;
                        if (_Items != null)
                        {
                            col.Items = _Items.Select(i => new SelectedItem(i, i));
                        }

                        var val = dyobj.GetValue(fieldName);
                        builder.CreateCellComponent(component, dyobj, col, val, (model, col, val) =>
                        {
                            return Task.CompletedTask;
                        }, null, 0);
                    }
                };
            }

            var context = new DataTableDynamicContext(items, AddColumnAttributes, invisibleColumns, null, hiddenColumns);
            context.EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid"));
            return context;
        }

        /// <summary>
        /// Builds the editable grid for a channel's level-1 calibration peaks. When sortName and
        /// sortOrder are both given, or dataProcessType is given, that action runs on the fresh
        /// table and is applied to DataSource before the table is localized and shown. When both
        /// are given, the sort runs first. Grid edits, adds and deletes each switch the shared
        /// tableData to stored names, run UpdateCalibTable, apply it to DataSource.Calibs and then
        /// call callback.
        /// </summary>
        public static DataTableDynamicContext InitDataTableContext(this IChromaService chroma, ComponentBase component, ChannelDataPackage DataSource, string ctrlName, Action callback, IStringLocalizer localizer,IPelbenorLocalizationResolve pelbenorLocalizer, string sortName = null, SortOrder sortOrder = SortOrder.Unset, string guid = null, DataProcessType? dataProcessType = null)
        {
            TableData tableData = GetCalibTable(chroma, DataSource, ctrlName);
            if (!string.IsNullOrEmpty(sortName) && sortOrder != SortOrder.Unset)
            {
                // For a sort, the column name travels in UpdateCalibTable's guid parameter,
                // because that method uses guid as the sort key for SortAsc and SortDesc.
                tableData = UpdateCalibTable(chroma, DataSource, tableData, sortName, ctrlName, sortOrder == SortOrder.Asc ? DataProcessType.SortAsc : DataProcessType.SortDesc);
                ApplyCalibTable(chroma, DataSource, tableData, ctrlName);
            }
            if (dataProcessType != null)
            {
                // For the other actions, guid names the target row, which UpdateCalibTable finds
                // by searching the table's Guid cells.
                tableData = UpdateCalibTable(chroma, DataSource, tableData, guid, ctrlName, (DataProcessType)dataProcessType);
                ApplyCalibTable(chroma, DataSource, tableData, ctrlName);
            }
            // Localization happens only after the updates and applies above, so UpdateCalibTable
            // and ApplyCalibTable see stored column names on this path.
            tableData= pelbenorLocalizer.GetLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());

            DataTable items = tableData.Items;
            var invisibleColumns = tableData.ColParams.Where(a => a.Visible == false).Select(b => b.Name).ToList();
            var hiddenColumns = tableData.ColParams.Where(a => a.DefaultVisible == false).Select(b => b.Name).ToList();
            var readonlyColumns = tableData.ColParams.Where(a => a.Editable == false).Select(b => b.Name).ToList();
            var sortColumns = tableData.ColParams.Where(a => a.Sortable == true).Select(b => b.Name).ToList();

            void AddColumnAttributes(DataTableDynamicContext context, ITableColumn col)
            {
                string fieldName = col.GetFieldName();
                col.Sortable = sortColumns.Any(i => i == fieldName);
                col.Readonly = readonlyColumns.Any(i => i == fieldName);
                // Unlike the report grids, this grid applies no width, alignment or format string
                // from ColParams.
                col.Text = localizer[col.GetFieldName()];

                //编辑状态
                col.EditTemplate = (row) => builder =>
                {
                    if (row is DynamicObject dyobj)
                    {
                        string fieldName = col.GetFieldName();
                        List<string> _Items;
                        _Items = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName && i.Items.Any())?.Items;
                        if (_Items != null)
                        {
                            col.Items = _Items.Select(i => new SelectedItem(i, i)).ToList();
                        }

                        var val = dyobj.GetValue(fieldName);
                        builder.CreateCellComponent(component, dyobj, col, val, (model, col, val) =>
                        {
                            // The edited value is first formatted for the column and written to
                            // the row object. tableData is a local captured by every closure in
                            // this method, and it is then switched to stored column names so that
                            // UpdateCalibTable and ApplyCalibTable find the columns they expect.
                            model.SetValue(col.GetFieldName(), model.FormatValue(col, val));
                            tableData= pelbenorLocalizer.DeLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                            // colName is the field name the grid shows. UpdateCalibTable compares
                            // it with the UnitIndex caption for the current UI culture to decide
                            // whether unit rescaling runs.
                            UpdateCalibTable(chroma, DataSource, tableData, model.GetValue("Guid")?.ToString(), ctrlName, DataProcessType.CellUpdate, col.GetFieldName());
                            ApplyCalibTable(chroma, DataSource, tableData, ctrlName);
                            callback();
                            return Task.CompletedTask;
                        }, callback, DataSource.Index);
                    }
                };
            }

            var context = new DataTableDynamicContext(items, AddColumnAttributes, invisibleColumns, null, hiddenColumns)
            {
                OnAddAsync = items =>
                {
                    // The first added row's Guid picks the insert position. UpdateCalibTable
                    // inserts the new Cpd row before the row with that Guid, or appends it when
                    // the Guid is null or not in the table.
                    var id = items.FirstOrDefault()?.GetValue("Guid")?.ToString();
                    tableData=pelbenorLocalizer.DeLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    UpdateCalibTable(chroma, DataSource, tableData, id, ctrlName, DataProcessType.RowAdd);
                    ApplyCalibTable(chroma, DataSource, tableData, ctrlName);
                    callback();
                    return Task.CompletedTask;
                },
                OnDeleteAsync = items =>
                {
                    // Each deleted row is applied at once. The rows are found by Guid, so the
                    // deletion order does not matter. The rows are applied in stored form and then
                    // shown again, because the grid reads this table once more after a delete.
                    tableData=pelbenorLocalizer.DeLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    foreach (var it in items.Select(i => i.GetValue("Guid")?.ToString()))
                    {
                        UpdateCalibTable(chroma, DataSource, tableData, it, ctrlName, DataProcessType.RowDelete);
                        ApplyCalibTable(chroma, DataSource, tableData, ctrlName);
                    }
                    tableData=pelbenorLocalizer.GetLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    callback();
                    // The true result tells the grid that the delete went through.
                    return Task.FromResult(true);
                },
            };
            context.EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid"));
            return context;
        }
        /// <summary>
        /// Builds the grid of every calibration level for one compound. guid must be the Guid of an
        /// entry in DataSource.Calibs.List, because the name of that entry selects the rows and is
        /// read without a null check. Sort and dataProcessType run before localization, as in
        /// InitDataTableContext. Each grid change is applied with ApplyCalibDetailTable, which also
        /// recalculates this compound's curve.
        /// </summary>
        public static DataTableDynamicContext InitDetailTableContext(this IChromaService chroma, ComponentBase component, ChannelDataPackage DataSource, string ctrlName, Action<string> callback, IStringLocalizer localizer, IPelbenorLocalizationResolve pelbenorLocalizer, string sortName = null, SortOrder sortOrder = SortOrder.Unset, string guid = "", DataProcessType? dataProcessType = null)
        {
            var peak = DataSource.Calibs.List.Find(a => a.Guid == guid);
            var peakname = peak.name;
            TableData tableData = GetCalibDetailTable(chroma, DataSource, ctrlName, peakname);
            if (!string.IsNullOrEmpty(sortName) && sortOrder != SortOrder.Unset)
            {
                tableData = UpdateCalibDetailTable(chroma, DataSource, tableData, peakname, sortName, ctrlName, sortOrder == SortOrder.Asc ? DataProcessType.SortAsc : DataProcessType.SortDesc);
                ApplyCalibDetailTable(chroma, DataSource, tableData, ctrlName, peakname);
            }
            if (dataProcessType != null)
            {
                // The same guid serves both to pick the compound above and to mark the target row
                // here, so a dataProcessType action targets the row of the entry the grid was
                // opened for.
                tableData = UpdateCalibDetailTable(chroma, DataSource, tableData, peakname, guid, ctrlName, (DataProcessType)dataProcessType);
                ApplyCalibDetailTable(chroma, DataSource, tableData, ctrlName, peakname);
            }
            tableData = pelbenorLocalizer.GetLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
            DataTable items = tableData.Items;
            var invisibleColumns = tableData.ColParams.Where(a => a.Visible == false).Select(b => b.Name).ToList();
            var hiddenColumns = tableData.ColParams.Where(a => a.DefaultVisible == false).Select(b => b.Name).ToList();
            var readonlyColumns = tableData.ColParams.Where(a => a.Editable == false).Select(b => b.Name).ToList();
            var sortColumns = tableData.ColParams.Where(a => a.Sortable == true).Select(b => b.Name).ToList();

            void AddColumnAttributes(DataTableDynamicContext context, ITableColumn col)
            {
                string fieldName = col.GetFieldName();
                col.Sortable = sortColumns.Any(i => i == fieldName);
                col.Readonly = readonlyColumns.Any(i => i == fieldName);
                col.Text = localizer[col.GetFieldName()];

                //编辑状态
                col.EditTemplate = (row) => builder =>
                {
                    if (row is DynamicObject dyobj)
                    {
                        string fieldName = col.GetFieldName();
                        List<string> _Items;
                        _Items = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName && i.Items.Any())?.Items;
                        if (_Items != null)
                        {
                            col.Items = _Items.Select(i => new SelectedItem(i, i));
                        }

                        var val = dyobj.GetValue(fieldName);
                        builder.CreateCellComponent(component, dyobj, col, val, (model, col, val) =>
                        {
                            model.SetValue(col.GetFieldName(), model.FormatValue(col, val));
                            tableData=pelbenorLocalizer.DeLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                            // Cell edits go through UpdateCalibDetailTable, which hands CellUpdate
                            // to UpdateCalibTable with an empty column name. The compound is then
                            // rebuilt from all of its rows.
                            UpdateCalibDetailTable(chroma, DataSource, tableData, peakname, model.GetValue("Guid")?.ToString(), ctrlName, DataProcessType.CellUpdate);
                            ApplyCalibDetailTable(chroma, DataSource, tableData, ctrlName, peakname);
                            // PelbenorCorrectionDetail's callback rebuilds this context from the
                            // Guid it receives and re-renders.
                            callback(guid);
                            return Task.CompletedTask;
                        }, null, 0);
                    }
                };
            }

            var context = new DataTableDynamicContext(items, AddColumnAttributes, invisibleColumns, null, hiddenColumns)
            {
                OnAddAsync = items =>
                {
                    // When no row has this id, UpdateCalibDetailTable appends the new level at the
                    // end and renumbers the level of every row.
                    var id = items.FirstOrDefault()?.GetValue("Guid")?.ToString() ?? string.Empty;
                    tableData=pelbenorLocalizer.DeLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    UpdateCalibDetailTable(chroma, DataSource, tableData, peakname, id, ctrlName, DataProcessType.RowAdd);
                    ApplyCalibDetailTable(chroma, DataSource, tableData, ctrlName, peakname);
                    callback(peak.Guid);
                    return Task.CompletedTask;
                },
                OnDeleteAsync = items =>
                {
                    // The table is switched to stored names before the loop, so each apply
                    // rebuilds peaks from the stored column names. It is localized again after the
                    // loop, as in InitDataTableContext.
                    tableData=pelbenorLocalizer.DeLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    foreach (var it in items.Select(i => i.GetValue("Guid")?.ToString()))
                    {
                        // Deleting the first row hands its Guid to the next row in
                        // UpdateCalibDetailTable, so callback(guid) below can still find the
                        // compound after its first row is removed. That method never removes the
                        // only remaining row.
                        UpdateCalibDetailTable(chroma, DataSource, tableData, peakname, it, ctrlName, DataProcessType.RowDelete);
                        ApplyCalibDetailTable(chroma, DataSource, tableData, ctrlName, peakname);
                    }
                    tableData=pelbenorLocalizer.GetLocalizedTableByCulture(TableType.CalibTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    callback(guid);
                    return Task.FromResult(true);
                },
            };
            context.EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid"));
            return context;
        }

        /// <summary>
        /// Copies apexTime from source into dest, peak by peak, matching on name. The first source
        /// peak with the same name wins, and dest peaks with a blank name or no match keep their
        /// value. The response reports success unless an exception is thrown, in which case it
        /// carries the message and the exception is logged.
        /// </summary>
        public static RespMsg ReplaceAllRT(List<PeakStruct> source, List<PeakStruct> dest)
        {
            RespMsg resp = new RespMsg();
            try
            {
                foreach (var peak in dest)
                {
                    if (!string.IsNullOrEmpty(peak.name))
                    {
                        var match = source.Find(a => a.name == peak.name);
                        if (match != null) peak.apexTime = match.apexTime;
                    }
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }
        /// <summary>
        /// Single-peak form of ReplaceAllRT: dest takes the apexTime of the first source peak whose
        /// name equals dest.name. This form has no blank-name check.
        /// </summary>
        public static RespMsg ReplaceSingleRT(List<PeakStruct> source, PeakStruct dest)
        {
            RespMsg resp = new RespMsg();
            try
            {
                var peak = source.Find(a => a.name == dest.name);
                if (peak != null) dest.apexTime = peak.apexTime;
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }
        /// <summary>
        /// Same matching as ReplaceAllRT, copying area instead of apexTime.
        /// </summary>
        public static RespMsg ReplaceAllArea(List<PeakStruct> source, List<PeakStruct> dest)
        {
            RespMsg resp = new RespMsg();
            try
            {
                foreach (var peak in dest)
                {
                    if(!string.IsNullOrEmpty(peak.name))
                    {
                        var match = source.Find(a => a.name == peak.name);
                        if (match != null) peak.area = match.area;
                    }
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }
        /// <summary>
        /// Same as ReplaceSingleRT, copying area instead of apexTime.
        /// </summary>
        public static RespMsg ReplaceSingleArea(List<PeakStruct> source, PeakStruct dest)
        {
            RespMsg resp = new RespMsg();
            try
            {
                var peak = source.Find(a => a.name == dest.name);
                if (peak != null) dest.area = peak.area;
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }
        /// <summary>
        /// Appends every non-null peak of peaks to calib.List. Unnamed peaks get consecutive number
        /// names. A named peak gets a level one above the count of entries already sharing its
        /// name, which makes it a further calibration level of that compound.
        /// </summary>
        public static RespMsg Result2CalibTable(List<PeakStruct> peaks, IntegCalibs calib)
        {
            RespMsg resp = new RespMsg();
            try
            {
                int nextNumber = 1;
                if (calib.List.Count > 0)
                {
                    // New unnamed peaks are numbered after the largest numeric name already
                    // present. Names that are not numbers convert through AConvert, and nextNumber is
                    // forced to be at least 1.
                    nextNumber = calib.List.Max(a => AConvert.ToInt32(a.name)) + 1;
                }
                // If the largest converted name is -1 or less, the sum is 0 or less and numbering
                // restarts at 1. An empty list also starts at 1.
                if (nextNumber <= 0)
                {
                    nextNumber = 1;
                }
                foreach (var peak in peaks)
                {
                    if (peak != null)
                    {
                        var calibItem = mConfig.Clone(peak);
                        if (string.IsNullOrWhiteSpace(calibItem.name))
                        {
                            // Example: existing names 3 and 7 give nextNumber 8, so two unnamed
                            // peaks become 8 and 9. An unnamed peak keeps the level it carried in
                            // peaks.
                            calibItem.name = nextNumber.ToString();
                            nextNumber++;
                        }
                        else
                        {
                            // The count includes entries added earlier in this same loop. With two
                            // entries named A present, the next A gets level 3 and the one after
                            // it level 4.
                            calibItem.level = calib.List.FindAll(a => a.name == calibItem.name).Count + 1;
                        }
                        calib.List.Add(mConfig.Clone(calibItem));
                    }
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }
        /// <summary>
        /// Appends each peak whose name is null, empty or white space to calib.List. The peaks are
        /// not renamed, not renumbered and not passed through the mConfig.Clone step that
        /// Result2CalibTable uses.
        /// </summary>
        public static RespMsg UnknownPeak2CalibTable(this List<PeakStruct> peaks, IntegCalibs calib)
        {
            RespMsg resp = new RespMsg();
            try
            {
                var unknown = peaks.FindAll(a => string.IsNullOrWhiteSpace(a.name));
                calib.List.AddRange(unknown);
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }

        /// <summary>
        /// Returns the cached column list for the channel itself, not a new list, so callers such
        /// as GetCalibTable pass it through mConfig.Clone before filling a table. Plugins and the
        /// view config for ctrlname are applied on every call, also when the cache already exists,
        /// so their changes build up in the cache.
        /// </summary>
        public static List<TableColParam> GetCalibTableColumns(string ctrlname, ChannelDataPackage DataSource)
        {
            // The column layout is cached per channel index and built only while the list is
            // empty. Clearing the list, as the unit list update does, forces a rebuild with fresh
            // unit items.
            if (!CalibTableColIndexs.ContainsKey(DataSource.Index))
            {
                CalibTableColIndexs[DataSource.Index] = new List<TableColParam>();
            }
            List<TableColParam> CalibTableColumns = CalibTableColIndexs[DataSource.Index];
            // The channel's user configuration supplies the unit names offered by the unit column
            // when the cache is built.
            var plotcfg = ProChromCfg.GetInstance().UsrCfg.Channels[DataSource.Index];
            int num = CalibTableColumns.Count;
            if (CalibTableColumns.Count == 0)
            {
                // Column order is a contract. CreateCalibTableRow and ConvertRow2Peak address
                // cells by positions 0 to 19 in this order: name, RT, Area, ConFactor, Tailing,
                // Height, Width, RTWindow, Level, Formula, Concentration, UnitIndex, UnitFactor,
                // R2, Group, CalibWeight, MtdType, IsStd, StdCpd, Guid. Adding, removing or moving
                // a column needs the same change there, and in UpDateUnitList and
                // UpdateCalibTable, which use positions 0, 10, 11 and 12.
                CalibTableColumns.Add(new TableColParam(CalibColumnID.PeakName.GetDescription(null, true), typeof(string)));
                CalibTableColumns.Add(new TableColParam(CalibColumnID.RT.GetDescription(null, true), typeof(double)));
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Area.GetDescription(null, true), typeof(double)));
                CalibTableColumns.Add(new TableColParam(CalibColumnID.ConFactor.GetDescription(null, true), typeof(string)));
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Tailing.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Height.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Width.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.RTWindow.GetDescription(null, true), typeof(double)));
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Level.GetDescription(null, true), typeof(int)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Formula.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Concentration.GetDescription(null, true), typeof(double)));
                // This is position 11. UpDateUnitList(int, string) replaces these Items in place
                // on the cached column.
                CalibTableColumns.Add(new TableColParam(CalibColumnID.UnitIndex.GetDescription(null, true), typeof(string)) { Items = plotcfg.Units.Select(a => a.Name).ToList() });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.UnitFactor.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.R2.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Group.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                // Visible false keeps CalibWeight out of the grid, but the value still travels in
                // the row and ConvertRow2Peak reads it back.
                CalibTableColumns.Add(new TableColParam(CalibColumnID.CalibWeight.GetDescription(null, true), typeof(int)) { Visible = false });
                // MtdType is offered as a drop-down of the CalibMtdType descriptions, and
                // RefreshCalibCurve parses the chosen text back with ParseFromDesc.
                CalibTableColumns.Add(new TableColParam(CalibColumnID.MtdType.GetDescription(null, true), typeof(string)) { DefaultVisible = false, Items = EnumExtension.GetDescs<CalibMtdType>() });

                CalibTableColumns.Add(new TableColParam(CalibColumnID.IsStd.GetDescription(null, true), typeof(bool)) { DefaultVisible = false });
                CalibTableColumns.Add(new TableColParam(CalibColumnID.StdCpd.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                // The Guid column is never shown, yet every update finds its target row through
                // it.
                CalibTableColumns.Add(new TableColParam(CalibColumnID.Guid.GetDescription(null, true), typeof(string)) { Visible = false });
            }
            ChromPluginManager.GetInstance().Models.ForEach(a =>
            {
                a.UpdateCalibTableColumns(DataSource, CalibTableColumns);
            });
            ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlname, CalibTableColumns);
            return CalibTableColumns;
        }
        /// <summary>
        /// Fills a new row of datas by position, using the order from GetCalibTableColumns, so
        /// datas must have at least 20 columns in that order. The row is only created, not added;
        /// callers add or insert it themselves.
        /// </summary>
        public static DataRow CreateCalibTableRow(DataTable datas, PeakStruct peak, ChannelDataPackage source)
        {
            DataRow row = datas.NewRow();
            row[0] = peak.name;
            // Values are rounded to 4 decimals for display, so 12.345678 becomes 12.3457.
            // ConvertRow2Peak reads the rounded value back, so applying the table stores the
            // rounded number.
            row[1] = Math.Round(peak.apexTime, 4);
            row[2] = Math.Round(peak.area, 4);
            row[3] = peak.ConFactorE;
            row[4] = peak.tailingFactor;
            row[5] = Math.Round(peak.height, 4);
            row[6] = Math.Round(peak.width, 4);
            row[7] = Math.Round(peak.RToffset, 4);
            row[8] = peak.level;
            row[9] = peak.formula;
            row[10] = Math.Round(peak.rawCon, 4);
            row[11] = peak.unit;
            row[12] = peak.unitFactor;

            // Without a curve of the same name, R2 shows 1 and the MtdType, IsStd and StdCpd cells
            // are not set.
            double r2 = 1;
            var curve = source?.Calibs.Curve.FirstOrDefault(a => a.Name == peak.name);
            if (curve != null)
            {
                r2 = curve.R2;
            }
            row[13] = Math.Round(r2, 4);
            row[14] = peak.group;
            row[15] = peak.calibWeight;
            if (curve != null)
            {
                row[16] = curve.MtdType.GetDescription(null, true);
                row[17] = curve.IsStd;
                row[18] = curve.StdCpd;
            }
            row[19] = peak.Guid;
            // Without a channel there is no column cache to consult, so plugin values are skipped.
            if (source == null)
            {
                return row;
            }
            // Each plugin may supply a value for column i by its cached name. A non-null value
            // replaces the cell, and a later plugin overrides an earlier one. The main calibration
            // cache is used here also when building detail rows, since both layouts share the same
            // base order.
            for (int i = 0; i < CalibTableColIndexs[source.Index].Count && i < row.ItemArray.Length; i++)
            {
                ChromPluginManager.GetInstance().Models.ForEach(a =>
                {
                    var cell = a.GetCalibCell(source, peak, CalibTableColIndexs[source.Index][i].Name);
                    if (cell != null)
                    {
                        row[i] = cell;
                    }
                });
            }
            return row;
        }
        /// <summary>
        /// Builds the main calibration grid data: the column set comes from the channel cache, with
        /// one row per level-1 entry of DataSource.Calibs.List in list order. Result becomes true
        /// on success. On an exception, including the one GetCalibTableColumns throws for a null
        /// DataSource, Info holds the message.
        /// </summary>
        public static TableData GetCalibTable(this IChromaService chroma, ChannelDataPackage DataSource, string ctrlname)
        {
            TableData tableData = new TableData();
            try
            {
                // Only level-1 entries appear here. Higher levels of a compound live in the detail
                // grid and follow level 1 through RefreshCalibLevels.
                List<PeakStruct> calibs = DataSource?.Calibs.List.FindAll(a => a.level == 1);
                tableData.ColParams = mConfig.Clone(GetCalibTableColumns(ctrlname, DataSource));
                foreach (var param in tableData.ColParams)
                {
                    tableData.Items.Columns.Add(param.Name, param.Type);
                }
                if (calibs != null)
                {
                    foreach (var calib in calibs)
                    {
                        tableData.Items.Rows.Add(PelbenorChromaExtensions.CreateCalibTableRow(tableData.Items, calib, DataSource));
                    }
                }
                tableData.Result = true;
            }
            catch (Exception ex)
            {
                tableData.Info = ex.Message;
                Log.Error(ex);
            }
            return tableData;
        }
        /// <summary>
        /// Adds one unit to one channel's unit list with a default factor of 1 and saves the user
        /// configuration. Blank names and names already listed are ignored.
        /// </summary>
        public static void UpDateUnitList(int chan, string unit)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(unit))
                {
                    return;
                }
                var plotcfg = ProChromCfg.GetInstance().UsrCfg.Channels[chan];
                if (plotcfg.Units.Find(a => a.Name == unit) != null)
                {
                    return;
                }
                plotcfg.Units.Add(new UnitCfg { Name = unit, defFactor = 1 });
                ProChromCfg.GetInstance().SaveUsrCfg();
                // The cached unit column takes the new unit list. The rest of the cache stays,
                // because the apply that follows a unit edit reads it. This throws if the channel
                // has no cache yet, and that exception is logged.
                CalibTableColIndexs[chan][11].Items = plotcfg.Units.Select(a => a.Name).ToList();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// Makes every channel's unit list match units, then saves the configuration and empties
        /// each main calibration column cache. The detail and result caches are left as they are.
        /// </summary>
        public static RespMsg UpDateUnitList(List<string> units)
        {
            RespMsg resp = new RespMsg();
            try
            {
                foreach (var plotcfg in ProChromCfg.GetInstance().UsrCfg.Channels)
                {
                    // Units missing from the list are removed first and new ones are appended
                    // after them. A channel holding ppm and %, given mg and ppm, ends with ppm,
                    // mg. Units added here get no defFactor, unlike the single-unit form, which
                    // sets 1.
                    plotcfg.Units.RemoveAll(a =>
                    {
                        return units.Find(b => b == a.Name) == null;
                    });
                    foreach(var unit in units)
                    {
                        if (plotcfg.Units.Find(a => a.Name == unit) == null)
                        {
                            plotcfg.Units.Add(new UnitCfg { Name = unit });
                        }
                    }
                }
                ProChromCfg.GetInstance().SaveUsrCfg();
                foreach (var key in CalibTableColIndexs.Keys)
                {
                    CalibTableColIndexs[key].Clear();
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                resp.Info = ex.Message;
            }
            return resp;
        }
        /// <summary>
        /// Applies one grid action to the calibration rows in datas and returns datas, so callers
        /// follow it with ApplyCalibTable. DataSource itself is touched only by CellUpdate's
        /// rescaling. guid names the target row, except for SortAsc and SortDesc, where it names
        /// the column to sort by. A null DataSource returns datas untouched.
        /// </summary>
        public static TableData UpdateCalibTable(this IChromaService chroma, ChannelDataPackage DataSource, TableData datas, string guid, string eventtype, DataProcessType dptype, string colName = "")
        {
            try
            {
                if (DataSource == null)
                {
                    return datas;
                }
                int i = -1;
                var rows = datas.Items.Rows;
                // i is the index of the first row whose Guid cell equals guid, or -1 when there is
                // none. Each branch checks it before use; RowAdd treats -1 as append.
                for (int index = 0; index < rows.Count; index++)
                {
                    if (rows[index]["Guid"].ToString() == guid)
                    {
                        i = index;
                        break;
                    }
                }
                switch (dptype)
                {
                    case DataProcessType.RowAdd:
                        var newpeak = new PeakStruct() { level = 1, apexTime = 0 };
                        // Picks the first free name from Cpd1 to Cpd999 among the entries of
                        // DataSource.Calibs.List at any level. With Cpd1 and Cpd2 taken, the row
                        // is named Cpd3. If all of them are taken, the name stays as the new
                        // PeakStruct has it.
                        for (int i1 = 1; i1 < 1000; i1++)
                        {
                            if (DataSource.Calibs.List.Find(a => a.name == $"Cpd{i1}") == null)
                            {
                                newpeak.name = $"Cpd{i1}";
                                break;
                            }
                        }
                        DataRow newRow = CreateCalibTableRow(datas.Items, newpeak, DataSource);
                        // The new row takes the target row's index, so it lands before the target.
                        // Without a target it is appended.
                        if (i >= 0)
                        {
                            rows.InsertAt(newRow, i);
                        }
                        else
                        {
                            rows.Add(newRow);
                        }
                        break;
                    case DataProcessType.RowDelete:
                        // Only the table row is removed here. The entry leaves DataSource.Calibs
                        // when ApplyCalibTable rebuilds the level-1 list from the rows.
                        if (i >= 0)
                        {
                            rows.RemoveAt(i);
                        }
                        break;
                    case DataProcessType.CellUpdate:
                        var plotcfg = ProChromCfg.GetInstance().UsrCfg.Channels[DataSource.Index];
                        // Only a change to the unit column does work here. colName is compared
                        // with the UnitIndex caption for the current UI culture, which is the name
                        // the localized grid passes in. Other cell edits are left for
                        // ApplyCalibTable to read from the row.
                        if (i >= 0 && colName == CalibColumnID.UnitIndex.GetDescription(LanguageDefExtensions.ToLanguageDef(CultureInfo.CurrentUICulture), true))
                        {
                            string name = "";
                            string unitName = "";
                            if (rows[i][11] != null)
                            {
                                unitName = rows[i][11].ToString();
                            }
                            if (rows[i][0] != null)
                            {
                                name = rows[i][0].ToString();
                            }
                            // The factor for this compound and unit comes from Sqliter first. A
                            // return of zero falls back to the channel's configured defFactor for
                            // that unit. If neither gives a factor, factor stays 0 and no
                            // rescaling happens.
                            double factor = Sqliter.GetInstance().GetUnitFactor(name, unitName);
                            // oldFactor is read before the unit factor cell is overwritten, so it
                            // still holds the previous unit's factor.
                            double oldFactor = AConvert.ToDouble(rows[i][12]);
                            if (factor != 0d)
                            {
                                // The factor is written in exponential notation, so 1000 becomes
                                // 1.000000E+003 under the current culture's number format.
                                rows[i][12] = factor.ToString("E");
                            }
                            else
                            {
                                var unitCfg = plotcfg.Units.Find(a => a.Name == unitName);
                                if (unitCfg != null)
                                {
                                    rows[i][12] = unitCfg.defFactor.ToString("E");
                                    factor = unitCfg.defFactor;
                                }
                            }
                            double conc = AConvert.ToDouble(rows[i][10]);
                            // Concentrations are scaled by oldFactor / factor, both in the table
                            // row and in every entry of this name in DataSource.Calibs.List,
                            // higher levels included. With oldFactor 1 and a new factor 1000, a
                            // concentration of 5 becomes 0.005. An oldFactor of 0 is treated as
                            // equal to the new factor, so the concentration is kept.
                            if (factor > 0)
                            {
                                if (oldFactor == 0)
                                    oldFactor = factor;
                                foreach (PeakStruct peak in DataSource.Calibs.List)
                                {
                                    if (peak.name == name)
                                    {
                                        peak.rawCon = peak.rawCon * oldFactor / factor;
                                    }
                                }
                                conc = conc * oldFactor / factor;
                                rows[i][10] = conc;
                            }
                            // A unit typed here joins the channel unit list. That call also adds it
                            // to the cached unit column, so the unit drop-down lists it on the next
                            // load.
                            UpDateUnitList(DataSource.Index, unitName);
                        }
                        break;
                    case DataProcessType.RowCopy:
                        if (i >= 0)
                        {
                            // The copy is built from the DataSource entry with this Guid rather
                            // than from the table row. It keeps that entry's level, gets a fresh
                            // Guid, and goes in before the original.
                            var copypeak = mConfig.Clone(DataSource.Calibs.List.Find(a => a.Guid == guid));
                            copypeak.Guid = Guid.NewGuid().ToString();
                            var copyrow = CreateCalibTableRow(datas.Items, copypeak, DataSource);
                            rows.InsertAt(copyrow, i);
                        }
                        break;
                    case DataProcessType.RowMoveUp:
                        // Each move reads the row's values, removes the row and inserts a new row
                        // holding those values. With MoveUp, index 3 goes to 2, and the first row
                        // cannot move up.
                        if (i > 0)
                        {
                            object[] itemArray = rows[i].ItemArray;
                            rows.RemoveAt(i);
                            DataRow movedRow = datas.Items.NewRow();
                            movedRow.ItemArray = itemArray;
                            rows.InsertAt(movedRow, i - 1);
                        }
                        break;
                    case DataProcessType.RowMoveDown:
                        {
                            // Moving down needs a row below. With five rows, index 2 ends at index
                            // 3, swapping places with the row that followed it, and the last row
                            // stays where it is.
                            if (i >= 0 && i < rows.Count - 1)
                            {
                                object[] itemArray = rows[i].ItemArray;
                                rows.RemoveAt(i);
                                DataRow movedRow = datas.Items.NewRow();
                                movedRow.ItemArray = itemArray;
                                rows.InsertAt(movedRow, i + 1);
                            }
                        }
                        break;
                    case DataProcessType.RowMoveTop:
                        {
                            // Moving to the top does nothing for the first row. Any other row goes
                            // to index 0, and the rows above it shift down by one.
                            if (i > 0)
                            {
                                object[] itemArray = rows[i].ItemArray;
                                rows.RemoveAt(i);
                                DataRow movedRow = datas.Items.NewRow();
                                movedRow.ItemArray = itemArray;
                                rows.InsertAt(movedRow, 0);
                            }
                        }
                        break;
                    case DataProcessType.RowMoveBottom:
                        {
                            // Moving to the bottom appends the row after all others, and the last
                            // row is left in place.
                            if (i >= 0 && i < rows.Count - 1)
                            {
                                object[] itemArray = rows[i].ItemArray;
                                rows.RemoveAt(i);
                                DataRow movedRow = datas.Items.NewRow();
                                movedRow.ItemArray = itemArray;
                                rows.Add(movedRow);
                            }
                        }
                        break;
                    case DataProcessType.SortAsc:
                    case DataProcessType.SortDesc:
                        {
                            // Sorting builds a new sorted table from the DataView with ToTable,
                            // disposes the old table and puts the new one in datas.Items. Callers
                            // must therefore read datas.Items again afterwards instead of keeping
                            // the old DataTable.
                            DataTable datatable = datas.Items.Copy();
                            DataView dv = datas.Items.DefaultView;
                            string asc = dptype == DataProcessType.SortAsc ? " ASC" : " DESC";
                            // guid holds the column name here, so Area with SortAsc gives the sort
                            // string Area ASC.
                            dv.Sort = guid + asc;
                            datatable = dv.ToTable();
                            datas.Items.Clear();
                            datas.Items.Dispose();
                            datas.Items = datatable;
                    }
                    break;
                    default:
                    break;
                }
                // Commits the row changes, so ApplyCalibTable walks settled rows.
                datas.Items.AcceptChanges();
                datas.Result = true;
            }
            catch (Exception ex)
            {
                // On failure the partly changed datas is returned as it is, with Info holding the
                // message, the inner exception and the stack trace. Result is not set on this
                // path.
                datas.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
                Log.Error(ex);
            }
            return datas;
        }
        /// <summary>
        /// Copies only DefaultVisible, position by position, from cols onto the channel's cached
        /// columns, stopping at the shorter list. Names and other flags in the cache stay as they
        /// are. A channel without a cache entry throws from the dictionary lookup, and that
        /// exception is logged.
        /// </summary>
        public static void SetCalibTableColumns(ChannelDataPackage data, List<TableColParam> cols)
        {
            try
            {
                var colsCache = CalibTableColIndexs[data.Index];
                if (colsCache == null)
                {
                    return;
                }
                for (int i = 0; i < cols.Count && i < colsCache.Count; i++)
                {
                    colsCache[i].DefaultVisible = cols[i].DefaultVisible;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// Writes the main calibration grid back to DataSource.Calibs. Column visibility goes to
        /// the cache, every level-1 entry is replaced by the peaks built from the rows, curve
        /// settings are taken from the rows, and higher levels are brought in line. A null
        /// DataSource returns a RespMsg without Result set.
        /// </summary>
        public static RespMsg ApplyCalibTable(this IChromaService chroma, ChannelDataPackage DataSource, TableData datas, string ctrlname)
        {
            RespMsg resp = new RespMsg();
            try
            {
                if (DataSource == null)
                {
                    return resp;
                }
                SetCalibTableColumns(DataSource, datas.ColParams);
                var rows = datas.Items.Rows;
                var calib = DataSource.Calibs;
                // Level-1 entries are removed first, walking backwards so RemoveAt does not skip
                // any, and the rows added below then do not duplicate them. Entries of higher
                // levels stay.
                for (int j = calib.List.Count - 1; j >= 0; j--)
                {
                    if (calib.List[j].level == 1)
                    {
                        calib.List.RemoveAt(j);
                    }
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    // A row with an empty name comes back null and is dropped, so clearing a name
                    // in the grid deletes that compound's level-1 entry. The level is read from
                    // the row, so editing it to 2 turns the entry into a higher level.
                    PeakStruct peak = PelbenorChromaExtensions.ConvertRow2Peak(DataSource, rows[i]);
                    if (peak != null)
                    {
                        DataSource.Calibs.List.Add(peak);
                    }
                    // Curve settings are read from the row even when ConvertRow2Peak dropped it,
                    // but only onto a curve that already exists with the row's name.
                    RefreshCalibCurve(calib, rows[i]);
                }
                // Runs after every row has been added, so renamed and edited level-1 entries are
                // in place when the higher levels are matched against them.
                RefreshCalibLevels(calib);
                resp.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                resp.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
            }
            return resp;
        }
        
        
        /// <summary>
        /// Per-channel column cache for the detail grid, built once like the main cache and in the
        /// same column order, so CreateCalibTableRow and ConvertRow2Peak serve both. Here Area,
        /// Level and Concentration start shown, while R2 and the curve and weight columns are kept
        /// out of the grid.
        /// </summary>
        public static List<TableColParam> GetCalibDetailTableColumns(ChannelDataPackage DataSource, string ctrlname)
        {
            if (!CalibDetailTableColIndexs.ContainsKey(DataSource.Index))
            {
                CalibDetailTableColIndexs[DataSource.Index] = new List<TableColParam>();
            }
            List<TableColParam> CalibDetailTableColumns = CalibDetailTableColIndexs[DataSource.Index];
            if (CalibDetailTableColumns.Count == 0)
            {
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.PeakName.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.RT.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Area.GetDescription(null, true), typeof(double)));
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.ConFactor.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Tailing.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Height.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Width.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.RTWindow.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Level.GetDescription(null, true), typeof(int)));
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Formula.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Concentration.GetDescription(null, true), typeof(double)));
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.UnitIndex.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.UnitFactor.GetDescription(null, true), typeof(double)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.R2.GetDescription(null, true), typeof(double)) { Visible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Group.GetDescription(null, true), typeof(string)) { DefaultVisible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.CalibWeight.GetDescription(null, true), typeof(int)) { Visible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.MtdType.GetDescription(null, true), typeof(string)) { Visible = false, Items = EnumExtension.GetDescs<CalibMtdType>() });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.IsStd.GetDescription(null, true), typeof(bool)) { Visible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.StdCpd.GetDescription(null, true), typeof(string)) { Visible = false });
                CalibDetailTableColumns.Add(new TableColParam(CalibColumnID.Guid.GetDescription(null, true), typeof(string)) { Visible = false });
            }
            // Plugins and the view config for ctrlname are applied on each call, as for the main
            // grid.
            ChromPluginManager.GetInstance().Models.ForEach(a =>
            {
                a.UpdateCalibTableColumns(DataSource, CalibDetailTableColumns);
            });
            ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlname, CalibDetailTableColumns);
            return CalibDetailTableColumns;
        }
        /// <summary>
        /// Builds rows for every entry named peakname, whatever its level, in Calibs.List order. A
        /// null DataSource returns an empty table with no columns.
        /// </summary>
        public static TableData GetCalibDetailTable(this IChromaService chroma, ChannelDataPackage DataSource, string ctrlname,string peakname)
        {
            TableData tableData = new TableData();
            try
            {
                List<PeakStruct> calibs = DataSource?.Calibs.List.FindAll(a=>a.name== peakname);
                if (DataSource == null)
                {
                    return tableData;
                }
                tableData.ColParams = mConfig.Clone(GetCalibDetailTableColumns(DataSource, ctrlname));
                foreach (var param in tableData.ColParams)
                {
                    tableData.Items.Columns.Add(param.Name, param.Type);
                }
                if (calibs != null)
                {
                    foreach (var calib in calibs)
                    {
                        tableData.Items.Rows.Add(PelbenorChromaExtensions.CreateCalibTableRow(tableData.Items, calib, DataSource));
                    }
                }
                tableData.Result = true;
            }
            catch (Exception ex)
            {
                tableData.Info = ex.Message;
                Log.Error(ex);
            }
            return tableData;
        }
        /// <summary>
        /// Turns one calibration row back into a PeakStruct by position, the reverse of
        /// CreateCalibTableRow, and returns null for a row with an empty name. Values go through
        /// AConvert from their string form. The R2 cell at position 13 and the curve cells at 16 to
        /// 18 are not read here; RefreshCalibCurve reads the curve cells.
        /// </summary>
        public static PeakStruct ConvertRow2Peak(ChannelDataPackage DataSource, DataRow row)
        {
            string guid = row["Guid"].ToString();
            var peak = new PeakStruct
            {
                Guid = guid,
                name = row[0].ToString()
            };
            if (string.IsNullOrEmpty(peak.name))
            {
                return null;
            }
            peak.apexTime = AConvert.ToDouble(row[1].ToString());
            peak.area = AConvert.ToDouble(row[2].ToString());
            peak.conFactor = AConvert.ToDouble(row[3].ToString());
            peak.tailingFactor = AConvert.ToDouble(row[4].ToString());
            peak.height = AConvert.ToDouble(row[5].ToString());
            peak.width = AConvert.ToDouble(row[6].ToString());
            peak.RToffset = AConvert.ToDouble(row[7].ToString());
            peak.level = AConvert.ToInt32(row[8].ToString());
            peak.formula = row[9].ToString();
            peak.rawCon = AConvert.ToDouble(row[10].ToString());
            peak.unit = row[11].ToString();
            peak.unitFactor = AConvert.ToDouble(row[12].ToString());

            peak.group = row[14].ToString();
            peak.calibWeight = AConvert.ToInt32(row[15].ToString());
            // A weight of 0 is stored as 1.
            if (peak.calibWeight == 0)
            {
                peak.calibWeight = 1;
            }

            if (string.IsNullOrEmpty(peak.unit))
            {
                // A blank unit becomes ppmV with factor 1, replacing whatever factor the row held.
                peak.unit = "ppmV";
                peak.unitFactor = 1;
            }

            // Plugin cells are mapped through the main calibration cache for the channel, also
            // when the row comes from the detail grid. A channel without that cache throws here,
            // and the exception reaches the caller's catch.
            List<TableColParam> CalibTableColumns = CalibTableColIndexs[DataSource.Index];
            for (int i = 0; i < CalibTableColumns.Count && i < row.ItemArray.Length; i++)
            {
                ChromPluginManager.GetInstance().Models.ForEach(a =>
                {
                    a.ApplyCalibCell(DataSource, peak, CalibTableColumns[i].Name, row[i]);
                });
            }
            return peak;
        }
        /// <summary>
        /// Copies MtdType, IsStd and StdCpd from row cells 16 to 18 onto the calibration curve with
        /// the row's name. A row with no such curve changes nothing. The MtdType text is parsed
        /// back from its description with ParseFromDesc.
        /// </summary>
        public static void RefreshCalibCurve(IntegCalibs calibs, DataRow row)
        {
            var calib = calibs.Curve.Find(a => a.Name == row[0].ToString());
            if (calib == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(calib.Name))
            {
                return;
            }
            calib.MtdType = row[16].ToString().ParseFromDesc<CalibMtdType>();
            calib.IsStd = AConvert.ToBoolean(row[17].ToString());
            calib.StdCpd = row[18].ToString();
        }
        /// <summary>
        /// Keeps higher calibration levels consistent with level 1, then orders the list. An entry
        /// above level 1 takes apexTime, conFactor, tailingFactor, RToffset, unit, unitFactor and
        /// formula from the level-1 entry of the same name. Without such an entry, it is renamed
        /// after a level-1 entry with the same apexTime, or removed if there is none.
        /// </summary>
        public static void RefreshCalibLevels(IntegCalibs calibs)
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = calibs.List.Count - 1; i >= 0; i--)
            {
                if (calibs.List[i].level > 1)
                {
                    var level1 = calibs.List.Find(a => a.name == calibs.List[i].name && a.level == 1);
                    if (level1 == null)
                    {
                        // This follows renames made in the main grid. If level-1 A at 2.5 is
                        // renamed B, a level-2 A at 2.5 finds no level-1 A, matches B by apexTime
                        // and becomes B. It takes B's other fields only on the next refresh,
                        // because this pass has already moved past it.
                        var peak = calibs.List.Find(a => a.apexTime == calibs.List[i].apexTime && a.level == 1);
                        if (peak != null)
                        {
                            calibs.List[i].name = peak.name;
                        }
                        else
                        {
                            calibs.List.RemoveAt(i);
                        }
                    }
                    else
                    {
                        calibs.List[i].apexTime = level1.apexTime;
                        calibs.List[i].conFactor = level1.conFactor;
                        calibs.List[i].tailingFactor = level1.tailingFactor;
                        calibs.List[i].RToffset = level1.RToffset;
                        calibs.List[i].unit = level1.unit;
                        calibs.List[i].unitFactor = level1.unitFactor;
                        calibs.List[i].formula = level1.formula;
                    }
                }
            }
            // Sorted by apexTime and then by level, so the levels of one compound sit together in
            // rising order. Entries 2.5/level 2, 1.0/level 1 and 2.5/level 1 become 1.0/1, 2.5/1,
            // 2.5/2.
            calibs.List.Sort((a, b) =>
            {
                int rt = a.apexTime.CompareTo(b.apexTime);
                if (rt == 0)
                {
                    rt = a.level.CompareTo(b.level);
                }
                return rt;
            });
        }
        /// <summary>
        /// Grid actions for the detail grid of one compound. RowAdd and RowDelete are handled here
        /// because they renumber the Level cells at position 8, and all other actions go to
        /// UpdateCalibTable. Like UpdateCalibTable, it changes only datas, and
        /// ApplyCalibDetailTable writes the result back.
        /// </summary>
        public static TableData UpdateCalibDetailTable(this IChromaService chroma, ChannelDataPackage DataSource, TableData datas, string peakname, string guid, string eventtype, DataProcessType dptype)
        {
            try
            {
                if (DataSource == null)
                {
                    return datas;
                }
                int i = -1;
                var rows = datas.Items.Rows;
                for (int index = 0; index < rows.Count; index++)
                {
                    if (rows[index]["Guid"].ToString() == guid)
                    {
                        i = index;
                        break;
                    }
                }
                switch (dptype)
                {
                    case DataProcessType.RowAdd:
                        var peaks = DataSource.Calibs.List.FindAll(a => a.name == peakname);
                        if (peaks != null && peaks.Count > 0)
                        {
                            var level = peaks.Max(a => a.level);
                            var newpeak = mConfig.Clone(peaks[0]);
                            // The new row copies the first entry of this name, gets level i + 1
                            // and a new Guid, and goes before the target row, or at the end when
                            // there is no target. No row is added when the compound has no
                            // entries.
                            newpeak.level = i + 1;
                            newpeak.Guid = Guid.NewGuid().ToString();
                            DataRow newRow = CreateCalibTableRow(datas.Items, newpeak, DataSource);
                            if (i >= 0)
                            {
                                rows.InsertAt(newRow, i);
                            }
                            else
                            {
                                rows.Add(newRow);
                            }
                            // Levels are renumbered to row position + 1 from the insert point on.
                            // With levels 1, 2, 3 and the target at index 1, the new row gets 2
                            // and the rows after it 3 and 4. Without a target, i is -1, so every
                            // row is renumbered and the appended row gets the highest level.
                            for (int kk = i + 1; kk < rows.Count; kk++)
                            {
                                rows[kk][8] = kk + 1;
                            }
                        }
                        break;
                    case DataProcessType.RowDelete:
                        // This branch never removes the only remaining row, so a compound keeps at
                        // least one level. Rows from the deleted position on are renumbered, so
                        // deleting level 2 of 1, 2, 3 leaves 1, 2.
                        if (i >= 0 && rows.Count > 1)
                        {
                            rows.RemoveAt(i);
                            for (int kk = i; kk < rows.Count; kk++)
                            {
                                rows[kk][8] = kk + 1;
                            }
                            // When the first row goes, the new first row takes the deleted Guid. A
                            // later lookup of the compound by that Guid, such as
                            // InitDetailTableContext after callback(guid), therefore still finds
                            // an entry of this name.
                            if (i == 0)
                            {
                                rows[0][19] = guid;
                            }
                        }
                        break;
                    case DataProcessType.CellUpdate:
                    case DataProcessType.RowCopy:
                    case DataProcessType.RowMoveUp:
                    case DataProcessType.RowMoveDown:
                    case DataProcessType.RowMoveTop:
                    case DataProcessType.RowMoveBottom:
                    case DataProcessType.SortAsc:
                    case DataProcessType.SortDesc:
                        // Returns straight from UpdateCalibTable, which runs AcceptChanges itself,
                        // with an empty column name passed.
                        return chroma.UpdateCalibTable(DataSource, datas, guid, eventtype, dptype, "");
                    default:
                        break;
                }
                datas.Items.AcceptChanges();
                datas.Result = true;
            }
            catch (Exception ex)
            {
                datas.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
                Log.Error(ex);
            }
            return datas;
        }
        /// <summary>
        /// Detail-grid counterpart of SetCalibTableColumns, working on the detail cache.
        /// </summary>
        public static void SetCalibDetailTableColumns(ChannelDataPackage DataSource, List<TableColParam> cols)
        {
            try
            {
                var colsCache = CalibDetailTableColIndexs[DataSource.Index];
                if (colsCache == null)
                {
                    return;
                }
                for (int i = 0; i < cols.Count && i < colsCache.Count; i++)
                {
                    colsCache[i].DefaultVisible = cols[i].DefaultVisible;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// Writes the detail grid back. Every entry named peakname, at any level, is removed and
        /// rebuilt from the rows, levels are synced and sorted by RefreshCalibLevels, and the
        /// algorithm recalculates this compound's calibration curve. Curve settings in the rows are
        /// not applied here.
        /// </summary>
        public static RespMsg ApplyCalibDetailTable(this IChromaService chroma, ChannelDataPackage DataSource, TableData datas, string ctrlname, string peakname)
        {
            RespMsg resp = new RespMsg();
            try
            {
                if (DataSource == null)
                {
                    return resp;
                }
                SetCalibDetailTableColumns(DataSource, datas.ColParams);
                var rows = datas.Items.Rows;
                var calib = DataSource.Calibs;
                // Removing every level first means that a deleted row disappears from Calibs and
                // that the renumbered levels replace the old ones.
                for (int j = calib.List.Count - 1; j >= 0; j--)
                {
                    if (calib.List[j].name == peakname)
                    {
                        calib.List.RemoveAt(j);
                    }
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    PeakStruct peak = PelbenorChromaExtensions.ConvertRow2Peak(DataSource, rows[i]);
                    if (peak != null)
                    {
                        DataSource.Calibs.List.Add(peak);
                    }
                }
                if (calib != null)
                {
                    RefreshCalibLevels(calib);
                }
                if (DataSource.Algorithm != null)
                {
                    DataSource.Algorithm.CalcCalibCurve(peakname);
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                resp.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
            }
            return resp;
        }



        /// <summary>
        /// Builds the read-only result grid for a channel's result peaks at level 1 or below,
        /// leaving unnamed peaks out unless showUnknownPeak is set. Sort and dataProcessType
        /// actions change only the table shown, because ApplyResultTable stores nothing but column
        /// visibility.
        /// </summary>
        public static DataTableDynamicContext InitResultTableContext(this IChromaService chroma, ComponentBase component, ChannelDataPackage DataSource, string ctrlname, bool showUnknownPeak, Action callback, IStringLocalizer localizer, IPelbenorLocalizationResolve pelbenorLocalizer, string sortName = null, SortOrder sortOrder = SortOrder.Unset, string guid = null, DataProcessType? dataProcessType = null)
        {
            TableData tableData = GetResultTable(chroma, DataSource, ctrlname, showUnknownPeak);
            if (!string.IsNullOrEmpty(sortName) && sortOrder != SortOrder.Unset)
            {
                // The sort column name goes in the guid slot, as for the calibration grid.
                tableData = UpdateResultTable(chroma, DataSource, tableData, sortName, "", sortOrder == SortOrder.Asc ? DataProcessType.SortAsc : DataProcessType.SortDesc);
                ApplyResultTable(chroma, DataSource, tableData, "");
            }

            if (dataProcessType != null)
            {
                tableData = UpdateResultTable(chroma, DataSource, tableData, guid, "", (DataProcessType)dataProcessType);
                ApplyResultTable(chroma, DataSource, tableData, "");
            }

            tableData= pelbenorLocalizer.GetLocalizedTableByCulture(TableType.ResultTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());

            DataTable items = tableData.Items;
            var invisibleColumns = tableData.ColParams.Where(a => a.Visible == false).Select(b => b.Name).ToList();
            var hiddenColumns = tableData.ColParams.Where(a => a.DefaultVisible == false).Select(b => b.Name).ToList();
            var readonlyColumns = tableData.ColParams.Where(a => a.Editable == false).Select(b => b.Name).ToList();
            var sortColumns = tableData.ColParams.Where(a => a.Sortable == true).Select(b => b.Name).ToList();
            void AddColumnAttributes(DataTableDynamicContext context, ITableColumn col)
            {
                col.Sortable = sortColumns.Any(i => i == col.GetFieldName());
                col.Readonly = readonlyColumns.Any(i => i == col.GetFieldName());
                col.Text = localizer[col.GetFieldName()];

                //编辑状态
                col.EditTemplate = (row) => builder =>
                {
                    if (row is DynamicObject dyobj)
                    {
                        string fieldName = col.GetFieldName();
                        List<string> _Items;
                        _Items = tableData.ColParams.FirstOrDefault(i => i.Name == fieldName && i.Items.Any())?.Items;
                        if (_Items != null)
                        {
                            col.Items = _Items.Select(i => new SelectedItem(i, i));
                        }

                        var val = dyobj.GetValue(fieldName);
                        builder.CreateCellComponent(component, dyobj, col, val, (model, col, val) =>
                        {
                            model.SetValue(col.GetFieldName(), model.FormatValue(col, val));
                            // CellUpdate has no action in UpdateResultTable, so this path leads
                            // only to callback.
                            tableData= pelbenorLocalizer.DeLocalizedTableByCulture(TableType.ResultTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                            UpdateResultTable(chroma, DataSource, tableData, model.GetValue("Guid")?.ToString(), "", DataProcessType.CellUpdate);
                            ApplyResultTable(chroma, DataSource, tableData, "");
                            callback();
                            return Task.CompletedTask;
                        }, null, 0);
                    }
                };
            }

            var context = new DataTableDynamicContext(items, AddColumnAttributes, invisibleColumns, null, hiddenColumns)
            {
                OnAddAsync = items =>
                {
                    var id = items.FirstOrDefault()?.GetValue("Guid")?.ToString();
                    tableData= pelbenorLocalizer.DeLocalizedTableByCulture(TableType.ResultTable, tableData, CultureInfo.CurrentUICulture.ToLanguageDef());
                    UpdateResultTable(chroma, DataSource, tableData, id, "", DataProcessType.RowAdd);
                    ApplyResultTable(chroma, DataSource, tableData, "");
                    callback();
                    return Task.CompletedTask;
                },
                OnDeleteAsync = items =>
                {
                    // Each Guid is removed from the displayed table only; DataSource.Results keeps
                    // the peak.
                    foreach (var it in items.Select(i => i.GetValue("Guid")?.ToString()))
                    {
                        UpdateResultTable(chroma, DataSource, tableData, it, "", DataProcessType.RowDelete);
                        ApplyResultTable(chroma, DataSource, tableData, "");
                    }
                    callback();
                    return Task.FromResult(true);
                },
            };
            context.EqualityComparer = (x, y) => Equals(x.GetValue("Guid"), y.GetValue("Guid"));
            return context;
        }
        /// <summary>
        /// Per-channel column cache for the result grid, built once. Unlike the calibration caches,
        /// the view config for ctrlname is applied only when the list is first built. Every column
        /// is read-only, and the positions must match CreateResultTableRow.
        /// </summary>
        public static List<TableColParam> GetResultTableColumns(string ctrlname, ChannelDataPackage DataSource)
        {
            if (!ResultTableColIndexs.ContainsKey(DataSource.Index))
            {
                ResultTableColIndexs[DataSource.Index] = new List<TableColParam>();
            }
            List<TableColParam> ResultTableColumns = ResultTableColIndexs[DataSource.Index];
            if (ResultTableColumns.Count == 0)
            {
                ResultTableColumns.Add(new TableColParam(ResultColID.PeakName.GetDescription(null, true), typeof(string)) { Editable = false });
                // The headers carry units: RT is labeled in minutes, and Area and Height use the
                // channel's Info.YUnit, so a YUnit of mV gives (mV*s) and (mV).
                ResultTableColumns.Add(new TableColParam(ResultColID.RT.GetDescription(null, true) + "(min)", typeof(double)) { Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Area.GetDescription(null, true) + "(" + DataSource.Info.YUnit + "*s)", typeof(double)) { Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.ConFactor.GetDescription(null, true), typeof(string)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Tailing.GetDescription(null, true), typeof(double)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Height.GetDescription(null, true) + "(" + DataSource.Info.YUnit + ")", typeof(double)) { Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Width.GetDescription(null, true), typeof(double)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Concentration.GetDescription(null, true), typeof(double)) { Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Unit.GetDescription(null, true), typeof(string)) { Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.NormalCon.GetDescription(null, true) + "(%)", typeof(double)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Resolution.GetDescription(null, true), typeof(double)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Plates.GetDescription(null, true), typeof(double)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.SNR.GetDescription(null, true), typeof(double)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.Group.GetDescription(null, true), typeof(string)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam(ResultColID.K.GetDescription(null, true), typeof(double)) { DefaultVisible = false, Editable = false });
                ResultTableColumns.Add(new TableColParam("Guid", typeof(string)) { Visible = false, Editable = false });
                ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlname, ResultTableColumns);
            }
            else if (ResultTableColumns.Count > 5)
            {
                // On later calls only the Area and Height headers are rebuilt, so a changed YUnit
                // shows without rebuilding the cache. The check for more than 5 columns guards
                // index 5.
                ResultTableColumns[2].Name=ResultColID.Area.GetDescription(null, true) + "(" + DataSource.Info.YUnit + "*s)";
                ResultTableColumns[5].Name=ResultColID.Height.GetDescription(null, true) + "(" + DataSource.Info.YUnit + ")";
            }

            ChromPluginManager.GetInstance().Models.ForEach(a =>
            {
                a.UpdateResultTableColumns(DataSource, ResultTableColumns);
            });
            return ResultTableColumns;
        }
        /// <summary>
        /// Fills a result row by position in the order of GetResultTableColumns: 16 cells, ending
        /// with Guid. decimals sets the rounding of most numeric cells, so the default 4 turns
        /// 0.123456 into 0.1235. Tailing and ConFactorE are stored unrounded.
        /// </summary>
        public static DataRow CreateResultTableRow(DataTable datas, PeakStruct peak, int decimals = 4, ChannelDataPackage source = null)
        {
            DataRow row = datas.NewRow();
            int i = 0;
            row[i++] = peak.name;
            row[i++] = Math.Round(peak.apexTime, decimals);
            row[i++] = Math.Round(peak.area, decimals);
            row[i++] = peak.ConFactorE;
            row[i++] = peak.tailingFactor;
            row[i++] = Math.Round(peak.height, decimals);
            row[i++] = Math.Round(peak.width, decimals);
            row[i++] = Math.Round(peak.rawCon, decimals);
            row[i++] = peak.unit;
            row[i++] = Math.Round(peak.normalCon, decimals);
            row[i++] = Math.Round(peak.resolution, decimals);
            // Position 11 holds NeffMeter, rounded, when ResultCfg.NeffPerMeter is set, and Neff,
            // unrounded, otherwise.
            if (ProChromCfg.GetInstance().UsrCfg.ResultCfg.NeffPerMeter)
            {
                row[i++] = Math.Round(peak.NeffMeter, decimals);
            }
            else
            {
                row[i++] = peak.Neff;
            }
            row[i++] = Math.Round(peak.SNR, decimals);
            row[i++] = peak.group;
            row[i++] = Math.Round(peak.K, decimals);
            row[i++] = peak.Guid;
            if (source == null)
            {
                return row;
            }
            // i is reused from the fill above and starts again at 0 for plugin values, which work
            // as in CreateCalibTableRow but through the result cache.
            for (i = 0; i < ResultTableColIndexs[source.Index].Count && i < row.ItemArray.Length; i++)
            {
                ChromPluginManager.GetInstance().Models.ForEach(a =>
                {
                    var cell = a.GetResultCell(source, peak,  ResultTableColIndexs[source.Index][i].Name);
                    if (cell != null)
                    {
                        row[i] = cell;
                    }
                });
            }
            return row;
        }
        /// <summary>
        /// Builds result grid data from DataSource.Results, taking levels 1 and below in list
        /// order. A null DataSource returns an empty table; otherwise Result becomes true unless an
        /// exception is logged and its message put in Info.
        /// </summary>
        public static TableData GetResultTable(this IChromaService chroma, ChannelDataPackage DataSource, string ctrlname, bool showUnknownPeak)
        {
            TableData tableData = new TableData();
            try
            {
                List<PeakStruct> normals = DataSource?.Results.List.FindAll(a=>a.level<=1);
                if (!showUnknownPeak)
                {
                    // Unknown peaks are those with a null or empty name.
                    normals=normals?.FindAll(a => !string.IsNullOrEmpty(a.name));
                }
                if (DataSource == null)
                {
                    return tableData;
                }
                tableData.ColParams = PelteTor.Common.mConfig.Clone(GetResultTableColumns(ctrlname, DataSource));
                foreach (var param in tableData.ColParams)
                {
                    tableData.Items.Columns.Add(param.Name, param.Type);
                }
                
                if (normals != null)
                {
                    foreach (var normal in normals)
                    {
                        tableData.Items.Rows.Add(PelbenorChromaExtensions.CreateResultTableRow(tableData.Items, normal, 4, DataSource));
                    }
                }
                tableData.Result = true;
            }
            catch (Exception ex)
            {
                tableData.Info = ex.Message;
                Log.Error(ex);
            }
            return tableData;
        }
        /// <summary>
        /// Grid actions for result rows. It finds rows, moves them and sorts them the same way
        /// UpdateCalibTable does, but only datas changes. Copies are built from the
        /// DataSource.Results entry with the target Guid and get a fresh Guid.
        /// </summary>
        public static TableData UpdateResultTable(this IChromaService chroma, ChannelDataPackage DataSource, TableData datas, string guid, string eventtype, DataProcessType dptype)
        {
            try
            {
                if (DataSource == null)
                {
                    return datas;
                }
                int i = -1;
                var rows = datas.Items.Rows;
                for (int index = 0; index < rows.Count; index++)
                {
                    if (rows[index]["Guid"].ToString() == guid)
                    {
                        i = index;
                        break;
                    }
                }
                switch (dptype)
                {
                    case DataProcessType.RowDelete:
                        if (i >= 0)
                        {
                            rows.RemoveAt(i);
                        }
                        break;
                    case DataProcessType.CellUpdate:
                        break;
                    case DataProcessType.RowCopy:
                        if (i >= 0)
                        {
                            var copypeak = mConfig.Clone(DataSource.Results.List.Find(a => a.Guid == guid));
                            copypeak.Guid = Guid.NewGuid().ToString();
                            var copyrow = CreateResultTableRow(datas.Items, copypeak, 4, DataSource);
                            rows.InsertAt(copyrow, i);
                        }
                        break;
                    case DataProcessType.RowMoveUp:
                        if (i > 0)
                        {
                            object[] itemArray = rows[i].ItemArray;
                            rows.RemoveAt(i);
                            DataRow movedRow = datas.Items.NewRow();
                            movedRow.ItemArray = itemArray;
                            rows.InsertAt(movedRow, i - 1);
                        }
                        break;
                    case DataProcessType.RowMoveDown:
                        {
                            if (i >= 0 && i < rows.Count - 1)
                            {
                                object[] itemArray = rows[i].ItemArray;
                                rows.RemoveAt(i);
                                DataRow movedRow = datas.Items.NewRow();
                                movedRow.ItemArray = itemArray;
                                rows.InsertAt(movedRow, i + 1);
                            }
                        }
                        break;
                    case DataProcessType.RowMoveTop:
                        {
                            if (i > 0)
                            {
                                object[] itemArray = rows[i].ItemArray;
                                rows.RemoveAt(i);
                                DataRow movedRow = datas.Items.NewRow();
                                movedRow.ItemArray = itemArray;
                                rows.InsertAt(movedRow, 0);
                            }
                        }
                        break;
                    case DataProcessType.RowMoveBottom:
                        {
                            if (i >= 0 && i < rows.Count - 1)
                            {
                                object[] itemArray = rows[i].ItemArray;
                                rows.RemoveAt(i);
                                DataRow movedRow = datas.Items.NewRow();
                                movedRow.ItemArray = itemArray;
                                rows.Add(movedRow);
                            }
                        }
                        break;
                    case DataProcessType.SortAsc:
                    case DataProcessType.SortDesc:
                        {
                            DataTable datatable = datas.Items.Copy();
                            DataView dv = datas.Items.DefaultView;
                            string asc = dptype == DataProcessType.SortAsc ? " ASC" : " DESC";
                            dv.Sort = guid + asc;
                            datatable = dv.ToTable();
                            datas.Items.Clear();
                            datas.Items.Dispose();
                            datas.Items = datatable;
                        }
                        break;
                    default:
                        break;
                }
                datas.Items.AcceptChanges();
                datas.Result = true;
            }
            catch (Exception ex)
            {
                datas.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
                Log.Error(ex);
            }
            return datas;
        }
        /// <summary>
        /// Result-grid counterpart of SetCalibTableColumns, with an added null check on data.
        /// </summary>
        public static void SetResultTableColumns(ChannelDataPackage data, List<TableColParam> cols)
        {
            try
            {
                if (data == null)
                {
                    return;
                }
                var colsCache = ResultTableColIndexs[data.Index];
                if (colsCache == null)
                {
                    return;
                }
                for (int i = 0; i < cols.Count && i < colsCache.Count; i++)
                {
                    colsCache[i].DefaultVisible = cols[i].DefaultVisible;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// The result grid writes back only its column visibility. Row order, copies and deletions
        /// are not stored in DataSource.Results, so they last only as long as this table.
        /// </summary>
        public static RespMsg ApplyResultTable(this IChromaService chroma, ChannelDataPackage DataSource, TableData datas, string ctrlname) {
            RespMsg resp = new RespMsg();
            try
            {
                if (DataSource == null)
                {
                    return resp;
                }
                SetResultTableColumns(DataSource, datas.ColParams);
                resp.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                resp.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
            }
            return resp;
        }



        /// <summary>
        /// Column layout of the main calibration grid per channel index. Being static, one layout
        /// per index is shared by every package and caller with that index. It is built lazily by
        /// GetCalibTableColumns and emptied by UpDateUnitList(List&lt;string&gt;).
        /// </summary>
        static readonly Dictionary<int, List<TableColParam>> CalibTableColIndexs = new Dictionary<int, List<TableColParam>>();
        /// <summary>
        /// Detail grid layouts per channel index, built by GetCalibDetailTableColumns and never
        /// emptied by this class.
        /// </summary>
        static readonly Dictionary<int, List<TableColParam>> CalibDetailTableColIndexs = new Dictionary<int, List<TableColParam>>();
        /// <summary>
        /// Result grid layouts per channel index, built by GetResultTableColumns, whose later calls
        /// rewrite the Area and Height headers.
        /// </summary>
        static readonly Dictionary<int, List<TableColParam>> ResultTableColIndexs = new Dictionary<int, List<TableColParam>>();
    }
}
