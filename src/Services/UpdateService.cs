using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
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
            // A new client for each call. Any non-success status throws at
            // EnsureSuccessStatusCode.
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds);

                var resp = await http.GetAsync(endpoint);
                resp.EnsureSuccessStatusCode();

                var body = await resp.Content.ReadAsStringAsync();
                var json = JsonHelper.Parse(body);
                // int.Parse throws on a non-integer version and the Uri constructor on a relative
                // address; both propagate to the caller.
                return new UpdateInfo
                {
                    ServerVersion = int.Parse(json["WersjaOprogramowania"]),
                    DownloadUrl = new Uri(json["AdresInstalkaPlikuPrgKorektora"], UriKind.Absolute).ToString()
                };
            }
        }

        /// <summary>
        /// Pobiera plik instalatora do <c>%TEMP%\KorektorKsef-Update</c> i — tylko gdy ma ważny
        /// podpis cyfrowy (Authenticode) — uruchamia go jako proces z elewacją UAC.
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

            // A URL ending in '/' yields an empty name, which the default replaces.
            string fileName = ExtractFileName(url);
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "setup_korektor-ksef.exe";

            var tempDir = Path.Combine(Path.GetTempPath(), "KorektorKsef-Update");
            // Creates the folder if it is absent; a file of the same name there is overwritten.
            Directory.CreateDirectory(tempDir);
            var dest = Path.Combine(tempDir, fileName);

            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(DownloadTimeoutSeconds);

                progress?.Invoke("Pobieranie " + url + " …");

                // The whole installer is held in memory before writing, within the 600-second
                // timeout.
                var bytes = await http.GetByteArrayAsync(url);
                File.WriteAllBytes(dest, bytes);

                progress?.Invoke("Pobrano " + bytes.Length + " bajtów → " + dest);
            }

            // A rejected file stays on disk, but nothing runs unless this check passes.
            if (!HasValidSignature(dest))
                throw new Exception("Instalator nie ma ważnego podpisu cyfrowego — nie został uruchomiony: " + dest);

            LaunchInstaller(dest, progress);
            return dest;
        }

        private static string ExtractFileName(string url)
        {
            // Np. /PosNgPortalApi/GtKsefFiles/setup.exe → "setup.exe".
            const string anchor = "GtKsefFiles/";
            // pos > 0, so an anchor at index 0 goes to the fallback.
            // ".../GtKsefFiles/sub/setup.exe" gives "setup.exe".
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
        /// Sprawdza podpis Authenticode pliku przez WinVerifyTrust (łańcuch do zaufanego wystawcy).
        /// Bez ważnego podpisu, lub gdy system nie ma wintrust.dll, zwraca false.
        /// </summary>
        private static bool HasValidSignature(string filePath)
        {
            var fileInfo = new WinTrustFileInfo { FilePath = filePath };
            // File info is marshalled to unmanaged memory because WinTrustData carries only a
            // pointer to it.
            var data = new WinTrustData { File = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo)) };
            Marshal.StructureToPtr(fileInfo, data.File, false);
            try
            {
                // Only a return of 0 counts as valid; any other code means not signed or not
                // trusted.
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data) == 0;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            finally
            {
                // DestroyStructure frees the marshalled FilePath string before the block itself is
                // released.
                Marshal.DestroyStructure(data.File, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(data.File);
            }
        }

        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2.</summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WinTrustData data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            /// <summary>
            /// StructSize is measured from the managed layout and checked by the API, so field
            /// order and types must mirror the native structure.
            /// </summary>
            public int StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            /// <summary>
            /// Same rule: this layout must match the native structure field for field.
            /// </summary>
            public int StructSize = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData, SipClientData;
            public int UiChoice = 2;        // WTD_UI_NONE
            public int RevocationChecks;    // WTD_REVOKE_NONE
            public int UnionChoice = 1;     // WTD_CHOICE_FILE
            public IntPtr File;             // WINTRUST_FILE_INFO*
            public int StateAction;         // WTD_STATEACTION_IGNORE
            public IntPtr StateData, UrlReference;
            public int ProvFlags, UiContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// Uruchamia pobrany instalator jako nowy proces (wymagane uprawnienia administratora).
        /// </summary>
        private static void LaunchInstaller(string filePath, Action<string> progress)
        {
            // The runas verb needs UseShellExecute. If the user declines the UAC prompt,
            // Process.Start throws, and the caller logs it instead of exiting.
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
