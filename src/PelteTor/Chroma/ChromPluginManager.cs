using PelteTor.DataDef;

namespace PelteTor.Chroma
{
    /// <summary>
    /// Hooks a chroma add-on uses to add columns and cell values to the calibration and result tables.
    /// </summary>
    public interface IChromPluginModel
    {
        void UpdateCalibTableColumns(ChannelDataPackage chan, List<TableColParam> cols);

        /// <summary>
        /// The cell value the add-on supplies for this peak and column, or null to keep the default.
        /// </summary>
        object? GetCalibCell(ChannelDataPackage chan, PeakStruct peak, string columnName);

        void ApplyCalibCell(ChannelDataPackage chan, PeakStruct peak, string columnName, object value);

        void UpdateResultTableColumns(ChannelDataPackage chan, List<TableColParam> cols);

        object? GetResultCell(ChannelDataPackage chan, PeakStruct peak, string columnName);
    }

    /// <summary>
    /// Registry of the loaded chroma add-on hooks; the plug-in loader adds them to Models.
    /// </summary>
    public class ChromPluginManager
    {
        private static readonly ChromPluginManager _instance = new();

        public static ChromPluginManager GetInstance() => _instance;

        public List<IChromPluginModel> Models { get; } = new();
    }
}
