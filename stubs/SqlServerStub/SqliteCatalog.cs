// Part of the SQL Server stand-in: the databases of the data folder as SQLite files, and the T-SQL
// that the program sends translated where SQLite differs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>One result of a statement: a row set (Columns, Rows) or the count of rows it changed.</summary>
    public sealed class SqlResult
    {
        public string[] Columns;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();
        public int Affected;
    }

    /// <summary>
    /// Each NAME.sql in the data folder is database NAME; its SQLite file NAME.db is made from the script
    /// when it isn't there yet. "master" is an empty database in memory.
    /// </summary>
    public sealed class SqliteCatalog
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly string _folder;
        private readonly object _createLock = new object();

        static SqliteCatalog()
        {
            SqliteFunction.RegisterFunction(typeof(GetDateFunction));
            SqliteFunction.RegisterFunction(typeof(DateAddFunction));
        }

        public SqliteCatalog(string folder) => _folder = folder;

        public List<string> DatabaseNames()
        {
            var names = Directory.GetFiles(_folder, "*.sql").Concat(Directory.GetFiles(_folder, "*.db"))
                .Select(Path.GetFileNameWithoutExtension);
            return new[] { "master" }.Concat(names).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Opens database <paramref name="name"/>; null when there is no such database.</summary>
        public SqliteConnection Open(string name)
        {
            name = DatabaseNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;

            SqliteConnection conn;
            if (name == "master")
            {
                // Unlike SQL Server's master, this one holds no system tables and is new for each
                // connection, so nothing written to it is kept.
                conn = new SqliteConnection("Data Source=:memory:");
                conn.Open();
            }
            else lock (_createLock)
            {
                var file = Path.Combine(_folder, name + ".db");
                var script = Path.Combine(_folder, name + ".sql");
                bool create = !File.Exists(file);
                conn = new SqliteConnection("Data Source=" + file + ";Default Timeout=30");
                conn.Open();
                if (create) NonQuery(conn, File.ReadAllText(script));
            }
            // Here sys.databases is a table of only name and state, filled just before a statement
            // that names it and always with state 0 (ONLINE in SQL Server). SQL Server offers a
            // catalog view with many more columns.
            NonQuery(conn, "ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.databases (name NVARCHAR(128), state INT)");
            return conn;
        }

        /// <summary>Runs T-SQL on SQLite with the parameters bound by name.</summary>
        public List<SqlResult> Execute(SqliteConnection conn, string tsql, IDictionary<string, object> parameters)
        {
            if (Regex.IsMatch(tsql, @"\bsys\.databases\b", RegexOptions.IgnoreCase))
                RefreshDatabaseList(conn);

            var results = new List<SqlResult>();
            using (var cmd = new SqliteCommand(Translate(tsql), conn))
            {
                foreach (var p in parameters)
                    cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value is DateTime d
                        ? d.ToString(DateFormat, CultureInfo.InvariantCulture) : p.Value ?? DBNull.Value));

                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var result = new SqlResult
                        {
                            Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(),
                            Types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray()
                        };
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                        results.Add(result);
                    } while (reader.NextResult());

                    if (results.Count == 0)
                        results.Add(new SqlResult { Affected = reader.RecordsAffected });
                }
            }
            return results;
        }

        public static void NonQuery(SqliteConnection conn, string sql)
        {
            using (var cmd = new SqliteCommand(sql, conn)) cmd.ExecuteNonQuery();
        }

        /// <summary>T-SQL → SQLite, only where the two differ in what the program sends.</summary>
        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\[dbo\]\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*(\w+)\s*,", "DATEADD('$1',", RegexOptions.IgnoreCase);
            // Only the first TOP becomes a LIMIT appended to the end of the text. In a batch or a
            // subquery, it therefore limits the last query rather than the one it stood in, unlike
            // SQL Server.
            var top = Regex.Match(sql, @"\bTOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') +
                      "\nLIMIT " + top.Groups[1].Value + top.Groups[2].Value;
            return sql;
        }

        private void RefreshDatabaseList(SqliteConnection conn)
        {
            NonQuery(conn, "DELETE FROM sys.databases");
            foreach (var name in DatabaseNames())
            {
                using (var cmd = new SqliteCommand("INSERT INTO sys.databases (name, state) VALUES (@name, 0)", conn))
                {
                    cmd.Parameters.Add(new SqliteParameter("@name", name));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        private sealed class GetDateFunction : SqliteFunction
        {
            /// <summary>
            /// Gives text to the whole second, while SQL Server's GETDATE gives a datetime with
            /// milliseconds.
            /// </summary>
            public override object Invoke(object[] args) =>
                DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>DATEADD(DAY, n, date); other units give NULL.</summary>
        [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
        private sealed class DateAddFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // SQL Server also takes MONTH, YEAR and abbreviations such as dd, and all of them
                // give NULL here.
                if (!"DAY".Equals(args[0] as string, StringComparison.OrdinalIgnoreCase) ||
                    !DateTime.TryParse(Convert.ToString(args[2], CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return null;
                return date.AddDays(Convert.ToDouble(args[1], CultureInfo.InvariantCulture))
                    .ToString(DateFormat, CultureInfo.InvariantCulture);
            }
        }
    }
}
