/*
 * Runs a fixed series of self-tests and writes a pass/fail log and sample reports into the given
 * directory. The tests cover support-eligibility evaluation, processor checks, evidence rules,
 * report rendering, worker diagnostics and the main window. Run wraps each named test in a local
 * runner that catches any exception, counts it and logs it, so one failing test never stops the
 * ones after it. Tests build in-memory servers, catalog responses and evidence, call ServerCheck,
 * ProcessorCheck, Dossier, Worker, ReportBrowser and MainForm, and assert the outcomes with
 * Require. Many tests change one field of a shared object between assertions and restore it
 * afterwards, so the order of steps inside a test matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CalvaVia
{
    /// <summary>
    /// Static holder: Run is the only entry point, and the two private members are helpers for it.
    /// </summary>
    internal static class SelfChecks
    {
        /// <summary>
        /// Turns a false condition into an InvalidOperationException carrying the Dutch failure
        /// text. The runner in Run catches it and records the test as FOUT.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
        /// <summary>
        /// Builds evidence that should count as valid: every field is filled, Decision is
        /// Aangetoond and CheckedOn is the current time. Each call returns a new object, so a test
        /// can change one piece of evidence without affecting another.
        /// </summary>
        private static Evidence Valid(string type)
        {
            return new Evidence
            {
                Type = type,
                Scope = "TESTSERVER",
                Configuration = "Uitsluitend fictieve zelftestconfiguratie",
                WindowsVersion = "Windows Server test",
                Decision = "Aangetoond",
                Source = "https://example.invalid/testregistratie",
                Reviewer = "ZELFTEST — geen echte beoordeling",
                CheckedOn = Dossier.Now(),
                Notes = "Alleen testgegevens; geen echt certificeringsbewijs."
            };
        }
        /// <summary>
        /// Returns 0 when every test passed and 1 when at least one failed. The directory is
        /// created first because several tests write JSON, HTML and PNG files into it, and the log
        /// goes there at the end.
        /// </summary>
        internal static int Run(string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            // Collects one line per test in execution order, plus a closing remark; written to
            // zelfcontrole.txt at the end.
            var log = new List<string>();
            int failures = 0;
            // Runner shared by all tests. It logs OK after the action returns, or FOUT with the
            // full exception text, and increments the captured failures counter. Because it
            // catches every exception type, a crash inside the tested code counts the same as a
            // failed Require.
            Action<string, Action> run = (name, action) =>
            {
                try { action(); log.Add("OK: " + name); }
                catch (Exception exception) { failures++; log.Add("FOUT: " + name + " — " + exception); }
            };
            // Starts from an exact match, then changes one field per block, expects the result to
            // drop below Aangetoond, and restores the field. Each block therefore differs from the
            // passing case in exactly one respect. The server's manufacturer ends with a full stop
            // and the catalog company name does not, so the first assertion also requires matching
            // to ignore that difference.
            run("Automatische catalogusmatching: exact model, fabrikant, Windows-versie, servercategorie en geldige registratie", () =>
            {
                var server = new ServerSnapshot
                {
                    Machine = "ZELFTEST",
                    Manufacturer = "Dell Inc.",
                    Model = "PowerEdge R750",
                    Windows = "Microsoft Windows Server 2022 Datacenter"
                };
                var product = new CatalogProduct
                {
                    id = "22c4e50c-50de-3879-3a07-33ddd998a89e",
                    name = "PowerEdge R750",
                    companyName = "Dell Inc",
                    type = "Hardware",
                    categories = new List<CatalogCategory> { new CatalogCategory { name = "Servers" } },
                    details = new List<CatalogDetail>
                    {
                        new CatalogDetail
                        {
                            // The catalog version carries no edition, while the server's Windows
                            // string includes one. The first assertion passes only if
                            // server.WindowsKey reduces the full name to this form.
                            osName = "Windows Server 2022",
                            compatText = "Certified for Windows",
                            submissions = new List<CatalogSubmission> { new CatalogSubmission { submissionId = "TEST" } }
                        }
                    }
                };
                var response = new CatalogResponse { list = new List<CatalogProduct> { product }, total = 1 };
                // The same product checked against a different Windows key must not pass, so the
                // version is part of the match and not just the model.
                Require(ServerCheck.MatchHardware(server, response, server.WindowsKey).State == "Aangetoond", "Exacte registratie niet herkend.");
                Require(ServerCheck.MatchHardware(server, response, "Windows Server 2025").State != "Aangetoond", "Verkeerde Windows-versie goedgekeurd.");

                // The catalog name starts with the server's model but is longer, so this proves
                // model matching is exact rather than prefix-based.
                product.name = "PowerEdge R750xs";
                Require(ServerCheck.MatchHardware(server, response, server.WindowsKey).State != "Aangetoond", "Gedeeltelijke modelnaam goedgekeurd.");
                product.name = server.Model;

                product.companyName = "Andere fabrikant";
                Require(ServerCheck.MatchHardware(server, response, server.WindowsKey).State != "Aangetoond", "Andere fabrikant goedgekeurd.");
                product.companyName = "Dell Inc";

                // A deleted catalog entry must be ignored even when every other field matches.
                product.isDeleted = true;
                Require(ServerCheck.MatchHardware(server, response, server.WindowsKey).State != "Aangetoond", "Verwijderde registratie goedgekeurd.");
                product.isDeleted = false;

                // A matching model listed under a non-server category must not certify the whole
                // server.
                product.categories[0].name = "LAN Cards";
                Require(ServerCheck.MatchHardware(server, response, server.WindowsKey).State != "Aangetoond", "Los apparaat als server goedgekeurd.");
                product.categories[0].name = "Servers";

                // Only the certification wording counts: a weaker compatibility text on the same
                // entry must not pass.
                product.details[0].compatText = "Supported";
                Require(ServerCheck.MatchHardware(server, response, server.WindowsKey).State != "Aangetoond", "Compatibiliteit als certificering aangemerkt.");
                product.details[0].compatText = "Certified for Windows";

                // Submissions are left empty here because this product is not used after this
                // point.
                product.details[0].submissions.Clear();
                Require(ServerCheck.MatchHardware(server, response, server.WindowsKey).State != "Aangetoond", "Ontbrekende submission goedgekeurd.");
            });
            // Shows that virtualization signals do not approve a server unless the platform is
            // proven. Each step reuses the same snapshot with changed fields.
            run("VM/host-onbekend, offline en HypervisorPresent geven geen onterechte goedkeuring", () =>
            {
                var server = new ServerSnapshot
                {
                    Machine = "ZELFTEST",
                    Manufacturer = "Dell Inc.",
                    Model = "PowerEdge R750",
                    Windows = "Microsoft Windows Server 2022 Datacenter",
                    HypervisorPresent = true
                };
                // Stub that always reports certified hardware, so only the virtualization logic
                // can change the outcome of the Evaluate calls below.
                Func<ServerSnapshot, string, ServerCheckItem> hardware = (s, w) => new ServerCheckItem { Check = "Hardwarecertificering", State = "Aangetoond" };

                // A known physical model with HypervisorPresent set must still be treated as
                // physical and fully qualify.
                var physical = ServerCheck.Evaluate(server, hardware, null);
                Require(physical.QualifiesForFreeSupport() && physical.Verdict().StartsWith("Deze server komt in aanmerking"),
                    "HypervisorPresent maakt de fysieke server ten onrechte een gast.");
                // A passing report must render both the component caveat and a lit green lamp.
                var positiveDossier = new Dossier { ServerReport = physical };
                var positiveReport = positiveDossier.Html();
                Require(
                    positiveReport.Contains("Dit geldt voor zover het probleem geen verband houdt met een niet-gecertificeerde driver, printer of ander onderdeel. Deze test kan de certificering van die onderdelen niet vaststellen.")
                    && positiveReport.Contains("lamp pass lit"),
                    "Positief rapport mist het groene licht of het voorbehoud over onderdelen.");
                // Single throws unless there is exactly one virtualization row, so this also
                // checks the row count. Setting it to Aangetoond changes that row inside physical
                // itself, so the next calls see the changed state.
                var positiveVirtualization = Enumerable.Single(physical.Checks, c => c.Check == "Virtualisatievalidatie");
                positiveVirtualization.State = "Aangetoond";
                Require(
                    physical.QualifiesForFreeSupport()
                    && physical.Verdict().StartsWith("Deze server en het virtualisatieplatform komen in aanmerking"),
                    "Het positieve VM-resultaat noemt het virtualisatieplatform niet.");
                // Same dossier, re-rendered after the virtualization row becomes undetermined: it
                // must stop qualifying, drop the caveat and light the unknown lamp.
                positiveVirtualization.State = "Niet vast te stellen";
                var unknownPositiveReport = positiveDossier.Html();
                // Captures a traffic-light span containing exactly three lamp spans. Match returns
                // the first one in the document, which these assertions treat as the overall
                // result light.
                var unknownPositiveLamps = System.Text.RegularExpressions.Regex.Match(unknownPositiveReport, "<span class='traffic' aria-hidden='true'>((?:<span class='lamp [^']+'></span>){3})</span>");
                Require(
                    !physical.QualifiesForFreeSupport()
                    && !unknownPositiveReport.Contains("Dit geldt voor zover het probleem geen verband houdt met een niet-gecertificeerde driver, printer of ander onderdeel. Deze test kan de certificering van die onderdelen niet vaststellen.")
                    && unknownPositiveLamps.Value.Contains("lamp unknown lit"),
                    "Een onbekende virtualisatiestatus toont de positieve uitslag.");

                // A generic virtual-machine identity without host evidence must give unknown, not
                // fail: nothing may be marked as a proven deviation.
                server.Manufacturer = "QEMU";
                server.Model = "Standard PC (Q35 + ICH9, 2009)";
                var kvm = ServerCheck.Evaluate(server, hardware, null);
                Require(kvm.OutcomeClass() == "unknown", "KVM-gast goedgekeurd zonder hostbewijs.");
                Require(!kvm.Checks.Any(c => c.State == "Voldoet niet"), "Onbekende VM als bewezen afwijking behandeld.");

                // Another virtual-machine identity without a host version must also stay unknown.
                server.Manufacturer = "Microsoft Corporation";
                server.Model = "Virtual Machine";
                Require(ServerCheck.Evaluate(server, hardware, null).OutcomeClass() == "unknown", "Hyper-V-gast zonder hostversie goedgekeurd.");

                server.Manufacturer = "Dell Inc.";
                server.Model = "PowerEdge R750";
                // The hardware lookup reports offline, then valid manual evidence is added.
                // OverallStatus must still equal the automatic verdict, so manual input never
                // overrides an unknown automatic result.
                var offline = ServerCheck.Evaluate(server, (s, w) => new ServerCheckItem { Check = "Hardwarecertificering", State = "Niet vast te stellen", Details = "Offline" }, null);
                var dossier = new Dossier { Customer = "TEST", Scope = "ZELFTEST", ServerReport = offline };
                dossier.Evidence.Add(Valid("Hardware")); dossier.Evidence.Add(Valid("Virtualisatie"));
                Require(dossier.OverallStatus() == offline.Verdict() && offline.OutcomeClass() == "unknown", "Handmatige invoer heeft onbekend automatisch resultaat overschreven.");
                // WindowsKey must keep the R2 suffix as a separate version and return an empty key
                // for a client edition.
                Require(ServerCheck.WindowsKey("Windows Server 2012 R2 Standard") == "Windows Server 2012 R2", "2012/R2-onderscheid verloren.");
                Require(ServerCheck.WindowsKey("Windows 11 Pro") == "", "Client-Windows als Server geïnterpreteerd.");
                // Writes the dossier, loads it back and compares verdicts, proving the automatic
                // result survives a JSON round trip.
                Dossier.WriteJson(Path.Combine(outputDirectory, "automatisch-resultaat.json"), dossier);
                Require(Dossier.Load(Path.Combine(outputDirectory, "automatisch-resultaat.json")).ServerReport.Verdict() == offline.Verdict(), "Automatisch resultaat niet behouden.");
                File.WriteAllText(Path.Combine(outputDirectory, "automatisch-voorbeeldrapport.html"), dossier.Html(), new UTF8Encoding(false));
            });
            // Shows that a firmware-recognized virtualization platform is judged by its catalog
            // listing and never by guest hardware.
            run("Proxmox-herkenning en aparte uitkomsten voor hosthardware en virtualisatie", () =>
            {
                var server = new ServerSnapshot
                {
                    Machine = "ZELFTEST",
                    Manufacturer = "QEMU",
                    Model = "Standard PC (Q35 + ICH9, 2009)",
                    Windows = "Microsoft Windows Server 2022 Standard",
                    HypervisorPresent = true
                };
                // Throws if Evaluate ever calls the physical hardware lookup for this guest. The
                // runner then records a failure.
                Func<ServerSnapshot, string, ServerCheckItem> notCalled = (s, w) => { throw new InvalidOperationException("VM als fysiek behandeld."); };
                // Catalog source returning zero products, meaning the platform has no listing.
                Func<CatalogResponse> empty = () => new CatalogResponse { total = 0, list = new List<CatalogProduct>() };
                var generic = ServerCheck.Evaluate(server, notCalled, empty);
                Require(generic.OutcomeClass() == "unknown", "Generiek QEMU ten onrechte rood.");
                server.Manufacturer = "Microsoft Corporation";
                server.Model = "Virtual Machine";
                // VirtIO drivers on a generic VM identity must set GuestKind to start with VirtIO
                // and still give unknown, not fail.
                server.VirtIoPresent = true;
                Require(server.GuestKind.StartsWith("VirtIO") && ServerCheck.Evaluate(server, notCalled, empty).OutcomeClass() == "unknown",
                    "VirtIO met generieke VM-identiteit is als Hyper-V of als bewezen afwijking behandeld.");
                // With this firmware string the platform is recognized by name. Together with the
                // empty catalog, the result must be red. The host hardware and host CPU rows must
                // stay undetermined, with no green lamp and with the instruction to check the
                // host.
                server.Firmware = "pc-q35-8.1+pve2";
                var report = ServerCheck.Evaluate(server, notCalled, empty);
                var proxmoxHtml = new Dossier { ServerReport = report }.Html();
                Require(report.Environment == "Proxmox VE" && report.OutcomeClass() == "fail" && proxmoxHtml.Contains("lamp fail lit"), "Een aan de firmware herkende Proxmox-VM zonder SVVP-vermelding moet rood zijn.");
                Require(report.Checks.Single(c => c.Check == "Hardwarecertificering").State == "Niet vast te stellen"
                    && report.Checks.Single(c => c.Check == "Fysieke CPU van de host").State == "Niet vastgesteld"
                    && !proxmoxHtml.Contains("lamp pass lit"), "Fysieke hosthardware is vanuit de VM goedgekeurd.");
                Require(proxmoxHtml.Contains("Controleer het fysieke servermodel en de CPU rechtstreeks op de host. Als de host Windows Server draait, voer de Supportcheck daar uit."),
                    "Het VM-rapport mist de melding over de fysieke host.");
                File.WriteAllText(Path.Combine(outputDirectory, "voorbeeld-proxmox.html"), proxmoxHtml, new UTF8Encoding(false));
                // A catalog source that throws must give unknown. So must a response claiming one
                // result but carrying no product list; only a checked exact combination may lead
                // to a verdict.
                server.Firmware = "Proxmox VE";
                Require(ServerCheck.Evaluate(server, notCalled, () => { throw new IOException("Offline"); }).OutcomeClass() == "unknown", "Zonder catalogusverbinding is een afwijking gemeld.");
                Require(ServerCheck.Evaluate(server, notCalled, () => new CatalogResponse { total = 1 }).OutcomeClass() == "unknown",
                    "Een vermelding mag pas na controle van de exacte combinatie tot een oordeel leiden.");
            });
            // Checks ResultNote on a hand-built report. The presence of the host CPU row is what
            // marks the report as coming from a VM.
            run("Hostinstructie verschijnt alleen bij niet-vastgestelde hardware in een VM", () =>
            {
                var report = new ServerReport();
                var hardware = new ServerCheckItem { Check = "Hardwarecertificering", State = "Aangetoond" };
                report.Checks.Add(hardware);
                report.Checks.Add(new ServerCheckItem { Check = "Virtualisatievalidatie", State = "Niet van toepassing" });
                // A physical server with certified hardware and not-applicable virtualization must
                // be green without any console check.
                Require(report.OutcomeClass() == "pass", "Een fysieke server kan zonder consolecontrole niet groen worden.");
                hardware.State = "Niet vastgesteld";
                // Without a host CPU row the report counts as physical, so undetermined hardware
                // yields no VM instruction.
                Require(report.ResultNote() == "", "Een fysieke server krijgt ten onrechte de VM-instructie.");

                // Once the host CPU row exists, the host instruction must appear whenever either
                // the model or the CPU is undetermined, as the next three assertions check.
                var hostCpu = new ServerCheckItem { Check = "Fysieke CPU van de host", State = "Niet vastgesteld" };
                report.Checks.Add(hostCpu);
                Require(report.ResultNote() == "Controleer het fysieke servermodel en de CPU rechtstreeks op de host. Als de host Windows Server draait, voer de Supportcheck daar uit.",
                    "De VM mist de instructie voor onbekende hosthardware.");
                hardware.State = "Aangetoond";
                Require(report.ResultNote() == "Controleer het fysieke servermodel en de CPU rechtstreeks op de host. Als de host Windows Server draait, voer de Supportcheck daar uit.",
                    "Alleen de fysieke CPU ontbreekt en de instructie is verdwenen.");
                hostCpu.State = "Aangetoond"; hardware.State = "Niet vastgesteld";
                Require(report.ResultNote() == "Controleer het fysieke servermodel en de CPU rechtstreeks op de host. Als de host Windows Server draait, voer de Supportcheck daar uit.",
                    "Alleen het servermodel ontbreekt en de instructie is verdwenen.");

                // Both host facts determined: the note switches to the component caveat.
                hardware.State = "Aangetoond";
                Require(report.ResultNote() == "Dit geldt voor zover het probleem geen verband houdt met een niet-gecertificeerde driver, printer of ander onderdeel. Deze test kan de certificering van die onderdelen niet vaststellen.",
                    "De instructie staat bij al vastgestelde hosthardware.");
                // A determined failure is not missing host data, so the note is empty.
                hostCpu.State = "Voldoet niet";
                Require(report.ResultNote() == "", "Een vastgestelde afwijking is als ontbrekend hostgegeven behandeld.");
            });
            // Tests CPU-to-catalog matching, recognition of an older processor generation, and how
            // a CPU row colors the overall result. The boolean argument is true for the physical
            // cases here and false for the VM-profile cases.
            run("Microsoft-processorlijst, Sandy Bridge en kleur van de uiteindelijke uitslag", () =>
            {
                var knownFullName = new ProcessorSnapshot { Name = "Intel(R) Xeon(R) Gold 6426Y CPU @ 2.50GHz", Vendor = "GenuineIntel", Identifier = "Intel64 Family 6 Model 143 Stepping 8" };
                var oldSandyBridge = new ProcessorSnapshot { Name = "Intel(R) Xeon(R) CPU E5-2670 0 @ 2.60GHz", Vendor = "GenuineIntel", Identifier = "Intel64 Family 6 Model 45 Stepping 7" };
                var catalog = new ProcessorCatalog { models = new List<ProcessorCatalogEntry> {
                    new ProcessorCatalogEntry { processorName = "Intel Xeon Gold 6426Y Processor", vendor = "Intel", editions = new[]{ "server2019", "server2022" } }
                } };
                // Windows reports the CPU with trademark marks and a clock suffix. It must still
                // map onto the catalog's shorter model name for a listed edition.
                Require(ServerReport.CheckClass(ProcessorCheck.Evaluate("Windows Server 2022", new[] { knownFullName }, true, () => catalog).State) == "pass",
                    "De CPU-naam uit Windows is niet gekoppeld aan het Microsoft-model.");

                // The catalog source throws, but the older generation is still red and named in
                // Details, so this rejection does not depend on the catalog.
                var physicalFailure = ProcessorCheck.Evaluate("Windows Server 2019", new[] { oldSandyBridge }, true, () => { throw new IOException("Offline"); });
                Require(ServerReport.CheckClass(physicalFailure.State) == "fail" && physicalFailure.Details.Contains("Sandy Bridge"),
                    "Fysieke Sandy Bridge is niet rood zonder catalogusverbinding.");
                // In a VM the same CPU gives red, and Details must say it concerns the CPU profile
                // offered to the guest.
                var virtualProfile = ProcessorCheck.Evaluate("Windows Server 2019", new[] { oldSandyBridge }, false, () => catalog);
                Require(ServerReport.CheckClass(virtualProfile.State) == "fail" && virtualProfile.Details.Contains("aangeboden CPU-profiel"),
                    "Een Sandy Bridge-profiel in een VM moet rood zijn met vermelding van de afbakening.");
                // With no vendor or CPUID identifier, the generation must be recognized from the
                // model name alone. A v2 name must not be mistaken for it, and a hypervisor
                // profile name must still be recognized.
                var abbreviated = new ProcessorSnapshot { Name = "Intel(R) Xeon(R) CPU E5-2670 0 @ 2.60GHz" };
                Require(ProcessorCheck.Evaluate("Windows Server 2019", new[] { abbreviated }, false, () => catalog).State == "Voldoet niet",
                    "Sandy Bridge is zonder CPUID niet aan de modelnaam herkend.");
                abbreviated.Name = "Intel(R) Xeon(R) CPU E5-2670 v2 @ 2.50GHz";
                Require(ProcessorCheck.Evaluate("Windows Server 2019", new[] { abbreviated }, false, () => catalog).State == "Niet vastgesteld",
                    "Ivy Bridge v2 ten onrechte als Sandy Bridge herkend.");
                var hypervisorProfile = new ProcessorSnapshot { Name = "SandyBridge-IBRS" };
                Require(ProcessorCheck.Evaluate("Windows Server 2019", new[] { hypervisorProfile }, false, () => catalog).State == "Voldoet niet",
                    "Exact Sandy Bridge-profiel van hypervisor niet herkend.");

                // A CPU simply absent from the catalog for this version gives unknown, not red,
                // because absence is not proof.
                var absent = ProcessorCheck.Evaluate("Windows Server 2022", new[] { oldSandyBridge }, true, () => catalog);
                Require(ServerReport.CheckClass(absent.State) == "unknown", "Afwezig model is zonder bewijs afgekeurd.");
                // Builds a report with three rows. An unknown CPU row must keep the overall result
                // unknown, and replacing it with the red row must make the overall result red and
                // not qualifying.
                var environmentalReport = new ServerReport { Machine = "VOORBEELD-SANDY-BRIDGE", At = Dossier.Now(), Windows = "Windows Server 2019", Environment = "VMware-gast (voorbeeld)" };
                environmentalReport.Checks.Add(new ServerCheckItem { Check = "Hardwarecertificering", State = "Aangetoond" });
                environmentalReport.Checks.Add(new ServerCheckItem { Check = "Virtualisatievalidatie", State = "Aangetoond", Details = "In dit fictieve voorbeeld is VMware gevalideerd." });
                environmentalReport.Checks.Add(absent);
                Require(environmentalReport.OutcomeClass() == "unknown", "Oranje CPU-regel leidt tot groene hoofdstatus.");
                environmentalReport.Checks[2] = virtualProfile;
                Require(environmentalReport.OutcomeClass() == "fail" && !environmentalReport.QualifiesForFreeSupport(), "Een rode CPU-regel bepaalt de hoofdstatus niet.");
                // The hardware row is made undetermined so the rendered report contains a lit
                // unknown lamp alongside the green virtualization row.
                environmentalReport.Checks[0].State = "Niet vastgesteld";
                environmentalReport.Checks[0].Details = "Fictieve server voor dit voorbeeld.";
                var html = new Dossier { ServerReport = environmentalReport }.Html();
                // Expects four lights, one overall and one per row, each with exactly one lit
                // lamp. The first light is the overall red, and lit unknown and pass lamps appear
                // elsewhere.
                var trafficMatches = System.Text.RegularExpressions.Regex.Matches(html, "<span class='traffic' aria-hidden='true'>((?:<span class='lamp [^']+'></span>){3})</span>");
                Require(trafficMatches.Count == 4
                        && trafficMatches.Cast<System.Text.RegularExpressions.Match>().All(m => System.Text.RegularExpressions.Regex.Matches(m.Groups[1].Value, " lit'").Count == 1)
                        && trafficMatches[0].Value.Contains("lamp fail lit")
                        && html.Contains("lamp unknown lit")
                        && html.Contains("lamp pass lit"),
                    "Een stoplicht toont niet exact één brandend licht of de rode CPU overheerst de groene VMware-regel niet.");
                File.WriteAllText(Path.Combine(outputDirectory, "voorbeeld-sandy-bridge.html"), html, new UTF8Encoding(false));
            });
            // The dossier has no ServerReport here, so its status comes from the evidence list
            // alone. Each step changes one field of the shared evidence and restores it where
            // later steps depend on it.
            run("Ontbrekend, onvolledig en toekomstig bewijs verleent geen kosteloze status", () =>
            {
                var dossier = new Dossier { Customer = "TEST", Scope = "TESTSERVER" };
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport niet aangetoond"), "Leeg dossier werd geaccepteerd.");
                var type = Valid("Hardware");
                var virtualization = Valid("Virtualisatie");
                dossier.Evidence.Add(type);
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport niet aangetoond"), "Ontbrekende virtualisatie werd geaccepteerd.");
                dossier.Evidence.Add(virtualization);
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport —"), "Volledige handmatige testbeoordeling geweigerd.");

                type.Source = "";
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport niet aangetoond"), "Bewijs zonder bron geaccepteerd.");
                type.Source = "https://example.invalid/test";

                // The timestamp is one day ahead in round-trip format, and evidence dated in the
                // future must not count.
                type.CheckedOn = DateTimeOffset.UtcNow.AddDays(1).ToString("o");
                Require(type.EffectiveStatus().StartsWith("Niet aangetoond"), "Toekomstige beoordeling geaccepteerd.");
                type.CheckedOn = Dossier.Now();

                type.Decision = "Niet van toepassing (fysiek)";
                // Hardware certification cannot be declared not applicable; only the
                // virtualization evidence may be.
                Require(type.EffectiveStatus().StartsWith("Niet aangetoond"), "Hardwarecertificering werd overgeslagen.");

                type.Decision = "Voldoet niet";
                // A proven deviation must show as paid support, not just as not demonstrated.
                Require(dossier.OverallStatus().StartsWith("Betaalde systeemsupport"), "Vastgestelde afwijking niet zichtbaar.");

                type.Decision = "Aangetoond";
                // Physical execution recorded as not applicable for virtualization, together with
                // valid hardware evidence, is accepted.
                virtualization.Decision = "Niet van toepassing (fysiek)";
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport —"), "Onderbouwde fysieke uitvoering geweigerd.");

                // An empty scope overrides otherwise valid evidence.
                dossier.Scope = "";
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport niet aangetoond"), "Lege scope geaccepteerd.");
            });
            // The customer name combines a script tag, an ampersand and an accented character. It
            // must be escaped in HTML and survive JSON unchanged.
            run("HTML-escaping, JSON-heen-en-terug en scheiding diagnose/bewijs", () =>
            {
                var dossier = new Dossier { Customer = "<script>alert('test')</script> & é", Scope = "TESTSERVER" };
                dossier.Findings.Add(new Finding { Area = "TEST", Name = "<img src=x onerror=alert(1)>", Status = "Geslaagd", Details = "Testgegevens" });
                // A passing diagnostic finding must not change the evidence-based status.
                Require(dossier.OverallStatus().StartsWith("Kosteloze systeemsupport niet aangetoond"), "Geslaagde diagnose heeft bewijsstatus veranderd.");
                string html = dossier.Html();
                Require(!html.Contains("<script>") && !html.Contains("<img src=x") && html.Contains("&lt;script&gt;"), "HTML-injectie mogelijk.");
                string path = Path.Combine(outputDirectory, "roundtrip.json");
                Dossier.WriteJson(path, dossier);
                Require(Dossier.Load(path).Customer == dossier.Customer, "JSON-tekst niet behouden.");
                File.WriteAllText(Path.Combine(outputDirectory, "voorbeeldrapport.html"), html, new UTF8Encoding(false));
            });
            // The worker must stop a request that runs past the given 750 ms limit. It must report
            // a finding mentioning Time-out and leave ProbeStatus null rather than report success.
            run("Vastgelopen diagnoseproces wordt beëindigd en niet als geslaagd gemeld", () =>
            {
                var timedOut = Worker.Run(new Request { Kind = "delay-selfcheck" }, System.Threading.CancellationToken.None, 750);
                Require(timedOut.Findings.Any(f => f.Details.Contains("Time-out")) && timedOut.ProbeStatus == null, "Time-out niet afgehandeld.");
            });

            // Runs the share diagnostics against the output directory with a 60 s limit. The
            // result JSON is written before the assertions so it exists even when one fails. Any
            // finding in the Opruimen area means test files were left behind.
            run("Bestandsinhoud, hernoemen en bytevergrendeling tussen processen", () =>
            {
                var batch = Worker.Run(new Request { Kind = "share", Path = outputDirectory }, System.Threading.CancellationToken.None, 60000);
                Dossier.WriteJson(Path.Combine(outputDirectory, "share-resultaat.json"), batch);
                Require(batch.Findings.Any(f => f.Name == "Schrijven en teruglezen" && f.Status.StartsWith("Geslaagd")), "Schrijf/leesproef niet geslaagd.");
                Require(batch.Findings.Any(f => f.Name == "Bytevergrendeling tussen processen" && f.Status.StartsWith("Geslaagd")), "Lock niet afgedwongen.");
                Require(batch.Findings.Any(f => f.Name == "Vrijgave vergrendeling" && f.Status.StartsWith("Geslaagd")), "Lock niet vrijgegeven.");
                Require(!batch.Findings.Any(f => f.Area == "Opruimen"), "Testbestanden niet opgeruimd.");
            });
            // Same pattern for the database locking diagnostics. The first failure message lists
            // every finding so the log shows which step failed.
            run("Jet-MDB: afzonderlijke processen, vergrendeling en zichtbare wijziging na vrijgave", () =>
            {
                var batch = Worker.Run(new Request { Kind = "jet", Path = outputDirectory }, System.Threading.CancellationToken.None, 60000);
                Dossier.WriteJson(Path.Combine(outputDirectory, "jet-resultaat.json"), batch);
                Require(batch.Findings.Any(f => f.Name == "Gelijktijdige wijziging" && f.Status.StartsWith("Geslaagd")), "Jet-vergrendeling niet geslaagd: " + string.Join("; ", batch.Findings.Select(f => f.Name + ": " + f.Status + " " + f.Details)));
                Require(batch.Findings.Any(f => f.Name == "Vrijgave en zichtbaarheid" && f.Status.StartsWith("Geslaagd")), "Jet-vrijgave niet geslaagd.");
                Require(!batch.Findings.Any(f => f.Area == "Opruimen"), "Jet-testbestanden niet opgeruimd.");
            });

            // The browser must be started directly with shell execution off, and the report path
            // passed as one quoted argument so spaces do not split it.
            run("Rapportpad met spaties wordt rechtstreeks aan de browser doorgegeven", () =>
            {
                string report = Path.GetFullPath(Path.Combine(outputDirectory, "Rapport met spaties.html"));
                var start = ReportBrowser.StartInfo(@"C:\Program Files\Browser\browser.exe", report);
                Require(start.FileName == @"C:\Program Files\Browser\browser.exe" && !start.UseShellExecute && start.Arguments == "\"" + report + "\"", "De app laat Windows de .html-koppeling gebruiken of splitst het bestandspad.");
            });
            // Drives the real main window: checks the start state, clicks Test, waits for the run
            // to finish, then checks the saved report and the window state. Screenshots before and
            // after go to the output directory.
            run("Testknop voert diagnose uit en opent het opgeslagen HTML-rapport", () =>
            {
                // Both calls must come before the first window is created in the process, or the
                // second one throws.
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                string openedPath = null;
                // The callback records the path MainForm wants to open instead of launching a
                // browser.
                using (var window = new MainForm(Path.Combine(outputDirectory, "klikrapport"), path => openedPath = path))
                {
                    window.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                    // Placed far off-screen and kept out of the taskbar so the window is created
                    // and laid out without appearing. DoEvents lets it process pending messages
                    // before it is drawn to a bitmap.
                    window.Location = new System.Drawing.Point(-16000, -16000);
                    window.ShowInTaskbar = false;
                    window.Show();
                    System.Windows.Forms.Application.DoEvents();
                    using (var screenshot = new System.Drawing.Bitmap(window.Width, window.Height))
                    {
                        window.DrawToBitmap(screenshot, new System.Drawing.Rectangle(0, 0, window.Width, window.Height));
                        screenshot.Save(Path.Combine(outputDirectory, "venster.png"));
                    }
                    // Single throws unless there is exactly one layout panel and exactly one
                    // button with each text, so any change in these controls fails the test.
                    var layout = window.Controls.OfType<System.Windows.Forms.TableLayoutPanel>().Single();
                    var runButton = layout.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Test");
                    var saveButton = layout.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Rapport bewaren als…");
                    // The start label must mention the support check and must not ask for a
                    // console check. The save button stays hidden until a report exists, and there
                    // is no text input.
                    Require(layout.Controls.OfType<System.Windows.Forms.Label>().Any(label => label.Text.Contains("kosteloze Windows Server-systeemsupport")) && !layout.Controls.OfType<System.Windows.Forms.Label>().Any(label => label.Text.Contains("Windows-console")), "Het startvenster toont de verkeerde instructie.");
                    Require(!saveButton.Visible, "De bewaarknop verschijnt voordat er een rapport is.");
                    Require(runButton.Text == "Test" && !layout.Controls.OfType<System.Windows.Forms.TextBoxBase>().Any(), "Venster biedt geen eenvoudige testknop.");
                    Require(openedPath == null, "De app heeft vóór de klik een rapport geopend.");
                    // Clicking starts the diagnosis. The loop pumps messages every 20 ms while the
                    // button is disabled, so the background run can complete, and gives up after
                    // 72 s.
                    runButton.PerformClick();
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (!runButton.Enabled && watch.Elapsed < TimeSpan.FromSeconds(72))
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(20);
                    }
                    // The report must have been saved and handed to the callback. The later checks
                    // read its contents.
                    Require(openedPath != null && File.Exists(openedPath), "De testknop heeft geen opgeslagen rapport geopend.");
                    string report = File.ReadAllText(openedPath);
                    Require(report.Contains("Diagnoserapport Windows Server") && report.Contains("Hardwarecertificering") && report.Contains("Virtualisatievalidatie")
                            && !report.Contains("Uitvoering op Windows-console"),
                        "Het rapport mist de hoofddiagnose of vereist een consolecontrole.");
                    // The exact markup prefixes place the traffic light first inside both the note
                    // and each check block.
                    Require(report.Contains("<div class='note'><span class='traffic'") && report.Contains("<div class='check'><span class='traffic'"), "Stoplicht staat niet links in het rapport.");
                    Require(report.IndexOf("barcode", StringComparison.OrdinalIgnoreCase) < 0, "Rapport bevat de vervallen controle.");
                    Require(layout.Controls.OfType<System.Windows.Forms.LinkLabel>().Single().Visible, "Het rapport is niet opnieuw te openen.");
                    Require(saveButton.Visible, "De bewaarknop wordt na de test niet aangeboden.");
                    string savedPath = Path.Combine(outputDirectory, "Bewaar rapport als.html");
                    // Copies to a new path and then onto the report's own path. Either call
                    // throwing fails the test, and the new copy must match the report byte for
                    // byte as text.
                    global::CalvaVia.Program.CopyReport(openedPath, savedPath);
                    global::CalvaVia.Program.CopyReport(openedPath, openedPath);
                    Require(File.ReadAllText(savedPath) == report, "De opgeslagen kopie wijkt af van het diagnoserapport.");
                    using (var screenshot = new System.Drawing.Bitmap(window.Width, window.Height))
                    {
                        window.DrawToBitmap(screenshot, new System.Drawing.Rectangle(0, 0, window.Width, window.Height));
                        screenshot.Save(Path.Combine(outputDirectory, "resultaatvenster.png"));
                    }
                    window.Close();
                }
            });
            // Closing note stating the scope of the run, written after all tests.
            log.Add("Geen fysieke printer gebruikt. Geen klantshare of productiedatabase getest.");
            // UTF-8 without byte-order mark, as for every other file this method writes.
            File.WriteAllLines(Path.Combine(outputDirectory, "zelfcontrole.txt"), log, new UTF8Encoding(false));
            return failures == 0 ? 0 : 1;
        }
    }
}
