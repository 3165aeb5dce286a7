// Part of the stub servers (stubs/StubServers, replacements for the services around the library):
// the one SQLite file that holds their state.
using Microsoft.Data.Sqlite;

namespace StubServers
{
    /// <summary>
    /// The one SQLite file that holds every server's state, and the seed folder.
    /// </summary>
    public static class Store
    {
        public static string ConnectionString;
        public static string DataDir;
        private static readonly object gate = new object();

        public static void Open(string dbFile, string dataDir)
        {
            ConnectionString = new SqliteConnectionStringBuilder { DataSource = dbFile }.ToString();
            DataDir = dataDir;
        }

        /// <summary>Runs work on one connection; calls are serialised, so handlers need no locking of their own.</summary>
        public static T Use<T>(Func<SqliteConnection, T> work)
        {
            lock (gate)
            {
                using var con = new SqliteConnection(ConnectionString);
                con.Open();
                return work(con);
            }
        }

        public static int Exec(string sql, params (string, object)[] args)
        {
            return Use(con =>
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                return cmd.ExecuteNonQuery();
            });
        }

        /// <summary>Rows as dictionaries of column name to value.</summary>
        public static List<Dictionary<string, object>> Query(string sql, params (string, object)[] args)
        {
            return Use(con =>
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using var r = cmd.ExecuteReader();
                var rows = new List<Dictionary<string, object>>();
                while (r.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                    rows.Add(row);
                }
                return rows;
            });
        }

        public static string ReadData(string name) => File.ReadAllText(Path.Combine(DataDir, name));
    }
}
