/*
 * Lists systemd service units whose lines mention Pelbenor and restarts one by name, running
 * systemctl with sudo through ShellUtility. GetPelbenorServices reads running state from
 * list-units, merges enablement from list-unit-files through SetSTATE, sorts by UNIT and returns a
 * new list; RestartService stores that list in pelbenorServices. Split turns command output into
 * rows of columns, and GetStateStr and GetSubStr map a value to a display label.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// One systemd unit row; UNIT is the sort key in GetPelbenorServices, so it defaults to empty rather
    /// than null to keep CompareTo from throwing.
    /// </summary>
    public class PelbenorService
    {
        public string UNIT { get; set; } = string.Empty;
        public string? SUB { get; set; }

        public string? STATE { get; set; }

    }

    public class PelbenorServiceManager
    {
        public List<PelbenorService>? pelbenorServices { get; set; }

        public List<PelbenorService> GetPelbenorServices()
        {
            List<PelbenorService> _pelbenorServices = new List<PelbenorService>();
            try
            {
                string command = @"sudo systemctl list-units --all --type=service|grep Pelbenor";
                var result = ShellUtility.GetResult(command);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    foreach (var strArr in Split(result))
                    {
                        int index = 0;
                        // A row whose first column is not a service name has a leading status
                        // marker in front of the unit name, so every column index shifts by one;
                        // SUB is the fourth column after the name.
                        if (!strArr[0].EndsWith(".service"))
                            index = 1;
                        _pelbenorServices.Add(new PelbenorService
                        {
                            UNIT = strArr[index],
                            SUB = strArr[index + 3],
                        });
                    }
                }
                command = @"sudo systemctl list-unit-files | grep Pelbenor";
                result = ShellUtility.GetResult(command);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    foreach (var strArr in Split(result))
                    {
                        // Column 0 is the unit file name and column 1 its state, such as enabled;
                        // unit files with no row from the first command are appended with SUB left
                        // null.
                        SetSTATE(_pelbenorServices, strArr[0], strArr[1]);
                    }
                }
            }
            catch (System.Exception err)
            {
                // A failure in either command is only logged; rows gathered before it are still
                // sorted and returned.
                Log.Error(err);
            }
            _pelbenorServices.Sort((a, b) => { return a.UNIT.CompareTo(b.UNIT); });
            return _pelbenorServices;
        }

        public RespMsg RestartService(string UNIT)
        {
            RespMsg respMsg = new RespMsg();
            try
            {
                // Names with any character other than letters, digits and @ . _ : - are rejected
                // before a command runs, with only Info set.
                if (string.IsNullOrWhiteSpace(UNIT) || !Regex.IsMatch(UNIT, @"^[A-Za-z0-9@._:\-]+$"))
                {
                    respMsg.Info = "Invalid service name";
                    return respMsg;
                }
                string command = @$"sudo systemctl restart {UNIT}";
                var result = ShellUtility.GetResult(command);
                // Any output from the restart is taken as failure and returned as Info, and
                // pelbenorServices is not reloaded on this path.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    respMsg.Info = result;
                    return respMsg;
                }
                pelbenorServices = GetPelbenorServices();
                respMsg.Result = true;
                return respMsg;
            }
            catch (System.Exception err)
            {
                Log.Error(err);
                respMsg.Info = err.Message;
            }
            // Reached only after an exception; the list is still reloaded so it shows the unit
            // after the failed attempt.
            pelbenorServices = GetPelbenorServices();
            return respMsg;
        }

        /// <summary>
        /// 将状态加入服务信息
        /// </summary>
        public bool SetSTATE(List<PelbenorService> _pelbenorServices, string unit, string state)
        {
            foreach (var pelbenorService in _pelbenorServices)
            {
                if (pelbenorService.UNIT == unit)
                {
                    pelbenorService.STATE = state;
                    return true;
                }
            }
            // No row has this exact UNIT, so a new one is appended with SUB null and false is
            // returned; when rows match, only the first is updated.
            _pelbenorServices.Add(new PelbenorService()
            {
                UNIT = unit,
                STATE = state,
            });
            return false;
        }

        public List<string[]> Split(string _str)
        {
            List<string[]> strs = new List<string[]>();
            string[] strArr = Regex.Split(_str.Trim(), @"\n+");
            if (strArr.Length > 0)
            {
                foreach (var item in strArr)
                {
                    // Example: "a  b\n\nc d" gives rows [a, b] and [c, d]; trimming each line also
                    // drops a trailing carriage return. Whitespace-only input yields one row
                    // holding an empty string.
                    string[] infoArr = Regex.Split(item.Trim(), @"\s+");
                    strs.Add(infoArr);
                }
            }
            return strs;
        }

        public string GetStateStr(string state)
        {
            // Exact, case-sensitive match: only "enabled" gets the first label; every other value,
            // null included, gets the second.
            if (state == "enabled")
                return "关闭自启";
            return "启用自启";
        }

        public string GetSubStr(string sub)
        {
            if (sub == "running")
                return "关闭服务";
            return "打开服务";
        }
    }
}
