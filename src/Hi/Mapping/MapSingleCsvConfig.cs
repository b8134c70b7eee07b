/*
 * Holds the CSV column names for file number, line number, actual timecode, date-time and time,
 * and simulation time, plus a machine-coordinate prefix, all defaulting to the VibrationShot
 * values. The XML constructor and MakeXmlSource share seven child element names, so a written
 * element reads back unchanged. GetSimTimeCandidates turns the simulation-time tag into the list
 * of column names to look for.
 */
using System.Collections.Generic;
using Hi.Common;

namespace Hi.Mapping
{
    public class MapSingleCsvConfig : Hi.Common.XmlUtils.IMakeXmlSource
    {
        /// <summary>该类对应的XML元素的标签</summary>
        public static string XName => "MapConfig";

        /// <summary>从XML元素构造该对象</summary>
        public MapSingleCsvConfig(System.Xml.Linq.XElement src)
        {
            // Defaults come first, so a null source, or one missing some children, still leaves
            // every tag set.
            FileNoTag = Vibration.VibrationShot.FileNoTag;
            LineNoTag = Vibration.VibrationShot.LineNoTag;
            ActualTimecodeTag = Vibration.VibrationShot.ActualTimecodeTag;
            ActualDateTimeTag = Vibration.VibrationShot.ActualDateTimeTag;
            ActualTimeTag = Vibration.VibrationShot.ActualTimeTag;
            SimTimeTag = Vibration.VibrationShot.SimTimeTag;
            MachineCoordinatePrefix = Vibration.VibrationShot.MachineCoordinatePrefix;
            if (src is null) return;
            // An absent child keeps its default through the ?. chain, but an empty one yields an
            // empty string instead of the default.
            src.Element("FileNo")?.Value?.SelfInvoke(v => FileNoTag = v);
            src.Element("LineNo")?.Value?.SelfInvoke(v => LineNoTag = v);
            src.Element("ActualTimecode")?.Value?.SelfInvoke(v => ActualTimecodeTag = v);
            src.Element("ActualDateTime")?.Value?.SelfInvoke(v => ActualDateTimeTag = v);
            src.Element("ActualTime")?.Value?.SelfInvoke(v => ActualTimeTag = v);
            src.Element("SimTime")?.Value?.SelfInvoke(v => SimTimeTag = v);
            src.Element("MachineCoordinate")?.Value?.SelfInvoke(v => MachineCoordinatePrefix = v);
        }

        /// <summary>
        /// Every tag is written, with the prefix stored under the element name MachineCoordinate,
        /// matching what the XML constructor reads.
        /// </summary>
        public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
            => new System.Xml.Linq.XElement(XName,
                new System.Xml.Linq.XElement("FileNo", FileNoTag),
                new System.Xml.Linq.XElement("LineNo", LineNoTag),
                new System.Xml.Linq.XElement("ActualTimecode", ActualTimecodeTag),
                new System.Xml.Linq.XElement("ActualDateTime", ActualDateTimeTag),
                new System.Xml.Linq.XElement("ActualTime", ActualTimeTag),
                new System.Xml.Linq.XElement("SimTime", SimTimeTag),
                new System.Xml.Linq.XElement("MachineCoordinate", MachineCoordinatePrefix)
            );

        /// <summary>
        /// These initializers give the parameterless constructor the same defaults that the XML
        /// constructor assigns.
        /// </summary>
        private string _fileNoTag = Vibration.VibrationShot.FileNoTag;
        private string _lineNoTag = Vibration.VibrationShot.LineNoTag;
        private string _actualTimecodeTag = Vibration.VibrationShot.ActualTimecodeTag;
        private string _actualDateTimeTag = Vibration.VibrationShot.ActualDateTimeTag;
        private string _actualTimeTag = Vibration.VibrationShot.ActualTimeTag;
        private string _simTimeTag = Vibration.VibrationShot.SimTimeTag;
        private string _machineCoordinatePrefix = Vibration.VibrationShot.MachineCoordinatePrefix;

        public MapSingleCsvConfig() { }

        public string FileNoTag
        {
            get { return _fileNoTag; }
            set { _fileNoTag = value; }
        }
        public string LineNoTag
        {
            get { return _lineNoTag; }
            set { _lineNoTag = value; }
        }
        public string ActualTimecodeTag
        {
            get { return _actualTimecodeTag; }
            set { _actualTimecodeTag = value; }
        }
        public string ActualDateTimeTag
        {
            get { return _actualDateTimeTag; }
            set { _actualDateTimeTag = value; }
        }
        public string ActualTimeTag
        {
            get { return _actualTimeTag; }
            set { _actualTimeTag = value; }
        }
        public string SimTimeTag
        {
            get { return _simTimeTag; }
            set { _simTimeTag = value; }
        }
        public string MachineCoordinatePrefix
        {
            get { return _machineCoordinatePrefix; }
            set { _machineCoordinatePrefix = value; }
        }

        /// <summary>
        /// Null, empty or whitespace-only input falls back to defaultValue, and any other input is
        /// returned as is, without trimming.
        /// </summary>
        internal static string FirstNonBlank(string input, string defaultValue) => string.IsNullOrWhiteSpace(input) ? defaultValue : input;

        internal IReadOnlyList<string> GetSimTimeCandidates()
        {
            // A blank SimTimeTag is treated as "SimTime".
            var tag = FirstNonBlank(SimTimeTag, "SimTime");
            // A custom tag is the only candidate, so "T_sim" gives ["T_sim"]. A blank tag or the
            // literal "SimTime" falls through to the fallback pair, listed as "SimTime" then
            // "Time".
            if (tag != "SimTime") return [tag];
            return ["SimTime", "Time"];
        }
    }
}
