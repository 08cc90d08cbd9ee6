/*
 * Declares what a chroma add-on provides to the data views and reports. That covers panels looked
 * up by title or listed per data view and channel, events, report types, plot templates, plot and
 * SVG rendering for a package's channel, and report variable values. Panel lookup, plot updates
 * and SVG generation return nullable results, so callers must handle an absent answer.
 */
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

/// <summary>
/// A chroma add-on: panels and events for the data views, report types, plot templates and report
/// variables.
/// </summary>
public interface ICPluginDescription
{
    CPluginPanel? GetPanelByTitle(string title, CPluginPanelParameter parameter);

    List<string> GetStylesheetsByTitle(string title);

    List<CPluginPanel> GetDataPanels();

    List<CPluginEvent> GetEvents();

    List<CPluginPanel> GetChanelPanels();

    List<Type> GetReportTypes();

    List<PlotTemplate> GetReportPlotTemplates();

    PlotResult? UpdatePlot(PlotObject plot, ChromDataPackage data, int index, List<string> items);

    PlotSvgResult? GenSvgFromData(ChromDataPackage data, int chanIndex, object? options, int width, int height, string selectedComponent);

    List<VariableResult> GetReportVariableResults(List<VariableList> variables, ChromDataPackage data, int index, PeakFilter filter, string selectedComponent, string componentName);

    List<VariableObject> GetReportCategoryVariables(ChromDataPackage data, List<ChromDataPackage> additionalData, string channelName, string componentName);
}
