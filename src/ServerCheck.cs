/*
 * Judges whether this server qualifies for free system support. Run reads a ServerSnapshot from
 * WMI and hands it to Evaluate with catalog look-ups over HTTP, then adds the processor check. A
 * physical server is judged by its hardware certification in the Windows Server catalog; a guest
 * by the validation of its virtualization platform, since the host's model is not visible from a
 * VM. Absence from the catalog proves nothing and stays undetermined; only a checked listing or
 * a checked missing listing leads to a verdict. ServerReport turns the rows into lamps, a
 * verdict and a note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CalvaVia
{
    internal static class ServerCheck
    {
        internal const string HardwareName = "Hardwarecertificering";
        internal const string VirtualizationName = "Virtualisatievalidatie";

        /// <summary>
        /// Lower case, letters and digits only, so "Dell Inc." equals "Dell Inc".
        /// </summary>
        internal static string Normalize(string value) { return new string((value ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()); }

        /// <summary>
        /// "Microsoft Windows Server 2022 Datacenter" gives "Windows Server 2022" and "Windows Server
        /// 2012 R2 Standard" keeps its R2; client Windows or null gives "".
        /// </summary>
        internal static string WindowsKey(string caption)
        {
            var match = Regex.Match(caption ?? "", @"\bWindows Server (\d{4})( R2)?\b", RegexOptions.IgnoreCase);
            return match.Success ? "Windows Server " + match.Groups[1].Value + (match.Groups[2].Success ? " R2" : "") : "";
        }

        internal static string CatalogAddress(string path) { return System.Configuration.ConfigurationManager.AppSettings["CatalogUrl"] + path; }
        private static string SearchAddress(string text) { return CatalogAddress("/api/products?search=" + Uri.EscapeDataString(text ?? "")); }

        /// <summary>
        /// Only a non-deleted server product with the exact model and manufacturer, certified for
        /// this Windows version with a submission, counts. Anything else stays undetermined.
        /// </summary>
        internal static ServerCheckItem MatchHardware(ServerSnapshot server, CatalogResponse response, string windowsKey)
        {
            var products = response == null || response.list == null ? new List<CatalogProduct>() : response.list.Where(p => p != null).ToList();
            var match = products.FirstOrDefault(p => !p.isDeleted && Normalize(p.name) == Normalize(server.Model) && Normalize(p.companyName) == Normalize(server.Manufacturer)
                && p.categories != null && p.categories.Any(c => c != null && c.name == "Servers")
                && p.details != null && p.details.Any(d => d != null && d.osName == windowsKey && d.compatText == "Certified for Windows" && d.submissions != null && d.submissions.Count > 0));
            string sought = "Gezocht: " + server.Manufacturer + " " + server.Model + " als server, Certified for Windows voor " + windowsKey + ".\nGevonden: " +
                (products.Count == 0 ? "geen producten" : string.Join(", ", products.Select(p => p.companyName + " " + p.name))) + ".";
            if (match != null) return Item(HardwareName, "Aangetoond", sought + "\nDe exacte combinatie staat in de Windows Server-catalogus (" + match.id + ").", SearchAddress(server.Model));
            return Item(HardwareName, "Niet vastgesteld", sought + "\nDe exacte combinatie is niet gevonden; afwezigheid in de catalogus is geen bewijs van een afwijking.", SearchAddress(server.Model));
        }

        internal static ServerReport Evaluate(ServerSnapshot server, Func<ServerSnapshot, string, ServerCheckItem> hardware, Func<CatalogResponse> virtualization)
        {
            string guest = server.GuestKind;
            var report = new ServerReport { Machine = server.Machine, At = Dossier.Now(), Manufacturer = server.Manufacturer, Model = server.Model, Windows = server.Windows, Environment = guest == "" ? "Fysieke server" : guest };
            if (guest == "")
            {
                report.Checks.Add(hardware(server, server.WindowsKey));
                report.Checks.Add(Item(VirtualizationName, "Niet van toepassing", "Fysieke server zonder virtualisatielaag.", null));
                return report;
            }
            report.Checks.Add(Item(HardwareName, "Niet vast te stellen", "Vanuit een virtuele machine is het model van de fysieke host niet zichtbaar.", null));
            report.Checks.Add(Virtualization(guest, server.WindowsKey, virtualization));
            report.Checks.Add(Item(ProcessorCheck.HostCheckName, "Niet vastgesteld", "Vanuit een virtuele machine is de processor van de fysieke host niet zichtbaar.", ProcessorCheck.Source));
            return report;
        }

        /// <summary>
        /// Only a platform recognised by name is looked up. Its listing for this Windows version
        /// proves validation; a checked catalog without it is a proven deviation.
        /// </summary>
        private static ServerCheckItem Virtualization(string guest, string windowsKey, Func<CatalogResponse> virtualization)
        {
            if (guest != "Proxmox VE") return Item(VirtualizationName, "Niet vast te stellen", guest + ": het virtualisatieplatform en de versie zijn vanuit de VM niet vast te stellen.", null);
            CatalogResponse response;
            try { response = virtualization(); }
            catch (Exception ex) { return Item(VirtualizationName, "Niet vast te stellen", "De Windows Server-catalogus kon niet worden geraadpleegd. " + ex.Message, SearchAddress(guest)); }
            if (response == null || response.list == null) return Item(VirtualizationName, "Niet vast te stellen", "De Windows Server-catalogus gaf geen productlijst.", SearchAddress(guest));
            bool listed = response.list.Any(p => p != null && !p.isDeleted && Normalize(p.name).Contains(Normalize(guest))
                && p.details != null && p.details.Any(d => d != null && d.osName == windowsKey && d.submissions != null && d.submissions.Count > 0));
            return listed
                ? Item(VirtualizationName, "Aangetoond", guest + " staat als gevalideerd virtualisatieplatform voor " + windowsKey + " in de Windows Server-catalogus.", SearchAddress(guest))
                : Item(VirtualizationName, "Voldoet niet", guest + " staat niet als gevalideerd virtualisatieplatform voor " + windowsKey + " in de Windows Server-catalogus.", SearchAddress(guest));
        }

        private static ServerCheckItem Item(string check, string state, string details, string source) { return new ServerCheckItem { Check = check, State = state, Details = details, Source = source }; }

        internal static ServerReport Run()
        {
            var server = new ServerSnapshot { Machine = Environment.MachineName };
            // Each read catches its own failure and leaves its fields empty.
            Read("SELECT Manufacturer,Model,HypervisorPresent FROM Win32_ComputerSystem", o => { server.Manufacturer = Text(o, "Manufacturer"); server.Model = Text(o, "Model"); server.HypervisorPresent = Convert.ToBoolean(o["HypervisorPresent"]); });
            Read("SELECT Caption FROM Win32_OperatingSystem", o => server.Windows = Text(o, "Caption"));
            Read("SELECT SMBIOSBIOSVersion FROM Win32_BIOS", o => server.Firmware = Text(o, "SMBIOSBIOSVersion"));
            Read("SELECT DeviceName FROM Win32_PnPSignedDriver", o => server.VirtIoPresent |= Text(o, "DeviceName").IndexOf("VirtIO", StringComparison.OrdinalIgnoreCase) >= 0);
            var report = Evaluate(server, (s, windows) =>
            {
                try { return MatchHardware(s, Search(s.Model), windows); }
                catch (Exception ex) { return Item(HardwareName, "Niet vast te stellen", "De Windows Server-catalogus kon niet worden geraadpleegd. " + ex.Message, SearchAddress(s.Model)); }
            }, () => Search(server.GuestKind));
            // The processor check reads the hardware row, so it is added last.
            var processor = ProcessorCheck.Run(server, report);
            if (server.GuestKind != "") processor.Check = ProcessorCheck.GuestCheckName;
            report.Checks.Add(processor);
            return report;
        }

        private static string Text(ManagementBaseObject item, string property) { return Convert.ToString(item[property]).Trim(); }

        private static void Read(string query, Action<ManagementBaseObject> take)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("root\\cimv2", query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(8), ReturnImmediately = false }))
                using (var c = s.Get())
                    foreach (ManagementObject item in c) using (item) take(item);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same limits as ProcessorCheck.LoadCatalog: 6500 ms, no redirects and at most 2,097,152
        /// characters.
        /// </summary>
        private static CatalogResponse Search(string text)
        {
            var request = (HttpWebRequest)WebRequest.Create(SearchAddress(text));
            request.Timeout = request.ReadWriteTimeout = 6500;
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var builder = new StringBuilder();
                var buffer = new char[4096]; int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) { builder.Append(buffer, 0, read); if (builder.Length > 2097152) throw new InvalidDataException("Het catalogusantwoord is te groot."); }
                return Dossier.Serializer().Deserialize<CatalogResponse>(builder.ToString());
            }
        }
    }

    public sealed class ServerSnapshot
    {
        public string Machine { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Windows { get; set; }
        public string Firmware { get; set; }
        public bool HypervisorPresent { get; set; }
        public bool VirtIoPresent { get; set; }
        public string WindowsKey { get { return ServerCheck.WindowsKey(Windows); } }
        /// <summary>
        /// "" for a physical server: HypervisorPresent alone, the Hyper-V role, makes no guest. The
        /// firmware names Proxmox; VirtIO drivers show an unknown KVM platform; else the
        /// manufacturer and model name a generic guest.
        /// </summary>
        public string GuestKind
        {
            get
            {
                string identity = Manufacturer + " " + Model;
                if (Regex.IsMatch(Firmware ?? "", @"proxmox|\+pve\d", RegexOptions.IgnoreCase)) return "Proxmox VE";
                if (VirtIoPresent) return "VirtIO-gast (KVM-platform onbekend)";
                if (Regex.IsMatch(identity, @"\b(QEMU|KVM)\b", RegexOptions.IgnoreCase)) return "QEMU/KVM-gast";
                if (Manufacturer == "Microsoft Corporation" && Model == "Virtual Machine") return "Hyper-V-gast";
                if (identity.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0) return "VMware-gast";
                if (identity.IndexOf("VirtualBox", StringComparison.OrdinalIgnoreCase) >= 0) return "VirtualBox-gast";
                if (Regex.IsMatch(identity, @"\bXen\b", RegexOptions.IgnoreCase)) return "Xen-gast";
                return "";
            }
        }
    }

    public sealed class ServerCheckItem
    {
        public string Check { get; set; }
        public string State { get; set; }
        public string Details { get; set; }
        public string Source { get; set; }
    }

    public sealed class ServerReport
    {
        public ServerReport() { Checks = new List<ServerCheckItem>(); }
        public string Machine { get; set; }
        public string At { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Windows { get; set; }
        public string Environment { get; set; }
        public List<ServerCheckItem> Checks { get; set; }

        /// <summary>
        /// The lamp of a state: "Niet van toepassing" and "Informatie" draw none, and every state
        /// that is neither proven nor failed is unknown.
        /// </summary>
        public static string CheckClass(string state)
        {
            switch (state)
            {
                case "Aangetoond": return "pass";
                case "Voldoet niet": return "fail";
                case "Niet van toepassing":
                case "Informatie": return "neutral";
                default: return "unknown";
            }
        }
        public string OutcomeClass()
        {
            var classes = Checks.Select(c => CheckClass(c.State)).ToList();
            if (classes.Contains("fail")) return "fail";
            return !classes.Contains("unknown") && classes.Contains("pass") ? "pass" : "unknown";
        }
        public bool QualifiesForFreeSupport() { return OutcomeClass() == "pass"; }
        public string Verdict()
        {
            switch (OutcomeClass())
            {
                case "pass":
                    return Checks.Any(c => c.Check == ServerCheck.VirtualizationName && c.State == "Aangetoond")
                        ? "Deze server en het virtualisatieplatform komen in aanmerking voor kosteloze systeemsupport."
                        : "Deze server komt in aanmerking voor kosteloze systeemsupport.";
                case "fail": return "Betaalde systeemsupport — afwijking vastgesteld";
                default: return "Kosteloze systeemsupport niet vastgesteld — niet elke voorwaarde kon worden aangetoond";
            }
        }
        /// <summary>
        /// A report with a host CPU row comes from a VM. There, an unknown host model or CPU asks
        /// for the check on the host; a passing report carries the caveat on components.
        /// </summary>
        public string ResultNote()
        {
            var host = Checks.FirstOrDefault(c => c.Check == ProcessorCheck.HostCheckName);
            var hardware = Checks.FirstOrDefault(c => c.Check == ServerCheck.HardwareName);
            if (host != null && (CheckClass(host.State) == "unknown" || hardware != null && CheckClass(hardware.State) == "unknown"))
                return "Controleer het fysieke servermodel en de CPU rechtstreeks op de host. Als de host Windows Server draait, voer de Supportcheck daar uit.";
            return OutcomeClass() == "pass" ? "Dit geldt voor zover het probleem geen verband houdt met een niet-gecertificeerde driver, printer of ander onderdeel. Deze test kan de certificering van die onderdelen niet vaststellen." : "";
        }
    }

    // Windows Server catalog answers; the names follow its JSON.
    public sealed class CatalogResponse
    {
        public List<CatalogProduct> list { get; set; }
        public int total { get; set; }
    }
    public sealed class CatalogProduct
    {
        public string id { get; set; }
        public string name { get; set; }
        public string companyName { get; set; }
        public string type { get; set; }
        public List<CatalogCategory> categories { get; set; }
        public List<CatalogDetail> details { get; set; }
        public bool isDeleted { get; set; }
    }
    public sealed class CatalogCategory { public string name { get; set; } }
    public sealed class CatalogDetail
    {
        public string osName { get; set; }
        public string compatText { get; set; }
        public List<CatalogSubmission> submissions { get; set; }
    }
    public sealed class CatalogSubmission { public string submissionId { get; set; } }
}
