/*
 * Builds a support-eligibility dossier, stores it as JSON, and renders it as a self-contained HTML
 * report. It also runs each diagnostic in a separate helper process. Dossier holds manual
 * Evidence, automated Findings and an optional ServerReport. Load and WriteJson share one
 * serializer configuration, and Html sorts findings into sections through DiagnosticGroup and
 * takes its headline from OverallStatus. Worker.Run writes a Request into a private temporary
 * folder, starts this same executable with a --worker switch, waits with cancellation and a
 * timeout, and reads back a Batch. Every failure path also yields a Batch rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;

namespace CalvaVia
{
    // Shared dossier model. Evidence is human-reviewed proof; findings are automated diagnostics.
    public sealed class Dossier
    {
        /// <summary>
        /// FormatVersion starts at 1 and both lists start empty, so a fresh dossier passes the
        /// checks Load applies. The serializer also uses this constructor, so properties missing
        /// from a file keep these defaults.
        /// </summary>
        public Dossier() { FormatVersion = 1; Evidence = new List<Evidence>(); Findings = new List<Finding>(); }
        /// <summary>
        /// Load rejects any value other than 1, so any change to the stored shape needs a matching
        /// change there.
        /// </summary>
        public int FormatVersion { get; set; }
        public string Customer { get; set; }
        public string Scope { get; set; }
        public string Notes { get; set; }
        public List<Evidence> Evidence { get; set; }
        public List<Finding> Findings { get; set; }
        /// <summary>
        /// When set, this report alone decides the headline and fills the conditions table;
        /// evidence then appears only in the collapsible manual section.
        /// </summary>
        public ServerReport ServerReport { get; set; }
        /// <summary>
        /// Without a ServerReport the rules run in order. Any evidence whose status starts with
        /// "Voldoet niet" gives the paid verdict. The free verdict needs customer and scope text,
        /// at least one Hardware and one Virtualisatie item, no item of any other type, and none
        /// starting with "Niet aangetoond". Example: accepted Hardware and Virtualisatie items with
        /// customer and scope filled give the free verdict; adding a Software item turns it into
        /// "not shown". An empty list fails the Hardware test.
        /// </summary>
        public string OverallStatus()
        {
            if (ServerReport != null) return ServerReport.Verdict();
            // The prefix match is ordinal and so case-sensitive; a status starting with lowercase
            // "voldoet niet" does not trigger the paid verdict.
            if (Evidence.Any(e => e.EffectiveStatus().StartsWith("Voldoet niet", StringComparison.Ordinal)))
                return "Betaalde systeemsupport — afwijking vastgesteld (handmatige beoordeling)";
            if (string.IsNullOrWhiteSpace(Customer) || string.IsNullOrWhiteSpace(Scope) ||
                !Evidence.Any(e => e.Type == "Hardware") || !Evidence.Any(e => e.Type == "Virtualisatie") ||
                Evidence.Any(e => e.Type != "Hardware" && e.Type != "Virtualisatie") ||
                Evidence.Any(e => e.EffectiveStatus().StartsWith("Niet aangetoond", StringComparison.Ordinal)))
                return "Kosteloze systeemsupport niet aangetoond — bewijs ontbreekt of is onvolledig";
            return "Kosteloze systeemsupport — certificering en validatie handmatig aangetoond voor de opgegeven scope";
        }
        /// <summary>
        /// Converts the current UTC instant to the Windows zone "W. Europe Standard Time" and
        /// formats it with invariant culture as date, 'T', 24-hour time and zone offset. The text
        /// therefore looks the same whatever culture the machine uses. FindSystemTimeZoneById
        /// throws if that zone id is not present.
        /// </summary>
        public static string Now() { return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time")).ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// A new instance per call with one shared configuration: JSON text up to 16 × 1024 × 1024
        /// = 16,777,216 characters and nesting up to 50 levels.
        /// </summary>
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 50 }; }
        /// <summary>
        /// Writes UTF-8 without a byte-order mark and overwrites any existing file.
        /// </summary>
        public static void WriteJson(string path, object value) { File.WriteAllText(path, Serializer().Serialize(value), new System.Text.UTF8Encoding(false)); }
        public static Dossier Load(string path)
        {
            var info = new FileInfo(path);
            // Measures the file in bytes before reading it, mirroring the serializer's character
            // limit, so an oversized file is refused unread.
            if (info.Length > 16 * 1024 * 1024) throw new InvalidDataException("Dossier is te groot.");
            var loaded = Serializer().Deserialize<Dossier>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            // Rejects null lists and null entries so Html and OverallStatus can dereference every
            // item without further checks. A ServerReport is optional, but if present it needs a
            // Checks list with no null entries.
            if (loaded == null || loaded.FormatVersion != 1 || loaded.Evidence == null || loaded.Findings == null ||
                loaded.Evidence.Any(e => e == null) || loaded.Findings.Any(f => f == null) ||
                loaded.ServerReport != null && (loaded.ServerReport.Checks == null || loaded.ServerReport.Checks.Any(c => c == null))) throw new InvalidDataException("Onbekend of ongeldig dossierformaat.");
            return loaded;
        }
        // All exported values originate from this user, defective printers or their drivers; never render them as HTML.
        private static string H(string value)
        {
            // Null becomes the empty string, so a missing field renders as nothing rather than
            // failing.
            return System.Net.WebUtility.HtmlEncode(value ?? "");
        }
        /// <summary>
        /// Draws three stacked lamps in the order fail, unknown, pass and marks the one equal to
        /// outcome as lit. Example: "pass" lights the third lamp; an unmatched string leaves all
        /// three dark. "neutral" draws nothing at all.
        /// </summary>
        private static void AppendTrafficLight(System.Text.StringBuilder html, string outcome)
        {
            if (outcome == "neutral")
            {
                return;
            }
            html.Append("<span class='traffic' aria-hidden='true'>");
            foreach (var lamp in new[] { "fail", "unknown", "pass" })
            {
                html.Append("<span class='lamp ").Append(lamp).Append(outcome == lamp ? " lit" : "").Append("'></span>");
            }
            html.Append("</span>");
        }
        /// <summary>
        /// Maps an area case-insensitively, treating null as empty, to one of the section titles
        /// Html iterates. Unrecognised areas land in the system inventory section. "barcodefonts"
        /// maps to an empty title that matches no section, so those findings are not shown in the
        /// report.
        /// </summary>
        private static string DiagnosticGroup(string area)
        {
            switch ((area ?? "").ToLowerInvariant())
            {
                case "printers":
                case "printerdrivers":
                case "print":
                    return "Printers en printerdrivers";
                case "share":
                case "shares":
                case "lock-probe":
                    return "Shares";
                case "jet":
                case "jet-probe":
                    return "Jet op shares";
                case "barcodefonts":
                    return "";
                case "opruimen":
                    return "Opruimen testbestanden";
                default:
                    return "Systeeminventarisatie";
            }
        }
        /// <summary>
        /// Builds one page with inline CSS and no scripts. Every data value goes through H, while
        /// the fixed texts are appended as they are.
        /// </summary>
        public string Html()
        {
            // Expandable technical sections keep the HTML readable on smartphones and tablets.
            var html = new System.Text.StringBuilder();
            html.Append("<!doctype html><html lang='nl'><head><meta charset='utf-8'><meta http-equiv='X-UA-Compatible' content='IE=edge'><meta name='viewport' content='width=device-width, initial-scale=1'><title>Diagnoserapport Windows Server | Quaviria</title><style>");
            html.Append("body{font:15px/1.5 Segoe UI,Arial,sans-serif;max-width:1080px;margin:32px auto;padding:0 20px;color:#000;background:#fff}h1{margin-bottom:4px}p{margin-top:8px}table{border-collapse:collapse;width:100%;margin:12px 0}td,th{border:1px solid #ccc;padding:9px;text-align:left;vertical-align:top;white-space:pre-wrap;overflow-wrap:anywhere}a{color:inherit;text-decoration:underline}details{margin:10px 0;padding:10px 14px;border:1px solid #ccc;border-radius:4px}summary{cursor:pointer;font-weight:600}");
            html.Append(".note{position:relative;border:1px solid #ccc;padding:14px 18px 14px 53px;min-height:59px;font-size:18px}.note p:last-child{margin-bottom:0}");
            // print-color-adjust keeps the lamp colours when the page is printed; without it,
            // browsers may drop the backgrounds.
            html.Append(".traffic{position:absolute;display:block;padding:4px;background:#232427;border-radius:3px;print-color-adjust:exact;-webkit-print-color-adjust:exact}.note .traffic{top:14px;left:18px}.lamp{display:block;width:15px;height:15px;border-radius:50%;background:#55575b}.lamp+.lamp{margin-top:3px}.lamp.fail.lit{background:#e84344}.lamp.unknown.lit{background:#ffa01e}.lamp.pass.lit{background:#3eca6c}");
            html.Append(".check{position:relative;min-height:34px;box-sizing:border-box;padding:6px 0 0 22px;white-space:normal}.check .traffic{top:0;left:0;padding:3px}.check .lamp{width:8px;height:8px}.check .lamp+.lamp{margin-top:2px}@media print{body{margin:0;font-size:10px}thead{display:table-header-group}tr{break-inside:avoid}}");
            html.Append("@media(min-width:650px){.conditions td:first-child{min-width:12rem}.conditions td:nth-child(2){min-width:8rem}}");
            html.Append("</style></head><body><main><h1>Diagnoserapport Windows Server</h1><p>Quaviria-supportcheck voor Visual Enterprise · ").Append(H(ServerReport == null ? Now() : ServerReport.At)).Append("</p>");
            // Without a ServerReport the outcome is "neutral", so the headline box gets no traffic
            // light and no result note.
            string outcome = ServerReport == null ? "neutral" : ServerReport.OutcomeClass();
            html.Append("<div class='note'>");
            AppendTrafficLight(html, outcome);
            html.Append("<div><strong>");
            html.Append(H(OverallStatus())).Append("</strong>");
            string note = ServerReport == null ? "" : ServerReport.ResultNote();
            if (note.Length > 0)
            {
                html.Append("<p>").Append(H(note)).Append("</p>");
            }
            // Only the "unknown" outcome adds the paragraph saying more evidence is needed.
            if (outcome == "unknown")
            {
                html.Append("<p>Voor kosteloze systeemsupport is aanvullend bewijs nodig. Zolang dat ontbreekt, is de behandeling betaald volgens de Quaviria-voorwaarden.</p>");
            }
            html.Append("</div></div>");
            html.Append("<p>Quaviria-voorwaarden vanaf 1 januari 2027. De beoordeling geldt voor het servermodel, de processor, de Windows-versie en de vastgestelde virtualisatielaag.</p>");
            if (ServerReport != null)
            {
                html.Append("<h2>Supportvoorwaarden</h2><p><strong>Computer</strong> ").Append(H(ServerReport.Machine));
                if (!string.IsNullOrWhiteSpace(ServerReport.Model))
                {
                    html.Append("<br><strong>Server</strong> ").Append(H(ServerReport.Manufacturer)).Append(" ").Append(H(ServerReport.Model));
                }
                if (!string.IsNullOrWhiteSpace(ServerReport.Windows))
                {
                    html.Append("<br><strong>Windows</strong> ").Append(H(ServerReport.Windows));
                }
                if (!string.IsNullOrWhiteSpace(ServerReport.Environment))
                {
                    html.Append("<br><strong>Omgeving</strong> ").Append(H(ServerReport.Environment));
                }
                html.Append("</p><p>Groen betekent aangetoond, oranje niet vastgesteld en rood voldoet niet.</p>");
                html.Append("<table class='conditions'><thead><tr><th>Controle</th><th>Resultaat</th><th>Toelichting</th></tr></thead><tbody>");
                // The "Reikwijdte" check is left out of the conditions table.
                foreach (var item in ServerReport.Checks.Where(c => c.Check != "Reikwijdte"))
                {
                    // CheckClass turns the check's state into a lamp outcome. When that outcome is
                    // "unknown", the result column shows the fixed "Niet vastgesteld" instead of
                    // the raw state.
                    string itemOutcome = ServerReport.CheckClass(item.State);
                    html.Append("<tr><td><div class='check'>");
                    AppendTrafficLight(html, itemOutcome);
                    html.Append("<span>").Append(H(item.Check)).Append("</span></div></td><td><strong>").Append(itemOutcome == "unknown" ? "Niet vastgesteld" : H(item.State)).Append("</strong></td><td>").Append(H(item.Details));
                    Uri source;
                    // Only absolute https sources become links; relative values and other schemes
                    // are dropped. The accepted URI is still HTML-encoded inside the attribute.
                    if (Uri.TryCreate(item.Source, UriKind.Absolute, out source) && source.Scheme == Uri.UriSchemeHttps)
                    {
                        html.Append("<br><a href=\"").Append(H(source.AbsoluteUri)).Append("\">Microsoft-bron</a>");
                    }
                    html.Append("</td></tr>");
                }
                html.Append("</tbody></table>");
                html.Append("<p>De cataloguscontrole geldt voor het servermodel. Losse onderdelen en drivers hebben eigen certificering. De scope van dit rapport is de geteste server.</p>");
            }
            else
            {
                // Manual mode shows customer and scope here in place of the conditions table.
                html.Append("<p>").Append(H(Customer)).Append(" · ").Append(H(Scope)).Append("</p>");
            }
            if (Evidence.Count > 0)
            {
                html.Append("<details><summary>Handmatig bewijs uit dossier</summary><table><thead><tr><th>Type / scope</th><th>Configuratie / Windows</th><th>Uitkomst</th><th>Bron</th><th>Beoordelaar / datum</th><th>Onderbouwing</th></tr></thead><tbody>");
                foreach (var e in Evidence)
                {
                    // The "\n" separators appear as line breaks because table cells use
                    // white-space:pre-wrap.
                    html.Append("<tr><td>").Append(H(e.Type)).Append("\n").Append(H(e.Scope));
                    html.Append("</td><td>").Append(H(e.Configuration)).Append("\n").Append(H(e.WindowsVersion));
                    html.Append("</td><td>").Append(H(e.EffectiveStatus())).Append("</td><td>").Append(H(e.Source));
                    html.Append("</td><td>").Append(H(e.Reviewer)).Append("\n").Append(H(e.CheckedOn));
                    html.Append("</td><td>").Append(H(e.Notes)).Append("</td></tr>");
                }
                html.Append("</tbody></table></details>");
            }
            html.Append("<h2>Aanvullende diagnose</h2><p>Open een onderdeel voor de inventarisatie. Fysieke afdrukken en Jet-vergrendeling op een netwerkshare vragen een aparte praktijktest.</p>");
            // Sections appear in this fixed order. The Jet and cleanup sections are skipped when
            // empty; the other three always appear, with a placeholder line if they have no
            // findings.
            foreach (string group in new[] { "Printers en printerdrivers", "Shares", "Systeeminventarisatie", "Jet op shares", "Opruimen testbestanden" })
            {
                // Findings keep their dossier order within each section.
                var items = Findings.Where(f => DiagnosticGroup(f.Area) == group).ToArray();
                if (items.Length == 0 && (group == "Jet op shares" || group == "Opruimen testbestanden")) continue;
                html.Append("<details><summary>").Append(H(group)).Append("</summary>");
                if (items.Length == 0)
                {
                    html.Append("<p>Geen resultaten beschikbaar.</p></details>");
                    continue;
                }
                html.Append("<table><thead><tr><th>Computer / gebruiker / datum</th><th>Onderdeel</th><th>Uitkomst</th><th>Details</th></tr></thead><tbody>");
                foreach (var f in items)
                {
                    html.Append("<tr><td>").Append(H(f.Machine)).Append("\n").Append(H(f.Identity)).Append("\n").Append(H(f.At));
                    html.Append("</td><td>").Append(H(f.Area)).Append(" — ").Append(H(f.Name));
                    html.Append("</td><td>").Append(H(f.Status)).Append("</td><td>").Append(H(f.Details)).Append("</td></tr>");
                }
                html.Append("</tbody></table></details>");
            }
            if (!string.IsNullOrWhiteSpace(Notes))
            {
                html.Append("<h2>Opmerkingen</h2><p style='white-space:pre-wrap'>").Append(H(Notes)).Append("</p>");
            }
            html.Append("</main></body></html>");
            return html.ToString();
        }
    }

    // Worker IPC is JSON only.
    public sealed class Request
    {
        /// <summary>
        /// Run copies Kind into the area of any failure finding it creates, so Kind decides which
        /// report section shows that failure.
        /// </summary>
        public string Kind { get; set; }
        /// <summary>
        /// When not empty, Path is named in the timeout and cancellation message as the place to
        /// look for leftover test files.
        /// </summary>
        public string Path { get; set; }
        public string Value { get; set; }
    }
    public sealed class Batch
    {
        /// <summary>
        /// Both lists start empty; Run treats a result whose Findings or Printers is null as a
        /// failed run.
        /// </summary>
        public Batch() { Findings = new List<Finding>(); Printers = new List<string>(); }
        public List<Finding> Findings { get; set; }
        public List<string> Printers { get; set; }
        public string ProbeStatus { get; set; }
        public ServerReport ServerReport { get; set; }
        /// <summary>
        /// Stamps each finding with the time, machine name and Windows account of the calling
        /// process. In Run's failure paths that is the parent process, not the helper.
        /// </summary>
        public void Add(string area, string name, string status, string details)
        {
            Findings.Add(new Finding { Area = area, Name = name, Status = status, Details = details, At = Dossier.Now(), Machine = Environment.MachineName, Identity = WindowsIdentity.GetCurrent().Name });
        }
    }

    internal static class Worker
    {
        // Each test runs in a cancellable helper process with an explicit timeout.
        internal static Batch Run(Request request, CancellationToken cancellation, int timeoutMilliseconds)
        {
            // A new GUID-named folder under the temp path for each call keeps concurrent runs from
            // sharing request or result files.
            string root = Path.Combine(Path.GetTempPath(), "CalvaVia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string input = Path.Combine(root, "request.json");
            string output = Path.Combine(root, "result.json");
            try
            {
                Dossier.WriteJson(input, request);
                var info = new System.Diagnostics.ProcessStartInfo();
                // The helper is this same assembly, started with --worker and the two file paths.
                // UseShellExecute false starts it directly, without a window.
                info.FileName = typeof(Worker).Assembly.Location;
                info.Arguments = "--worker \"" + input + "\" \"" + output + "\"";
                info.UseShellExecute = false; info.CreateNoWindow = true;
                info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                using (var process = System.Diagnostics.Process.Start(info))
                {
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // Polls every 100 ms, so cancellation or timeout is noticed at most about 100
                    // ms late. For example, a 30000 ms timeout ends the run between 30000 and
                    // roughly 30100 ms.
                    while (!process.WaitForExit(100))
                    {
                        if (cancellation.IsCancellationRequested || stopwatch.ElapsedMilliseconds >= timeoutMilliseconds)
                        {
                            // After Kill, the process gets up to 3 seconds to exit. A one-finding
                            // batch then reports whether the user stopped the run or the time ran
                            // out.
                            process.Kill();
                            process.WaitForExit(3000);
                            var stopped = new Batch();
                            stopped.Add(request.Kind, "Uitvoering", "Nader onderzoek nodig", (cancellation.IsCancellationRequested ? "Afgebroken door gebruiker." : "Time-out; testproces beëindigd.") + (string.IsNullOrEmpty(request.Path) ? "" : " Controleer op achtergebleven testbestanden in: " + request.Path));
                            return stopped;
                        }
                    }
                    // A non-zero exit code or a missing result file throws here; the catch below
                    // turns that into a single failure finding.
                    if (process.ExitCode != 0 || !File.Exists(output)) throw new IOException("Testproces afgebroken zonder geldig resultaat (exitcode " + process.ExitCode + ").");
                    var batch = Dossier.Serializer().Deserialize<Batch>(File.ReadAllText(output, System.Text.Encoding.UTF8));
                    if (batch == null || batch.Findings == null || batch.Printers == null) throw new InvalidDataException("Ongeldig testresultaat.");
                    return batch;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from writing the request or starting the process,
                // becomes a one-finding batch with the exception message as its details.
                var failed = new Batch(); failed.Add(request.Kind, "Uitvoering", "Nader onderzoek nodig", ex.Message); return failed;
            }
            finally
            {
                // Runs on every path. File.Delete ignores missing files. Directory.Delete is not
                // recursive, so the folder stays if the helper left other files in it. IO and
                // access errors are swallowed so they cannot replace the returned batch.
                try { File.Delete(input); File.Delete(output); Directory.Delete(root, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
