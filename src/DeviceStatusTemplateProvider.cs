using System.Globalization;
using BootstrapBlazor.Components;
using Pelbenor.Components.Core.Extensions;
using PelteTor.Common;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// The device-view diagrams: the instrument's parts drawn from their templates
    /// ({root}/wwwroot/devicestatus/Json/{part}.json, copied from the shipped Config/devicestatus
    /// on first use) at the places Position.json sets out, with the instrument's values.
    /// </summary>
    public class DeviceStatusTemplateProvider(ISysCtrl sysCtrl) : IDeviceStatusTemplateProvider
    {
        private const string TemplateName = "devicestatus";

        /// <summary>
        /// The device's view: every part's template, placed.
        /// </summary>
        public async Task<string> GetTemplate(string? viewName = null)
        {
            var folder = $"{mConfig.GetRootPath()}/wwwroot/{TemplateName}";
            if (!Directory.Exists(folder)) mConfig.CopyDirectory(Path.Combine(AppContext.BaseDirectory, "Config", TemplateName) + "/", folder);
            var pens = new List<string>();
            foreach (var part in sysCtrl.GetDevViewComponents()) pens.Add(await sysCtrl.GetDevViewContent(TemplateName, part));
            var content = "{\"pens\":[" + string.Join(",", pens) + "]}";
            foreach (var pos in sysCtrl.GetDevViewPos(null, folder + "/Json/Position.json"))
            {
                content = content.Replace($"\"<{pos.Name}x>\"", pos.X.ToString(CultureInfo.InvariantCulture)).Replace($"\"<{pos.Name}y>\"", pos.Y.ToString(CultureInfo.InvariantCulture));
            }
            return content;
        }

        public Task<List<string>> GetViews() => Task.FromResult(sysCtrl.GetDevViewList().Select(v => v.name).ToList());

        public Task<IEnumerable<TopologyItem>> GetData(CancellationToken token = default) =>
            Task.FromResult<IEnumerable<TopologyItem>>(sysCtrl.GetDevViewData(sysCtrl.GetDatas(false).ToList()));
    }
}
