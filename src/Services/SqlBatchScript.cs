using System;
using System.Collections.Generic;

namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// Splits a multi-statement T-SQL script on GO batch separators and substitutes the database prefix placeholder.
    /// </summary>
    public static class SqlBatchScript
    {
        /// <summary>Optional placeholder replaced with the selected source database.</summary>
        public const string DatabasePrefixPlaceholder = "{DBPREFIX}";

        /// <summary>
        /// Splits a script into batches separated by lines containing only <c>GO</c> (case-insensitive).
        /// </summary>
        public static IReadOnlyList<string> SplitBatches(string script)
        {
            var batches = new List<string>();
            if (string.IsNullOrWhiteSpace(script))
                return batches;

            // CRLF is normalised so both line endings split alike; a lone CR stays in the text.
            var lines = script.Replace("\r\n", "\n").Split('\n');
            var current = new List<string>();
            foreach (var line in lines)
            {
                // Only a line that is exactly GO after trimming splits; "GO 5" or "GO;" stay in
                // the batch. "A\nGO\n\nGO\nB" gives ["A", "B"].
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    AddNonEmptyBatch(batches, current);
                    current.Clear();
                    continue;
                }
                current.Add(line);
            }

            AddNonEmptyBatch(batches, current);
            return batches;
        }

        public static string WithDatabasePrefix(string sql, string databasePrefix)
        {
            if (sql == null)
                return null;
            // A null prefix removes the placeholder, and SQL without {DBPREFIX} comes back
            // unchanged.
            return sql.Replace(DatabasePrefixPlaceholder, databasePrefix ?? "");
        }

        private static void AddNonEmptyBatch(List<string> batches, List<string> lines)
        {
            var text = string.Join("\n", lines).Trim();
            if (!string.IsNullOrWhiteSpace(text))
                batches.Add(text);
        }
    }
}
