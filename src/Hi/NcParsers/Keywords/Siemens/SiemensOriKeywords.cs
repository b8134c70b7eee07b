/*
 * Constant names for the Siemens orientation keywords, each holding its own identifier as text.
 */
namespace Hi.NcParsers.Keywords.Siemens
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class SiemensOriKeywords
    {
        /// <summary>
        /// Each value is produced by nameof, so O1Rpy holds "O1Rpy". Renaming a member changes the
        /// string it holds, and with it any key written or compared using that string.
        /// </summary>
        public const string O1 = nameof(O1);
        public const string O1Rpy = nameof(O1Rpy);
        public const string O1Rpy2 = nameof(O1Rpy2);
        public const string O1X = nameof(O1X);
        public const string O2 = nameof(O2);
        public const string O2Euler = nameof(O2Euler);
        public const string O2Euler2 = nameof(O2Euler2);
        public const string O2Rpy = nameof(O2Rpy);
        public const string O2X = nameof(O2X);
        public const string Ori = nameof(Ori);
        public const string Oric = nameof(Oric);
        public const string Oric2 = nameof(Oric2);
        public const string Orid = nameof(Orid);
        public const string Orie = nameof(Orie);
        public const string Orip = nameof(Orip);
        public const string Orir = nameof(Orir);
        public const string Oris = nameof(Oris);
        public const string Orix = nameof(Orix);
        public const string Ornp = nameof(Ornp);
        public const string Oro = nameof(Oro);
        public const string Ortao = nameof(Ortao);
        public const string Ortat = nameof(Ortat);
        public const string Ox = nameof(Ox);
    }
}
