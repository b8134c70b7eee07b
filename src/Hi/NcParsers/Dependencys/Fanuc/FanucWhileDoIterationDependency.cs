/*
 * Holds three per-session settings objects for Fanuc program parsing, each registered by name with
 * an XFactory and saved to or loaded from XML. FanucWhileDoIterationDependency caps how often a
 * WHILE-DO loop may repeat, keyed by program path and loop id, and remembers which loops it has
 * stopped until the session resets. RetainedCommonVariableTable stores values for variables #500
 * to #999 and answers "#n" lookups. RetainedCommonVariableTableProxy makes sure the host's
 * per-case list holds one table and hands that table out.
 */
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using App.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers.Dependencys.Fanuc
{
    /// <summary>
    /// Limits the iterations of Fanuc WHILE-DO loops per loop id.
    /// </summary>
    public class FanucWhileDoIterationDependency : INcDependency, IMakeXmlSource, ISessionResettable
    {
        /// <summary>
        /// Used when no XML value is given or it cannot be parsed.
        /// </summary>
        public const int DefaultMaxIterationsPerLoopId = 10000;

        private int maxIterationsPerLoopId = DefaultMaxIterationsPerLoopId;

        /// <summary>
        /// TryAdd keeps any generator already registered under this name, and the generator builds
        /// the object from the XML element alone.
        /// </summary>
        public static void Reg(XFactory
                factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new FanucWhileDoIterationDependency(d));
        }

        public static string XName { get { return "FanucWhileDoIterationDependency"; } }

        public int MaxIterationsPerLoopId
        {
            get { return maxIterationsPerLoopId; }
            set { maxIterationsPerLoopId = value; }
        }

        /// <summary>
        /// Counts are keyed by the pair of program path and loop id, so the same loop id in two
        /// programs is counted separately; OnSessionReset empties it.
        /// </summary>
        public Dictionary<(string ProgramPath, int LoopId), int> CountByLoop { get; } =
            new();

        /// <summary>
        /// Each entry holds the maximum that was in force when the loop was stopped, which
        /// StopsLoop compares with the current maximum.
        /// </summary>
        public Dictionary<(string ProgramPath, int LoopId), int> StoppedLoops { get; } =
            new();

        public FanucWhileDoIterationDependency()
        {
        }

        /// <summary>
        /// Reads the child element "FanucWhileDoIterationDependency.MaxIterationsPerLoopId"; a null
        /// source, a missing element or text that is not an invariant-culture integer leaves the
        /// default of 10000.
        /// </summary>
        public FanucWhileDoIterationDependency(XElement src)
        {
            string maxIterationsText = src?.Element(XName + "." + nameof(MaxIterationsPerLoopId))?.Value;
            if (!string.IsNullOrEmpty(maxIterationsText) &&
                int.TryParse(
                    maxIterationsText,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int maxIterationsValue))
            {
                MaxIterationsPerLoopId = maxIterationsValue;
            }
        }

        /// <summary>
        /// Returns whether the loop stops at the given iteration count.
        /// A loop that has been stopped stays stopped until the maximum is raised.
        /// </summary>
        public bool StopsLoop((string ProgramPath, int LoopId) loop, int count)
        {
            // The maximum is read once so the comparison and the stored stop value use the same
            // number.
            int maxIterations = MaxIterationsPerLoopId;
            // Example with a maximum of 10000: count 10001 skips this branch and records the stop
            // at 10000; a later count of 5 still stops because 10000 is not below 10000.
            if (count <= maxIterations)
            {
                // A stored stop value below the current maximum means the limit has since been
                // raised, so the entry is dropped and the loop may run again; raising the maximum
                // to 20000 in the example above releases it.
                if (!StoppedLoops.TryGetValue(loop, out int stoppedCount) || stoppedCount < maxIterations)
                {
                    StoppedLoops.Remove(loop);
                    return false;
                }
            }

            // Reached when the count is over the limit or the loop was stopped at a maximum at
            // least as large as the current one; lowering the maximum therefore keeps the loop
            // stopped and records the new value.
            StoppedLoops[loop] = maxIterations;
            return true;
        }

        /// <summary>
        /// Clears both tables so a new session starts with zero counts and no stopped loops.
        /// </summary>
        public void OnSessionReset()
        {
            CountByLoop.Clear();
            StoppedLoops.Clear();
        }

        /// <summary>
        /// Writes the same child element the XML constructor reads, in invariant culture so the
        /// value loads back on any locale; the output depends only on MaxIterationsPerLoopId.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            XElement element = new XElement(XName);

            element.Add(
                new XElement(
                    XName + "." + nameof(MaxIterationsPerLoopId),
                    MaxIterationsPerLoopId.ToString(CultureInfo.InvariantCulture)));

            return element;
        }
    }

    /// <summary>
    /// Fanuc parser-side table of the retained common variables #500-#999.
    /// </summary>
    public class RetainedCommonVariableTable : INcDependency, IMakeXmlSource, Hi.NcParsers.EvaluationSyntaxs.Evaluation.IVariableLookup
    {
        /// <summary>
        /// Inclusive bounds that SetVariable, Get and MakeXmlSource all check.
        /// </summary>
        public const int RetainedCommonMin = 500;
        public const int RetainedCommonMax = 999;

        public static void Reg(XFactory factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }

            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new RetainedCommonVariableTable(d));
        }

        public static string XName { get { return "RetainedCommonVariableTable"; } }

        /// <summary>
        /// The setter replaces the whole dictionary, and ids outside 500 to 999 can enter through
        /// it or through the XML constructor because neither checks the range.
        /// </summary>
        public Dictionary<int, double?> Variables
        {
            get { return variables; }
            set { variables = value; }
        }

        private Dictionary<int, double?> variables = new Dictionary<int, double?>();

        public RetainedCommonVariableTable()
        {
        }

        /// <summary>
        /// Reads every "Variables" child; a missing Value attribute stores null for that id, and a
        /// repeated VariableID keeps the last value read.
        /// </summary>
        public RetainedCommonVariableTable(XElement src)
        {
            foreach (var variableElem in src.Elements(nameof(Variables)))
            {
                int id = int.Parse(variableElem.Attribute("VariableID").Value);
                var valueAttr = variableElem.Attribute("Value");
                Variables[id] = valueAttr != null ? System.Xml.XmlConvert.ToDouble(valueAttr.Value) : (double?)null;
            }
        }

        public double? GetVariable(int id)
        {
            // Returns null both for an id never set and for an id stored as null, and does not
            // check the range.
            return Variables.TryGetValue(id, out var v) ? v : null;
        }

        public void SetVariable(int id, double? value)
        {
            // An id outside 500 to 999 is ignored without error, so SetVariable(100, 1.0) leaves
            // the table unchanged.
            if (id < RetainedCommonMin || id > RetainedCommonMax)
            {
                return;
            }

            Variables[id] = value;
        }

        /// <summary>
        /// Maps a key such as "#512" to id 512; a key without a leading '#', a suffix that is not
        /// an integer, or an id such as 1000 that is out of range returns null.
        /// </summary>
        public double? Get(string key)
        {
            if (string.IsNullOrEmpty(key) || key[0] != '#')
            {
                return null;
            }

            if (!int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            {
                return null;
            }

            if (id < RetainedCommonMin || id > RetainedCommonMax)
            {
                return null;
            }

            return GetVariable(id);
        }

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            XElement element = new XElement(XName);

            // Only in-range ids are written, in ascending order, so the output does not depend on
            // dictionary order.
            foreach (var kvp in Variables.Where(d => d.Key >= RetainedCommonMin && d.Key <= RetainedCommonMax)
                                         .OrderBy(d => d.Key))
            {
                var variableElem = new XElement(
                    nameof(Variables),
                    new XAttribute("VariableID", kvp.Key));

                // A null value is written with no Value attribute, which the XML constructor reads
                // back as null.
                if (kvp.Value.HasValue)
                {
                    variableElem.Add(new XAttribute(
                        "Value",
                        kvp.Value.Value));
                }

                element.Add(variableElem);
            }

            return element;
        }
    }

    /// <summary>
    /// Stands in for the retained variable table in the dependency list, so the table itself lives
    /// in the host's per-case list.
    /// </summary>
    public sealed class RetainedCommonVariableTableProxy
        : INcDependencyProxy,
        INcDependency,
        IMakeXmlSource
    {
        public static void Reg(XFactory
                factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }

            // Both names build an empty proxy and ignore the XML, because the proxy has no
            // settings of its own.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new RetainedCommonVariableTableProxy());
            factory.Generators.TryAdd(StringTable.GetString4248(), (d, e, f, g, h) => new RetainedCommonVariableTableProxy());
        }

        public static string XName { get { return "RetainedCommonVariableTableProxy"; } }


        private INcDependencyListHost host_;



        /// <summary>
        /// Stores the host and adds a table only when the per-case list has none, so repeated calls
        /// do not add duplicates; a null host or list adds nothing.
        /// </summary>
        public void InitNcDependencyHost(INcDependencyListHost host)
        {
            host_ = host;

            List<INcDependency> preCycleList = host != null ? host.PerCaseNcDependencyList : null;
            if (preCycleList != null &&
                !preCycleList.OfType<RetainedCommonVariableTable>().Any())
            {
                preCycleList.Add(new RetainedCommonVariableTable());
            }
        }


        /// <summary>
        /// Returns the first table in the host's per-case list, or null if InitNcDependencyHost has
        /// not set a host or the list holds no table.
        /// </summary>
        public INcDependency GetNcDependency()
        {
            return
            host_?.PerCaseNcDependencyList?.OfType<RetainedCommonVariableTable>().FirstOrDefault();
        }


        /// <summary>
        /// Writes only the element name, so the table's values are not saved through the proxy.
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return new XElement(XName);
        }
    }
}
