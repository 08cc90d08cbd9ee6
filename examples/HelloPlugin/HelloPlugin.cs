/*
 * A sample add-on in two parts. The first registers a page under the key "hello" and a ribbon menu
 * entry for /plugin/hello. The second is a chroma table model that only adds a read-only
 * retention-time-in-seconds column to result tables.
 */
using BootstrapBlazor.Components;
using Pelbenor.Components.Core;
using PelteTor.Chroma;
using PelteTor.DataDef;

namespace HelloPlugin;

/// <summary>
/// The add-on's page, reached from its ribbon tab.
/// </summary>
public class HelloDescription : CPluginDescriptionBase, IPluginDescription
{
    public override IEnumerable<PluginComponent> GetPlugins() => [new PluginComponent("hello", "Hello", typeof(HelloPage))];

    /// <summary>
    /// Implemented explicitly, so the menu is only reachable through IPluginDescription.
    /// </summary>
    List<MenuItem>? IPluginDescription.GetMenus() => [new MenuItem("Hello", "/plugin/hello", "fa-solid fa-puzzle-piece")];
}

/// <summary>
/// Adds each peak's retention time in seconds to the result table.
/// </summary>
public class RetentionSeconds : IChromPluginModel
{
    public void UpdateCalibTableColumns(ChannelDataPackage chan, List<TableColParam> cols) { }

    public object? GetCalibCell(ChannelDataPackage chan, PeakStruct peak, string columnName) => null;

    public void ApplyCalibCell(ChannelDataPackage chan, PeakStruct peak, string columnName, object value) { }

    public void UpdateResultTableColumns(ChannelDataPackage chan, List<TableColParam> cols)
    {
        // The Exists check keeps the column from being added twice when the columns are rebuilt.
        if (!cols.Exists(c => c.Name == "RT(s)")) cols.Add(new TableColParam("RT(s)", typeof(double)) { Editable = false });
    }

    /// <summary>
    /// apexTime is scaled by 60 and rounded to two places, so 1.2345 gives 74.07; every other
    /// column gets null.
    /// </summary>
    public object? GetResultCell(ChannelDataPackage chan, PeakStruct peak, string columnName) => columnName == "RT(s)" ? Math.Round(peak.apexTime * 60, 2) : null;
}
