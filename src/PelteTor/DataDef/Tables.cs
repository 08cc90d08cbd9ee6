using System.Data;
using Newtonsoft.Json;

namespace PelteTor.DataDef
{
    /// <summary>
    /// A table for the grids: its rows as a DataTable plus the settings of each column.
    /// </summary>
    public class TableData
    {
        public DataTable Items { get; set; } = new();

        public List<TableColParam> ColParams { get; set; } = new();

        public bool Result { get; set; }

        public string Info { get; set; } = "";
    }

    /// <summary>
    /// Settings of one table column; Name is the name of its DataTable column.
    /// </summary>
    public class TableColParam
    {
        [JsonConstructor]
        public TableColParam(string name, Type? type = null)
        {
            Name = name;
            Type = type ?? typeof(string);
        }

        public string Name { get; set; }

        /// <summary>
        /// Left out when the column settings go to a sheet page (System.Text.Json cannot write a Type).
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public Type Type { get; }

        /// <summary>
        /// False for columns that are never shown (e.g. Guid).
        /// </summary>
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Shown until the user hides the column.
        /// </summary>
        public bool DefaultVisible { get; set; } = true;

        public bool Editable { get; set; } = true;

        public bool Sortable { get; set; } = true;

        /// <summary>
        /// The choices of a drop-down cell; empty for free input.
        /// </summary>
        public List<string> Items { get; set; } = new();

        /// <summary>
        /// Column width in pixels; 0 keeps the grid's default.
        /// </summary>
        public int Width { get; set; }

        public AlignDef Align { get; set; }

        public string? FormatString { get; set; }

        /// <summary>
        /// Icon shown in place of a cell value, by value.
        /// </summary>
        public Dictionary<string, string>? Icons { get; set; }

        public TableColType ColType { get; set; }

        /// <summary>
        /// Set for columns whose cells are picked from the data folder tree.
        /// </summary>
        public string? TreeParam { get; set; }
    }

    /// <summary>
    /// The tables, for localization and column settings.
    /// </summary>
    public enum TableType
    {
        /// <summary>
        /// A table without column enums (its texts come from the locale files only).
        /// </summary>
        None,
        MethodView,
        EventTable,
        Column,
        Temperature,
        InjectTemp,
        Seq,
        Active,
        CalibTable,
        PelbenorCalibDetail,
        Correction_TableView,
        ResultTable,
        PeakResult,
        PeakCalibration,
    }

    /// <summary>
    /// Kind of a device-status column: a plain value, the set point or the current value.
    /// </summary>
    public enum TableColType
    {
        Normal,
        Setting,
        CurValue,
    }

    /// <summary>
    /// Operations on table rows.
    /// </summary>
    public enum DataProcessType
    {
        Add,
        Update,
        Delete,
        Insert,
        Modify,
        Ascending,
        Descending,
        MoveTop,
        MoveUp,
        MoveDown,
        MoveBottom,
        SortAsc,
        SortDesc,
        CellUpdate,
        RowAdd,
        RowDelete,
        RowCopy,
        RowMoveUp,
        RowMoveDown,
        RowMoveTop,
        RowMoveBottom,
        unknown,
        batch,
        queue,
        sampling,
    }

    public enum AlignDef
    {
        Left,
        Center,
        Right,
        Mid,
    }

    /// <summary>
    /// Turns tables between their language-neutral form (as services store them) and the form
    /// shown in a language: column names and text cells are translated; "Guid" never is.
    /// </summary>
    public interface IPelbenorLocalizationResolve
    {
        TableData GetLocalizedTableByCulture(TableType type, TableData table, LanguageDef lang);

        TableData DeLocalizedTableByCulture(TableType type, TableData table, LanguageDef lang);

        /// <summary>
        /// The language-neutral name of a text shown in the language; unknown text is returned as is.
        /// </summary>
        string GetParamName(string name, LanguageDef lang);
    }
}
