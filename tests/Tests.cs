/*
 * Tests of CalvaVia through its own helper process and public API, run by tests/run with the
 * stand-ins set up. Arguments: CalvaVia.exe and the self-check's folder. It first counts the
 * self-check's zelfcontrole.txt, then runs its own tests, and ends with the line
 * "N passed, N failed, N skipped". "--open <report>" is the child process of the browser test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace CalvaVia
{
    /// <summary>
    /// Runs CalvaVia's checks end to end. Main first tallies the entries of the self-check's
    /// zelfcontrole.txt, then runs each test through the run delegate, which counts a pass when the
    /// action returns and a failure when it throws. Worker tests write a Request as JSON, start
    /// CalvaVia.exe with --worker as a separate process and read back the Batch it writes,
    /// sometimes with a changed WMI_DATA file or with a copied exe whose config points the catalog
    /// at an unused local port. Dossier and Evidence tests call the API directly. The browser test
    /// starts this assembly again with --open under a registry folder that the test builds itself.
    /// </summary>
    internal static class Tests
    {
        /// <summary>
        /// exe is the full path of the CalvaVia.exe under test and work is the tests folder inside
        /// the self-check folder; Main sets both before any test uses them.
        /// </summary>
        private static string exe, work;

        /// <summary>
        /// Throwing lets the run delegate count the test as failed and print this message with the
        /// exception.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        // Runs CalvaVia.exe --worker as Worker.Run does and reads back its Batch.
        private static Batch RunWorker(string program, Request request, string variable = null, string value = null)
        {
            // A fresh GUID name per call keeps the request files of separate calls apart; the
            // result is written next to the request with the .resultaat suffix.
            string input = Path.Combine(work, Guid.NewGuid().ToString("N") + ".json"), output = input + ".resultaat";
            Dossier.WriteJson(input, request);
            // Both paths are quoted, so a work folder with spaces still arrives as one argument
            // each.
            var info = new ProcessStartInfo(program, "--worker \"" + input + "\" \"" + output + "\"") { UseShellExecute = false };
            // Only this child's environment changes; the test process keeps its own WMI_DATA.
            if (variable != null) info.EnvironmentVariables[variable] = value;
            using (var process = Process.Start(info))
            {
                // A child that runs past 60 seconds or exits non-zero fails the test before the
                // result file is read.
                Require(process.WaitForExit(60000) && process.ExitCode == 0, "Het testproces is niet goed beëindigd.");
            }
            return Dossier.Serializer().Deserialize<Batch>(File.ReadAllText(output));
        }

        /// <summary>
        /// Single throws when a check name is missing or appears twice, so a wrong set of rows also
        /// fails the test.
        /// </summary>
        private static string State(ServerReport report, string check) { return report.Checks.Single(c => c.Check == check).State; }

        private static int Main(string[] args)
        {
            // Child mode of the browser test: it only opens the report and exits with 0.
            if (args[0] == "--open") { ReportBrowser.Open(args[1]); return 0; }
            exe = Path.GetFullPath(args[0]);
            work = Directory.CreateDirectory(Path.Combine(args[1], "tests")).FullName;
            int passed = 0, failed = 0, skipped = 0;
            // Each self-check entry starts with "OK: " or "FOUT: " and may run over several lines.
            // Mono has no COM and no OleDb, so there the Jet entry fails with NotImplementedException.
            foreach (Match entry in Regex.Matches(File.ReadAllText(Path.Combine(args[1], "zelfcontrole.txt")), @"^(OK|FOUT): .*?(?=^(?:OK|FOUT): |\z)", RegexOptions.Multiline | RegexOptions.Singleline))
            {
                // An OK entry counts as passed. A FOUT entry is skipped only when it is the
                // Jet-MDB entry on Unix with one of the two named messages; for example, "FOUT:
                // Jet-MDB … OleDb is not implemented" is skipped on Linux but counts as failed on
                // Windows.
                if (entry.Groups[1].Value == "OK") passed++;
                else if (entry.Value.StartsWith("FOUT: Jet-MDB") && Environment.OSVersion.Platform == PlatformID.Unix &&
                    (entry.Value.Contains("Unmanaged activation is not supported") || entry.Value.Contains("OleDb is not implemented"))) skipped++;
                else failed++;
            }
            // Catching here means one failing test does not stop the rest, and each result line
            // uses the same OK:/FOUT: prefixes as the self-check file.
            Action<string, Action> run = (name, action) =>
            {
                try { action(); passed++; Console.WriteLine("OK: " + name); }
                catch (Exception exception) { failed++; Console.WriteLine("FOUT: " + name + " — " + exception); }
            };

            // With the default WMI_DATA the sample is a physical server, so hardware must be
            // proven from the catalog, virtualization must be not applicable, and the processor
            // must be proven.
            run("Worker: serverdiagnose op de voorbeeldserver", () =>
            {
                var batch = RunWorker(exe, new Request { Kind = "server" });
                var report = batch.ServerReport;
                Require(State(report, "Hardwarecertificering") == "Aangetoond" && State(report, "Virtualisatievalidatie") == "Niet van toepassing" && State(report, "Processorvereisten") == "Aangetoond",
                    "De voorbeeldserver is niet uit de catalogus beoordeeld: " + string.Join("; ", report.Checks.Select(c => c.Check + ": " + c.State + " " + c.Details)));
                Require(report.Verdict().StartsWith("Deze server komt in aanmerking") && report.Model == "PowerEdge R750", "Verkeerde uitslag voor de voorbeeldserver.");
                // Administrative shares such as ADMIN$ must stay out of the inventory.
                Require(batch.Findings.Any(f => f.Area == "Printers" && f.Name == "Magazijn-Laser") && batch.Findings.Any(f => f.Area == "Shares" && f.Name == "Data")
                    && !batch.Findings.Any(f => f.Name == "ADMIN$"), "De inventarisatie mist printers of shares of toont beheershares.");
            });
            run("Worker: virtuele Proxmox-server zonder validatie is rood en toont het CPU-profiel van de gast", () =>
            {
                // The first replacement swaps the sample's manufacturer and model for a QEMU
                // identity, and the second gives firmware text containing "+pve", which GuestKind
                // maps to Proxmox VE. Both search strings must occur exactly as written in the
                // WMI_DATA file; otherwise nothing changes and the guest expectations fail.
                string sample = File.ReadAllText(Environment.GetEnvironmentVariable("WMI_DATA"))
                    .Replace("\"Dell Inc.\", \"Model\": \"PowerEdge R750\"", "\"QEMU\", \"Model\": \"Standard PC (Q35 + ICH9, 2009)\"").Replace("\"1.13.2\"", "\"pc-q35-8.1+pve2\"");
                string file = Path.Combine(work, "wmi-proxmox.json");
                File.WriteAllText(file, sample);
                var report = RunWorker(exe, new Request { Kind = "server" }, "WMI_DATA", file).ServerReport;
                // Proxmox is the only platform that is looked up, and when it is absent the result
                // is "Voldoet niet". That fail wins over the unknown host rows, so OutcomeClass
                // must be fail.
                Require(report.Environment == "Proxmox VE" && State(report, "Virtualisatievalidatie") == "Voldoet niet" && State(report, "Hardwarecertificering") == "Niet vast te stellen"
                    && State(report, "Fysieke CPU van de host") == "Niet vastgesteld" && State(report, "CPU-profiel dat Windows ziet") == "Informatie" && report.OutcomeClass() == "fail",
                    "De VM is niet als gast beoordeeld: " + string.Join("; ", report.Checks.Select(c => c.Check + ": " + c.State)));
            });
            run("Onbereikbare catalogus geeft geen goedkeuring en geen afwijking", () =>
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                // Port 0 lets the system pick a free port, and stopping the listener right away
                // leaves nothing listening on it.
                listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
                // The exe is copied because its settings come from the exe path plus ".config", so
                // this copy alone sees the rewritten CatalogUrl.
                string offline = Path.Combine(Directory.CreateDirectory(Path.Combine(work, "offline")).FullName, "CalvaVia.exe");
                File.Copy(exe, offline, true);
                File.WriteAllText(offline + ".config", Regex.Replace(File.ReadAllText(exe + ".config"), "key=\"CatalogUrl\" value=\"[^\"]*\"", "key=\"CatalogUrl\" value=\"http://127.0.0.1:" + port + "\""));
                var report = RunWorker(offline, new Request { Kind = "server" }).ServerReport;
                // An unreachable catalog makes hardware undetermined and the processor row
                // unproven. With no fail row and some unknown rows, Verdict takes its default
                // branch.
                Require(State(report, "Hardwarecertificering") == "Niet vast te stellen" && report.Checks.Single(c => c.Check == "Hardwarecertificering").Details.Contains("kon niet worden geraadpleegd")
                    && State(report, "Processorvereisten") == "Niet vastgesteld" && report.Verdict().StartsWith("Kosteloze systeemsupport niet vastgesteld"),
                    "Zonder catalogus is een oordeel geveld: " + string.Join("; ", report.Checks.Select(c => c.Check + ": " + c.State)));
            });
            run("Worker: onbekende diagnose en een lock-probe zonder bestand worden als fout gemeld", () =>
            {
                var unknown = RunWorker(exe, new Request { Kind = "onbekend" });
                // An unknown kind must produce exactly one finding, with the kind as its area.
                Require(unknown.Findings.Count == 1 && unknown.Findings[0].Details.Contains("Onbekende diagnose.") && unknown.Findings[0].Area == "onbekend", "Onbekende diagnose niet gemeld.");
                var probe = RunWorker(exe, new Request { Kind = "lock-probe", Path = Path.Combine(work, "ontbreekt.bin") });
                // A missing file must be reported as "Onbekende fout", not as a successful write
                // or a lock.
                Require(probe.ProbeStatus == "Onbekende fout" && probe.Findings.Any(f => f.Name == "Tweede proces"), "Een ontbrekend bestand is als schrijven of blokkade gemeld.");
            });
            run("Dossier: handgeschreven JSON met bewijs laden, beoordelen en tonen", () =>
            {
                string path = Path.Combine(work, "dossier.json");
                // The customer name contains &, so the HTML check below also covers escaping to
                // &amp;. The second entry uses "Niet van toepassing (fysiek)", which
                // EffectiveStatus accepts only because its Type is Virtualisatie.
                File.WriteAllText(path, "{\"FormatVersion\":1,\"Customer\":\"Klant & Zoon\",\"Scope\":\"SRV01\",\"Findings\":[],\"Evidence\":[" +
                    "{\"Type\":\"Hardware\",\"Scope\":\"SRV01\",\"Configuration\":\"PowerEdge R750\",\"WindowsVersion\":\"Windows Server 2022\",\"Decision\":\"Aangetoond\",\"Source\":\"https://example.invalid/r750\",\"Reviewer\":\"J. Jansen\",\"CheckedOn\":\"2026-01-05T10:00:00+01:00\"}," +
                    "{\"Type\":\"Virtualisatie\",\"Scope\":\"SRV01\",\"Configuration\":\"Geen hypervisor\",\"WindowsVersion\":\"Windows Server 2022\",\"Decision\":\"Niet van toepassing (fysiek)\",\"Source\":\"Inspectie ter plaatse\",\"Reviewer\":\"J. Jansen\",\"CheckedOn\":\"2026-01-05T10:05:00+01:00\"}]}");
                var dossier = Dossier.Load(path);
                string html = dossier.Html();
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport —") && html.Contains("Klant &amp; Zoon") && html.Contains("J. Jansen") && html.Contains("Niet van toepassing (fysiek)"),
                    "Handmatig bewijs is niet als kosteloos aangetoond getoond.");
                // All fields except Type are empty, so this entry's status is "Niet aangetoond —
                // bewijs is onvolledig", and it must pull the overall status down.
                dossier.Evidence.Add(new Evidence { Type = "Software" });
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport niet aangetoond"), "Bewijs van een ander type is genegeerd.");
            });
            run("Dossier.Load weigert een onbekend of onvolledig formaat", () =>
            {
                // The four inputs are an unknown version, a null evidence entry, null findings and
                // a null Checks list. Only InvalidDataException moves on to the next input; a
                // successful load throws below, and any other exception escapes and fails the
                // test.
                foreach (string json in new[] { "{\"FormatVersion\":2}", "{\"Evidence\":[null]}", "{\"Findings\":null}", "{\"ServerReport\":{\"Checks\":null}}" })
                {
                    string path = Path.Combine(work, "ongeldig.json");
                    File.WriteAllText(path, json);
                    try { Dossier.Load(path); }
                    catch (InvalidDataException) { continue; }
                    throw new InvalidOperationException("Geladen: " + json);
                }
            });
            run("Bewijs met onbekende beslissing of ongeldige datum telt niet", () =>
            {
                // Every field is filled and the date parses, so only the decision "Misschien" can
                // reach the default branch.
                var evidence = new Evidence { Type = "Hardware", Scope = "SRV01", Configuration = "R750", WindowsVersion = "Windows Server 2022", Decision = "Misschien", Source = "bron", Reviewer = "J. Jansen", CheckedOn = "2026-01-05T10:00:00+01:00" };
                Require(evidence.EffectiveStatus().StartsWith("Niet aangetoond"), "Onbekende beslissing geaccepteerd.");
                // "gisteren" does not parse as a date-time, which yields the invalid-date status.
                evidence.Decision = "Aangetoond"; evidence.CheckedOn = "gisteren";
                Require(evidence.EffectiveStatus().StartsWith("Niet aangetoond"), "Ongeldige datum geaccepteerd.");
            });
            run("Standaardbrowser uit het register krijgt het rapportpad als één argument", () =>
            {
                // The paths contain spaces, so the test shows that the report reaches the browser
                // as one argument.
                string registry = Path.Combine(work, "register"), browser = Path.Combine(work, "mijn browser.sh"), opened = Path.Combine(work, "geopend.txt");
                string report = Path.Combine(work, "Rapport met spaties.html");
                // The script writes its first argument with printf '%s', which adds no newline, so
                // the comparison below is exact.
                File.WriteAllText(browser, "#!/bin/sh\nprintf '%s' \"$1\" > '" + opened + "'\n");
                Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
                // The registry folder holds only an http command and no https UserChoice, so Open
                // falls back to the http key.
                Directory.CreateDirectory(Path.Combine(registry, "ClassesRoot", "http", "shell", "open", "command"));
                File.WriteAllText(Path.Combine(registry, "ClassesRoot", "http", "shell", "open", "command", "values.xml"),
                    "<values>\n<value name=\"\"\ntype=\"string\">" + WebUtility.HtmlEncode("\"" + browser + "\" -- \"%1\"") + "</value>\n</values>\n");
                var info = new ProcessStartInfo(typeof(Tests).Assembly.Location, "--open \"" + report + "\"") { UseShellExecute = false };
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                using (var process = Process.Start(info)) process.WaitForExit(20000);
                // The browser is started without waiting, so this loop polls for up to 50 × 100 ms
                // = 5 seconds for its output file.
                for (int i = 0; i < 50 && !File.Exists(opened); i++) System.Threading.Thread.Sleep(100);
                Require(File.Exists(opened) && File.ReadAllText(opened) == report, "De browser kreeg het rapport niet als één argument.");
            });

            // The counts include the self-check entries tallied before the tests ran.
            Console.WriteLine(passed + " passed, " + failed + " failed, " + skipped + " skipped");
            // A skipped entry does not change the exit code; any failure makes it 1.
            return failed == 0 ? 0 : 1;
        }
    }
}
