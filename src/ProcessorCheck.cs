/*
 * Reads the processor entries from the registry and judges them against the Windows Server
 * processor requirements, returning a single check item. Run decides from the snapshot whether the
 * hardware counts as physical, fills in the Windows version if it is missing, and passes
 * everything to Evaluate with LoadCatalog as the catalog source. Evaluate rejects Sandy Bridge
 * CPUs on Windows Server 2019 first. It stops early for virtual machines or an unrecognized
 * version, and otherwise requires every CPU's model key to appear in the downloaded list for that
 * edition. Errors become "Niet vastgesteld" with the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CalvaVia
{
    internal static class ProcessorCheck
    {
        internal const string Source = "https://www.windowsservercatalog.com/windows-server-processor-requirements";
        internal const string CheckName = "Processorvereisten";
        internal const string GuestCheckName = "CPU-profiel dat Windows ziet";
        internal const string HostCheckName = "Fysieke CPU van de host";

        internal static ServerCheckItem Run(ServerSnapshot server, ServerReport report)
        {
            try
            {
                var cpus = ReadProcessors();
                // A hypervisor only counts as physical when a "Hardwarecertificering" check
                // already in the report is "Aangetoond", so that check must be added to the report
                // before this one runs.
                bool physical = !string.IsNullOrWhiteSpace(server.Manufacturer) && !string.IsNullOrWhiteSpace(server.Model) &&
                    string.IsNullOrEmpty(server.GuestKind) && (!server.HypervisorPresent || report.Checks.Any(c => c.Check == "Hardwarecertificering" && c.State == "Aangetoond"));
                string windows = server.WindowsKey;
                if (string.IsNullOrEmpty(windows))
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        if (k != null) windows = ServerCheck.WindowsKey(k.GetValue("ProductName") as string);
                // Evaluate calls LoadCatalog only after the Sandy Bridge, virtual and version
                // checks pass, so those cases need no network access.
                var item = Evaluate(windows, cpus, physical, LoadCatalog);
                // In a guest with readable CPUs, an undetermined result is downgraded to
                // informational, but a "Voldoet niet" from the Sandy Bridge rule is kept.
                if (!string.IsNullOrEmpty(server.GuestKind) && cpus.Length > 0 && item.State == "Niet vastgesteld") item.State = "Informatie";
                return item;
            }
            catch (Exception ex) { return Result("Niet vastgesteld", "Processorgegevens konden niet worden gelezen. " + ex.Message); }
        }

        private static ProcessorSnapshot[] ReadProcessors()
        {
            var result = new List<ProcessorSnapshot>();
            using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor"))
            {
                if (root == null) return result.ToArray();
                foreach (string id in root.GetSubKeyNames())
                    using (var k = root.OpenSubKey(id))
                    {
                        if (k == null) continue;
                        // A missing name becomes an empty string, and the processor is kept only
                        // if it has a name or a non-blank Identifier.
                        string name = ((k.GetValue("ProcessorNameString") as string) ?? "").Trim();
                        string vendor = k.GetValue("VendorIdentifier") as string;
                        string identifier = k.GetValue("Identifier") as string;
                        if (name.Length > 0 || !string.IsNullOrWhiteSpace(identifier)) result.Add(new ProcessorSnapshot { Name = name, Vendor = vendor, Identifier = identifier });
                    }
            }
            // Each logical processor has its own subkey, so 16 subkeys with the same name, vendor
            // and identifier collapse into one snapshot.
            return result.GroupBy(c => new { c.Name, c.Vendor, c.Identifier }).Select(g => g.First()).ToArray();
        }

        private static bool IsSandyBridge(ProcessorSnapshot cpu)
        {
            string name = cpu.Name ?? "";
            // There are three independent tests: the name mentions Sandy Bridge, the Intel
            // identifier says family 6 model 42 or 45, or an Intel model number matches the
            // pattern.
            if (Regex.IsMatch(name, @"\bsandy[\s_-]*bridge\b", RegexOptions.IgnoreCase)) return true;
            if (string.Equals(cpu.Vendor, "GenuineIntel", StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(cpu.Identifier ?? "", @"\bFamily\s+6\s+Model\s+(42|45)\b", RegexOptions.IgnoreCase)) return true;
            // The lookahead excludes later generations, so "E5-2670" and "i7-2600K" match but
            // "E5-2670 v2" does not.
            return (string.Equals(cpu.Vendor, "GenuineIntel", StringComparison.OrdinalIgnoreCase) || name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) &&
                Regex.IsMatch(name, @"\b(?:E5-[124]\d{3}[A-Z]*|E3-12\d{2}[A-Z]*|i[357]-2\d{3}[A-Z]*|i7-3[89]\d{2}[A-Z]*)\b(?![\s-]*v[2-9]\d*\b)", RegexOptions.IgnoreCase);
        }

        private static string ModelKey(string name)
        {
            // For "Intel(R) Xeon(R) CPU E5-2690 v4 @ 2.60GHz" this gives "Intel Xeon CPU E5-2690
            // v4", and the next step drops "CPU". Catalog and registry names go through the same
            // key so that they compare.
            string value = Regex.Replace(name ?? "", @"\((R|TM)\)|[®™]|\s*@.*$", "", RegexOptions.IgnoreCase);
            return ServerCheck.Normalize(Regex.Replace(value, @"\b(?:\d+[- ]core|CPU|Processor)\b", "", RegexOptions.IgnoreCase));
        }

        internal static ServerCheckItem Evaluate(string windows, ProcessorSnapshot[] cpus, bool physical, Func<ProcessorCatalog> readCatalog)
        {
            if (cpus.Length == 0) return Result("Niet vastgesteld", "Windows heeft geen uitleesbare processoridentificatie geleverd.");
            // One display line per CPU, with unnamed CPUs shown as "Onbekend model". Every result
            // below reuses this text.
            string names = string.Join("\n", cpus.Select(c => (string.IsNullOrWhiteSpace(c.Name) ? "Onbekend model" : c.Name) + (IsSandyBridge(c) ? " (Intel Sandy Bridge)" : "") + (string.IsNullOrWhiteSpace(c.Identifier) ? "" : " — " + c.Identifier)));
            // This runs before the physical test, so a guest that reports a Sandy Bridge profile
            // also fails.
            if (windows == "Windows Server 2019" && cpus.Any(IsSandyBridge))
            {
                string detail = names + (physical ? "\nDeze fysieke processor valt" : "\nHet aangeboden CPU-profiel valt") + " buiten de processorfamilies voor systeemcertificering voor Windows Server 2019.";
                if (!physical) detail += " Zie de afzonderlijke controle van de fysieke host-CPU.";
                return Result("Voldoet niet", detail);
            }
            if (!physical) return Result("Niet vastgesteld", names + "\nDit is het processormodel dat Windows ziet.");
            // The version text minus "Windows Server " is normalized and prefixed with "server",
            // and the result must equal an entry in a catalog model's editions.
            string edition = "server" + ServerCheck.Normalize((windows ?? "").Replace("Windows Server ", ""));
            // A null or unrecognized version leaves only the prefix.
            if (edition == "server") return Result("Niet vastgesteld", names + "\nDe Windows Server-versie is niet herkend.");
            try
            {
                var catalog = readCatalog();
                // A catalog with no models for this edition is reported separately from a model
                // that does not match.
                if (catalog == null || catalog.models == null || !catalog.models.Any(m => m != null && m.editions != null && m.editions.Contains(edition)))
                    return Result("Niet vastgesteld", names + "\nDe processorlijst bevat geen gegevens voor " + windows + ".");
                // Models whose enabled flag is explicitly false, or that have no name, are left
                // out of the set.
                var listed = new HashSet<string>(catalog.models.Where(m => m != null && m.enabled != false && m.editions != null && m.editions.Contains(edition) && !string.IsNullOrWhiteSpace(m.processorName)).Select(m => ModelKey(m.processorName)), StringComparer.Ordinal);
                // Every CPU must match exactly. A single unlisted model keeps the whole result
                // undetermined.
                if (cpus.All(c => listed.Contains(ModelKey(c.Name))))
                    return Result("Aangetoond", names + "\nHet exacte model staat op de Microsoft-lijst voor " + windows + ". De certificering van het complete serversysteem staat in de hardwarecontrole.");
                return Result("Niet vastgesteld", names + "\nNiet elk uitgelezen processormodel kon voor " + windows + " exact worden gekoppeld aan de Microsoft-lijst.");
            }
            catch (Exception ex) { return Result("Niet vastgesteld", names + "\nDe online processorlijst kon niet worden gecontroleerd. " + ex.Message); }
        }

        /// <summary>
        /// Every result carries the same check name and source, whatever its state.
        /// </summary>
        private static ServerCheckItem Result(string state, string details) { return new ServerCheckItem { Check = CheckName, State = state, Details = details, Source = Source }; }

        private static ProcessorCatalog LoadCatalog()
        {
            var request = (HttpWebRequest)WebRequest.Create(ServerCheck.CatalogAddress("/data/windows-server-processor-models.json"));
            // The 6500 ms applies both to the connection and to each read, and redirects are not
            // followed.
            request.Timeout = request.ReadWriteTimeout = 6500;
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var builder = new StringBuilder();
                var buffer = new char[4096]; int read;
                // The body is read in 4096-character chunks and rejected past 2,097,152
                // characters. Evaluate catches this exception and reports it.
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) { builder.Append(buffer, 0, read); if (builder.Length > 2097152) throw new InvalidDataException("De processorlijst is te groot."); }
                return Dossier.Serializer().Deserialize<ProcessorCatalog>(builder.ToString());
            }
        }
    }

    public sealed class ProcessorSnapshot
    {
        public string Name { get; set; }
        public string Vendor { get; set; }
        public string Identifier { get; set; }
    }

    // The processor list of the Windows Server catalog; the names follow its JSON.
    public sealed class ProcessorCatalog { public List<ProcessorCatalogEntry> models { get; set; } }
    public sealed class ProcessorCatalogEntry
    {
        public string processorName { get; set; }
        public string vendor { get; set; }
        public string[] editions { get; set; }
        public bool? enabled { get; set; }
    }
}
