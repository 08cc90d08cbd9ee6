using Newtonsoft.Json;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor.Common
{
    /// <summary>
    /// The stored view settings: which table columns the user shows, per control
    /// ({root}/UsrCfg/TableColumns.json), the method-editor bindings (Config/MtdView.xml) and the
    /// device-status view with the shown device values ({root}/UsrCfg/DevView.xml).
    /// </summary>
    public class ViewConfigs
    {
        private static readonly ViewConfigs _instance = new();
        private readonly object _lock = new();
        private Dictionary<string, Dictionary<string, bool>>? _columns;
        private ViewState? _mtdView;
        private ViewState? _devView;

        public static ViewConfigs GetInstance() => _instance;

        private static string ColumnsPath => mConfig.GetRootPath() + "/UsrCfg/TableColumns.json";

        private static string DevViewPath => mConfig.GetRootPath() + "/UsrCfg/DevView.xml";

        /// <summary>
        /// Column name to DefaultVisible, per control name.
        /// </summary>
        private Dictionary<string, Dictionary<string, bool>> Columns
        {
            get
            {
                if (_columns == null)
                {
                    try
                    {
                        if (File.Exists(ColumnsPath)) _columns = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, bool>>>(File.ReadAllText(ColumnsPath));
                    }
                    catch (Exception e)
                    {
                        Logger.Log.Error(e);
                    }
                    _columns ??= new();
                }
                return _columns;
            }
        }

        private ViewState DevView => _devView ??= mConfig.XmlRead<ViewState>(DevViewPath, false);

        /// <summary>
        /// Applies the stored visibility of the control's columns to the list.
        /// </summary>
        public void UpdateTableColumnConfig(string ctrlName, List<TableColParam> cols)
        {
            lock (_lock)
            {
                if (!Columns.TryGetValue(ctrlName, out var stored)) return;
                foreach (var col in cols)
                {
                    if (stored.TryGetValue(col.Name, out var visible)) col.DefaultVisible = visible;
                }
            }
        }

        /// <summary>
        /// Stores the visibility of the control's columns.
        /// </summary>
        public void RefreshTableColumnConfig(string ctrlName, List<TableColParam> cols)
        {
            lock (_lock)
            {
                if (!Columns.TryGetValue(ctrlName, out var stored)) Columns[ctrlName] = stored = new();
                foreach (var col in cols) stored[col.Name] = col.DefaultVisible;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ColumnsPath)!);
                    File.WriteAllText(ColumnsPath, JsonConvert.SerializeObject(Columns, Formatting.Indented));
                }
                catch (Exception e)
                {
                    Logger.Log.Error(e);
                }
            }
        }

        public ViewState GetMtdViewConfig() => _mtdView ??= mConfig.XmlRead<ViewState>(Path.Combine(AppContext.BaseDirectory, "Config", "MtdView.xml"), false);

        /// <summary>
        /// The device-status view: the device views of all instrument modules, whose bindings mark
        /// values as switches ("Checked", "Status", "IsOpen") or state-coloured ("ForeColor"), and
        /// the stored visibility of device values (element "Visible", in mBool).
        /// </summary>
        public ViewState GetAllDevViewConfig()
        {
            var view = new ViewState();
            foreach (var module in SysCtrl.GetInstance().Modules)
            {
                if (module.GetDeviceView() is not { } device) continue;
                view.BindList.AddRange(device.BindList);
                view.ViewList.AddRange(device.ViewList);
            }
            lock (_lock) view.BindList.AddRange(DevView.BindList);
            return view;
        }

        /// <summary>
        /// Stores whether device values (by name) are shown.
        /// </summary>
        public void SetDatasVisible(Dictionary<string, bool> datas)
        {
            lock (_lock)
            {
                foreach (var (name, visible) in datas)
                {
                    var item = DevView.BindList.Find(a => a.name == name && a.element == "Visible");
                    if (item == null) DevView.BindList.Add(item = new ViewItem { name = name, element = "Visible", type = "mBool" });
                    item.mBool = visible;
                }
                mConfig.XmlWrite(DevViewPath, DevView);
            }
        }

        /// <summary>
        /// Whether the device value is shown; values never set are.
        /// </summary>
        public bool GetDataVisible(string name)
        {
            lock (_lock) return DevView.BindList.Find(a => a.name == name && a.element == "Visible")?.mBool ?? true;
        }
    }
}
