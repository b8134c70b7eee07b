/*
 * Holds orientation words as name-to-value pairs of any type, plus a list of mode names.
 */
using System.Collections.Generic;

namespace Hi.NcParsers.Keywords.Siemens;


public class SiemensOrientation
{
    public Dictionary<string, object> Words { get; set; }
    public List<string> Modes { get; set; }
}
