using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// The instrument's current errors and warnings: the instrument raises and clears them, the
    /// error bell and the info bar list them.
    /// </summary>
    public class ErrorHandler
    {
        private static readonly ErrorHandler _instance = new();
        private readonly List<ErrorStatus> _status = new();

        public static ErrorHandler GetInstance() => _instance;

        /// <summary>
        /// A copy of the current statuses, oldest first.
        /// </summary>
        public List<ErrorStatus> Status
        {
            get
            {
                lock (_status) return _status.ToList();
            }
        }

        /// <summary>
        /// Adds a status; one with the same ID and arguments that is already listed stays as it is.
        /// </summary>
        public void Raise(ErrorCfg cfg, params object[] args)
        {
            var status = new ErrorStatus(cfg, args);
            lock (_status)
            {
                if (_status.Any(s => s.Cfg == cfg && s.Msg.Params.SequenceEqual(status.Msg.Params))) return;
                _status.Add(status);
            }
            var text = $"{cfg.Type}: {status.Msg}";
            if (cfg.Type >= ErrorType.Error) Log.Error(text);
            else Log.Warn(text);
        }

        /// <summary>
        /// Removes the statuses of the given kind (with these arguments, when any are given).
        /// </summary>
        public void Clear(ErrorCfg cfg, params object[] args)
        {
            lock (_status) _status.RemoveAll(s => s.Cfg == cfg && (args.Length == 0 || s.Msg.Params.SequenceEqual(args)));
        }

        /// <summary>
        /// The status's time and text in the language (texts are keyed by ErrorCfg.ID).
        /// </summary>
        public static string GetErrorString(ErrorStatus status, PelteTorLocalizer localizer, LanguageDef lang)
        {
            var culture = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo(lang.ToString().Replace('_', '-'));
                return $"{status.Time:HH:mm:ss} {localizer[status.Msg]}";
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
            }
        }
    }

    /// <summary>
    /// A kind of instrument message: its text key and severity.
    /// </summary>
    public record ErrorCfg(string ID, ErrorType Type);

    /// <summary>
    /// One raised message: its kind, the arguments of its text and when it was raised.
    /// </summary>
    public class ErrorStatus(ErrorCfg cfg, params object[] args)
    {
        public ErrorCfg Cfg { get; } = cfg;

        public DisplayMsg Msg { get; } = new(cfg.ID, args);

        public DateTime Time { get; } = DateTime.Now;
    }

    /// <summary>
    /// The instrument module that shows a chromatogram data package.
    /// </summary>
    public interface IChromaInterface
    {
        /// <summary>
        /// Opens the data package at path; on failure Info holds a text key.
        /// </summary>
        RespMsg DisplayData(string path);
    }
}
