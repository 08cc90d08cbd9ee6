/*
 * Asynchronous provider of device status views: a template string, optionally for a named view,
 * the list of view names, and cancellable topology data.
 */
using BootstrapBlazor.Components;
using Microsoft.JSInterop;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    public interface IDeviceStatusTemplateProvider
    {
        Task<string> GetTemplate(string? viewName = null);

        Task<List<string>> GetViews();
        /// <summary>
        ///  异步获取设备运行状态拓扑数据
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<TopologyItem>> GetData(CancellationToken token = default);
    }
}
