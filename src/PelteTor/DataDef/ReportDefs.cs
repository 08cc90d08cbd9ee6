using BootstrapBlazor.Components;

namespace PelteTor.DataDef
{
    /// <summary>
    /// A user's choice of which peaks a report variable covers: peak categories plus custom conditions.
    /// </summary>
    public class PeakFilter
    {
        public bool IdentifiedPeaks { get; set; }

        public bool UnidentifiedPeaks { get; set; }

        public bool UndetectedComponent { get; set; }

        public IEnumerable<FilterKeyValueAction>? Filters { get; set; }

        public FilterLogic CustomConditionLogic { get; set; }
    }

    /// <summary>
    /// One computed report variable, as returned by a chroma add-on.
    /// </summary>
    public class VariableResult { }

    /// <summary>
    /// A requested list of report variables.
    /// </summary>
    public class VariableList { }

    /// <summary>
    /// One category (x-axis) variable of a report statistics plot.
    /// </summary>
    public class VariableObject { }

    /// <summary>
    /// Report options of one plot of a report.
    /// </summary>
    public class PlotViewReportCfg { }
}
