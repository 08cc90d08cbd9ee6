namespace PelteTor.DataDef
{
    /// <summary>
    /// A view configuration, stored as XML: the bound controls (BindList) and the view entries
    /// (ViewList).
    /// </summary>
    public class ViewState
    {
        public List<ViewItem> BindList { get; set; } = new();

        public List<ViewItem> ViewList { get; set; } = new();
    }

    /// <summary>
    /// One bound control: its name, the bound element, the bound parameter (name, subname) and
    /// the value, held in the property that type names (mBool, mDouble or mString).
    /// </summary>
    public class ViewItem
    {
        public string? ctrlname { get; set; }

        public string? element { get; set; }

        public string? name { get; set; }

        public string? type { get; set; }

        public string? subname { get; set; }

        public bool mBool { get; set; }

        public double mDouble { get; set; }

        public string? mString { get; set; }
    }
}
