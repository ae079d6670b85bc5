/*
 * The main window and the way a report reaches the browser. "Test" runs the server diagnosis in
 * a helper process through Worker.Run, saves the dossier as a new HTML report and hands its path
 * to openReport; a link opens it again and "Rapport bewaren als…" copies it. ReportBrowser starts
 * the default browser's program itself with the report as one quoted argument, so the .html
 * association is never used.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalvaVia
{
    public sealed class MainForm : Form
    {
        private readonly string reportDirectory;
        private readonly Action<string> openReport;
        // Cancelled when the window closes, which stops a running helper process.
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private readonly Button test = new Button { Text = "Test", AutoSize = true };
        private readonly Button save = new Button { Text = "Rapport bewaren als…", AutoSize = true, Visible = false };
        private readonly LinkLabel link = new LinkLabel { Text = "Rapport opnieuw openen", AutoSize = true, Visible = false };
        private string report;

        public MainForm(string reportDirectory, Action<string> openReport)
        {
            this.reportDirectory = reportDirectory;
            this.openReport = openReport;
            Text = "CalvaVia";
            ClientSize = new System.Drawing.Size(520, 200);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
            layout.Controls.Add(new Label { Text = "Klik op Test om na te gaan of deze server in aanmerking komt voor kosteloze Windows Server-systeemsupport. Het rapport wordt bewaard en in de browser geopend.", AutoSize = true, MaximumSize = new System.Drawing.Size(490, 0) });
            layout.Controls.Add(test);
            layout.Controls.Add(link);
            layout.Controls.Add(save);
            Controls.Add(layout);
            test.Click += RunTest;
            link.LinkClicked += (sender, e) => openReport(report);
            save.Click += SaveReport;
        }

        private async void RunTest(object sender, EventArgs e)
        {
            test.Enabled = false;
            try
            {
                var batch = await Task.Run(() => Worker.Run(new Request { Kind = "server" }, closing.Token, 60000));
                if (closing.IsCancellationRequested) return;
                var dossier = new Dossier { ServerReport = batch.ServerReport, Findings = batch.Findings };
                Directory.CreateDirectory(reportDirectory);
                string path = Path.Combine(reportDirectory, "Diagnoserapport " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + ".html");
                File.WriteAllText(path, dossier.Html(), new System.Text.UTF8Encoding(false));
                report = path;
                openReport(report);
                link.Visible = save.Visible = true;
            }
            finally { test.Enabled = true; }
        }

        private void SaveReport(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog { Filter = "HTML-rapport (*.html)|*.html", FileName = Path.GetFileName(report) })
                if (dialog.ShowDialog(this) == DialogResult.OK) Program.CopyReport(report, dialog.FileName);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closing.Cancel();
            base.OnFormClosed(e);
        }
    }

    public static class ReportBrowser
    {
        public static ProcessStartInfo StartInfo(string browser, string report)
        {
            return new ProcessStartInfo { FileName = browser, Arguments = "\"" + report + "\"", UseShellExecute = false };
        }

        /// <summary>
        /// The default browser is the https choice of the user, else the program registered for
        /// http. Without either, a message gives the report's path.
        /// </summary>
        public static void Open(string report)
        {
            string browser = null;
            using (var choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
            {
                string progId = choice == null ? null : choice.GetValue("ProgId") as string;
                if (!string.IsNullOrEmpty(progId)) browser = BrowserProgram(progId + @"\shell\open\command");
            }
            if (browser == null) browser = BrowserProgram(@"http\shell\open\command");
            if (browser == null) { MessageBox.Show("Er is geen standaardbrowser gevonden. Het rapport staat in:\n" + report, "CalvaVia"); return; }
            Process.Start(StartInfo(browser, report)).Dispose();
        }

        // The program is the command's first part, quoted or up to the first space.
        private static string BrowserProgram(string key)
        {
            using (var command = Registry.ClassesRoot.OpenSubKey(key))
            {
                string text = ((command == null ? null : command.GetValue("") as string) ?? "").Trim();
                if (text.Length == 0) return null;
                if (text[0] == '"') { int end = text.IndexOf('"', 1); return end < 0 ? text.Substring(1) : text.Substring(1, end - 1); }
                int space = text.IndexOf(' ');
                return space < 0 ? text : text.Substring(0, space);
            }
        }
    }
}
