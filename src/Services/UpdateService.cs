using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace KorektorKsef4Ins.Services
{
    /// <summary>
    /// <para>Informacja o dostępnej aktualizacji pobrana z endpointu
    /// <c>GET /PosNgPortalApi/api/system/update-info</c>.</para>
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>Wersja programu dostępna na serwerze (np. 8).</summary>
        public int ServerVersion { get; set; }

        /// <summary>Bezpośredni URL do pobrania instalatora <c>setup_korektor-ksef.exe</c>.</summary>
        public string DownloadUrl { get; set; }

        /// <summary>True gdy wersja serwera jest nowsza niż uruchomiona.</summary>
        public bool IsNewerThan(int installedVersion) => ServerVersion > installedVersion;
    }

    /// <summary>
    /// Sprawdza wersję programu na serwerze i pobiera/uruchamia instalator aktualizacji.
    /// </summary>
    public class UpdateService
    {
        /// <summary>Wersja aktualnie zainstalowana.</summary>
        public const int InstalledVersion = 6;

        /// <summary>Timeout zapytania GET o informację update (sekundy).</summary>
        public const int RequestTimeoutSeconds = 30;

        /// <summary>Timeout pobierania pliku instalatora (sekundy).</summary>
        public const int DownloadTimeoutSeconds = 600;

        /// <summary>
        /// Pobiera informację o wersji po GET na endpoint JSON.
        /// Zwraca <c>WersjaOprogramowania</c> i <c>AdresInstalkaPlikuPrgKorektora</c>.
        /// </summary>
        public async Task<UpdateInfo> FetchUpdateInfoAsync(
            string endpoint =
                "http://updates.example:66/PosNgPortalApi/api/system/update-info")
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds);

                var resp = await http.GetAsync(endpoint);
                resp.EnsureSuccessStatusCode();

                var body = await resp.Content.ReadAsStringAsync();
                var json = JsonHelper.Parse(body);
                return new UpdateInfo
                {
                    ServerVersion = int.Parse(json["WersjaOprogramowania"]),
                    DownloadUrl = new Uri(json["AdresInstalkaPlikuPrgKorektora"], UriKind.Absolute).ToString()
                };
            }
        }

        /// <summary>
        /// Pobiera plik instalatora do <c>%TEMP%\KorektorKsef-Update</c> i uruchamia go
        /// jako proces z elewacją UAC.
        /// </summary>
        public async Task<string> DownloadAndRunInstallerAsync(string fileUrl,
            Action<string> progress = null)
        {
            if (string.IsNullOrWhiteSpace(fileUrl))
                throw new Exception("Brak adresu do instalatora.");

            // Normalizacja: trim, jeśli nie zaczyna się od http(s) — doklejamy "http://".
            var url = fileUrl.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }

            string fileName = ExtractFileName(url);
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "setup_korektor-ksef.exe";

            var tempDir = Path.Combine(Path.GetTempPath(), "KorektorKsef-Update");
            Directory.CreateDirectory(tempDir);
            var dest = Path.Combine(tempDir, fileName);

            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(DownloadTimeoutSeconds);

                progress?.Invoke("Pobieranie " + url + " …");

                var bytes = await http.GetByteArrayAsync(url);
                File.WriteAllBytes(dest, bytes);

                progress?.Invoke("Pobrano " + bytes.Length + " bajtów → " + dest);
            }

            LaunchInstaller(dest, progress);
            return dest;
        }

        private static string ExtractFileName(string url)
        {
            // Np. /PosNgPortalApi/GtKsefFiles/setup.exe → "setup.exe".
            const string anchor = "GtKsefFiles/";
            int pos = url.IndexOf(anchor, StringComparison.OrdinalIgnoreCase);
            if (pos > 0)
            {
                var tail = url.Substring(pos + anchor.Length);

                // Wyciągnij samą nazwę z końca.
                int lastSep = tail.LastIndexOf('/');
                if (lastSep >= 0) return tail.Substring(lastSep + 1);

                return tail;
            }

            // Fallback: weź wszystko po ostatnim '/'.
            int idx = url.LastIndexOf('/');
            if (idx < 0) return null;
            return url.Substring(idx + 1);
        }

        /// <summary>
        /// Uruchamia pobrany instalator jako nowy proces (wymagane uprawnienia administratora).
        /// </summary>
        private static void LaunchInstaller(string filePath, Action<string> progress)
        {
            var psi = new ProcessStartInfo(filePath)
            {
                UseShellExecute = true,
                Verb = "runas",          // UAC prompt → uprawnienia administratora
                Arguments = "/SILENT"    // cichy tryb instalatora
            };

            progress?.Invoke("Uruchamianie instalatora (uprawnienia administratora wymagane)…");
            Process.Start(psi);
        }
    }
}
