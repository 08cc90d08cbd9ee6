using System.Xml.Serialization;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace PelteTor.Common
{
    /// <summary>
    /// Application configuration and file helpers. The root folder is the "RootPath" setting of
    /// appsettings.json (or the environment), read once.
    /// </summary>
    public static class mConfig
    {
        private static string? _rootPath;

        public static string GetRootPath()
        {
            if (_rootPath == null)
            {
                var config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile("appsettings.json", true).AddEnvironmentVariables().Build();
                _rootPath = Path.GetFullPath(config["RootPath"] ?? "PelbenorData").TrimEnd('/', '\\');
            }
            return _rootPath;
        }

        /// <summary>
        /// The user's display settings, kept in {root}/UsrCfg/SysUsrCfg.xml.
        /// </summary>
        public static SysUsrCfg UsrCfg => _usrCfg ??= XmlRead<SysUsrCfg>(GetRootPath() + "/UsrCfg/SysUsrCfg.xml", false);
        private static SysUsrCfg? _usrCfg;

        /// <summary>
        /// Reads an XML file; when it is missing or unreadable, null, or a new T if allowNull is false.
        /// </summary>
        public static T XmlRead<T>(string path, bool allowNull = true) where T : class, new()
        {
            try
            {
                if (File.Exists(path))
                {
                    using var stream = File.OpenRead(path);
                    if (new XmlSerializer(typeof(T)).Deserialize(stream) is T value) return value;
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
            }
            return allowNull ? null! : new T();
        }

        public static bool XmlWrite<T>(string path, T value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                using var stream = File.Create(path);
                new XmlSerializer(typeof(T)).Serialize(stream, value);
                return true;
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
                return false;
            }
        }

        private static readonly JsonSerializerSettings _cloneSettings = new() { TypeNameHandling = TypeNameHandling.Auto, ObjectCreationHandling = ObjectCreationHandling.Replace };

        public static T Clone<T>(T obj) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj, _cloneSettings), _cloneSettings)!;

        public static void CopyDirectory(string sourceDir, string destDir)
        {
            var source = new DirectoryInfo(sourceDir);
            Directory.CreateDirectory(destDir);
            foreach (var file in source.GetFiles()) file.CopyTo(Path.Combine(destDir, file.Name), true);
            foreach (var dir in source.GetDirectories()) CopyDirectory(dir.FullName, Path.Combine(destDir, dir.Name));
        }
    }

    public class SysUsrCfg
    {
        public PresUnit DisplayPresUnit { get; set; } = PresUnit.kPa;
    }

    /// <summary>
    /// Pressure units; a member's name is the unit text of an instrument value.
    /// </summary>
    public enum PresUnit
    {
        [System.ComponentModel.Description("kPa")]
        kPa,
        [System.ComponentModel.Description("psi")]
        psi,
        [System.ComponentModel.Description("bar")]
        bar,
    }

    public static class UnitConverter
    {
        private static readonly Dictionary<PresUnit, double> _perKPa = new() { [PresUnit.kPa] = 1, [PresUnit.psi] = 0.1450377, [PresUnit.bar] = 0.01 };

        /// <summary>
        /// Converts a pressure in kPa to the display unit, rounded to two decimals when round is set.
        /// </summary>
        public static double ChangekPa2Display(double valueKPa, PresUnit unit, bool round = false)
        {
            var value = valueKPa * _perKPa[unit];
            return round ? Math.Round(value, 2) : value;
        }

        public static bool IsPresUnit(string unit) => Enum.TryParse<PresUnit>(unit, out _);
    }

    /// <summary>
    /// Tolerant conversions: text that is not a number reads as 0.
    /// </summary>
    public static class AConvert
    {
        public static int ToInt32(this string s) => int.TryParse(s?.Trim(), out var v) ? v : (int)Math.Round(ToDouble(s));

        public static double ToDouble(this string s) => double.TryParse(s?.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        public static double ToDouble(object value) => value is IConvertible c and not string ? Convert.ToDouble(c) : ToDouble(value?.ToString() ?? "");

        public static bool ToBoolean(string s) => bool.TryParse(s?.Trim(), out var v) ? v : ToDouble(s) != 0;
    }
}
