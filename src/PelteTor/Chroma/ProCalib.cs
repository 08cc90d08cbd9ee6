using PelteTor.Chroma.Algorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Chroma
{
    /// <summary>
    /// Progress of a background job.
    /// </summary>
    public class ProcessInfo
    {
        public int Percent { get; set; }

        public DisplayMsg Msg { get; set; } = new();

        public bool IsProcessing { get; set; }

        public bool Result { get; set; }
    }

    /// <summary>
    /// Re-calibration of data packages, and the one batch job at a time (re-processing targets with a
    /// source's processing, or building a multi-level calibration) that runs in the background.
    /// </summary>
    public class ProCalib
    {
        private static readonly ProCalib _instance = new();
        private readonly object _lock = new();
        private ProcessInfo _info = new() { Result = true };
        private CancellationTokenSource? _cancel;

        public static ProCalib GetInstance() => _instance;

        /// <summary>
        /// Refits the curves of a channel and re-quantifies its results.
        /// </summary>
        public static RespMsg ReCalibChan(ChromDataPackage data, int channelIndex)
        {
            if (channelIndex < 0 || channelIndex >= data.Channels.Count) return new RespMsg(false, "ChannelNotExist", channelIndex + 1);
            data.Channels[channelIndex].Calibrate();
            return new RespMsg(true);
        }

        /// <summary>
        /// Saves the re-calibrated package and its results in the history.
        /// </summary>
        public static RespMsg ReCalibDataAfterCalibChan(ChromDataPackage data)
        {
            try
            {
                data.Save();
                Sqliter.GetInstance().SaveResult(data);
                return new RespMsg(true, "CalibSucceed");
            }
            catch (Exception e)
            {
                Log.Error(e);
                return new RespMsg(false, "CalibFailed", e.Message);
            }
        }

        /// <summary>
        /// Starts re-processing the target packages with the source's integration events and
        /// calibration: keepOldInteg keeps each target's events and peaks, keepOldRT each target's
        /// compound retention times; otherwise align moves the source's retention times onto the
        /// target's peaks. Each target is saved and its results stored in the history.
        /// </summary>
        public RespMsg StartCalibDatas(string sourcePath, List<string> targetPaths, ProChromUsrCfg cfg, AlignAlgorithm align, bool keepOldRT, bool keepOldInteg)
        {
            var targets = DataPaths(targetPaths);
            return Start(sourcePath, targets, (source, token) =>
            {
                for (int k = 0; k < targets.Count && !token.IsCancellationRequested; k++)
                {
                    Report(k, targets.Count, targets[k]);
                    var data = ChromDataPackage.Load(targets[k]);
                    if (data == null) continue;
                    for (int i = 0; i < Math.Min(source.Channels.Count, data.Channels.Count); i++)
                    {
                        Apply(source.Channels[i], data.Channels[i], keepOldRT, !keepOldInteg, align);
                    }
                    data.ChromInfo.CalibSource = source.ChromInfo.RawPath.Replace(mConfig.GetRootPath(), "");
                    data.Save();
                    Sqliter.GetInstance().SaveResult(data);
                }
                return targets.Count;
            });
        }

        /// <summary>
        /// Starts building a multi-level calibration of one channel of the source: the data files, in
        /// list order, are levels 1, 2, ...; each is processed with the source's events and compound
        /// retention times (unless keepOldInteg / keepOldRT), and the area, height and retention time
        /// of each compound found become that level of the source's calibration. A new level takes
        /// the concentration of the file's own calibration entry, else that of level 1. The source is
        /// re-quantified (curves refitted), saved and stored in the history.
        /// </summary>
        public RespMsg CalcMultiLevelCalib(List<string> dataPaths, string sourcePath, int chanIndex, bool keepOldRT, bool keepOldInteg)
        {
            var files = DataPaths(dataPaths);
            return Start(sourcePath, files, (source, token) =>
            {
                if (chanIndex < 0 || chanIndex >= source.Channels.Count) throw new ArgumentOutOfRangeException(nameof(chanIndex));
                var sourceChan = source.Channels[chanIndex];
                var compounds = sourceChan.Calibs.List.Where(p => !string.IsNullOrEmpty(p.name)).GroupBy(p => p.name).Select(g => g.MinBy(p => p.level)!).ToList();
                for (int k = 0; k < files.Count && !token.IsCancellationRequested; k++)
                {
                    Report(k, files.Count, files[k]);
                    var chan = ChromDataPackage.Load(files[k])?.Channels.ElementAtOrDefault(chanIndex);
                    if (chan == null) continue;
                    var own = chan.Calibs.List;
                    Apply(sourceChan, chan, keepOldRT, !keepOldInteg, AlignAlgorithm.None);
                    foreach (var compound in compounds)
                    {
                        var peak = chan.Results.List.Find(p => p.name == compound.name && p.area > 0);
                        if (peak == null) continue;
                        var level = sourceChan.Calibs.List.Find(p => p.name == compound.name && p.level == k + 1);
                        if (level == null)
                        {
                            level = compound.Clone();
                            level.level = k + 1;
                            level.rawCon = own.Find(p => p.name == compound.name && p.rawCon > 0)?.rawCon ?? compound.rawCon;
                            sourceChan.Calibs.List.Add(level);
                        }
                        (level.area, level.height, level.width, level.tailingFactor) = (peak.area, peak.height, peak.width, peak.tailingFactor);
                        if (level.level > 1) level.apexTime = peak.apexTime;
                    }
                }
                if (token.IsCancellationRequested) return files.Count;
                sourceChan.Calibrate();
                source.Save();
                Sqliter.GetInstance().SaveResult(source);
                return files.Count;
            });
        }

        public ProcessInfo GetCalibDatasInfo()
        {
            lock (_lock)
            {
                return new ProcessInfo { Percent = _info.Percent, Msg = _info.Msg, IsProcessing = _info.IsProcessing, Result = _info.Result };
            }
        }

        /// <summary>
        /// Asks the running job to stop after the package it is working on.
        /// </summary>
        public RespMsg StopCalibDatas()
        {
            lock (_lock)
            {
                if (!_info.IsProcessing) return new RespMsg(true);
                _cancel?.Cancel();
                return new RespMsg(true, "CalibStopping");
            }
        }

        /// <summary>
        /// Gives the target channel the source's events (integrate) and calibration, with the
        /// target's own compound retention times (keepRT) or aligned, then integrates or re-quantifies it.
        /// </summary>
        private static void Apply(ChannelDataPackage source, ChannelDataPackage target, bool keepRT, bool integrate, AlignAlgorithm align)
        {
            if (integrate)
            {
                target.Events = mConfig.Clone(source.Events);
                target.Results.List = ChromAlgorithm.Integrate(target.Signal, target.Info.Interval, target.Events.List, target.Info.ColumnLength);
            }
            var calibs = mConfig.Clone(source.Calibs);
            if (keepRT)
            {
                foreach (var peak in calibs.List)
                {
                    var old = target.Calibs.List.Find(p => p.name == peak.name && p.level == peak.level) ?? target.Calibs.List.Find(p => p.name == peak.name);
                    if (old != null) peak.apexTime = old.apexTime;
                }
            }
            else Align(calibs, target.Results.List, align);
            target.Calibs = calibs;
            target.Calibrate();
        }

        /// <summary>
        /// Moves the compound retention times of a calibration onto the peaks of a channel: each
        /// compound is matched with the largest peak within three identification windows, then one
        /// shift (the mean difference) or a least-squares line over the matches is applied to every level.
        /// </summary>
        private static void Align(IntegCalibs calibs, List<PeakStruct> peaks, AlignAlgorithm align)
        {
            if (align == AlignAlgorithm.None) return;
            var pairs = calibs.List.Where(p => !string.IsNullOrEmpty(p.name)).GroupBy(p => p.name).Select(g => g.MinBy(p => p.level)!)
                .Select(c => (c.apexTime, Peak: peaks.Where(p => p.area > 0 && Math.Abs(p.apexTime - c.apexTime) <= 3 * (c.RToffset > 0 ? c.RToffset : 0.1)).MaxBy(p => p.area)))
                .Where(m => m.Peak != null).Select(m => (X: m.apexTime, Y: m.Peak!.apexTime)).ToList();
            if (pairs.Count == 0) return;
            double slope = 1, offset = pairs.Average(p => p.Y - p.X);
            var mx = pairs.Average(p => p.X);
            var sxx = pairs.Sum(p => (p.X - mx) * (p.X - mx));
            if (align == AlignAlgorithm.Linear && pairs.Count > 1 && sxx > 0)
            {
                slope = pairs.Sum(p => (p.X - mx) * (p.Y - pairs.Average(q => q.Y))) / sxx;
                offset = pairs.Average(p => p.Y) - slope * mx;
            }
            calibs.List.ForEach(p => p.apexTime = slope * p.apexTime + offset);
        }

        /// <summary>
        /// The ".data" folders of a checked-items list (other folders are skipped), formatted.
        /// </summary>
        private static List<string> DataPaths(List<string> paths) =>
            paths.Where(p => Path.GetExtension(p.TrimEnd('/', '\\')).Equals(".data", StringComparison.OrdinalIgnoreCase))
                .Select(PelbenorChroma.FormatDataPath).Distinct().ToList();

        private void Report(int done, int total, string path)
        {
            lock (_lock)
            {
                _info.Percent = done * 100 / Math.Max(total, 1);
                _info.Msg = new DisplayMsg("CalibProcessing", Path.GetFileNameWithoutExtension(path), done + 1, total);
            }
        }

        /// <summary>
        /// Loads the source and runs the job on a worker thread, unless a job is running already.
        /// </summary>
        private RespMsg Start(string sourcePath, List<string> files, Func<ChromDataPackage, CancellationToken, int> job)
        {
            var source = ChromDataPackage.Load(PelbenorChroma.FormatDataPath(sourcePath));
            if (source == null) return new RespMsg(false, "DataNotExist", Path.GetFileNameWithoutExtension(sourcePath.TrimEnd('/', '\\')));
            if (files.Count == 0) return new RespMsg(false, "NoTargetData");
            CancellationTokenSource cancel;
            lock (_lock)
            {
                if (_info.IsProcessing) return new RespMsg(false, "CalibBusy");
                _cancel = cancel = new CancellationTokenSource();
                _info = new ProcessInfo { IsProcessing = true, Msg = new DisplayMsg("CalibStarted") };
            }
            Task.Run(() =>
            {
                ProcessInfo end;
                try
                {
                    var count = job(source, cancel.Token);
                    end = cancel.IsCancellationRequested ? new ProcessInfo { Msg = new DisplayMsg("CalibStopped") }
                        : new ProcessInfo { Percent = 100, Result = true, Msg = new DisplayMsg("CalibFinished", count) };
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    end = new ProcessInfo { Msg = new DisplayMsg("CalibFailed", e.Message) };
                }
                lock (_lock) _info = end;
            });
            return new RespMsg(true, "CalibStarted");
        }
    }
}
