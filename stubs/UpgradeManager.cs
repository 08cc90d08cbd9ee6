// Stand-in for the maker's upgrade service, which fetches module upgrades from a server and
// installs them on the instrument. Here a package is a local file {root}/Upgrade/<module>_<version>.zip
// (with an optional ReleaseNote.md inside; its name without .zip is the version the dialog shows); "installing" it extracts it to
// {root}/Upgrade/Installed/<module>/, stretched to at least 5 seconds so the progress can be watched.
// Nothing is downloaded and nothing is restarted.
using System.Collections.Concurrent;
using System.IO.Compression;
using PelteTor.Common;
using PelteTor.Logger;

namespace PelteTor.Service.Models
{
    /// <summary>
    /// Upgrades modules from the packages in {root}/Upgrade.
    /// </summary>
    public class UpgradeManager : IUpgradeService
    {
        private readonly ConcurrentDictionary<string, (UpgradeProcess Process, CancellationTokenSource Stop)> _jobs = new();

        private static string Folder => mConfig.GetRootPath() + "/Upgrade";

        private static IEnumerable<string> Packages => Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*_*.zip").Order() : [];

        public List<UpgradeInfo> GetUpgradeInfos() => Packages.Select(p => Path.GetFileNameWithoutExtension(p))
            .Select(n => new UpgradeInfo { ModuleName = n[..n.LastIndexOf('_')], ServerVersion = n })
            .Select(i => { i.IsUpdating = GetProcess(i.ModuleName).IsUpdating; return i; }).ToList();

        public ReleaseNote? GetReleaseNote(string version)
        {
            var package = Packages.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == version);
            if (package == null) return new ReleaseNote { Info = $"No upgrade package of version {version} in {Folder}" };
            try
            {
                using var zip = ZipFile.OpenRead(package);
                var entry = zip.GetEntry("ReleaseNote.md");
                if (entry == null) return new ReleaseNote { Content = "" };
                using var reader = new StreamReader(entry.Open());
                return new ReleaseNote { Content = reader.ReadToEnd() };
            }
            catch (Exception e)
            {
                return new ReleaseNote { Info = e.Message };
            }
        }

        public bool BeginUpgrade(UpgradeInfo item)
        {
            var package = $"{Folder}/{item.ServerVersion}.zip";
            if (!File.Exists(package) || GetProcess(item.ModuleName).IsUpdating) return false;
            var job = (Process: new UpgradeProcess("Upgrading", item.ModuleName, "") { IsUpdating = true }, Stop: new CancellationTokenSource());
            _jobs[item.ModuleName] = job;
            item.IsUpdating = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    var target = $"{Folder}/Installed/{item.ModuleName}";
                    using var zip = ZipFile.OpenRead(package);
                    var count = Math.Max(zip.Entries.Count, 1);
                    for (int i = 0; i < zip.Entries.Count; i++)
                    {
                        var entry = zip.Entries[i];
                        var path = Path.Combine(target, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        if (!entry.FullName.EndsWith('/')) entry.ExtractToFile(path, true);
                        job.Process.Params = [item.ModuleName, entry.FullName];
                        job.Process.Percent = (i + 1) * 100 / count;
                        await Task.Delay(5000 / count, job.Stop.Token);
                    }
                    job.Process.ID = "UpgradeFinished";
                    job.Process.Percent = 100;
                    Log.Info($"Upgraded {item.ModuleName} to {item.ServerVersion}");
                }
                catch (OperationCanceledException)
                {
                    job.Process.ID = "UpgradeStopped";
                }
                catch (Exception e)
                {
                    job.Process.ID = "UpgradeFailed";
                    job.Process.Params = [item.ModuleName, e.Message];
                    Log.Error(e);
                }
                job.Process.IsUpdating = false;
                item.IsUpdating = false;
            });
            return true;
        }

        public void StopUpgrade(string moduleName)
        {
            if (_jobs.TryGetValue(moduleName, out var job)) job.Stop.Cancel();
        }

        public UpgradeProcess GetProcess(string moduleName) =>
            _jobs.TryGetValue(moduleName, out var job) ? job.Process : new UpgradeProcess("UpgradeIdle", moduleName);
    }
}
