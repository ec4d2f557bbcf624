// Stand-in for the Jet OLE DB provider and the Access file Task.tm: Mono's OleDb throws, even in its
// finalizer; this runs the same Jet SQL that Timing sends on SQLite (Mono.Data.Sqlite) and gives
// Jet's types back (Int32 numbers, bool for BIT, DateTime for DATETIME, DBNull for empty values).
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal SqliteConnection Inner;
        private string mFile;

        static OleDbConnection()
        {
            SqliteFunction.RegisterFunction(typeof(DateAddFunction));
        }

        public OleDbConnection(string connectionString)
        {
            // Only Data Source matters; |DataDirectory| is the AppDomain's DataDirectory or its base
            // directory.
            foreach (var vPart in connectionString.Split(';'))
            {
                var vKv = vPart.Split(new[] { '=' }, 2);
                if (vKv.Length == 2 && vKv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    mFile = vKv[1].Trim();
            }
            var vDir = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
            mFile = mFile.Replace("|DataDirectory|", vDir.TrimEnd('\\', '/')).Replace('\\', Path.DirectorySeparatorChar);
            Inner = new SqliteConnection("Data Source=" + mFile);
        }

        public void Open()
        {
            // A missing database is created from the Jet DDL beside it (Task.tm -> Task.tm.sql).
            string vSchema = File.Exists(mFile) ? null : File.ReadAllText(mFile + ".sql");
            Inner.Open();
            if (vSchema != null)
                using (var vCmd = new SqliteCommand(Jet.Translate(vSchema), Inner))
                    vCmd.ExecuteNonQuery();
        }

        public void Close()
        {
            Inner.Close();
        }
    }

    public class OleDbCommand
    {
        private SqliteCommand mCmd;

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            mCmd = new SqliteCommand(Jet.Translate(sql), connection.Inner);
        }

        public int ExecuteNonQuery()
        {
            using (mCmd) return mCmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (mCmd) return Jet.Value(mCmd.ExecuteScalar());
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(mCmd, mCmd.ExecuteReader());
        }
    }

    public class OleDbDataReader
    {
        private SqliteCommand mCmd;
        private SqliteDataReader mReader;

        internal OleDbDataReader(SqliteCommand cmd, SqliteDataReader reader)
        {
            mCmd = cmd;
            mReader = reader;
        }

        public bool Read()
        {
            return mReader.Read();
        }

        public void Close()
        {
            mReader.Close();
            mCmd.Dispose();
        }

        // Mono.Data.Sqlite already turns BIT into bool, DATETIME text into DateTime and NULL into
        // DBNull from the declared column types; only SQLite's Int64 needs narrowing to Jet's Int32.
        public object GetValue(int ordinal)
        {
            return Jet.Value(mReader.GetValue(ordinal));
        }

        public int GetInt32(int ordinal)
        {
            return (int)GetValue(ordinal);
        }

        public bool GetBoolean(int ordinal)
        {
            return (bool)GetValue(ordinal);
        }

        public DateTime GetDateTime(int ordinal)
        {
            return (DateTime)GetValue(ordinal);
        }

        public string GetString(int ordinal)
        {
            return (string)GetValue(ordinal);
        }
    }

    internal static class Jet
    {
        // The one text form dates are stored in: sortable, and the same as SQLite's datetime().
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        // Quoted strings and [names] are matched first so that nothing inside them is rewritten.
        private static readonly Regex mToken = new Regex(
            @"'(?:[^']|'')*'|\[[^\]]*\]|#(?<date>[^#]*)#|\b(?<bool>True|False)\b|\bCOUNTER\s+PRIMARY\s+KEY\b|\bMEMO\b|@@IDENTITY\b",
            RegexOptions.IgnoreCase);

        internal static string Translate(string sql)
        {
            return mToken.Replace(sql, m =>
            {
                if (m.Groups["date"].Success)
                    return "'" + DateTime.Parse(m.Groups["date"].Value, CultureInfo.CurrentCulture).ToString(DateFormat, CultureInfo.InvariantCulture) + "'";
                if (m.Groups["bool"].Success)
                    return m.Value.Equals("True", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
                if (m.Value.StartsWith("COUNTER", StringComparison.OrdinalIgnoreCase))
                    return "INTEGER PRIMARY KEY AUTOINCREMENT";
                if (m.Value.Equals("MEMO", StringComparison.OrdinalIgnoreCase))
                    return "TEXT";
                // Jet's @@IDENTITY: the last ID inserted on this connection.
                if (m.Value.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                    return "last_insert_rowid()";
                return m.Value;
            });
        }

        internal static object Value(object value)
        {
            return value is long ? (object)checked((int)(long)value) : value;
        }
    }

    // Jet's DateAdd(interval, number, date) as an SQLite function over the stored date text.
    [SqliteFunction(Name = "DateAdd", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class DateAddFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[2] == null || args[2] is DBNull) return null;
            var vDate = args[2] is DateTime ? (DateTime)args[2] : DateTime.Parse(args[2].ToString(), CultureInfo.InvariantCulture);
            var vN = Convert.ToInt32(args[1]);
            switch (args[0].ToString().ToLowerInvariant())
            {
                case "yyyy": vDate = vDate.AddYears(vN); break;
                case "q": vDate = vDate.AddMonths(3 * vN); break;
                case "m": vDate = vDate.AddMonths(vN); break;
                case "ww": vDate = vDate.AddDays(7 * vN); break;
                case "h": vDate = vDate.AddHours(vN); break;
                case "n": vDate = vDate.AddMinutes(vN); break;
                case "s": vDate = vDate.AddSeconds(vN); break;
                default: vDate = vDate.AddDays(vN); break; // d, y, w
            }
            return vDate.ToString(Jet.DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
