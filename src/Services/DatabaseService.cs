/*
 * Runs all SQL work: listing databases, searching a profile's documents, and writing corrected
 * KSeF numbers back in one transaction. Search rows become DocumentRecord objects, and their notes
 * text is scanned with two patterns. KsefNumberRegex matches 8 digits, a 2-character code and hex
 * groups of 6, 6 and 2 that do not touch other letters or digits. UpdFileDateRegex matches a Data
 * element. Each public method opens and disposes its own connection, so the service keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using KorektorKsef4Ins.Models;

namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// Usługa komunikacji z bazą danych SQL Server.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Domyślny limit czasu polecenia SQL (sekundy).
        /// </summary>
        private const int DefaultCommandTimeoutSeconds = 60;

        /// <summary>
        /// Wzorzec do wyciągania numeru KSeF z tekstu DOK_Uwagi.
        /// </summary>
        private static readonly Regex KsefNumberRegex = new Regex(
            @"(?<![A-Za-z0-9])(?<ksef>\d{8}-[A-Z0-9]{2}-[0-9A-F]{6}-[0-9A-F]{6}-[0-9A-F]{2})(?![A-Za-z0-9])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Wzorzec do wyciągania daty pliku z elementu Data.
        /// </summary>
        private static readonly Regex UpdFileDateRegex = new Regex(
            @"<Data>(?:<[^>]+>)*(\d{8})\d{4}(?:</[^>]+>)?</Data>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        #region Metadata / connection

        public async Task<List<string>> GetDatabasesAsync(ConnectionSettings settings)
        {
            var databases = new List<string>();

            // Always connects to master, whatever database is selected. Only online databases
            // (state 0) are listed, excluding the four system databases, with at most 500 names
            // returned in name order.
            using (var conn = new SqlConnection(settings.BuildConnectionString("master")))
            {
                await conn.OpenAsync();

                using (var cmd = new SqlCommand(@"
SELECT TOP 500 name
FROM sys.databases
WHERE state = 0
AND name NOT IN ('master','tempdb','model','msdb')
ORDER BY name", conn))
                {
                    cmd.CommandTimeout = DefaultCommandTimeoutSeconds;
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            databases.Add(reader.GetString(0));
                        }
                    }
                }
            }

            return databases;
        }

        #endregion

        #region Document search

        /// <summary>
        /// Szuka dokumentów w bazie przy użyciu zapytania zależnego od profilu.
        /// </summary>
        public async Task<List<DocumentRecord>> SearchDocumentsAsync(
            ConnectionSettings settings,
            IProfileQueries queries,
            DateTime dateFrom,
            DateTime dateTo)
        {
            var found = new List<DocumentRecord>();

            // Counts days inclusively. Ends 91 days apart give 92, and with AddDaysForSearch of 7
            // the query receives @days = 99.
            var interval = (int)(dateTo.Date - dateFrom.Date).TotalDays + 1;

            // Replaces the {DBPREFIX} placeholder with the selected database name. Query text
            // without the placeholder passes through unchanged.
            var sql = SqlBatchScript.WithDatabasePrefix(
                queries.GetSearchQuery(), settings.DatabaseName);

            // Called without an argument, so the connection opens in the selected DatabaseName, or
            // in master if none is set.
            using (var conn = new SqlConnection(settings.BuildConnectionString()))
            {
                await conn.OpenAsync();

                using (var cmd = new SqlCommand(sql, conn))
                {
                    cmd.CommandTimeout = DefaultCommandTimeoutSeconds;
                    cmd.Parameters.Add("@days", SqlDbType.Int).Value = interval + queries.AddDaysForSearch;

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var rec = ReadDocumentRecord(reader);

                            // When the notes yield a number and a valid date, a row whose
                            // DOK_EOrNumerKsef already equals that number, ignoring case, is
                            // skipped as correct. Otherwise the record keeps the parsed number and
                            // date.
                            if (TryParseKsefNumber(rec.KolUwagi, out var ksef, out var data))
                            {
                                if (string.Equals(ksef, SafeString(reader, "DOK_EOrNumerKsef"),
                                        StringComparison.OrdinalIgnoreCase))
                                    continue; // już poprawny
                                rec.ParsedKsefNumber = ksef;
                                rec.ParsedDataNadania = data;
                            }

                            // The file date is parsed from the notes on its own, whether or not a
                            // KSeF number was found.
                            rec.ParsedDataPliku = TryParseUpdFileDate(rec.KolUwagi, out var d) ? d : (DateTime?)null;
                            // Records without a usable number are kept too. The form highlights
                            // them, and the update skips them.
                            found.Add(rec);
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Parsuje numer KSeF z tekstu DOK_Uwagi; data nadania pochodzi z pierwszych 8 cyfr numeru.
        /// </summary>
        public static bool TryParseKsefNumber(string kolUwagi, out string ksef, out DateTime dataNadania)
        {
            ksef = null;
            dataNadania = DateTime.MinValue;

            // Null, empty or whitespace notes return false with ksef left null.
            if (string.IsNullOrWhiteSpace(kolUwagi)) return false;

            var match = KsefNumberRegex.Match(kolUwagi);
            if (!match.Success) return false;

            // Only the first match is taken when the notes contain several numbers.
            ksef = match.Groups["ksef"].Value;
            // If the leading 8 digits are not a real calendar date, for example month 13, this
            // returns false even though ksef already holds the matched text. The search loop then
            // leaves the record without a number.
            return TryExtractDateFromKsef(ksef, out dataNadania);
        }

        /// <summary>
        /// The regex guarantees 8 leading digits, so the Substring cannot fail. Parsing uses the
        /// invariant culture, so the result does not depend on the machine's regional settings.
        /// </summary>
        private static bool TryExtractDateFromKsef(string ksef, out DateTime data)
        {
            // Format KSeF: YYYYMMDD-... → zawsze 8 cyfr na początku
            return DateTime.TryParseExact(ksef.Substring(0, 8), "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None, out data);
        }

        /// <summary>
        /// Parsuje datę pliku z elementu <c>Data</c> w tekście DOK_Uwagi.
        /// </summary>
        public static bool TryParseUpdFileDate(string kolUwagi, out DateTime dataPliku)
        {
            dataPliku = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(kolUwagi)) return false;

            var match = UpdFileDateRegex.Match(kolUwagi);
            if (!match.Success) return false;

            // Group 1 holds the first 8 of the 12 digits. The trailing 4 digits are matched but
            // ignored.
            return DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out dataPliku);
        }

        /// <summary>
        /// Reads columns by name, so the search query must return all of them. DOK_ID must be an
        /// int and DOK_DATAWYST non-null, or GetInt32 and GetDateTime throw. KH_Symbol is stored as
        /// NIPKh, and an empty name or symbol is shown as '(brak)'.
        /// </summary>
        private static DocumentRecord ReadDocumentRecord(SqlDataReader reader)
        {
            int id = reader.GetInt32(reader.GetOrdinal("DOK_ID"));
            string nrDok = SafeString(reader, "DOK_NUMER");
            DateTime dataZdarzenia = reader.GetDateTime(reader.GetOrdinal("DOK_DATAWYST"));
            string nazwaKh = SafeString(reader, "KH_Nazwa");
            string nipKh = SafeString(reader, "KH_Symbol");
            string kolUwagi = SafeString(reader, "DOK_Uwagi");

            return new DocumentRecord
            {
                RowId = id,
                NrDokumentu = nrDok,
                DataZdarzenia = dataZdarzenia,
                NazwaKh = string.IsNullOrEmpty(nazwaKh) ? "(brak)" : nazwaKh,
                NIPKh = string.IsNullOrEmpty(nipKh) ? "(brak)" : nipKh,
                KolUwagi = kolUwagi
            };
        }

        /// <summary>
        /// Maps DBNull to null. GetString throws if the column does not hold a string type.
        /// </summary>
        private static string SafeString(SqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
        #endregion

        #region Update execution (transactional)

        /// <summary>
        /// Wykonuje aktualizację numerów KSeF w wybranych dokumentach w jednej transakcji.
        /// Przy pierwszym błędzie cała transakcja jest wycofywana, a wyjątek przekazywany dalej.
        /// </summary>
        public async Task<int> ExecuteUpdatesAsync(
            ConnectionSettings settings,
            IProfileQueries queries,
            List<DocumentRecord> selected,
            IProgress<string> progress)
        {
            // A null or empty selection returns 0 without opening a connection.
            if (selected == null || selected.Count == 0)
                return 0;

            var sql = SqlBatchScript.WithDatabasePrefix(
                queries.GetUpdateQuery(), settings.DatabaseName);
            // The update script may contain several GO-separated batches. Each one runs in order
            // for every document, with the same three parameters.
            var txBatches = SqlBatchScript.SplitBatches(sql);

            using (var conn = new SqlConnection(settings.BuildConnectionString()))
            {
                await conn.OpenAsync();

                // Every batch for every document shares this transaction. If an exception leaves
                // the using block before Commit, disposing the transaction rolls all of them back.
                using (var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    int updated = 0;

                    foreach (var doc in selected)
                    {
                        string ksef = doc.ParsedKsefNumber;
                        // Date fallback order: the parsed send date, then the UPO acceptance date,
                        // then DateTime.MinValue.
                        DateTime data = doc.ParsedDataNadania ?? doc.ParsedDataPrzyjeciaUpo ?? DateTime.MinValue;

                        // Records without a parsed number are skipped without a report and are not
                        // counted.
                        if (string.IsNullOrEmpty(ksef))
                            continue;

                        try
                        {
                            foreach (string batch in txBatches)
                            {
                                using (var cmd = new SqlCommand(batch, conn, tx))
                                {
                                    cmd.CommandTimeout = DefaultCommandTimeoutSeconds;
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = doc.RowId;
                                    // The matched number pattern is 28 characters long (24 symbols
                                    // plus 4 dashes), which fits the 40-character parameter.
                                    cmd.Parameters.Add("@ksef", SqlDbType.VarChar, 40).Value = ksef;
                                    cmd.Parameters.Add("@data", SqlDbType.DateTime).Value = data;

                                    cmd.ExecuteNonQuery();
                                }
                            }

                            // Counts documents, not affected rows, so a DOK_ID that matches no row
                            // still counts as updated.
                            updated++;
                            progress?.Report($"OK: {doc.NrDokumentu} → {ksef}");
                        }
                        catch (SqlException ex)
                        {
                            // The error is reported to the log first, then rethrown so the loop
                            // stops and Commit is never reached.
                            progress?.Report($"BŁĄD SQL: {doc.NrDokumentu} — {ex.Message}");
                            throw;
                        }
                        catch (Exception ex)
                        {
                            progress?.Report($"BŁĄD aplikacji: {doc.NrDokumentu} — {ex.Message}");
                            throw;
                        }
                    }

                    // Reached only when every selected document ran all of its batches without an
                    // exception.
                    tx.Commit();

                    return updated;
                }
            }
        }

        #endregion
    }
}
