/*
 * Holds the server, authentication, database and profile choices taken from the form, and turns
 * them into a SQL Server connection string through SqlConnectionStringBuilder.
 */
namespace KorektorKsef4Ins.Models
{
    /// <summary>
    /// Parametry połączenia z serwerem SQL Server (uwierzytelnianie Windows lub SQL).
    /// </summary>
    public class ConnectionSettings
    {
        public string ServerName { get; set; } = "";
        public bool UseWindowsAuth { get; set; } = true;
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public string DatabaseName { get; set; } = "";

        /// <summary>Wybrany profil programu księgowego (określa zestaw zapytań SQL).</summary>
        public ProfileType Profile { get; set; } = ProfileType.RachmistrzGT;

        /// <summary>
        /// Tworzy connection string do SQL Server.
        /// </summary>
        public string BuildConnectionString(string database = null)
        {
            // Database choice order: an explicit argument wins, then DatabaseName, then master.
            // GetDatabasesAsync passes "master" and so ignores the selected database, while calls
            // without an argument use the selection.
            var dbName = string.IsNullOrEmpty(database) ? (string.IsNullOrEmpty(DatabaseName) ? "master" : DatabaseName) : database;
            var sb = new System.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = ServerName,
                InitialCatalog = dbName,
                MultipleActiveResultSets = true,
                ConnectTimeout = 30,
                TrustServerCertificate = true
            };

            if (UseWindowsAuth)
            {
                // Only IntegratedSecurity is set here, so Login and Password are left out of the
                // string even when they are filled in.
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.UserID = Login;
                sb.Password = Password;
                sb.PersistSecurityInfo = true;
            }
            return sb.ToString();
        }
    }
}
