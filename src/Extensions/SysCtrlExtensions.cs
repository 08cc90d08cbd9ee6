/*
 * Extension methods on the system control service that turn a parsed voice phrase into a control
 * request and prepare data for the live device status diagram. AnalyzeSentence takes an index
 * word, a subject, a predicate and an object, like those in the word lists above, and returns a
 * SpeechCtrlItem, building a method value when the subject names equipment. The view helpers read
 * the configured inlets, columns and detectors to list diagram components, place them from a JSON
 * layout file, load and re-key a component's drawing JSON, and colour live values by state.
 * GetDevOvenName feeds both the component list and the layout, so the oven entry matches an
 * existing drawing file. GetDataRangeDesc formats a parameter's allowed range in its display unit.
 */
using BootstrapBlazor.Components;
using Microsoft.Extensions.Configuration;
using Pelbenor.Components.Core.Components.Data;
using PelteTor;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.DataDef.DevConfig;
using PelteTor.Logger;

namespace Pelbenor.Components.Core.Extensions
{
    public static class SysCtrlExtensions
    {
        /// <summary>
        /// 语音控制使用的序列名称
        /// </summary>
        public static string[] CtrlIndexes => new string[] { "一号", "二号", "三号", "四号", "前", "后", "默认", "标定", "老化", "关机", "待机" };
        /// <summary>
        /// 语音控制使用的参数主语
        /// </summary>
        public static string[] CtrlSubjects => new string[] { "炉膛温度", "进样口温度", "检测器温度", "TCD温度", "检测器空气", "检测器氢气", "检测器尾吹","方法", "序列", "状态", "错误", "报错", "运行" };
        /// <summary>
        /// 语音控制使用的参数系词
        /// </summary>
        public static string[] CtrlPredicates => new string[] { "升高到", "提高到", "设", "升", "设置", "降低到", "降", "改为", "打开", "关闭", "达到", "收到", "下载", "加载", "应用", "切换", "清除", "停止", "启动", "开始", "继续" };
        /// <summary>
        /// 语音肯定词汇
        /// </summary>
        public static string[] CtrlConfirm => new string[] { "是的", "对的", "好的", "中", "可以", "行" };
        
        /// <summary>
        /// 语音分析
        /// </summary>
        /// <param name="sysctrlService"></param>
        /// <param name="strIndex"></param>
        /// <param name="subject"></param>
        /// <param name="predicate"></param>
        /// <param name="mobject"></param>
        /// <returns></returns>
        public static SpeechCtrlItem AnalyzeSentence(this ISysCtrl sysctrlService, string strIndex, string subject, string predicate, string mobject)
        {
            // Any exception, including an out-of-range device index, is logged and turned into a
            // null result. Equipment subjects (detector, inlet, column, oven) never set CtrlType,
            // so they rely on the value a new SpeechCtrlItem starts with to reach the EqCtrl
            // branch below.
            try
            {
                var ret = new SpeechCtrlItem();
                // Subject and predicate are both required; the check comes before any
                // configuration is read.
                if (string.IsNullOrEmpty(predicate) || string.IsNullOrEmpty(subject)) return null;
                var devcfg = ConfigManager.GetDevCfgUsrCfg();
                var devStatus = devcfg.Status;

                var index = 0;
                var kvalue = true;
                var value = mobject.ToDouble();
                // Only "关闭" gives false; every other predicate, including "打开", leaves the switch
                // value true.
                if (predicate == "关闭") kvalue = false;
                
                // Only "后" and "二号" select the second device; every other index word, "三号" and
                // "四号" included, selects the first. For example, "二号" with "检测器温度" reads
                // Detectors[1].
                if (strIndex == "后" || strIndex == "二号") index = 1;
                var name = "";
                var display = "";
                if (subject.Contains("检测器"))
                {
                    // When only one detector is configured and index is 1, this indexing throws
                    // and the catch returns null.
                    name = devStatus.Detectors[index].Name;
                    if (subject.Contains("温度"))
                    {
                        name += "温度";
                    }
                    else if (subject.Contains("空气"))
                    {
                        // English gas suffixes are kept in the parameter name and turned back into
                        // Chinese for the log text below.
                        name += "Air";
                    }
                    else if (subject.Contains("氢气"))
                    {
                        name += "H2";
                    }
                    else if (subject.Contains("尾吹"))
                    {
                        name += "N2";
                    }
                    display = name;
                }
                else if (subject.Contains("进样口"))
                {
                    name = devStatus.Inlets[index].Name;
                    if (subject.Contains("温度"))
                    {
                        name += "温度";
                    }
                    // The display text swaps the SSL inlet code for its Chinese name, while name
                    // keeps the code for the method lookup.
                    display = name.Replace("SSL", "分流进样口");
                }
                else if (subject.Contains("色谱柱"))
                {
                    name = devStatus.Columns[index].Name;
                    if (subject.Contains("流量"))
                    {
                        name += "流量";
                    }
                    else if (subject.Contains("压力"))
                    {
                        name += "压力";
                    }
                    display = name;
                }
                else if (subject.Contains("炉膛"))
                {
                    name = "炉膛温度";
                    display = name;
                }
                else if (subject.Contains("方法") || subject.Contains("状态"))
                {
                    // Method and status commands only need the index word, which is turned into a
                    // method name further down.
                    ret.CtrlType = SpeechCtrlType.Method;
                }
                else if (subject.Contains("序列")) 
                {
                    ret.CtrlType = SpeechCtrlType.Sequence;
                }
                else if (subject.Contains("运行"))
                {
                    ret.CtrlType = SpeechCtrlType.SysCtrl;
                }
                //改变温度
                if (ret.CtrlType == SpeechCtrlType.EqCtrl)
                {
                    var strKey = "";
                    // The parameter name, the switch flag and the spoken number go into one method
                    // value; the shape of its Params list then decides how the result is
                    // described.
                    var mtd = MtdInterface.GetInstance().CreateMtdValue(name, 0.0, kvalue, value);
                    // The live data entry is fetched only for its unit, which is appended to the
                    // spoken value.
                    var t = sysctrlService.GetData(mtd.Name);

                    // A switchable parameter has a bool first: false is reported as closing, true
                    // as setting. For example, value 200 with unit °C gives "设置到200°C", which
                    // becomes "设置到200摄氏度" after the unit replacement below.
                    if (mtd.Params.Count > 0 && mtd.Params[0].Value is bool closed)
                    {
                        if (!closed)
                        {
                            strKey = "关闭";
                        }
                        else
                        {
                            strKey = $"设置到{value}{t.Unit}";
                        }
                    }
                    //增加判断0温度0流量0压力条件
                    else if (mtd.Params.Count == 3 && mtd.Params[0].Value is double v1 && mtd.Params[1].Value is double v2 && mtd.Params[2].Value is double v3)
                    {
                        // A three-number parameter with all three values zero is reported as
                        // switched off.
                        if (v1 == 0 && v2 == 0 && v3 == 0)
                        {
                            strKey = "关闭";
                        }
                        else
                        {
                            // Otherwise the first value is zeroed and the second one is reported
                            // as the target.
                            mtd.Params[0].Value = 0.0;
                            strKey = $"设置到{v2}{t.Unit}";
                        }
                    }
                    // The log text is the display name followed by the action phrase.
                    mtd.Context = display + strKey;
                    //日志为了方便，不需要英文
                    mtd.Context = mtd.Context.Replace("°C", "摄氏度").Replace("sccm", "毫升每分钟").Replace("kPa", "千帕");
                    // This reverses the English gas suffixes added above, so the log text reads
                    // fully in Chinese.
                    mtd.Context = mtd.Context.Replace("H2", "氢气").Replace("Air", "空气").Replace("N2", "氮气");
                    ret.MtdValue = mtd;
                    return ret;
                }
                else if(ret.CtrlType == SpeechCtrlType.Method) 
                {
                    // "待机" maps to the fixed "Idle" method; any other index word gets "方法"
                    // appended, so "一号" becomes "一号方法".
                    if (strIndex == "待机") ret.MtdName = "Idle";
                    else ret.MtdName = strIndex + "方法";
                    return ret;
                }
                else if (ret.CtrlType == SpeechCtrlType.Sequence) 
                {
                    // The sequence name is the index word plus "序列", e.g. "二号序列".
                    ret.SeqName = strIndex + "序列";
                    return ret;
                }
                else if (ret.CtrlType == SpeechCtrlType.SysCtrl)
                {
                    // Only "停止" stops; any other predicate starts the run.
                    if (predicate == "停止") ret.ActionType = SpeechCtrlAction.Stop;
                    else ret.ActionType = SpeechCtrlAction.Start;
                    return ret;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // Reached after a caught exception, or when CtrlType matches none of the four handled
            // types.
            return null;
        }

        /// <summary>
        /// 获取实时状态可视化参数
        /// </summary>
        /// <param name="sysctrlService"></param>
        /// <param name="datas"></param>
        /// <param name="showTooltip"></param>
        /// <returns></returns>
        public static List<TopologyItem> GetDevViewData(this ISysCtrl sysctrlService, List<DataStruct> datas, bool showTooltip = false)
        {
            //返回：颜色
            string GetColor(DataState state)
            {
                // Colours are #RRGGBBAA hex strings; any state not listed, such as a switched-off
                // variable, gets the light grey default.
                var bValue = "";
                switch (state)
                {
                    case DataState.Idle:
                        bValue = "#808080FF";
                        break;
                    case DataState.Reaching:
                        bValue = "#008000FF";
                        break;
                    case DataState.Stable:
                        bValue = "#800080FF";
                        break;
                    case DataState.Error:
                        bValue = "#FF0000FF";
                        break;
                    case DataState.Inital:
                        bValue = "#000000FF";
                        break;
                    default:
                        bValue = "#999999FF";//变量关闭
                        break;
                }
                return bValue;
            }
            // The bind list links each data name to the diagram element it drives, and that
            // element decides how each value is rendered.
            var viewState = ViewConfigs.GetInstance().GetAllDevViewConfig();
            var items = new List<TopologyItem>();
            // A null list yields an empty result instead of throwing.
            if (datas == null)
                return items;
            foreach (var data in datas)
            {
                // A name bound to a Checked, Status or IsOpen element is treated as an on/off
                // value, not a measurement.
                var bBool = viewState.BindList.Find(a => a.name == data.Name && (a.element == "Checked" || a.element == "Status" || a.element == "IsOpen")) != null;
                var tooltip = showTooltip ? data.Name : "";
                TopologyItem tpi = null;
                // A ForeColor binding takes precedence: the value is shown with two decimals plus
                // unit and coloured by its state.
                if (viewState.BindList.Find(a => a.name == data.Name && a.element == "ForeColor") != null)
                {
                    tpi = new TopologyItem() { Tag = data.Name, Title = tooltip, Text = data.Value.ToString("0.00") + data.Unit, TextColor = GetColor(data.State) };
                }
                else if (!bBool)
                {
                    tpi = new TopologyItem() { Tag = data.Name, Title = tooltip, Text = data.Value.ToString("0.00") + data.Unit };
                }
                else
                {
                    // On/off values are shown as whole numbers, and the raw value is also passed
                    // as ShowChild.
                    tpi = new TopologyItem() { Tag = data.Name, Title = tooltip, Text = data.Value.ToString("0"), ShowChild = data.Value };
                }
                items.Add(tpi);
            }
            return items;
        }
        //获取实时状态组件列表
        public static List<string> GetDevViewComponents(this ISysCtrl sysctrlService)
        {
            //添加静态配置，查找配置名称和静态配置
            var components = new List<string>();
            // The oven entry comes first, followed by inlets, columns and detectors in
            // configuration order.
            components.Add(sysctrlService.GetDevOvenName());
            //添加动态配置
            var devcfg = ConfigManager.GetDevCfgUsrCfg();
            var devStatus = devcfg.Status;
            var inlets = devStatus.Inlets.Select(x => x.Name).ToList();
            var columns = devStatus.Columns.Select(x => x.Name).ToList();
            var detectors = devStatus.Detectors.Select(x => x.Name).ToList();
            return components.Concat(inlets).Concat(columns).Concat(detectors).ToList();
        }
        /// <summary>
        /// 获取组件视图图纸
        /// </summary>
        /// <param name="sysctrlService"></param>
        /// <param name="templateName"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static async Task<string> GetDevViewContent(this ISysCtrl sysctrlService, string templateName, string name)
        {
            // A name like "Inlet(2)" loads "Inlet.json" with index "2"; only the one character
            // after "(" is used, so "(12)" gives "1". A name without "(" uses index "1".
            var fileName = name + ".json";
            var index = "1";
            if (name.Contains("("))
            {
                fileName = name.Substring(0, name.IndexOf('(')) + ".json";
                index = name.Substring(name.IndexOf('(') + 1, 1);
            }
            var content = await File.ReadAllTextAsync($"{mConfig.GetRootPath()}/wwwroot/{templateName}/Json/{fileName}", System.Text.Encoding.UTF8);
            // The returned text lies between the "pens": key and the "],\"origin\"" marker; the +1
            // skips the opening "[", so the result is the array contents without brackets.
            var idx = content.IndexOf("\"pens\":") + "\"pens\":".Length + 1;
            var endidx = content.IndexOf("],\"origin\"");
            var ss = content.Substring(idx, endidx - idx);
            // Every id and id reference is prefixed with the index, so two instances of the same
            // template get distinct ids in one diagram.
            ss = ss.Replace("(1)", "(" + index + ")");
            ss = ss.Replace("\"id\":\"", "\"id\":\"" + index);
            ss = ss.Replace("\"parentId\":\"", "\"parentId\":\"" + index);
            ss = ss.Replace("\"penId\":\"", "\"penId\":\"" + index);
            ss = ss.Replace("\"lineId\":\"", "\"lineId\":\"" + index);
            ss = ss.Replace("\"connectTo\":\"", "\"connectTo\":\"" + index);
            // Pens at the -1,-1 sentinel position get quoted placeholders built from the component
            // name instead of coordinates.
            ss = ss.Replace("\"x\":-1,\"y\":-1", $"\"x\":\"<{name}x>\",\"y\":\"<{name}y>\"");
            // The pattern matches a "children" key up to the first "]", i.e. one flat children id
            // list.
            string pattern = @"""children([^\]]*)\]";
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Text.RegularExpressions.MatchCollection matches = regex.Matches(ss);
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (match.Value == "\"children\":[]")
                    continue;
                var orstr = match.Value;
                // Each quoted id in the list gets the index prefix: with index 2, ["a","b"]
                // becomes ["2a","2b"], matching the renamed ids above.
                var newstr = match.Value.Replace("[\"", "[\"" + index).Replace(",\"", ",\"" + index);
                // String.Replace changes every occurrence of the matched text, so identical lists
                // are rewritten together.
                ss = ss.Replace(orstr, newstr);
            }
            return ss;
        }

        public struct DevicePositionItem
        {
            public string Name { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
        }

        /// <summary>
        /// Layout values come from the JSON file at cfgpath; any missing key reads as 0.
        /// </summary>
        public static List<DevicePositionItem> GetDevViewPos(this ISysCtrl sysctrlService, ConfigManager cfgMananger, string cfgpath)
        {
            using var fileStream = File.OpenRead(cfgpath);
            var cfgManager = new Microsoft.Extensions.Configuration.ConfigurationManager();
            cfgManager.AddJsonStream(fileStream);
            var devcfg = ConfigManager.GetDevCfgUsrCfg();
            var devStatus = devcfg.Status;
            var inlets = devStatus.Inlets.Select(x => x.Name).ToList();
            var columns = devStatus.Columns.Select(x => x.Name).ToList();
            var detectors = devStatus.Detectors.Select(x => x.Name).ToList();
            var x = cfgManager.GetValue<double>("X");
            var y = cfgManager.GetValue<double>("Y");

            var widthLeft = cfgManager.GetValue<double>("WidthLeft");
            var widthCenter = cfgManager.GetValue<double>("WidthCenter");
            var widthRight = cfgManager.GetValue<double>("WidthRight");

            var sizeItemY = cfgManager.GetValue<double>("HeightUnit");

            //碳氢机炉温组件名称，更新不同组件名称
            var ovenName = sysctrlService.GetDevOvenName();

            var ret = new List<DevicePositionItem>();
            // Inlets stack down the left column from (X, Y), one HeightUnit apart; a single inlet
            // is centred at Y + HeightUnit/2. With X=100, Y=50, HeightUnit=80, two inlets sit at
            // (100,50) and (100,130), and one inlet at (100,90).
            for (int i = 0; i < inlets.Count; i++)
            {
                double x1 = x + 0;
                double y1 = y + sizeItemY * i;
                if (inlets.Count == 1) y1 = y + sizeItemY / 2;
                ret.Add(new DevicePositionItem() { Name = inlets[i], X = x1, Y = y1 });
            }
            // The oven sits at the top of the centre column.
            ret.Add(new DevicePositionItem() { Name = ovenName, X = x + widthLeft, Y = y });
            for (int i = 0; i < columns.Count; i++)
            {
                double x1 = x + widthLeft;
                // Columns share the oven's x and use the same vertical spacing, shifted 30 down so
                // they clear the oven.
                double y1 = y + sizeItemY * i + 30;
                if (columns.Count == 1) y1 = y + sizeItemY / 2 + 30;
                ret.Add(new DevicePositionItem() { Name = columns[i], X = x1, Y = y1 });
            }
            for (int i = 0; i < detectors.Count; i++)
            {
                // Detectors go in the right-hand column, WidthLeft + WidthCenter from X, stacked
                // like the inlets.
                double x1 = x + widthLeft + widthCenter;
                double y1 = y + sizeItemY * i;
                if (detectors.Count == 1) y1 = y + sizeItemY / 2;
                ret.Add(new DevicePositionItem() { Name = detectors[i], X = x1, Y = y1 });
            }
            return ret;
        }
        /// <summary>
        /// 获取流程工艺图列表
        /// </summary>
        /// <param name="sysctrlService"></param>
        /// <returns></returns>
        public static List<ViewItem> GetDevViewList(this ISysCtrl sysctrlService)
        {
            var viewItems = new List<ViewItem>();
            var devcfg = ConfigManager.GetDevCfgUsrCfg();
            //添加动态配置：双阀双柱流程图中含有组件图
            var name = devcfg.Status.Name;
            // With a device name set, each file in that name's folder becomes one view; if the
            // folder is missing, the name itself is the single view.
            if (!string.IsNullOrWhiteSpace(name))
            {
                var path = mConfig.GetRootPath() + "/wwwroot/devicestatus/Json/" + name + "/";
                if (Directory.Exists(path))
                {
                    var files = Directory.GetFiles(path);
                    viewItems.AddRange(files.Select(f => new ViewItem() { name = System.IO.Path.GetFileNameWithoutExtension(f), mString = "" }));
                }
                else
                {
                    viewItems.Add(new ViewItem() { name = name, mString = "" });
                }
            }
            //添加静态配置，查找配置名称和静态配置
            foreach (var module in sysctrlService.Modules)
            {
                // Modules that return no device view add nothing.
                var vs = module.GetDeviceView();
                if (vs != null)
                {
                    viewItems.AddRange(vs.ViewList);
                }
            }
            // Views are sorted by name using string.CompareTo.
            viewItems.Sort((a,b) => { return a.name.CompareTo(b.name); });
            return viewItems;
        }

        /// <summary>
        /// 获取碳氢机炉温组件名称
        /// </summary>
        /// <param name="sysctrlService"></param>
        /// <returns></returns>
        public static string GetDevOvenName(this ISysCtrl sysctrlService)
        {
            // The oven keeps the default name "Oven" unless a drawing named after the configured
            // device exists, in which case that device name is used.
            var ovenName = "Oven";
            var name = ConfigManager.GetDevCfgUsrCfg().Status.Name;
            var path = mConfig.GetRootPath() + $"/wwwroot/devicestatus/Json/{name}.json";
            if (File.Exists(path))
            {
                ovenName = name;
            }
            return ovenName;
        }

        public static string GetDataRangeDesc(this IMethodService MtdService, MtdItem mtdparam, DataStruct item, Microsoft.Extensions.Localization.IStringLocalizer Localizer)
        {
            // A null parameter or data item gives an empty description.
            if (item == null || mtdparam == null)
                return "";
            var index = MtdService.GetMainParamIndex(mtdparam);
            var max = mtdparam.Params[index].MaxValue;
            var min = mtdparam.Params[index].MinValue;
            // Limits are stored in kPa and converted only when the item's unit is a pressure unit;
            // other units are shown unchanged.
            if (UnitConverter.IsPresUnit(item.Unit))
            {
                //传感器单位统一以kPa为基础，显示时需要转换为显示单位
                var unit = Enum.Parse<PresUnit>(item.Unit);
                max = UnitConverter.ChangekPa2Display(max, unit);
                min = UnitConverter.ChangekPa2Display(min, unit);
            }
            // For example, min 0 and max 400 with unit kPa give "(Range:0 kPa~400 kPa)", using the
            // localized label and values rounded to two decimals.
            return $"({Localizer["Range"]}:{Math.Round(min, 2)} {item.Unit}~{Math.Round(max, 2)} {item.Unit})";
        }
    }
}
