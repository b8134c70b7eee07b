/*
 * Defines property holders with no behavior: Root carries an unmanaged text plus string and
 * flag-list slots for skipped, ignored, unsupported, unexpected and unknown content, Heidenhain
 * carries one CyclHead string, and Siemens has no members.
 */
namespace Hi.NcParsers.Keywords
{
    using System.Collections.Generic;

    public class Root
    {
        #region String Value

        public string UnManagedText { get; set; }


        #endregion String Value


        #region String List



        /// <summary>
        /// None of these lists has an initializer, so each stays null until assigned.
        /// </summary>
        public List<string> Flags { get; set; }
        public List<string> SkippedFlags { get; set; }
        public string Skipped { get; set; }


        public string Ignored { get; set; }
        public List<string> UnSupportedFlags { get; set; }
        public string UnSupported { get; set; }
        public List<string> UnExpectedFlags { get; set; }
        public List<string> UnknownFlags { get; set; }
        #endregion String List

    }
    public class Heidenhain
    {
        public string CyclHead { get; set; }
    }
    public class Siemens
    {
    }
}
