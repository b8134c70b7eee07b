/*
 * Picks an NC input kind from a file path's extension.
 */
using System;
using App.Localization;

namespace Hi.MachiningProcs
{
    public enum NcKind : int
    {
        Auto = -1,
        Cl = 0,
        Csv = 1,
        BrandNc = 2,
    }

    public static class NcKindUtil
    {
        public static NcKind DetectByPath(string? filePath)
        {
            string ext = System.IO.Path.GetExtension(filePath ?? "")
                .TrimStart('.').ToLowerInvariant();
            // The extension is lower-cased and its dot removed. DetectByPath never returns Auto,
            // and any unmatched extension becomes BrandNc.
            return ext switch
            {
                "cl" => NcKind.Cl,
                "c"  => NcKind.Cl,
                "ncl" => NcKind.Cl,
                _ when string.Equals(ext, StringTable.CachedString1847(), StringComparison.OrdinalIgnoreCase) => NcKind.Csv,
                _    => NcKind.BrandNc,
            };
        }
    }
}
