/*
 * Keeps a SQLite history of processed chromatography packages in three tables: injections, their
 * named compound results, and the latest unit factor per compound and unit. One lazily created
 * instance sets up the schema once. Every public method then opens and disposes its own
 * connection. SaveResult replaces a package's rows in a single transaction, and the query methods
 * share one time and sample filter. Times are written as fixed-width "yyyy-MM-dd HH:mm:ss" text,
 * so string comparison in BETWEEN and ORDER BY matches chronological order.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// The history database {root}/History.db: one Injection row per data package (keyed by its raw
    /// path), its compound results, and the last factor used for each compound and unit.
    /// Times are stored as "yyyy-MM-dd HH:mm:ss" text.
    /// </summary>
    public class Sqliter
    {
        /// <summary>
        /// Lazy defers construction, and with it schema creation, to the first GetInstance call,
        /// and its default mode builds only one instance across threads.
        /// </summary>
        private static readonly Lazy<Sqliter> _instance = new(() => new Sqliter());
        private readonly string _connectionString;

        internal const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static Sqliter GetInstance() => _instance.Value;

        private Sqliter()
        {
            Directory.CreateDirectory(mConfig.GetRootPath());
            _connectionString = new SqliteConnectionStringBuilder { DataSource = mConfig.GetRootPath() + "/History.db" }.ToString();
            using var connection = Open();
            // IF NOT EXISTS lets every start reuse an existing database without losing data. The
            // indexes serve the time-range filter, the delete by raw path, the result join and the
            // lookup by name.
            Execute(connection, null, """
                CREATE TABLE IF NOT EXISTS Injection(Guid TEXT PRIMARY KEY, InjectTime TEXT, Sample TEXT, Method TEXT, RawPath TEXT);
                CREATE INDEX IF NOT EXISTS IX_Injection_Time ON Injection(InjectTime);
                CREATE INDEX IF NOT EXISTS IX_Injection_Path ON Injection(RawPath);
                CREATE TABLE IF NOT EXISTS Result(InjectGuid TEXT, Channel INTEGER, Name TEXT, RT REAL, Area REAL, Height REAL,
                    RawCon REAL, NormalCon REAL, Unit TEXT, UnitFactor REAL);
                CREATE INDEX IF NOT EXISTS IX_Result_Inject ON Result(InjectGuid);
                CREATE INDEX IF NOT EXISTS IX_Result_Name ON Result(Name);
                CREATE TABLE IF NOT EXISTS UnitFactor(Compound TEXT, Unit TEXT, Factor REAL, PRIMARY KEY(Compound, Unit));
                """);
        }

        /// <summary>
        /// The factor last used for the compound in that unit; 0 when none is known.
        /// </summary>
        public double GetUnitFactor(string compoundName, string unitName)
        {
            // ExecuteScalar gives null when no row matches, and anything not a double falls to 0.
            // A compound never saved with that unit therefore yields 0.
            return Scalar("SELECT Factor FROM UnitFactor WHERE Compound=@c AND Unit=@u", ("@c", compoundName), ("@u", unitName)) is double factor ? factor : 0;
        }

        /// <summary>
        /// The raw path of the latest saved injection at that time ("yyyy-MM-dd HH:mm:ss"); "" if none.
        /// </summary>
        public string GetRawPathFromResultDate(string date)
        {
            // At equal times, rowid DESC picks the latest insert. A re-saved package gets a new
            // row, so its newest raw path wins.
            return Scalar("SELECT RawPath FROM Injection WHERE InjectTime=@t ORDER BY rowid DESC LIMIT 1", ("@t", date)) as string ?? "";
        }

        /// <summary>
        /// Stores the named results of every channel of a processed package, replacing earlier rows of
        /// the same raw path, and remembers each result's unit factor.
        /// </summary>
        public void SaveResult(ChromDataPackage data)
        {
            var info = data.ChromInfo;
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // Results are deleted first because their subquery finds the old injections through
            // the Injection rows; deleting Injection first would leave those results orphaned.
            Execute(connection, transaction, "DELETE FROM Result WHERE InjectGuid IN (SELECT Guid FROM Injection WHERE RawPath=@p); DELETE FROM Injection WHERE RawPath=@p",
                ("@p", info.RawPath));
            // Each save gets a new Guid, so a re-saved package never mixes with its old rows.
            var guid = Guid.NewGuid().ToString();
            // VALUES is positional and must follow the column order of the CREATE TABLE
            // statements.
            Execute(connection, transaction, "INSERT INTO Injection VALUES(@g, @t, @s, @m, @p)",
                ("@g", guid), ("@t", info.Time.ToString(TimeFormat, CultureInfo.InvariantCulture)), ("@s", info.Sample ?? ""),
                ("@m", info.Method ?? ""), ("@p", info.RawPath));
            foreach (var channel in data.Channels)
            {
                // Peaks without a name are not stored.
                foreach (var peak in channel.Results.List.Where(p => !string.IsNullOrEmpty(p.name)))
                {
                    Execute(connection, transaction, "INSERT INTO Result VALUES(@g, @ch, @n, @rt, @a, @h, @rc, @nc, @u, @f)",
                        ("@g", guid), ("@ch", channel.Index), ("@n", peak.name), ("@rt", peak.apexTime), ("@a", peak.area),
                        ("@h", peak.height), ("@rc", peak.rawCon), ("@nc", peak.normalCon), ("@u", peak.unit ?? ""), ("@f", peak.unitFactor));
                    // A factor is remembered only with a unit and a value above 0. INSERT OR
                    // REPLACE on the (Compound, Unit) key keeps the last one saved.
                    if (!string.IsNullOrEmpty(peak.unit) && peak.unitFactor > 0)
                        Execute(connection, transaction, "INSERT OR REPLACE INTO UnitFactor VALUES(@n, @u, @f)",
                            ("@n", peak.name), ("@u", peak.unit), ("@f", peak.unitFactor));
                }
            }
            // Until this commit nothing is kept. If any insert throws, disposing the uncommitted
            // transaction rolls back the delete too.
            transaction.Commit();
        }

        /// <summary>
        /// BETWEEN includes both ends, and an empty sample matches every sample.
        /// </summary>
        private const string Filter = "i.InjectTime BETWEEN @b AND @e AND (@s = '' OR i.Sample = @s)";

        /// <summary>
        /// Names of the compounds found in the range, in order of retention time.
        /// </summary>
        internal List<string> QueryCompounds(string sample, DateTime begin, DateTime end)
        {
            using var connection = Open();
            // Each compound name appears once, ordered by the smallest retention time it had in
            // the range.
            using var command = Command(connection, null, $"SELECT r.Name FROM Result r JOIN Injection i ON r.InjectGuid=i.Guid WHERE {Filter} GROUP BY r.Name ORDER BY MIN(r.RT)",
                Range(sample, begin, end));
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read()) names.Add(reader.GetString(0));
            return names;
        }

        /// <summary>
        /// One page of injections, latest first, each with a cell per given compound (the first
        /// channel's result where several channels name it).
        /// </summary>
        internal List<HistoryRecord> QueryRecords(string sample, DateTime begin, DateTime end, int pageIndex, int dataCount, List<string> compounds)
        {
            using var connection = Open();
            // SQLite treats LIMIT -1 as no limit, so a dataCount of 0 or less returns every
            // injection from offset 0. With pageIndex 2 and dataCount 50, OFFSET is 100, giving
            // injections 101 to 150.
            var limit = dataCount > 0 ? dataCount : -1;
            // Paging happens in the subquery, so LIMIT counts injections, not result rows. LEFT
            // JOIN keeps injections that have no results. The alias Seq (rowid) breaks ties
            // between equal times, and ordering by Channel puts lower channels first.
            using var command = Command(connection, null, $"""
                SELECT i.Guid, i.InjectTime, i.Sample, r.Name, r.RT, r.Area, r.Height, r.RawCon, r.NormalCon, r.Unit, r.UnitFactor
                FROM (SELECT i.rowid AS Seq, i.* FROM Injection i WHERE {Filter} ORDER BY i.InjectTime DESC, Seq DESC LIMIT @n OFFSET @o) i
                LEFT JOIN Result r ON r.InjectGuid=i.Guid ORDER BY i.InjectTime DESC, i.Seq DESC, r.Channel
                """, [.. Range(sample, begin, end), ("@n", limit), ("@o", Math.Max(pageIndex, 0) * Math.Max(dataCount, 0))]);
            using var reader = command.ExecuteReader();
            var records = new List<HistoryRecord>();
            while (reader.Read())
            {
                var guid = reader.GetString(0);
                // The ordering keeps one injection's rows together, so a new record starts exactly
                // when the Guid changes.
                if (records.Count == 0 || records[^1].Guid != guid)
                {
                    records.Add(new HistoryRecord
                    {
                        Guid = guid,
                        InjectTime = reader.GetString(1),
                        SampleName = reader.GetString(2),
                        Cells = compounds.Select(c => new HistoryCell { Name = c }).ToList(),
                    });
                }
                // A null name means an injection without results. Names missing from the given
                // compound list find no cell and are ignored.
                var cell = reader.IsDBNull(3) ? null : records[^1].Cells.Find(c => c.Name == reader.GetString(3));
                // Only the first row for a cell is read, which is the lowest channel, because of
                // the ordering.
                if (cell != null && !cell.HasResult) ReadResult(reader, 4, cell);
            }
            return records;
        }

        /// <summary>
        /// The compound's results in the range, oldest first, one per injection.
        /// </summary>
        internal List<HistoryPoint> QueryPoints(string sample, string compoundName, DateTime begin, DateTime end)
        {
            using var connection = Open();
            using var command = Command(connection, null, $"""
                SELECT i.Guid, i.InjectTime, r.RT, r.Area, r.Height, r.RawCon, r.NormalCon, r.Unit, r.UnitFactor
                FROM Result r JOIN Injection i ON r.InjectGuid=i.Guid WHERE r.Name=@c AND {Filter}
                ORDER BY i.InjectTime, i.rowid, r.Channel
                """, [.. Range(sample, begin, end), ("@c", compoundName)]);
            using var reader = command.ExecuteReader();
            var points = new List<HistoryPoint>();
            var lastGuid = "";
            while (reader.Read())
            {
                // Later channels of the same injection follow directly and are skipped, leaving
                // one point per injection.
                if (reader.GetString(0) == lastGuid) continue;
                lastGuid = reader.GetString(0);
                var cell = new HistoryCell { Name = compoundName };
                ReadResult(reader, 2, cell);
                // The stored text is parsed back with the same format used to write it.
                points.Add(new HistoryPoint { InjectTime = DateTime.ParseExact(reader.GetString(1), TimeFormat, CultureInfo.InvariantCulture), Result = cell });
            }
            return points;
        }

        /// <summary>
        /// Reads seven consecutive columns starting at first, in the order RT, Area, Height,
        /// RawCon, NormalCon, Unit, UnitFactor. QueryRecords starts them at 4 and QueryPoints at 2.
        /// </summary>
        private static void ReadResult(SqliteDataReader reader, int first, HistoryCell cell)
        {
            cell.HasResult = true;
            cell.RT = reader.GetDouble(first);
            cell.Area = reader.GetDouble(first + 1);
            cell.Height = reader.GetDouble(first + 2);
            cell.RawCon = reader.GetDouble(first + 3);
            cell.NormalCon = reader.GetDouble(first + 4);
            cell.Unit = reader.GetString(first + 5);
            cell.UnitFactor = reader.GetDouble(first + 6);
        }

        /// <summary>
        /// A null sample becomes empty, which the Filter treats as any sample.
        /// </summary>
        private static (string, object)[] Range(string sample, DateTime begin, DateTime end) =>
            [("@s", sample ?? ""), ("@b", begin.ToString(TimeFormat, CultureInfo.InvariantCulture)), ("@e", end.ToString(TimeFormat, CultureInfo.InvariantCulture))];

        private object? Scalar(string sql, params (string Name, object Value)[] parameters)
        {
            using var connection = Open();
            using var command = Command(connection, null, sql, parameters);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Microsoft.Data.Sqlite requires a command on a connection with a pending transaction to
        /// carry that transaction, which is why it is attached here.
        /// </summary>
        private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            return command;
        }

        /// <summary>
        /// Command text may hold several statements, as the schema and delete calls use.
        /// </summary>
        private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(connection, transaction, sql, parameters);
            command.ExecuteNonQuery();
        }
    }
}
