/*
 * Validates and parses FluteSectionFamily values: ValidateFamily throws for values outside the
 * enum's defined members, while ParseFamily reads a named child element's text and maps it to a
 * member by name, returning Standard when the element or text is missing.
 */
using System;
using System.Xml.Linq;
using App.Localization;
using Hi.Milling.Cutters;

namespace App.Motion
{
    internal static class FluteSectionFamilyConversion
    {
        internal static FluteSectionFamily ValidateFamily(FluteSectionFamily aa)
        {
            if (!Enum.IsDefined(aa))
            {
                throw new ArgumentOutOfRangeException(StringTable.kc(), (object)aa, StringTable.kD());
            }

            return aa;
        }

        internal static FluteSectionFamily ParseFamily(XElement aa)
        {
            var ab = aa?.Element(StringTable.kd())?.Value;
            if (string.IsNullOrWhiteSpace(ab))
            {
                return FluteSectionFamily.Standard;
            }

            // Trimmed, case-insensitive name match: " standard " gives Standard; numeric text such
            // as "1" matches no name and throws below.
            ab = ab.Trim();
            foreach (FluteSectionFamily ae in Enum.GetValues<FluteSectionFamily>())
            {
                if (string.Equals(ae.ToString(), ab, StringComparison.OrdinalIgnoreCase))
                {
                    return ae;
                }
            }

            throw new ArgumentException($"{StringTable.Gx()}{StringTable.kd()}{StringTable.kE()}{ab}{StringTable.ke()}{StringTable.kF()}{string.Join(StringTable.kf(), Enum.GetNames<FluteSectionFamily>())}{StringTable.CachedText18()}");
        }
    }
}
