/*
 * Runs DatabaseService against a TdsServer on a local port, which serves each .sql file of a new
 * temp folder as a database named after the file. The constructor seeds Firma with payers,
 * documents and a trigger, and Archiwum with one table. Settings points each call at that server,
 * and Search runs the 30-day query the other tests build on. Documents reads DOKUMENT back over a
 * plain SqlConnection, so writes are checked in the stored rows and not through the service. xUnit
 * builds a new instance for each test, so no test sees another's changes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using KorektorKsef4Ins.Models;
using KorektorKsef4Ins.Services;
using SqlServerStub;
using Xunit;

namespace KorektorKsef4Ins.Tests
{
    /// <summary>The database jobs as Form1 joins them, against the SQL Server stand-in hosted here.</summary>
    public class DatabaseServiceTests : IDisposable
    {
        /// <summary>
        /// Dates are relative to now, so rows 1 to 6 fall inside the last 30 days on any run and
        /// row 7, at 90 days back, does not. Row 2 has no payer, row 4 has no KSeF number in its
        /// remark, and only row 1 has a &lt;Data&gt; element. The trigger aborts any update of
        /// document 3, which lets a test force a failure partway through a correction.
        /// </summary>
        private const string Seed = @"
CREATE TABLE PLATNIK (KH_ID INT PRIMARY KEY, KH_Nazwa VARCHAR(255), KH_Symbol VARCHAR(20));
CREATE TABLE DOKUMENT (DOK_ID INT PRIMARY KEY, DOK_NUMER VARCHAR(30), DOK_DATAWYST DATETIME, id_dostawcy INT,
  ID_PLATNIKA INT, DOK_Status INT, DOK_RODZAJ INT, DOK_MIP INT, DOK_KodOdbiorcy VARCHAR(255), DOK_Uwagi VARCHAR(2000),
  DOK_EOrNumerKsef VARCHAR(50), DOK_NumerWersjiKSeF VARCHAR(50), DOK_DataNadaniaWersji DATETIME, DOK_GenerujWersjeKSeF BIT);
INSERT INTO PLATNIK VALUES (1, 'Kontrahent A', '1111111111');
INSERT INTO DOKUMENT (DOK_ID, DOK_NUMER, DOK_DATAWYST, ID_PLATNIKA, DOK_Status, DOK_RODZAJ, DOK_MIP, DOK_Uwagi, DOK_EOrNumerKsef, DOK_GenerujWersjeKSeF) VALUES
  (1, 'FS 1', datetime('now', 'localtime', '-5 days'), 1, 1, 1, 0, 'KSeF 20261201-EE-000001-000001-01 <Data>202612011000</Data>', 'E1', 1),
  (2, 'FS 2', datetime('now', 'localtime', '-4 days'), NULL, 1, 1, 0, 'KSeF 20261202-EE-000002-000002-02', 'E2', 1),
  (3, 'FS 3', datetime('now', 'localtime', '-3 days'), 1, 1, 1, 0, 'KSeF 20261203-EE-000003-000003-03', 'E3', 1),
  (4, 'FS 4', datetime('now', 'localtime', '-2 days'), 1, 1, 1, 0, 'bez numeru', NULL, 1),
  (5, 'FZ 5', datetime('now', 'localtime', '-2 days'), 1, 1, 2, 0, 'KSeF 20261205-EE-000005-000005-05', NULL, 1),
  (6, 'FS 6', datetime('now', 'localtime', '-2 days'), 1, 1, 1, 4, 'KSeF 20261206-EE-000006-000006-06', NULL, 1),
  (7, 'FS 7', datetime('now', 'localtime', '-90 days'), 1, 1, 1, 0, 'KSeF 20260901-EE-000007-000007-07', NULL, 1);
CREATE TRIGGER blokada AFTER UPDATE ON DOKUMENT WHEN NEW.DOK_ID = 3 BEGIN SELECT RAISE(ABORT, 'dokument 3 zablokowany'); END;";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly TdsServer _server;
        private readonly DatabaseService _db = new DatabaseService();
        private readonly IProfileQueries _queries = ProfileQueryFactory.Create(ProfileType.RachmistrzGT);

        public DatabaseServiceTests()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "Firma.sql"), Seed);
            File.WriteAllText(Path.Combine(_folder, "Archiwum.sql"), "CREATE TABLE X (A INT);");
            // Port 0 leaves the choice of port to the server, and Settings reads the chosen one
            // back from Port.
            _server = new TdsServer(0, _folder, "korektor", "Haslo!23");
            _server.Start();
        }

        public void Dispose() => _server.Stop();

        /// <summary>
        /// The password parameter lets one test send a wrong one; everything else targets this
        /// server's Firma database.
        /// </summary>
        private ConnectionSettings Settings(string password = "Haslo!23") => new ConnectionSettings
        {
            ServerName = "127.0.0.1," + _server.Port, UseWindowsAuth = false,
            Login = "korektor", Password = password, DatabaseName = "Firma"
        };

        private Task<List<DocumentRecord>> Search() =>
            _db.SearchDocumentsAsync(Settings(), _queries, DateTime.Today.AddDays(-30), DateTime.Today);

        private List<object[]> Documents()
        {
            using (var conn = new SqlConnection(Settings().BuildConnectionString()))
            using (var cmd = new SqlCommand("SELECT DOK_ID, DOK_NumerWersjiKSeF, DOK_DataNadaniaWersji, DOK_GenerujWersjeKSeF, DOK_EOrNumerKsef FROM DOKUMENT ORDER BY DOK_ID", conn))
            {
                conn.Open();
                var rows = new List<object[]>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        // GetValues fills the row in SELECT-list order and puts DBNull.Value for
                        // each SQL NULL.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                return rows;
            }
        }

        [Fact]
        public async Task DatabaseListHasTheServersDatabasesWithoutMaster()
        {
            var settings = Settings();
            // With no database named, the list is expected to hold both hosted databases in name
            // order, without master.
            settings.DatabaseName = "";
            Assert.Equal(new[] { "Archiwum", "Firma" }, await _db.GetDatabasesAsync(settings));
        }

        [Fact]
        public async Task SearchKeepsOnlyTheFilteredDocumentsWithTheirParsedNumbers()
        {
            var found = await Search();

            // Rows 5, 6 and 7 differ from the kept rows in DOK_RODZAJ, DOK_MIP and age, and the
            // search is expected to leave them out.
            Assert.Equal(new[] { 1, 2, 3, 4 }, found.Select(d => d.RowId));
            var first = found[0];
            Assert.Equal("FS 1", first.NrDokumentu);
            // Only the date is compared because DOK_DATAWYST was seeded from the current local
            // time, time of day included.
            Assert.Equal(DateTime.Today.AddDays(-5), first.DataZdarzenia.Date);
            Assert.Equal("Kontrahent A", first.NazwaKh);
            Assert.Equal("20261201-EE-000001-000001-01", first.ParsedKsefNumber);
            // The version date comes from the number's first eight digits and the file date from
            // the remark's <Data> element.
            Assert.Equal(new DateTime(2026, 12, 1), first.ParsedDataNadania);
            Assert.Equal(new DateTime(2026, 12, 1), first.ParsedDataPliku);
            // Document 2 has no payer, so its contractor name falls back to this placeholder.
            Assert.Equal("(brak)", found[1].NazwaKh);
            // Document 4 is still returned without a number, and its remark is kept unchanged in
            // KolUwagi.
            Assert.Null(found[3].ParsedKsefNumber);
            Assert.Equal("bez numeru", found[3].KolUwagi);
        }

        [Fact]
        public async Task CorrectionWritesNumberDateAndFlagsOfTheSelectedDocuments()
        {
            var found = await Search();
            var messages = new List<string>();

            int updated = await _db.ExecuteUpdatesAsync(Settings(), _queries,
                found.Where(d => d.RowId == 1 || d.RowId == 2).ToList(), new Progress<string>(messages.Add));

            Assert.Equal(2, updated);
            var rows = Documents();
            // A corrected row gets the parsed number and date, a cleared generate flag and a NULL
            // EOr number. Document 2 gets its date from the number even though it has no <Data>
            // element.
            Assert.Equal(new object[] { 1, "20261201-EE-000001-000001-01", new DateTime(2026, 12, 1), false, DBNull.Value }, rows[0]);
            Assert.Equal(new object[] { 2, "20261202-EE-000002-000002-02", new DateTime(2026, 12, 2), false, DBNull.Value }, rows[1]);
            // Document 3 was found but not passed in, so it must stay as seeded.
            Assert.Equal(new object[] { 3, DBNull.Value, DBNull.Value, true, "E3" }, rows[2]);
        }

        [Fact]
        public async Task FailedCorrectionRollsBackTheDocumentsAlreadyWritten()
        {
            var found = await Search();

            // The seeded trigger aborts document 3's update. Progress is null here, and the call
            // must accept that.
            var ex = await Assert.ThrowsAsync<SqlException>(() => _db.ExecuteUpdatesAsync(Settings(), _queries,
                found.Where(d => d.RowId == 1 || d.RowId == 3).ToList(), null));

            Assert.Contains("dokument 3 zablokowany", ex.Message);
            // Document 1 still holds its seeded values, so its write is expected to be rolled back
            // with the failed one.
            Assert.Equal(new object[] { 1, DBNull.Value, DBNull.Value, true, "E1" }, Documents()[0]);
        }

        [Fact]
        public async Task WrongPasswordFailsTheLogin()
        {
            var ex = await Assert.ThrowsAsync<SqlException>(() => _db.GetDatabasesAsync(Settings("zle")));
            // 18456 is the SQL Server error number for a failed login.
            Assert.Equal(18456, ex.Number);
        }
    }
}
