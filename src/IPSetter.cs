/*
 * Reads network interface state by running the ip and resolvconf commands and pulling fields out
 * of their text with regular expressions, and keeps extra IPv4 addresses in PiIP.json in the
 * working directory. GetNetWorkCardConfigs runs each command once and hands the same captured text
 * to the small parsers, one interface name at a time. SetIPv4 rewrites the saved JSON list, and
 * cmd later reads it back and applies each entry with ip address add under a label of the form
 * name:number, the form GetIpAddress looks for. IsDHCP(string) and ResetNetWork read or rewrite
 * the dhcpcd file named by the settable DhcpcdConf.
 */
using Newtonsoft.Json;

using System.Diagnostics;
using System.Text.RegularExpressions;

using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    public static class IPSetter
    {
        /// <summary>
        /// The dhcpcd configuration file, /etc/dhcpcd.conf on the instrument.
        /// </summary>
        public static string DhcpcdConf { get; set; } = "/etc/dhcpcd.conf";

        /// <summary>
        /// Returns null, not an empty list, when the file is missing or when reading or parsing
        /// fails; failures are logged, not thrown.
        /// </summary>
        public static List<IPConfig> GetIP()
        {
            List<IPConfig> list = null;
            try
            {
                // Built from the current directory, not the executable's folder; SetIPv4 and
                // ResetNetWork build the same path.
                var path = Directory.GetCurrentDirectory() + "/PiIP.json";
                if (File.Exists(path))
                {
                    list = JsonConvert.DeserializeObject<List<IPConfig>>(File.ReadAllText(path));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return list;
        }

        public static string GetIpAddr(string AddrName)
        {
            // The name goes into both a shell command and a pattern, so only word characters, dot,
            // @, colon and hyphen are let through; anything else, or a blank name, returns "".
            if (string.IsNullOrWhiteSpace(AddrName) || !Regex.IsMatch(AddrName, @"^[\w.@:-]+$"))
            {
                return "";
            }
            var output = ShellUtility.GetResult($"sudo ip addr |grep {AddrName}");
            var reg = Regex.Match(output, $"inet (.*?)/.*?brd.*?noprefixroute {AddrName}");
            if (reg.Groups.Count >= 2)
            {
                return reg.Groups[1].Value.Trim();
            }
            return "";
        }

        public static string GetIpAddr(string source, string AddrName)
        {
            // Works on text already captured instead of running a command. '.' does not cross
            // newlines, so every field comes from one line; a labelled line such as "... eth0:42"
            // also fits, and the first fitting line wins.
            var reg = Regex.Match(source, $"inet (.*?)/[0-9]{{1,2}} brd .*? {AddrName}");
            if (reg.Groups.Count >= 2)
            {
                return reg.Groups[1].Value.Trim();
            }
            return "";
        }

        public static List<string[]> GetIpAddress(string source, string AddrName)
        {
            var values = new List<string[]>() { };
            var matches = Regex.Matches(source, $"inet (.*?)/([0-9]{{1,2}}) .*? {AddrName}:");
            if (matches != null)
            {
                foreach (Match reg in matches)
                {
                    // The pattern has two capture groups, so a usable match always has three
                    // groups including group 0.
                    if (reg.Success && reg.Groups.Count == 3)
                    {
                        values.Add(new string[] { reg.Groups[1].Value, reg.Groups[2].Value });
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// 获取子网掩码
        /// </summary>
        public static string GetIpMask(string source, string AddrName)
        {
            // Returns the prefix length, such as "24" from "/24", not a dotted mask.
            var reg = Regex.Match(source, $"inet (.*?)/([0-9]{{1,2}}).*? {AddrName}");
            if (reg.Groups.Count >= 3)
            {
                return reg.Groups[2].Value.Trim();
            }
            return "";
        }

        /// <summary>
        /// CIDR 掩码
        /// </summary>
        public static string GetIPNetwork(string source, string AddrName)
        {
            var reg = Regex.Match(source, $"inet (.*?/[0-9]{{1,2}}) .*? {AddrName}");
            if (reg.Groups.Count >= 2)
            {
                return reg.Groups[1].Value.Trim();
            }
            return "";
        }

        /// <summary>
        /// Operation Status
        /// </summary>
        public static string GetOperationalStatus(string source, string AddrName)
        {
            // Reads the state word from the interface header line: "2: eth0: <...> mtu 1500 ...
            // state UP group default" gives "UP".
            var reg = Regex.Match(source, AddrName + ":.*?state (.*?) group");
            if (reg.Groups.Count >= 2)
            {
                return reg.Groups[1].Value.Trim();
            }
            return "";
        }

        /// <summary>
        /// An address counts as DHCP unless a "static ip_address=" line names it; a blank address
        /// returns false. The file is read anew on each call.
        /// </summary>
        public static bool IsDHCP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }
            var Lines = File.ReadAllLines(DhcpcdConf);
            var result = Lines.Any(x => x.StartsWith("static ip_address=") && x.Substring(18).Split('/')[0].Trim() == ip);
            return !result;
        }

        public static bool IsDHCP(string source, string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Relies on the dynamic flag ip prints on leased addresses; a blank name returns
                // false.
                var reg = Regex.Match(source, $"inet .*? dynamic .*? {name}");
                if (reg.Success)
                {
                    return true;
                }
            }
            return false;
        }

        public static string[] GetRoute(string source, string name, string ip)
        {
            string[] values = null;
            var reg = Regex.Match(source, $@"via (.*?) dev {name} .*? {ip} metric ([0-9]{{1,4}})");
            if (!reg.Success)
            {
                reg = Regex.Match(source, $@"dev {name} .*? {ip} metric ([0-9]{{1,4}})");
            }
            // The group count tells which pattern matched: three groups for the via form, two for
            // the fallback. If neither matched, null is returned.
            if (reg.Success && reg.Groups.Count == 3)
            {
                values = new string[2];
                values[0] = reg.Groups[1].Value.Trim();//网关
                values[1] = reg.Groups[2].Value.Trim();//metric
            }
            else if (reg.Success && reg.Groups.Count == 2)//缺少网关
            {
                values = new string[2];
                values[0] = "0.0.0.0";//网关
                values[1] = reg.Groups[1].Value.Trim();//metric
            }
            return values;
        }

        public static string GetDNS(string source, string name)
        {
            // '.' stops at the end of the line naming the interface, so the nameserver must be on
            // the very next line; only the first one is taken, and it must end with a newline.
            var reg = Regex.Match(source, name + @".*?\nnameserver (.*?)\n");
            if (reg.Success && reg.Groups.Count == 2)
            {
                return reg.Groups[1].Value.Trim();
            }
            return "";
        }

        public static List<NetWorkCardConfig> GetNetWorkCardConfigs()
        {
            var ncs = new List<NetWorkCardConfig>();
            var output = ShellUtility.GetResult("ip address");
            var routes = ShellUtility.GetResult("ip route");
            var resolvconf = ShellUtility.GetResult("resolvconf -l");
            // Header lines look like "3: wlan0: <...>", so the text between the index and the next
            // colon is the name.
            var matches = Regex.Matches(output, @"[0-9]: (.*?):");
            if (matches != null)
            {
                foreach (Match reg in matches)
                {
                    if (reg.Success && reg.Groups.Count >= 2)
                    {
                        var name = reg.Groups[1].Value.Trim();
                        if (name == "lo")//local 是回路
                        {
                            continue;
                        }
                        var nc = new NetWorkCardConfig();
                        nc.NCName = name;

                        nc.State = GetOperationalStatus(output, name);
                        nc.Ip = GetIpAddr(output, name);
                        // DHCP is decided from the dhcpcd file, not from the dynamic flag in the
                        // ip output.
                        nc.DHCP = IsDHCP(nc.Ip);
                        var ipnetwork = GetIPNetwork(output, name);
                        if (!string.IsNullOrWhiteSpace(ipnetwork))
                        {
                            var net = System.Net.IPNetwork2.Parse(ipnetwork);
                            nc.NetworkMask = net.Netmask.ToString();

                        }
                        var route = GetRoute(routes, name, nc.Ip);
                        if (route != null)
                        {
                            nc.NetGate = route[0];
                            // The metric holds one to four digits, so the conversion stays well
                            // inside int range.
                            nc.Metric = Convert.ToInt32(route[1]);
                        }
                        var dns = GetDNS(resolvconf, name);
                        if (!string.IsNullOrWhiteSpace(dns))
                        {
                            nc.DNS = dns;
                        }

                        var ipAddresses = GetIpAddress(output, name);
                        if (ipAddresses != null)
                        {
                            foreach (var item in ipAddresses)
                            {
                                var config = new IPConfig()
                                {
                                    IP = item[0],
                                    NCName = name,
                                };
                                var net = System.Net.IPNetwork2.Parse(item[0] + "/" + item[1]);
                                config.NetworkMask = net.Netmask.ToString();
                                nc.IPCfgList.Add(config);
                            }
                        }
                        ncs.Add(nc);
                    }
                }
            }
            return ncs;
        }

        /// <summary>
        /// Replaces every saved entry for IPName with ipConfigs and keeps the others, then rewrites
        /// the whole file. Entries of ipConfigs are added as given, whatever their NCName.
        /// </summary>
        public static void SetIPv4(List<IPConfig> ipConfigs, string IPName)
        {
            try
            {
                // A missing, empty or unparsable file gives null, and the list starts fresh.
                var ips = GetIP();
                if (ips != null && ips.Count > 0)
                {
                    ips.RemoveAll(x => x.NCName == IPName);
                }
                else
                {
                    ips = new List<IPConfig>();
                }
                ips.AddRange(ipConfigs);

                var path = Directory.GetCurrentDirectory() + "/PiIP.json";
                var json = JsonConvert.SerializeObject(ips);
                // The whole file is rewritten; any error, including a null ipConfigs, is logged,
                // not thrown.
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public static void cmd()
        {
            try
            {
                // One Process object is reused and started once per entry.
                using var p = new Process();
                p.StartInfo.FileName = "/bin/bash";
                var ips = GetIP();
                if (ips != null)
                {
                    foreach (var item in ips)
                    {
                        // Computed before the checks, so a skipped entry still has its mask
                        // converted.
                        int cidr = Conv(item.NetworkMask);
                        if (string.IsNullOrWhiteSpace(item.IP) || string.IsNullOrWhiteSpace(item.NCName) || item.NCName == "null")
                        {
                            continue;
                        }
                        // The name pattern leaves out the colon, because this method appends
                        // ":number" itself to form the label.
                        if (!System.Net.IPAddress.TryParse(item.IP, out _) || !Regex.IsMatch(item.NCName, @"^[\w.@-]+$"))
                        {
                            continue;
                        }
                        // The label number lies between 10 and 9999; each entry gets a fresh
                        // Random seeded from a new GUID's hash.
                        var name = item.NCName + ":" + new Random(Guid.NewGuid().GetHashCode()).Next(10, 10_000).ToString();
                        var shell = $"sudo ip address add {item.IP}/{cidr} dev {item.NCName} label {name}";
                        // The whole command is wrapped in double quotes as the one argument of
                        // bash -c.
                        p.StartInfo.Arguments = " -c \"" + shell + " \"";
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.RedirectStandardError = true;
                        p.Start();
                        var output = p.StandardOutput.ReadToEnd();
                        var error = p.StandardError.ReadToEnd();
                        // Standard output and standard error are joined and logged together at
                        // Info level.
                        Log.Info(output + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public static int Conv(string mask)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(mask))
                {
                    var s = 0;
                    string[] t = mask.Split('.');
                    for (int i = 0; i < t.Length; i++)
                    {
                        // Shifting right until the byte is zero visits each set bit once.
                        for (byte b = byte.Parse(t[i]); b != 0; b >>= 1)
                        {
                            s += b & 1;
                        }
                    }
                    return s;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return 24;
        }

        public static bool ResetNetWork()
        {
            //清空IP网络配置文件
            var path = Directory.GetCurrentDirectory() + "/PiIP.json";
            // The file is emptied, not deleted.
            if (File.Exists(path))
            {
                File.WriteAllText(path, "");
            }

            //清除静态IP配置
            var path2 = DhcpcdConf;
            if (File.Exists(path2))
            {
                // Lines up to and including the "#fallback static_eth0" marker are kept, joined
                // with "\n", and a blank line is added; all lines after it are dropped. Returns
                // true only when the marker is found; without it the file stays unchanged and the
                // result is false.
                var lines = File.ReadAllLines(path2);
                var sb = string.Empty;
                foreach (var item in lines)
                {
                    sb += item + "\n";
                    if (item == "#fallback static_eth0")
                    {
                        sb += "\n";
                        File.WriteAllText(path2, sb);
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
