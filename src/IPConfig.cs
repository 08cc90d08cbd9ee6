using System.Collections.Generic;
using PelteTor.Logger;
namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 每个网卡可以绑定多条IP信息
    /// </summary>
    public class IPConfig
    {
        /// <summary>
        ///  网卡名
        /// </summary>
        public string? NCName { get; set; }

        /// <summary>
        /// IP地址
        /// </summary>
        public string? IP { get; set; }
        /// <summary>
        /// 子网掩码
        /// </summary>
        public string? NetworkMask { get; set; }
        /// <summary>
        /// 网关
        /// </summary>
        public string? Gate { get; set; }

    }

    /// <summary>
    /// 网卡配置类
    /// </summary>
    public class NetWorkCardConfig
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public List<IPConfig> IPCfgList { get; set; } = new List<IPConfig>();

        /// <summary>
        /// DNS
        /// </summary>
        public string DNS { get; set; } = "";
        /// <summary>
        /// 网卡名
        /// </summary>
        public string NCName { get; set; } = "";
        /// <summary>
        /// 状态字符串
        /// </summary>
        public string State { get; set; } = "";
        /// <summary>
        /// 网卡顺序
        /// </summary>
        public int Metric { get; set; }
        /// <summary>
        /// IP地址
        /// </summary>
        public string Ip { get; set; } = "";

        /// <summary>
        /// 子网掩码
        /// </summary>
        public string NetworkMask { get; set; } = "";

        /// <summary>
        /// 网关
        /// </summary>
        public string NetGate { get; set; } = "";

        /// <summary>
        /// 是否启用DHCP
        /// </summary>
        public bool DHCP { get; set; }
    }
}
