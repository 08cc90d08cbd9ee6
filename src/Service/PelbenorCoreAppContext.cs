using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System.Diagnostics.CodeAnalysis;

namespace Pelbenor.Components.Core.Service
{
    /// <summary>
    /// App上下文接口
    /// </summary>
    public class PelbenorCoreAppContext : IAppContext
    {
        /// <summary>
        /// Guards the login address list, which may be added to from several connections at once.
        /// </summary>
        private readonly object _lock = new();
        private readonly List<string> _clientLoginIpAddress = new();

        /// <summary> 应用程序Id </summary>
        public string AppId { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得/设置 当前用户登录帐号
        /// </summary>
        public string UserName { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得/设置 当前用户昵称
        /// </summary>
        public string DisplayName { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得/设置 自动登录默认用户名
        /// </summary>
        public string DefaultUserName { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得/设置 Admin url
        /// </summary>
        public string AdminUrl { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得/设置 刷新间隔 单位 秒
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// 获得/设置 默认顶部菜单
        /// </summary>
        public string DefaultTopMenu { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得/设置 用户默认子菜单
        /// </summary>
        public Dictionary<string, string> DefaultSubMenus { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得/设置 菜单集合
        /// </summary>
        public List<BootstrapBlazor.Components.MenuItem> Menus { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// 获得 当前环境是否是开发者模式
        /// </summary>
        public bool IsDevelopment { get; }

        /// <summary>
        /// 获得 程序版本号
        /// </summary>
        public string AppVersion { get; }

        /// <summary>
        /// 获得/设置 是否为管理员
        /// </summary>
        public bool IsAdministrators { get; set; }

        /// <summary>
        /// 获得/设置 访问地址
        /// </summary> 
        public Uri Uri { get; set; } = null!;

        /// <summary>
        /// 获得/设置 设备序列号
        /// </summary>
        public string DeviceSN { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// IP
        /// </summary>
        public string IP { [return: NotNull] get; set; } = null!;

        /// <summary>
        /// Initializes a new instance of the <see cref="PelbenorCoreAppContext" /> class.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="webHost"></param>
        public PelbenorCoreAppContext(IConfiguration configuration, IHostEnvironment webHost)
        {
            // Values missing from configuration fall back to the given defaults.
            AppId = configuration.GetValue<string>("AppId", "PelbenorLite");
            DefaultUserName = configuration.GetValue<string>("DefaultUserName", "PelbenorLite");
            // A configured IsDevelopment wins; only when the key is absent does the hosting
            // environment decide.
            IsDevelopment = configuration.GetValue<bool?>("IsDevelopment", null) ?? webHost.IsDevelopment();
            AppVersion = configuration.GetValue<string>("AppVersion", "");
        }

        /// <summary>
        /// 获取登录IP地址集合
        /// </summary>
        /// <returns></returns>
        public List<string> GetClientLoginIpAddress()
        {
            // Returns a copy taken under the lock, so callers may read it while adds still happen.
            lock (_lock)
            {
                return _clientLoginIpAddress.ToList();
            }
        }

        /// <summary>
        /// 添加登录客户端IP地址集合
        /// </summary>
        /// <param name="ip"></param>
        public void AddClientLoginIpAddress(string ip)
        {
            lock (_lock)
            {
                // Empty addresses and duplicates are ignored, so each address appears at most
                // once, in order of first login.
                if (!string.IsNullOrEmpty(ip) && !_clientLoginIpAddress.Contains(ip))
                    _clientLoginIpAddress.Add(ip);
            }
        }
    }
}
