using PelteTor.DataDef;

namespace PelteTor.Service
{
    /// <summary>
    /// One module that can be upgraded: its name, the version of its upgrade package and whether
    /// an upgrade of it runs.
    /// </summary>
    public class UpgradeInfo
    {
        public string ModuleName { get; set; } = "";

        public string ServerVersion { get; set; } = "";

        public bool IsUpdating { get; set; }
    }

    /// <summary>
    /// Upgrades the instrument's modules from upgrade packages.
    /// </summary>
    public interface IUpgradeService
    {
        /// <summary>
        /// The modules for which a package is available.
        /// </summary>
        List<UpgradeInfo> GetUpgradeInfos();

        /// <summary>
        /// The release note (Markdown) of a package version; Info holds the error when it cannot be read.
        /// </summary>
        ReleaseNote? GetReleaseNote(string version);

        /// <summary>
        /// Starts the upgrade in the background; false when it cannot start.
        /// </summary>
        bool BeginUpgrade(UpgradeInfo item);

        void StopUpgrade(string moduleName);

        UpgradeProcess GetProcess(string moduleName);
    }

    /// <summary>
    /// A package's release note: Content in Markdown, or Info with the error.
    /// </summary>
    public class ReleaseNote
    {
        public string? Info { get; set; }

        public string? Content { get; set; }
    }

    /// <summary>
    /// The state of a module's upgrade: a message (ID and arguments), whether it still runs and
    /// how far it is.
    /// </summary>
    public class UpgradeProcess : DisplayMsg
    {
        public UpgradeProcess(string id, params object[] args) : base(id, args) { }

        public bool IsUpdating { get; set; }

        public int Percent { get; set; }
    }
}
