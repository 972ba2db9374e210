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
            var dbName = string.IsNullOrEmpty(database) ? (string.IsNullOrEmpty(DatabaseName) ? "master" : DatabaseName) : database;
            var sb = new System.Text.StringBuilder();
            sb.Append("Server=").Append(ServerName).Append(";");
            sb.Append("Database=").Append(dbName).Append(";");
            sb.Append("MultipleActiveResultSets=True;");
            sb.Append("Connection Timeout=30;");
            sb.Append("TrustServerCertificate=True;");

            if (UseWindowsAuth)
            {
                sb.Append("Integrated Security=SSPI;");
            }
            else
            {
                sb.Append("User ID=").Append(Login).Append(";");
                sb.Append("Password=").Append(Password).Append(";");
                sb.Append("Persist Security Info=True;");
            }
            return sb.ToString();
        }
    }
}
