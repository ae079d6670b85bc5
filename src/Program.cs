/*
 * The start. Without arguments it shows the main window, with reports in the user's local
 * application data. "--worker <request.json> <result.json>" is the helper process that Worker.Run
 * starts: it runs one diagnostic and writes its Batch. "--selfcheck <folder>" runs SelfChecks.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CalvaVia
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "--worker")
            {
                var request = Dossier.Serializer().Deserialize<Request>(File.ReadAllText(args[1], System.Text.Encoding.UTF8));
                Dossier.WriteJson(args[2], Diagnostics.Run(request));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--selfcheck") return SelfChecks.Run(args[1]);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaVia", "Rapporten"), ReportBrowser.Open));
            return 0;
        }

        /// <summary>
        /// The copy behind "Rapport bewaren als…". A copy onto the report itself leaves it as it
        /// is; any other target is overwritten.
        /// </summary>
        internal static void CopyReport(string source, string destination)
        {
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)) return;
            File.Copy(source, destination, true);
        }
    }
}
