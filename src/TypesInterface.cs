using System.Data.Common;
using Microsoft.AspNetCore.Components;
using BootstrapBlazor.Components;
using System.Threading.Tasks;
using PelteTor.DataDef;
using PelteTor.Service;

namespace Pelbenor.Components.Core;

/// <summary>
/// Marks a component that is given a plugin service.
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// 插件服务
    /// </summary> 
    IPluginService PluginService { get; set; }

}

/// <summary>
/// Publishes ribbon tab events to the handlers registered here; UnRegister takes the same handler
/// object passed to RegisterHandler.
/// </summary>
public interface IRibbonTabEventBus
{
    /// <summary>
    /// 发布消息
    /// </summary>
    /// <param name="eventMessage">事件消息</param>
    /// <returns></returns>
    Task PublishAsync(RibbonTabEventMessage eventMessage);

    /// <summary>
    /// 注册消息处理
    /// </summary>
    /// <param name="event">处理事件</param>
    void RegisterHandler(RibbonTabEvent @event);

    /// <summary>
    /// 取消注册消息
    /// </summary>
    /// <param name="event">消息处理</param>
    void UnRegister(RibbonTabEvent @event);
}
