using BootstrapBlazor.Components;
using System.Diagnostics.CodeAnalysis;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Session state and settings for the signed-in user; string members marked NotNull must never
    /// be null for the default members below to work.
    /// </summary>
    public interface IAppContext
    {
        /// <summary>
        /// 获取 应用程序 ID 方法
        /// </summary>
        /// <returns></returns>
        [NotNull]
        string AppId { get; }

        /// <summary>
        /// 获得/设置 用户名
        /// </summary>
        [NotNull]
        string UserName { get; set; }

        /// <summary>
        /// 获得/设置 显示名称
        /// </summary>
        [NotNull]
        string DisplayName { get; set; }

        /// <summary>
        /// 获取/设置 设备序列号
        /// </summary>
        [NotNull]
        string DeviceSN { get; set; }

        /// <summary>
        /// 获得/设置 ip地址
        /// </summary>
        [NotNull]
        string IP { get; set; }

        /// <summary>
        /// 获得/设置 是否开发环境运行
        /// </summary>
        bool IsDevelopment { get; }

        /// <summary>
        /// 获取当前用户是否默认用户
        /// </summary>
        bool IsDefaultUser => IsAuthenticated && UserName.Equals(DefaultUserName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 获得 是否认证通过
        /// </summary>
        bool IsAuthenticated => !string.IsNullOrEmpty(this.UserName);

        /// <summary>
        /// 获取/设置 是否是管理员
        /// </summary>
        bool IsAdministrators { get; set; }

        /// <summary>
        /// 获取 默认用户名
        /// </summary>
        [NotNull]
        string DefaultUserName { get; }

        /// <summary>
        /// 获取/设置 后台地址
        /// </summary>
        [NotNull]
        string AdminUrl { get; set; }

        /// <summary>
        /// 获取/设置 数据刷新间隔
        /// </summary>
        int Interval { get; set; }

        /// <summary>
        /// 获取/设置 默认选中菜单项
        /// </summary>
        [NotNull]
        string DefaultTopMenu { get; set; }

        /// <summary>
        /// 获取/设置 默认选中子菜单项
        /// </summary>
        [NotNull]
        Dictionary<string, string> DefaultSubMenus { get; set; }

        /// <summary>
        /// 获取/设置 自定义主页菜单
        /// </summary>
        [NotNull]
        List<MenuItem> Menus { get; set; }

        /// <summary>
        /// 获取应用程序版本
        /// </summary>
        string AppVersion { get; }

        /// <summary>
        /// 获取URI地址
        /// </summary>
        Uri Uri { get; set; }

        /// <summary>
        /// 获取客户端登录ip
        /// </summary>
        List<string> GetClientLoginIpAddress();

        /// <summary>
        /// 添加客户端登录ip
        /// </summary>
        void AddClientLoginIpAddress(string ip);
    }
}
