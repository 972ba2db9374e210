/*
 * Opens Form1 on its own STA thread and reads back its tab titles and log text once it has been
 * shown. It then closes the form and checks both values on the test thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KorektorKsef4Ins.Tests
{
    public class StartTests
    {
        /// <summary>Form1 shown as Program.Main does (under Xvfb); the update check runs in the background.</summary>
        [Fact]
        public void MainWindowOpensWithFourTabsAndTheStartLine()
        {
            string[] tabs = null;
            string log = null;
            Exception error = null;
            // Windows Forms needs an STA thread running its own message loop. Errors are caught
            // into error because an exception thrown on this thread would not fail the test.
            var ui = new Thread(() =>
            {
                try
                {
                    Application.EnableVisualStyles();
                    using (var form = new Form1())
                    {
                        var timer = new System.Windows.Forms.Timer { Interval = 300 };
                        // The timer fires on the UI thread 300 ms after Shown, so the form has had
                        // time to write its start line. Closing the form ends Application.Run and
                        // lets the thread finish.
                        timer.Tick += (s, e) =>
                        {
                            timer.Stop();
                            tabs = form.Controls.OfType<TabControl>().Single().TabPages
                                .Cast<TabPage>().Select(t => t.Text).ToArray();
                            log = form.Controls.Find("txtLog", true).Single().Text;
                            form.Close();
                        };
                        form.Shown += (s, e) => timer.Start();
                        Application.Run(form);
                    }
                }
                catch (Exception ex) { error = ex; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            // The time limit keeps a window that never closes from hanging the test run.
            Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "the window did not open and close in time");
            Assert.Null(error);
            Assert.Equal(new[] { "1. Profil", "2. Połączenie", "3. Dokumenty", "4. Log" }, tabs);
            Assert.Contains("Aplikacja uruchomiona. Wersja: 6", log);
        }
    }
}
