/*
 * Drives the whole tool through four tabs: pick a profile, connect to SQL Server and pick a
 * database, search documents whose notes hold a KSeF number and write that number back, then
 * review the log. Every handler builds a fresh ConnectionSettings from the current controls and
 * passes it, with the profile's query set from ProfileQueryFactory, to the shared DatabaseService.
 * Search results fill the grid, and each row carries its DocumentRecord in Tag, so the update
 * works from the checked rows alone. All messages go through LogService, whose LineAdded event
 * mirrors them into the log box. Settings persist through Properties.Settings, with the password
 * protected by DPAPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using KorektorKsef4Ins.Models;
using KorektorKsef4Ins.Services;

namespace KorektorKsef4Ins
{
    public class Form1 : Form
    {
        #region Designer fields
        private System.ComponentModel.IContainer components = null;
        private TabControl tabControl;
        private TabPage tabProfile;
        private TabPage tabConnection;
        private TabPage tabDocuments;
        private TabPage tabLog;

        // Profile tab
        private GroupBox grpProfile;
        private RadioButton rbRachmistrzGT;
        private RadioButton rbRewizorGT;
        private RadioButton rbRachmistrzNexo;
        private RadioButton rbRewizorNexo;
        private Label lblProfileInfo;

        // Connection tab
        private Label lblServer;
        private TextBox txtServer;
        private GroupBox grpAuth;
        private RadioButton rbWindowsAuth;
        private RadioButton rbSqlAuth;
        private Label lblLogin;
        private TextBox txtLogin;
        private Label lblPassword;
        private TextBox txtPassword;
        private Button btnTestConnection;
        private Label lblConnectionStatus;
        private Label lblDatabase;
        private ComboBox cmbDatabases;
        private Button btnRefreshDatabases;
        private Button btnSaveSettings;

        // Documents tab
        private Panel pnlSearch;
        private Label lblDateFrom;
        private DateTimePicker dtpFrom;
        private Label lblDateTo;
        private DateTimePicker dtpTo;
        private Button btnSearch;
        private Label lblFoundCount;

        private DataGridView dgvDocuments;
        private Panel pnlActions;
        private Button btnSelectAll;
        private Button btnDeselectAll;
        private Button btnExecuteUpdate;
        private ProgressBar progressBar;
        private Label lblProgress;
        private DataGridViewCheckBoxColumn colSelect;
        private DataGridViewTextBoxColumn colNrDok;
        private DataGridViewTextBoxColumn colDataZdarzen;
        private DataGridViewTextBoxColumn colNazwaKh;
        private DataGridViewTextBoxColumn colNIPKh;
        private DataGridViewTextBoxColumn colKsef;
        private DataGridViewTextBoxColumn colDataNad;
        private DataGridViewTextBoxColumn colUwagi;

        // Log tab
        private Panel pnlLogButtons;
        private Button btnSaveLog;
        private Button btnClearLog;
        private TextBox txtLog;
        private Panel pnlAutoSave;
        private CheckBox chkAutoSaveLog;
        private TextBox txtLogFilePath;
        private Button btnBrowseLog;

        // Navigation
        private Button btnNextTab1;
        private Button btnNextTab2;
        private Button btnNextTab3;

        private Button btnInstrukcja;
        private Panel pnlBottom;
        #endregion

        #region Logic fields
        /// <summary>
        /// A single service instance handles every database call. It keeps no open connection
        /// between calls, because each of its methods opens and disposes its own.
        /// </summary>
        private readonly DatabaseService _db = new DatabaseService();
        /// <summary>
        /// Keeps the full log text in memory. The log box is only a view fed by LineAdded, so
        /// saving writes this buffer and not the box contents.
        /// </summary>
        private readonly LogService _log = new LogService();
        /// <summary>
        /// Each search replaces this list. The update does not read it; it takes records from the
        /// grid rows' Tag instead.
        /// </summary>
        private List<DocumentRecord> _found = new List<DocumentRecord>();
        #endregion

        public Form1()
        {
            // Creates every control and wires all event handlers. Load then fills the controls
            // with the saved settings.
            InitializeComponent();
        }

        #region Form lifecycle

        private void Form1_Load(object sender, EventArgs e)
        {
            // The designer also raises Load, so settings, logging and the update check are skipped
            // at design time.
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
                return;

            // Default search range is the last three months up to today. It is set before saved
            // settings are applied and is not itself persisted.
            dtpFrom.Value = DateTime.Today.AddMonths(-3);
            dtpTo.Value = DateTime.Today;

            // LineAdded may be raised from a thread other than the UI thread, so the handler posts
            // to the UI thread instead of touching txtLog directly. It is subscribed before the
            // first AppendLine so that the startup line reaches the box.
            _log.LineAdded += (s, line) =>
            {
                if (InvokeRequired) BeginInvoke(new Action<string>(AppendLogLine), line);
                else AppendLogLine(line);
            };

            // Loads server, auth, password, database, profile and log options into the controls
            // before anything is logged or searched.
            LoadSettings();
            _log.AppendLine($"Aplikacja uruchomiona. Wersja: {UpdateService.InstalledVersion}");

            // Sprawdzenie aktualizacji w tle (po otwarciu okna).
            CheckForUpdatesAsync();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Auto-saves on close only when the option is on and a path is set. Any save error is
            // swallowed so that closing is never blocked.
            if (chkAutoSaveLog.Checked && !string.IsNullOrWhiteSpace(txtLogFilePath.Text))
            {
                try { _log.SaveToFile(txtLogFilePath.Text); } catch { }
            }
        }

        /// <summary>
        /// This is async void and runs fire-and-forget from Load. Every failure, such as no
        /// network, a bad reply or an unsigned installer, ends in the outer catch and is only
        /// logged.
        /// </summary>
        private async void CheckForUpdatesAsync()
        {
            try
            {
                var svc = new UpdateService();
                var info = await svc.FetchUpdateInfoAsync();
                // Only a strictly higher server version number leads to the prompt. An equal or
                // lower number returns silently.
                if (!info.IsNewerThan(UpdateService.InstalledVersion)) return;

                var r = MessageBox.Show(
                    $"Dostępna jest nowa wersja aplikacji (wersja {info.ServerVersion}).\n\n" +
                    "Czy pobrać i uruchomić instalator aktualizacji?",
                    "Dostępna aktualizacja",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                if (r != DialogResult.Yes) return;

                // Busy mode disables the database buttons and shows the wait cursor while the
                // installer downloads.
                SetBusy(true);
                lblProgress.Text = "Pobieranie aktualizacji…";
                try
                {
                    // Throws if the download fails or the file has no valid signature. In that
                    // case Exit is skipped, the finally resets the UI, and the outer catch logs
                    // the reason.
                    await svc.DownloadAndRunInstallerAsync(info.DownloadUrl);
                    Application.Exit();   // zamknij, by instalator mógł nadpisać pliki
                }
                finally
                {
                    SetBusy(false);
                    lblProgress.Text = "";
                }
            }
            catch (Exception ex)
            {
                _log.AppendLine("Sprawdzanie aktualizacji nieudane: " + ex.Message);
            }
        }

        #endregion

        #region Navigation buttons

        /// <summary>
        /// The indexes follow the order in which InitializeComponent adds the tabs: 1 is
        /// connection, 2 is documents, 3 is log.
        /// </summary>
        private void btnNextTab1_Click(object sender, EventArgs e) => tabControl.SelectedIndex = 1;
        private void btnNextTab2_Click(object sender, EventArgs e) => tabControl.SelectedIndex = 2;
        private void btnNextTab3_Click(object sender, EventArgs e) => tabControl.SelectedIndex = 3;

        #endregion

        #region Instruction & contact buttons

        private void btnInstrukcja_Click(object sender, EventArgs e)
        {
            try
            {
                // The manual is expected at html\index.html under the executable's folder.
                // UseShellExecute opens it with whatever program Windows associates with .html
                // files.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "html", "index.html");
                if (!File.Exists(path))
                {
                    MessageBox.Show(
                        "Nie znaleziono pliku instrukcji:\n" + path,
                        "Brak pliku", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var psi = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie można otworzyć instrukcji:\n" + ex.Message,
                    "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Connection events

        private void rbWindowsAuth_CheckedChanged(object sender, EventArgs e) => UpdateAuthControls();
        private void rbSqlAuth_CheckedChanged(object sender, EventArgs e) => UpdateAuthControls();
        /// <summary>
        /// Login and password can be edited only for SQL authentication. With Windows auth their
        /// values stay in the boxes, but BuildConnectionString leaves them out.
        /// </summary>
        private void UpdateAuthControls()
        {
            bool sql = rbSqlAuth.Checked;
            txtLogin.Enabled = sql;
            txtPassword.Enabled = sql;
        }

        /// <summary>
        /// Listing the databases is itself the connection test, so a successful test also fills the
        /// database combo.
        /// </summary>
        private async void btnTestConnection_Click(object sender, EventArgs e)
        {
            SetBusy(true);
            lblConnectionStatus.Text = "Łączenie…";
            lblConnectionStatus.ForeColor = SystemColors.ControlText;
            try
            {
                var cs = BuildConnectionSettings();
                // GetDatabasesAsync always connects to master, so the test works before any
                // database has been chosen.
                var dbs = await _db.GetDatabasesAsync(cs);
                lblConnectionStatus.Text = $"OK — znaleziono {dbs.Count} baz danych.";
                lblConnectionStatus.ForeColor = Color.Green;

                PopulateDatabaseCombo(dbs);
                _log.AppendLine($"Test połączenia OK: {cs.ServerName} — {dbs.Count} baz.");
            }
            catch (Exception ex)
            {
                lblConnectionStatus.Text = "Błąd: " + ex.Message;
                lblConnectionStatus.ForeColor = Color.Red;
                _log.AppendLine("Test połączenia BŁĄD: " + ex.Message);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Same listing as the test, but failures are shown in a dialog instead of the status
        /// label.
        /// </summary>
        private async void btnRefreshDatabases_Click(object sender, EventArgs e)
        {
            SetBusy(true);
            try
            {
                var cs = BuildConnectionSettings();
                var dbs = await _db.GetDatabasesAsync(cs);
                PopulateDatabaseCombo(dbs);
                _log.AppendLine($"Odświeżono listę baz: {dbs.Count} baz na serwerze {cs.ServerName}.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie można pobrać listy baz:\n" + ex.Message, "Błąd",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.AppendLine("Błąd odświeżania baz: " + ex.Message);
            }
            finally { SetBusy(false); }
        }

        private void btnSaveSettings_Click(object sender, EventArgs e)
        {
            // Saves everything the controls hold, including the profile and the log options, not
            // only the connection fields.
            SaveSettings();
            MessageBox.Show("Ustawienia zostały zapisane.", "Informacja",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _log.AppendLine("Ustawienia zapisane.");
        }

        #endregion

        #region Documents search

        private async void btnSearch_Click(object sender, EventArgs e)
        {
            // Only the combo text is checked. A typed name that is not in the list is accepted and
            // used as the database.
            if (string.IsNullOrWhiteSpace(cmbDatabases.Text))
            {
                MessageBox.Show("Wybierz bazę danych przed wyszukiwaniem.", "Informacja",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetBusy(true);
            lblFoundCount.Text = "Szukam…";
            // Old results are cleared before the query runs, so a failed search leaves an empty
            // grid and the update button disabled.
            dgvDocuments.Rows.Clear();
            _found.Clear();
            btnExecuteUpdate.Enabled = false;

            try
            {
                var cs = BuildConnectionSettings();
                // Throws NotSupportedException for the nexo profiles, which the catch below
                // reports to the user.
                var queries = ProfileQueryFactory.Create(cs.Profile);
                // Only the date part is used. DatabaseService turns the range into a day count for
                // the query.
                var dateFrom = dtpFrom.Value.Date;
                var dateTo = dtpTo.Value.Date;

                _log.AppendLine($"Szukam dokumentów [{dateFrom:yyyy-MM-dd} — {dateTo:yyyy-MM-dd}] " +
                               $"profil: {queries.ProfileDisplayName}, baza: {cs.DatabaseName}");

                // Returns documents whose parsed number differs from DOK_EOrNumerKsef, plus
                // documents whose number could not be parsed. PopulateGrid highlights the latter.
                _found = await _db.SearchDocumentsAsync(cs, queries, dateFrom, dateTo);
                PopulateGrid(_found);

                lblFoundCount.Text = _found.Count > 0
                    ? $"Znaleziono {_found.Count} dokumentów do korekty."
                    : "Brak dokumentów wymagających korekty.";
                _log.AppendLine($"Wynik wyszukiwania: {_found.Count} dokumentów.");
            }
            catch (Exception ex)
            {
                lblFoundCount.Text = "Błąd wyszukiwania.";
                MessageBox.Show("Błąd podczas wyszukiwania:\n" + ex.Message, "Błąd",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.AppendLine("Błąd wyszukiwania: " + ex.Message);
            }
            finally { SetBusy(false); }
        }

        private void btnSelectAll_Click(object sender, EventArgs e) => SetAllChecked(true);
        private void btnDeselectAll_Click(object sender, EventArgs e) => SetAllChecked(false);

        /// <summary>
        /// Writes each checkbox value directly, then commits any pending edit so a cell being
        /// edited does not keep its old value. The final UpdateExecuteButton call sets the button
        /// state even when the grid is empty.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            foreach (DataGridViewRow row in dgvDocuments.Rows)
                row.Cells["colSelect"].Value = value;
            dgvDocuments.CommitEdit(DataGridViewDataErrorContexts.Commit);
            UpdateExecuteButton();
        }

        /// <summary>
        /// A checkbox click leaves the cell dirty until focus moves. Committing here makes
        /// CellValueChanged fire at once, so the update button follows each click.
        /// </summary>
        private void dgvDocuments_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (dgvDocuments.IsCurrentCellDirty)
                dgvDocuments.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void dgvDocuments_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex >= 0 excludes clicks on the column header.
            if (e.ColumnIndex == dgvDocuments.Columns["colSelect"].Index && e.RowIndex >= 0)
                dgvDocuments.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void dgvDocuments_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Only changes in the select column can change whether the update button is enabled.
            if (e.ColumnIndex == dgvDocuments.Columns["colSelect"].Index)
                UpdateExecuteButton();
        }

        #endregion

        #region Update execution

        private async void btnExecuteUpdate_Click(object sender, EventArgs e)
        {
            // The selection comes from the checked rows' Tag, not from _found.
            var selected = GetSelectedDocuments();
            if (selected.Count == 0)
            {
                MessageBox.Show("Nie zaznaczono żadnych dokumentów.", "Informacja",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Rows without a parsed number cannot be written. They are dropped here after a
            // warning, and if none remain the method returns without asking to confirm.
            var unparsed = selected.Where(d => string.IsNullOrEmpty(d.ParsedKsefNumber)).ToList();
            if (unparsed.Count > 0)
            {
                MessageBox.Show(
                    $"{unparsed.Count} z zaznaczonych dokumentów nie ma poprawnie wykrytego numeru KSeF.\n" +
                    "Zostaną one pominięte lub proszę odznacz je ręcznie.",
                    "Ostrzeżenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                selected = selected.Where(d => !string.IsNullOrEmpty(d.ParsedKsefNumber)).ToList();
                if (selected.Count == 0) return;
            }

            var confirmMsg =
                $"Zaktualizować {selected.Count} dokumentów?\n\n" +
                "WAŻNE — przed kontynuowaniem upewnij się, że:\n" +
                "  • program Rachmistrz / Rewizor jest zamknięty na WSZYSTKICH stanowiskach,\n" +
                "  • wykonana została kopia bezpieczeństwa bazy danych.\n\n" +
                "Operacja zostanie wykonana jako JEDNA TRANSAKCJA.\nW razie błędu — całkowity ROLLBACK.";

            // Any answer other than Yes cancels before a connection is opened, so nothing is
            // written.
            var result = MessageBox.Show(confirmMsg, "Potwierdzenie aktualizacji",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;

            SetBusy(true);
            progressBar.Value = 0;
            // One progress step per document. The maximum equals the number of documents passed to
            // the service.
            progressBar.Maximum = selected.Count;
            lblProgress.Text = "Aktualizacja…";

            int progressCount = 0;
            // Progress<T> runs this callback on the UI thread captured here, so it can update
            // controls. Every report, success or error, advances the count, capped at
            // selected.Count. With 3 documents the label shows 1/3, then 2/3, then Gotowe on the
            // third report.
            var progress = new Progress<string>(msg =>
            {
                _log.AppendLine(msg);
                if (progressCount < selected.Count)
                {
                    progressCount++;
                    progressBar.Value = Math.Min(progressCount, progressBar.Maximum);
                }
                lblProgress.Text = progressCount < selected.Count
                    ? $"{progressCount}/{selected.Count}"
                    : "Gotowe";
            });

            try
            {
                var cs = BuildConnectionSettings();
                var queries = ProfileQueryFactory.Create(cs.Profile);
                // All documents go into one transaction. On any error the service rethrows without
                // committing, and the catch below runs.
                int updated = await _db.ExecuteUpdatesAsync(cs, queries, selected, progress);

                // Switching to the log tab shows the per-document lines reported during the run.
                tabControl.SelectedTab = tabLog;
                MessageBox.Show($"Zaktualizowano {updated} dokumentów.", "Sukces",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Auto-saves after a successful run. A save error is logged instead of being
                // reported as a failure of the update, which is already committed.
                if (chkAutoSaveLog.Checked && !string.IsNullOrWhiteSpace(txtLogFilePath.Text))
                {
                    try { _log.SaveToFile(txtLogFilePath.Text); }
                    catch (Exception ex) { _log.AppendLine("Błąd zapisu logu: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                tabControl.SelectedTab = tabLog;
                MessageBox.Show(
                    "Błąd podczas aktualizacji:\n" + ex.Message + "\n\nTransakcja wycofana — żaden rekord nie zmieniony.",
                    "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // SetBusy(false) re-enables the update button only if some row is still checked.
                SetBusy(false);
                lblProgress.Text = "";
            }
        }

        #endregion

        #region Log actions

        private void btnSaveLog_Click(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog
            {
                Title = "Zapisz log",
                Filter = "Plik tekstowy (*.txt)|*.txt|Wszystkie pliki (*.*)|*.*",
                DefaultExt = "txt",
                FileName = "korektor_ksef_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"
            })
            {
                // The dialog starts in the auto-save file's folder when a path is set, and uses
                // the default folder otherwise.
                dlg.InitialDirectory = txtLogFilePath.Text.Length > 0
                    ? Path.GetDirectoryName(txtLogFilePath.Text) : "";
                if (dlg.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // The confirmation line is appended after saving, so it is not in the file
                    // that was just written.
                    _log.SaveToFile(dlg.FileName);
                    _log.AppendLine("Log zapisany do: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Błąd zapisu pliku:\n" + ex.Message, "Błąd",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void btnClearLog_Click(object sender, EventArgs e)
        {
            // The buffer and the box are separate copies of the log, so both must be cleared for a
            // later save to start empty.
            _log.Clear();
            txtLog.Clear();
        }

        private void chkAutoSaveLog_CheckedChanged(object sender, EventArgs e)
        {
            // The path box and browse button can be edited only while auto-save is on.
            // LoadSettings calls this handler directly to apply the saved state.
            txtLogFilePath.Enabled = chkAutoSaveLog.Checked;
            btnBrowseLog.Enabled = chkAutoSaveLog.Checked;
        }

        private void btnBrowseLog_Click(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog
            {
                Title = "Wybierz plik logu",
                Filter = "Plik tekstowy (*.txt)|*.txt|Wszystkie pliki (*.*)|*.*",
                DefaultExt = "txt",
                FileName = string.IsNullOrWhiteSpace(txtLogFilePath.Text)
                    ? "korektor_ksef_" + DateTime.Today.ToString("yyyyMMdd") + ".txt"
                    : Path.GetFileName(txtLogFilePath.Text)
            })
            {
                // Only records the chosen path. Nothing is written until auto-save runs on close
                // or after an update.
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtLogFilePath.Text = dlg.FileName;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Built fresh on every call, so each operation uses the controls' current values. Server,
        /// login and database are trimmed; the password is passed exactly as typed.
        /// </summary>
        private ConnectionSettings BuildConnectionSettings() => new ConnectionSettings
        {
            ServerName = txtServer.Text.Trim(),
            UseWindowsAuth = rbWindowsAuth.Checked,
            Login = txtLogin.Text.Trim(),
            Password = txtPassword.Text,
            DatabaseName = cmbDatabases.Text.Trim(),
            Profile = GetSelectedProfile()
        };

        private ProfileType GetSelectedProfile()
        {
            if (rbRewizorGT.Checked)        return ProfileType.RewizorGT;
            if (rbRachmistrzNexo.Checked)   return ProfileType.RachmistrzNexo;
            if (rbRewizorNexo.Checked)      return ProfileType.RewizorNexo;
            // RachmistrzGT is the fallback when none of the other three radios is checked.
            return ProfileType.RachmistrzGT;
        }

        private void PopulateDatabaseCombo(List<string> databases)
        {
            // The item list is replaced with the new names, while the database name already typed
            // or loaded from settings is kept in the combo text.
            var prev = cmbDatabases.Text;
            cmbDatabases.Items.Clear();
            foreach (var d in databases) cmbDatabases.Items.Add(d);
            if (!string.IsNullOrEmpty(prev) && databases.Contains(prev)) cmbDatabases.Text = prev;
            else if (databases.Count > 0) cmbDatabases.Text = prev; // pozostaw wpisaną wartość
        }

        private void PopulateGrid(List<DocumentRecord> records)
        {
            dgvDocuments.Rows.Clear();
            foreach (var d in records)
            {
                // The values must follow the column order: colSelect, colNrDok, colDataZdarzen,
                // colNazwaKh, colNIPKh, colKsef, colDataNad, colUwagi. Every row starts checked,
                // including rows without a parsed number.
                int idx = dgvDocuments.Rows.Add(
                    true,
                    d.NrDokumentu,
                    d.DataZdarzenia.ToString("yyyy-MM-dd"),
                    d.NazwaKh,
                    d.NIPKh,
                    d.ParsedKsefNumber ?? "(nie wykryto)",
                    d.ParsedDataNadania?.ToString("yyyy-MM-dd") ?? "",
                    Truncate(d.KolUwagi, 60));
                // Tag links the row to its record, and GetSelectedDocuments reads it back.
                dgvDocuments.Rows[idx].Tag = d;
                // The full notes go into a tooltip because the cell shows at most 60 characters of
                // them.
                dgvDocuments.Rows[idx].Cells["colUwagi"].ToolTipText = d.KolUwagi ?? "";
                // Rows without a parsed number are tinted so the user can see and uncheck them.
                // The update handler drops them anyway.
                if (string.IsNullOrEmpty(d.ParsedKsefNumber))
                {
                    dgvDocuments.Rows[idx].DefaultCellStyle.BackColor = Color.MistyRose;
                    dgvDocuments.Rows[idx].DefaultCellStyle.ForeColor = Color.DarkRed;
                }
            }
            // Rows start checked, so after a non-empty search the update button becomes enabled.
            UpdateExecuteButton();
        }

        private List<DocumentRecord> GetSelectedDocuments()
        {
            var result = new List<DocumentRecord>();
            for (int i = 0; i < dgvDocuments.Rows.Count; i++)
            {
                var cell = dgvDocuments.Rows[i].Cells["colSelect"].Value;
                // A value that is not a true bool, such as null, counts as unchecked.
                bool selected = cell is bool b && b;
                if (selected && dgvDocuments.Rows[i].Tag is DocumentRecord record)
                    result.Add(record);
            }
            return result;
        }

        private void UpdateExecuteButton()
        {
            btnExecuteUpdate.Enabled = dgvDocuments.Rows.Cast<DataGridViewRow>()
                .Any(r => r.Cells["colSelect"].Value is bool b && b);
        }

        private void AppendLogLine(string line)
        {
            txtLog.AppendText(line + Environment.NewLine);
            // Moving the caret to the end and scrolling to it keeps the newest line visible.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        private void SetBusy(bool busy)
        {
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            btnTestConnection.Enabled = !busy;
            btnRefreshDatabases.Enabled = !busy;
            btnSaveSettings.Enabled = !busy;
            btnSearch.Enabled = !busy;
            // The update button also needs a checked row, so leaving busy mode never enables it
            // over an empty selection.
            btnExecuteUpdate.Enabled = !busy && dgvDocuments.Rows.Cast<DataGridViewRow>()
                .Any(r => r.Cells["colSelect"].Value is bool bb && bb);
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Keeps the result at max characters including the ellipsis. With max 60, a
            // 100-character text becomes its first 59 characters plus '…'. Null or empty input
            // gives an empty string.
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        #endregion

        #region Settings persistence

        private void LoadSettings()
        {
            var s = Properties.Settings.Default;
            txtServer.Text = s.ServerName ?? "";
            rbWindowsAuth.Checked = s.UseWindowsAuth;
            rbSqlAuth.Checked = !s.UseWindowsAuth;
            txtLogin.Text = s.LoginName ?? "";
            // A stored password that cannot be decrypted, for example one saved under another
            // Windows account, comes back as an empty string.
            txtPassword.Text = DecryptPassword(s.EncryptedPassword);
            cmbDatabases.Text = s.LastDatabase ?? "";
            chkAutoSaveLog.Checked = s.LogToFile;
            txtLogFilePath.Text = s.LogFilePath ?? "";

            // The stored profile number is clamped to the range 0 to 3 before the cast: 7 becomes
            // 3 and -1 becomes 0.
            SetProfileRadio((ProfileType)Math.Max(0, Math.Min(3, s.LastProfile)));
            // Called explicitly because assigning Checked does not raise CheckedChanged when the
            // value stays the same. Without this call the login boxes might not match the loaded
            // auth mode.
            UpdateAuthControls();
            chkAutoSaveLog_CheckedChanged(null, EventArgs.Empty);
        }

        private void SaveSettings()
        {
            var s = Properties.Settings.Default;
            s.ServerName = txtServer.Text.Trim();
            s.UseWindowsAuth = rbWindowsAuth.Checked;
            s.LoginName = txtLogin.Text.Trim();
            // Stored as DPAPI-protected Base64. An empty password, or a failure to protect it, is
            // stored as an empty string.
            s.EncryptedPassword = EncryptPassword(txtPassword.Text);
            s.LastDatabase = cmbDatabases.Text.Trim();
            // Stored as the enum's integer value, which LoadSettings clamps when reading it back.
            s.LastProfile = (int)GetSelectedProfile();
            s.LogToFile = chkAutoSaveLog.Checked;
            s.LogFilePath = txtLogFilePath.Text.Trim();
            // Without Save, the changed values last only for the current session.
            s.Save();
        }

        private void SetProfileRadio(ProfileType p)
        {
            rbRachmistrzGT.Checked = (p == ProfileType.RachmistrzGT);
            rbRewizorGT.Checked    = (p == ProfileType.RewizorGT);
            rbRachmistrzNexo.Checked = (p == ProfileType.RachmistrzNexo);
            rbRewizorNexo.Checked    = (p == ProfileType.RewizorNexo);
            // If p matches no radio, RachmistrzGT is checked so that exactly one profile is
            // selected.
            if (!rbRachmistrzGT.Checked && !rbRewizorGT.Checked &&
                !rbRachmistrzNexo.Checked && !rbRewizorNexo.Checked)
                rbRachmistrzGT.Checked = true;
        }

        // DPAPI, zakres CurrentUser.
        private static string EncryptPassword(string password)
        {
            // Empty input skips DPAPI entirely. With the CurrentUser scope, only the same Windows
            // user account can decrypt the result.
            if (string.IsNullOrEmpty(password)) return string.Empty;
            try
            {
                var data = Encoding.UTF8.GetBytes(password);
                var enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(enc);
            }
            catch { return string.Empty; }
        }

        private static string DecryptPassword(string encrypted)
        {
            // Both invalid Base64 and data protected under another account end in the catch and
            // yield an empty string.
            if (string.IsNullOrEmpty(encrypted)) return string.Empty;
            try
            {
                var data = Convert.FromBase64String(encrypted);
                var dec = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return string.Empty; }   // po zmianie profilu Windows — re-wprowadź hasło
        }
        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            // components holds no controls added here, so disposing it only releases the
            // container. The controls are disposed through the form's Controls tree by
            // base.Dispose.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        #region Designer layout

        /// <summary>
        /// Creates and positions every control by hand and wires all event handlers. The
        /// SuspendLayout/ResumeLayout and BeginInit/EndInit pairs stop layout from running while
        /// properties are being set.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            tabControl = new TabControl();
            tabProfile = new TabPage();
            tabConnection = new TabPage();
            tabDocuments = new TabPage();
            tabLog = new TabPage();
            grpProfile = new GroupBox();
            rbRachmistrzGT = new RadioButton();
            rbRewizorGT = new RadioButton();
            rbRachmistrzNexo = new RadioButton();
            rbRewizorNexo = new RadioButton();
            lblProfileInfo = new Label();
            lblServer = new Label();
            txtServer = new TextBox();
            grpAuth = new GroupBox();
            rbWindowsAuth = new RadioButton();
            rbSqlAuth = new RadioButton();
            lblLogin = new Label();
            txtLogin = new TextBox();
            lblPassword = new Label();
            txtPassword = new TextBox();
            btnTestConnection = new Button();
            lblConnectionStatus = new Label();
            lblDatabase = new Label();
            cmbDatabases = new ComboBox();
            btnRefreshDatabases = new Button();
            btnSaveSettings = new Button();
            pnlSearch = new Panel();
            lblDateFrom = new Label();
            dtpFrom = new DateTimePicker();
            lblDateTo = new Label();
            dtpTo = new DateTimePicker();
            btnSearch = new Button();
            lblFoundCount = new Label();
            dgvDocuments = new DataGridView();
            pnlActions = new Panel();
            btnSelectAll = new Button();
            btnDeselectAll = new Button();
            btnExecuteUpdate = new Button();
            progressBar = new ProgressBar();
            lblProgress = new Label();
            colSelect = new DataGridViewCheckBoxColumn();
            colNrDok = new DataGridViewTextBoxColumn();
            colDataZdarzen = new DataGridViewTextBoxColumn();
            colNazwaKh = new DataGridViewTextBoxColumn();
            colNIPKh = new DataGridViewTextBoxColumn();
            colKsef = new DataGridViewTextBoxColumn();
            colDataNad = new DataGridViewTextBoxColumn();
            colUwagi = new DataGridViewTextBoxColumn();
            pnlLogButtons = new Panel();
            btnSaveLog = new Button();
            btnClearLog = new Button();
            txtLog = new TextBox();
            pnlAutoSave = new Panel();
            chkAutoSaveLog = new CheckBox();
            txtLogFilePath = new TextBox();
            btnBrowseLog = new Button();
            btnNextTab1 = new Button();
            btnNextTab2 = new Button();
            btnNextTab3 = new Button();
            btnInstrukcja = new Button();
            pnlBottom = new Panel();

            tabControl.SuspendLayout();
            tabProfile.SuspendLayout();
            tabConnection.SuspendLayout();
            tabDocuments.SuspendLayout();
            tabLog.SuspendLayout();
            grpProfile.SuspendLayout();
            grpAuth.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvDocuments).BeginInit();
            pnlSearch.SuspendLayout();
            pnlBottom.SuspendLayout();
            pnlActions.SuspendLayout();
            pnlLogButtons.SuspendLayout();
            pnlAutoSave.SuspendLayout();
            SuspendLayout();

            // tabControl
            tabControl.Controls.Add(tabProfile);
            tabControl.Controls.Add(tabConnection);
            tabControl.Controls.Add(tabDocuments);
            tabControl.Controls.Add(tabLog);
            tabControl.Dock = DockStyle.Fill;
            tabControl.Font = new Font("Segoe UI", 9.5F);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(960, 660);

            // tabProfile
            tabProfile.Controls.Add(grpProfile);
            tabProfile.Controls.Add(lblProfileInfo);
            tabProfile.Controls.Add(btnNextTab1);
            tabProfile.Name = "tabProfile";
            tabProfile.Padding = new Padding(10);
            tabProfile.Text = "1. Profil";
            tabProfile.UseVisualStyleBackColor = true;

            // grpProfile
            grpProfile.Controls.Add(rbRachmistrzGT);
            grpProfile.Controls.Add(rbRewizorGT);
            grpProfile.Controls.Add(rbRachmistrzNexo);
            grpProfile.Controls.Add(rbRewizorNexo);
            grpProfile.Location = new Point(20, 20);
            grpProfile.Name = "grpProfile";
            grpProfile.Size = new Size(380, 165);
            grpProfile.Text = "Wybierz profil programu księgowego";
            grpProfile.Font = new Font("Segoe UI", 9.5F);

            // rbRachmistrzGT
            rbRachmistrzGT.Location = new Point(20, 30);
            rbRachmistrzGT.Name = "rbRachmistrzGT";
            rbRachmistrzGT.Size = new Size(300, 24);
            rbRachmistrzGT.Text = "Rachmistrz GT";
            rbRachmistrzGT.Checked = true;
            rbRachmistrzGT.Font = new Font("Segoe UI", 10F);

            // rbRewizorGT
            rbRewizorGT.Location = new Point(20, 60);
            rbRewizorGT.Name = "rbRewizorGT";
            rbRewizorGT.Size = new Size(300, 24);
            rbRewizorGT.Text = "Rewizor GT";
            rbRewizorGT.Font = new Font("Segoe UI", 10F);

            // rbRachmistrzNexo
            rbRachmistrzNexo.Location = new Point(20, 90);
            rbRachmistrzNexo.Name = "rbRachmistrzNexo";
            rbRachmistrzNexo.Size = new Size(300, 24);
            rbRachmistrzNexo.Text = "Rachmistrz nexo (niedostępny)";
            rbRachmistrzNexo.Font = new Font("Segoe UI", 10F);
            rbRachmistrzNexo.Enabled = false;

            // rbRewizorNexo
            rbRewizorNexo.Location = new Point(20, 120);
            rbRewizorNexo.Name = "rbRewizorNexo";
            rbRewizorNexo.Size = new Size(300, 24);
            rbRewizorNexo.Text = "Rewizor nexo (niedostępny)";
            rbRewizorNexo.Font = new Font("Segoe UI", 10F);
            rbRewizorNexo.Enabled = false;

            // lblProfileInfo
            lblProfileInfo.Location = new Point(20, 200);
            lblProfileInfo.Name = "lblProfileInfo";
            lblProfileInfo.Size = new Size(700, 130);
            lblProfileInfo.Font = new Font("Segoe UI", 9F);
            lblProfileInfo.ForeColor = SystemColors.GrayText;
            lblProfileInfo.Text =
                "Wybierz profil odpowiadający programowi księgowemu, z którym chcesz pracować.\r\n\r\n" +
                "Każdy profil używa dedykowanego zestawu zapytań SQL.\r\n\r\n" +
                "Obsługiwane profile: Rachmistrz GT, Rewizor GT.\r\n" +
                "Profile nexo (Rachmistrz nexo, Rewizor nexo) są niedostępne — zostaną udostępnione w późniejszej wersji.";

            // pnlBottom
            pnlBottom.Controls.Add(btnInstrukcja);
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Height = 44;
            pnlBottom.Name = "pnlBottom";

            // btnInstrukcja
            btnInstrukcja.Location = new Point(10, 7);
            btnInstrukcja.Name = "btnInstrukcja";
            btnInstrukcja.Size = new Size(120, 30);
            btnInstrukcja.Text = "Instrukcja";
            btnInstrukcja.Click += btnInstrukcja_Click;

            // btnNextTab1
            btnNextTab1.Location = new Point(800, 195);
            btnNextTab1.Name = "btnNextTab1";
            btnNextTab1.Size = new Size(120, 32);
            btnNextTab1.Text = "Dalej →";
            btnNextTab1.Click += btnNextTab1_Click;

            // tabConnection
            tabConnection.Controls.Add(lblServer);
            tabConnection.Controls.Add(txtServer);
            tabConnection.Controls.Add(grpAuth);
            tabConnection.Controls.Add(lblLogin);
            tabConnection.Controls.Add(txtLogin);
            tabConnection.Controls.Add(lblPassword);
            tabConnection.Controls.Add(txtPassword);
            tabConnection.Controls.Add(btnTestConnection);
            tabConnection.Controls.Add(lblConnectionStatus);
            tabConnection.Controls.Add(lblDatabase);
            tabConnection.Controls.Add(cmbDatabases);
            tabConnection.Controls.Add(btnRefreshDatabases);
            tabConnection.Controls.Add(btnSaveSettings);
            tabConnection.Controls.Add(btnNextTab2);
            tabConnection.Name = "tabConnection";
            tabConnection.Padding = new Padding(10);
            tabConnection.Text = "2. Połączenie";
            tabConnection.UseVisualStyleBackColor = true;

            // lblServer
            lblServer.Location = new Point(20, 26);
            lblServer.Name = "lblServer";
            lblServer.Size = new Size(115, 22);
            lblServer.Text = "Serwer SQL:";
            lblServer.TextAlign = ContentAlignment.MiddleRight;

            // txtServer
            txtServer.Location = new Point(143, 23);
            txtServer.Name = "txtServer";
            txtServer.Size = new Size(330, 23);

            // grpAuth
            grpAuth.Controls.Add(rbWindowsAuth);
            grpAuth.Controls.Add(rbSqlAuth);
            grpAuth.Location = new Point(20, 58);
            grpAuth.Name = "grpAuth";
            grpAuth.Size = new Size(453, 76);
            grpAuth.Text = "Metoda uwierzytelniania";

            // rbWindowsAuth
            rbWindowsAuth.Location = new Point(15, 22);
            rbWindowsAuth.Name = "rbWindowsAuth";
            rbWindowsAuth.Size = new Size(400, 20);
            rbWindowsAuth.Text = "Uwierzytelnianie Windows (Integrated Security)";
            rbWindowsAuth.Checked = true;
            rbWindowsAuth.CheckedChanged += rbWindowsAuth_CheckedChanged;

            // rbSqlAuth
            rbSqlAuth.Location = new Point(15, 47);
            rbSqlAuth.Name = "rbSqlAuth";
            rbSqlAuth.Size = new Size(400, 20);
            rbSqlAuth.Text = "Uwierzytelnianie SQL Server (Login i hasło)";
            rbSqlAuth.CheckedChanged += rbSqlAuth_CheckedChanged;

            // lblLogin
            lblLogin.Location = new Point(20, 150);
            lblLogin.Name = "lblLogin";
            lblLogin.Size = new Size(115, 23);
            lblLogin.Text = "Login:";
            lblLogin.TextAlign = ContentAlignment.MiddleRight;

            // txtLogin
            txtLogin.Location = new Point(143, 147);
            txtLogin.Name = "txtLogin";
            txtLogin.Size = new Size(220, 23);
            txtLogin.Enabled = false;

            // lblPassword
            lblPassword.Location = new Point(20, 183);
            lblPassword.Name = "lblPassword";
            lblPassword.Size = new Size(115, 23);
            lblPassword.Text = "Hasło:";
            lblPassword.TextAlign = ContentAlignment.MiddleRight;

            // txtPassword
            txtPassword.Location = new Point(143, 180);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new Size(220, 23);
            txtPassword.PasswordChar = '*';
            txtPassword.Enabled = false;

            // btnTestConnection
            btnTestConnection.Location = new Point(143, 220);
            btnTestConnection.Name = "btnTestConnection";
            btnTestConnection.Size = new Size(155, 30);
            btnTestConnection.Text = "Testuj połączenie";
            btnTestConnection.Click += btnTestConnection_Click;

            // lblConnectionStatus
            lblConnectionStatus.Location = new Point(308, 226);
            lblConnectionStatus.Name = "lblConnectionStatus";
            lblConnectionStatus.Size = new Size(400, 22);
            lblConnectionStatus.Text = "";
            lblConnectionStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // lblDatabase
            lblDatabase.Location = new Point(20, 270);
            lblDatabase.Name = "lblDatabase";
            lblDatabase.Size = new Size(115, 23);
            lblDatabase.Text = "Baza danych:";
            lblDatabase.TextAlign = ContentAlignment.MiddleRight;

            // cmbDatabases
            cmbDatabases.Location = new Point(143, 267);
            cmbDatabases.Name = "cmbDatabases";
            cmbDatabases.Size = new Size(300, 23);
            cmbDatabases.DropDownStyle = ComboBoxStyle.DropDown;

            // btnRefreshDatabases
            btnRefreshDatabases.Location = new Point(453, 265);
            btnRefreshDatabases.Name = "btnRefreshDatabases";
            btnRefreshDatabases.Size = new Size(120, 27);
            btnRefreshDatabases.Text = "Odśwież listę";
            btnRefreshDatabases.Click += btnRefreshDatabases_Click;

            // btnSaveSettings
            btnSaveSettings.Location = new Point(143, 315);
            btnSaveSettings.Name = "btnSaveSettings";
            btnSaveSettings.Size = new Size(155, 30);
            btnSaveSettings.Text = "Zapisz ustawienia";
            btnSaveSettings.Click += btnSaveSettings_Click;

            // btnNextTab2
            btnNextTab2.Location = new Point(800, 315);
            btnNextTab2.Name = "btnNextTab2";
            btnNextTab2.Size = new Size(120, 32);
            btnNextTab2.Text = "Dalej →";
            btnNextTab2.Click += btnNextTab2_Click;

            // tabDocuments
            tabDocuments.Controls.Add(dgvDocuments);
            tabDocuments.Controls.Add(pnlActions);
            tabDocuments.Controls.Add(pnlSearch);
            tabDocuments.Name = "tabDocuments";
            tabDocuments.Text = "3. Dokumenty";
            tabDocuments.UseVisualStyleBackColor = true;

            // pnlSearch
            pnlSearch.Controls.Add(lblDateFrom);
            pnlSearch.Controls.Add(dtpFrom);
            pnlSearch.Controls.Add(lblDateTo);
            pnlSearch.Controls.Add(dtpTo);
            pnlSearch.Controls.Add(btnSearch);
            pnlSearch.Controls.Add(lblFoundCount);
            pnlSearch.Dock = DockStyle.Top;
            pnlSearch.Height = 50;
            pnlSearch.Name = "pnlSearch";
            pnlSearch.Padding = new Padding(5);

            // lblDateFrom
            lblDateFrom.Location = new Point(10, 14);
            lblDateFrom.Name = "lblDateFrom";
            lblDateFrom.Size = new Size(27, 22);
            lblDateFrom.Text = "Od:";
            lblDateFrom.TextAlign = ContentAlignment.MiddleRight;

            // dtpFrom
            dtpFrom.Location = new Point(42, 11);
            dtpFrom.Name = "dtpFrom";
            dtpFrom.Size = new Size(130, 23);
            dtpFrom.Format = DateTimePickerFormat.Short;

            // lblDateTo
            lblDateTo.Location = new Point(185, 14);
            lblDateTo.Name = "lblDateTo";
            lblDateTo.Size = new Size(27, 22);
            lblDateTo.Text = "Do:";
            lblDateTo.TextAlign = ContentAlignment.MiddleRight;

            // dtpTo
            dtpTo.Location = new Point(217, 11);
            dtpTo.Name = "dtpTo";
            dtpTo.Size = new Size(130, 23);
            dtpTo.Format = DateTimePickerFormat.Short;

            // btnSearch
            btnSearch.Location = new Point(362, 8);
            btnSearch.Name = "btnSearch";
            btnSearch.Size = new Size(140, 30);
            btnSearch.Text = "Szukaj dokumentów";
            btnSearch.Click += btnSearch_Click;

            // lblFoundCount
            lblFoundCount.Location = new Point(510, 14);
            lblFoundCount.Name = "lblFoundCount";
            lblFoundCount.Size = new Size(380, 22);
            lblFoundCount.Text = "";
            lblFoundCount.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            // pnlActions
            pnlActions.Controls.Add(btnSelectAll);
            pnlActions.Controls.Add(btnDeselectAll);
            pnlActions.Controls.Add(btnExecuteUpdate);
            pnlActions.Controls.Add(progressBar);
            pnlActions.Controls.Add(lblProgress);
            pnlActions.Controls.Add(btnNextTab3);
            pnlActions.Dock = DockStyle.Bottom;
            pnlActions.Height = 55;
            pnlActions.Name = "pnlActions";

            // btnSelectAll
            btnSelectAll.Location = new Point(10, 12);
            btnSelectAll.Name = "btnSelectAll";
            btnSelectAll.Size = new Size(140, 30);
            btnSelectAll.Text = "Zaznacz wszystkie";
            btnSelectAll.Click += btnSelectAll_Click;

            // btnDeselectAll
            btnDeselectAll.Location = new Point(160, 12);
            btnDeselectAll.Name = "btnDeselectAll";
            btnDeselectAll.Size = new Size(140, 30);
            btnDeselectAll.Text = "Odznacz wszystkie";
            btnDeselectAll.Click += btnDeselectAll_Click;

            // btnExecuteUpdate
            btnExecuteUpdate.Location = new Point(315, 12);
            btnExecuteUpdate.Name = "btnExecuteUpdate";
            btnExecuteUpdate.Size = new Size(145, 30);
            btnExecuteUpdate.Text = "Wykonaj korektę";
            btnExecuteUpdate.Enabled = false;
            btnExecuteUpdate.BackColor = Color.FromArgb(144, 238, 144);
            btnExecuteUpdate.Click += btnExecuteUpdate_Click;

            // progressBar
            progressBar.Location = new Point(470, 17);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(265, 20);

            // lblProgress
            lblProgress.Location = new Point(742, 14);
            lblProgress.Name = "lblProgress";
            lblProgress.Size = new Size(118, 22);
            lblProgress.Text = "";

            // btnNextTab3
            btnNextTab3.Location = new Point(866, 12);
            btnNextTab3.Name = "btnNextTab3";
            btnNextTab3.Size = new Size(85, 30);
            btnNextTab3.Text = "Dalej →";
            btnNextTab3.Click += btnNextTab3_Click;

            // dgvDocuments
            dgvDocuments.Dock = DockStyle.Fill;
            dgvDocuments.Name = "dgvDocuments";
            dgvDocuments.AutoGenerateColumns = false;
            dgvDocuments.AllowUserToAddRows = false;
            dgvDocuments.AllowUserToDeleteRows = false;
            dgvDocuments.RowHeadersVisible = false;
            dgvDocuments.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvDocuments.BackgroundColor = SystemColors.Window;
            dgvDocuments.BorderStyle = BorderStyle.None;
            dgvDocuments.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvDocuments.CellContentClick += dgvDocuments_CellContentClick;
            dgvDocuments.CurrentCellDirtyStateChanged += dgvDocuments_CurrentCellDirtyStateChanged;
            dgvDocuments.CellValueChanged += dgvDocuments_CellValueChanged;

            // colSelect
            colSelect.Name = "colSelect";
            colSelect.HeaderText = "Zaznacz";
            colSelect.Width = 62;
            colSelect.ReadOnly = false;

            // colNrDok
            colNrDok.Name = "colNrDok";
            colNrDok.HeaderText = "Nr dokumentu";
            colNrDok.Width = 120;
            colNrDok.ReadOnly = true;

            // colDataZdarzen
            colDataZdarzen.Name = "colDataZdarzen";
            colDataZdarzen.HeaderText = "Data";
            colDataZdarzen.Width = 90;
            colDataZdarzen.ReadOnly = true;

            // colNazwaKh
            colNazwaKh.Name = "colNazwaKh";
            colNazwaKh.HeaderText = "Kontrahent";
            colNazwaKh.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            colNazwaKh.ReadOnly = true;

            // colNIPKh
            colNIPKh.Name = "colNIPKh";
            colNIPKh.HeaderText = "NIP";
            colNIPKh.Width = 108;
            colNIPKh.ReadOnly = true;

            // colKsef
            colKsef.Name = "colKsef";
            colKsef.HeaderText = "Numer KSeF";
            colKsef.Width = 255;
            colKsef.ReadOnly = true;

            // colDataNad
            colDataNad.Name = "colDataNad";
            colDataNad.HeaderText = "Data nadania";
            colDataNad.Width = 95;
            colDataNad.ReadOnly = true;

            // colUwagi
            colUwagi.Name = "colUwagi";
            colUwagi.HeaderText = "Uwagi";
            colUwagi.Width = 150;
            colUwagi.ReadOnly = true;

            dgvDocuments.Columns.AddRange(new DataGridViewColumn[]
            {
                colSelect, colNrDok, colDataZdarzen, colNazwaKh, colNIPKh, colKsef, colDataNad, colUwagi
            });

            // tabLog
            tabLog.Controls.Add(txtLog);
            tabLog.Controls.Add(pnlLogButtons);
            tabLog.Controls.Add(pnlAutoSave);
            tabLog.Name = "tabLog";
            tabLog.Text = "4. Log";
            tabLog.UseVisualStyleBackColor = true;

            // pnlLogButtons
            pnlLogButtons.Controls.Add(btnSaveLog);
            pnlLogButtons.Controls.Add(btnClearLog);
            pnlLogButtons.Dock = DockStyle.Top;
            pnlLogButtons.Height = 46;
            pnlLogButtons.Name = "pnlLogButtons";

            // btnSaveLog
            btnSaveLog.Location = new Point(10, 9);
            btnSaveLog.Name = "btnSaveLog";
            btnSaveLog.Size = new Size(140, 28);
            btnSaveLog.Text = "Zapisz log do pliku";
            btnSaveLog.Click += btnSaveLog_Click;

            // btnClearLog
            btnClearLog.Location = new Point(160, 9);
            btnClearLog.Name = "btnClearLog";
            btnClearLog.Size = new Size(120, 28);
            btnClearLog.Text = "Wyczyść log";
            btnClearLog.Click += btnClearLog_Click;

            // pnlAutoSave
            pnlAutoSave.Controls.Add(chkAutoSaveLog);
            pnlAutoSave.Controls.Add(txtLogFilePath);
            pnlAutoSave.Controls.Add(btnBrowseLog);
            pnlAutoSave.Dock = DockStyle.Bottom;
            pnlAutoSave.Height = 42;
            pnlAutoSave.Name = "pnlAutoSave";

            // chkAutoSaveLog
            chkAutoSaveLog.Location = new Point(10, 11);
            chkAutoSaveLog.Name = "chkAutoSaveLog";
            chkAutoSaveLog.Size = new Size(155, 20);
            chkAutoSaveLog.Text = "Auto-zapis do pliku:";
            chkAutoSaveLog.CheckedChanged += chkAutoSaveLog_CheckedChanged;

            // txtLogFilePath
            txtLogFilePath.Location = new Point(170, 9);
            txtLogFilePath.Name = "txtLogFilePath";
            txtLogFilePath.Size = new Size(500, 23);
            txtLogFilePath.Enabled = false;

            // btnBrowseLog
            btnBrowseLog.Location = new Point(680, 7);
            btnBrowseLog.Name = "btnBrowseLog";
            btnBrowseLog.Size = new Size(32, 27);
            btnBrowseLog.Text = "...";
            btnBrowseLog.Enabled = false;
            btnBrowseLog.Click += btnBrowseLog_Click;

            // txtLog
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Both;
            txtLog.WordWrap = false;
            txtLog.Font = new Font("Consolas", 9F);
            txtLog.BackColor = Color.FromArgb(30, 30, 30);
            txtLog.ForeColor = Color.LightGreen;
            txtLog.Name = "txtLog";

            // Form1
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(960, 660);
            MinimumSize = new Size(820, 640);
            Controls.Add(tabControl);
            Controls.Add(pnlBottom);
            Font = new Font("Segoe UI", 9F);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Korektor KSeF — korekta numerów KSeF w bazach programów księgowych";
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;

            tabControl.ResumeLayout(false);
            tabProfile.ResumeLayout(false);
            tabConnection.ResumeLayout(false);
            tabDocuments.ResumeLayout(false);
            tabLog.ResumeLayout(false);
            grpProfile.ResumeLayout(false);
            grpAuth.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgvDocuments).EndInit();
            pnlSearch.ResumeLayout(false);
            pnlActions.ResumeLayout(false);
            pnlLogButtons.ResumeLayout(false);
            pnlAutoSave.ResumeLayout(false);
            pnlBottom.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
