/*
 * Checks the rules behind the service layer without a server: reading a KSeF number and dates out
 * of remark text, splitting SQL scripts into batches, choosing queries by profile, building the
 * connection string and buffering the log. Each test uses static helpers or fresh objects, so the
 * tests share no state.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using KorektorKsef4Ins.Models;
using KorektorKsef4Ins.Services;
using Xunit;

namespace KorektorKsef4Ins.Tests
{
    public class RulesTests
    {
        [Fact]
        public void KsefNumberIsFoundWithTheDateOfItsFirstEightDigits()
        {
            // The number is found inside other text as eight digits, EE, then groups of six, six
            // and two hex digits; its date is the first eight digits read as year, month and day.
            Assert.True(DatabaseService.TryParseKsefNumber(
                "Nadano numer 20261202-EE-1A2B3C-4D5E6F-7A w KSeF", out var ksef, out var date));
            Assert.Equal("20261202-EE-1A2B3C-4D5E6F-7A", ksef);
            Assert.Equal(new DateTime(2026, 12, 2), date);

            // Month 13 is not a valid date, so parsing fails, yet the matched number is still
            // handed out.
            Assert.False(DatabaseService.TryParseKsefNumber("20261399-EE-1A2B3C-4D5E6F-7A", out ksef, out _));
            Assert.Equal("20261399-EE-1A2B3C-4D5E6F-7A", ksef);

            // A letter directly before the digits means no match at all, and the number comes back
            // null.
            Assert.False(DatabaseService.TryParseKsefNumber("X20261202-EE-1A2B3C-4D5E6F-7A", out ksef, out _));
            Assert.Null(ksef);
        }

        [Fact]
        public void UpdFileDateIsReadFromTheDataElement()
        {
            // The twelve digits inside <Data> include a time, but only the date is kept; a dashed
            // form is rejected.
            Assert.True(DatabaseService.TryParseUpdFileDate("UPO <Data>202612020915</Data>", out var date));
            Assert.Equal(new DateTime(2026, 12, 2), date);
            Assert.False(DatabaseService.TryParseUpdFileDate("<Data>2026-12-02</Data>", out _));
        }

        [Fact]
        public void ScriptIsSplitOnGoLinesWithThePrefixReplaced()
        {
            // A go line matches in any case and with spaces around it, and {DBPREFIX} becomes the
            // database name. Batches come back trimmed, and the empty one after the last GO is
            // dropped.
            var sql = SqlBatchScript.WithDatabasePrefix("UPDATE {DBPREFIX}.dbo.A SET x = 1\n go \nUPDATE B SET y = 2\nGO\n", "Firma");
            Assert.Equal(new[] { "UPDATE Firma.dbo.A SET x = 1", "UPDATE B SET y = 2" }, SqlBatchScript.SplitBatches(sql));
        }

        [Fact]
        public void GtProfilesGetTheGtQueriesAndNexoProfilesAreRefused()
        {
            // Both GT profiles share one query set, while Nexo profiles throw
            // NotSupportedException.
            Assert.IsType<RachmistrzGTQueries>(ProfileQueryFactory.Create(ProfileType.RachmistrzGT));
            Assert.IsType<RachmistrzGTQueries>(ProfileQueryFactory.Create(ProfileType.RewizorGT));
            Assert.Throws<NotSupportedException>(() => ProfileQueryFactory.Create(ProfileType.RachmistrzNexo));
            Assert.Throws<NotSupportedException>(() => ProfileQueryFactory.Create(ProfileType.RewizorNexo));
        }

        [Fact]
        public void ConnectionStringFollowsTheAuthenticationAndDefaultsToMaster()
        {
            var sql = new SqlConnectionStringBuilder(new ConnectionSettings
                { ServerName = "srv", UseWindowsAuth = false, Login = "sa", Password = "p" }.BuildConnectionString());
            // Leaving DatabaseName unset gives master as the initial catalog.
            Assert.Equal("master", sql.InitialCatalog);
            Assert.Equal(("sa", "p"), (sql.UserID, sql.Password));
            Assert.False(sql.IntegratedSecurity);

            var windows = new SqlConnectionStringBuilder(
                new ConnectionSettings { ServerName = "srv", DatabaseName = "Firma" }.BuildConnectionString());
            // Leaving UseWindowsAuth at its default gives integrated security and an empty user
            // id.
            Assert.Equal("Firma", windows.InitialCatalog);
            Assert.True(windows.IntegratedSecurity);
            Assert.Equal("", windows.UserID);
        }

        [Fact]
        public void LogRaisesLinesSavesTheBufferClearsAndNeedsAPath()
        {
            var log = new LogService();
            var lines = new List<string>();
            log.LineAdded += (s, line) => lines.Add(line);
            log.AppendLine("pierwsza");
            // Each line reaches the event with a prefix and a space before the text.
            Assert.EndsWith(" pierwsza", Assert.Single(lines));

            // The folder does not exist yet, so SaveToFile must create it.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.txt");
            log.SaveToFile(path);
            Assert.Equal(lines[0] + Environment.NewLine, File.ReadAllText(path));

            log.Clear();
            log.SaveToFile(path);
            Assert.Equal("", File.ReadAllText(path));
            // Assert.Throws wants exactly Exception, not a subtype, for a blank path.
            Assert.Throws<Exception>(() => log.SaveToFile(" "));
        }
    }
}
