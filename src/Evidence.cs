/*
 * The two kinds of entry a Dossier holds. Evidence is proof that a person reviewed; its
 * EffectiveStatus decides whether it counts at all. A Finding is one automated diagnostic line,
 * stamped by Batch.Add. Both travel as JSON through Dossier.Serializer().
 */
using System;
using System.Globalization;
using System.Linq;

namespace CalvaVia
{
    public sealed class Evidence
    {
        public string Type { get; set; }
        public string Scope { get; set; }
        public string Configuration { get; set; }
        public string WindowsVersion { get; set; }
        public string Decision { get; set; }
        public string Source { get; set; }
        public string Reviewer { get; set; }
        public string CheckedOn { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Evidence counts only when every field but Notes is filled and CheckedOn is a date-time
        /// that does not lie in the future. Otherwise the status starts with "Niet aangetoond" and
        /// says why. "Niet van toepassing (fysiek)" holds only for virtualization: a physical
        /// server has no virtualization layer, but its hardware still needs certification.
        /// </summary>
        public string EffectiveStatus()
        {
            if (new[] { Type, Scope, Configuration, WindowsVersion, Decision, Source, Reviewer, CheckedOn }.Any(string.IsNullOrWhiteSpace))
                return "Niet aangetoond — bewijs is onvolledig";
            DateTimeOffset checkedOn;
            if (!DateTimeOffset.TryParse(CheckedOn, CultureInfo.InvariantCulture, DateTimeStyles.None, out checkedOn))
                return "Niet aangetoond — beoordelingsdatum is ongeldig";
            if (checkedOn > DateTimeOffset.UtcNow) return "Niet aangetoond — beoordelingsdatum ligt in de toekomst";
            switch (Decision)
            {
                case "Voldoet niet":
                case "Aangetoond":
                    return Decision;
                case "Niet van toepassing (fysiek)":
                    return Type == "Virtualisatie" ? Decision : "Niet aangetoond — alleen virtualisatie kan niet van toepassing zijn";
                default:
                    return "Niet aangetoond — onbekende beslissing";
            }
        }
    }

    public sealed class Finding
    {
        public string Area { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Details { get; set; }
        public string At { get; set; }
        public string Machine { get; set; }
        public string Identity { get; set; }
    }
}
