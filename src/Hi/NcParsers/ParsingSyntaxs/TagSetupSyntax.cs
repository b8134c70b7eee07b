/*
 * Pulls tag setups out of a syntax piece's unparsed NC text and records them in the piece's JSON
 * object under a configured category path. A TagSetupSyntax is configured either from an XElement,
 * through the factory entry its static constructor registers under XName, or directly from lists.
 * MakeXmlSource writes the same three child elements back out. Build grabs the matching setups
 * from the text, applies them to the wrapped JSON object, then stores the remaining text. The
 * float and integer subclasses only change how each setup string becomes a JSON value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using wa;

namespace Hi.NcParsers.ParsingSyntaxs
{
    public class TagSetupSyntax : ISituNcSyntax
    {
        static TagSetupSyntax()
        {
            XFactory.Regs.Add(XName, (src, _, _, _) => new TagSetupSyntax(src));
        }

        public static string XName => acp.gy();

        /// <summary>
        /// A missing child element leaves VariableTag null or a list empty, so this constructor
        /// never leaves a list null.
        /// </summary>
        public TagSetupSyntax(XElement src)
        {
            VariableTag = src.Element(acp.gZ())?.Value;

            CategoryPath
                = src.Element(acp.gI())?.Elements(acp.gi()).Select(element => element.Value)
                                                           .ToList()
                  ?? new List<string>();

            TagList
                = src.Element(acp.gY())?.Elements(acp.gi()).Select(element => element.Value)
                                                           .ToList()
                  ?? new List<string>();
        }

        public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            // The root element takes the runtime type name, so each subclass writes its own class
            // name.
            return new XElement(GetType().Name,
                new XElement(acp.gZ(), VariableTag),
                new XElement(acp.gI(), CategoryPath.Select(item => new XElement(acp.gi(), item))),
                new XElement(acp.gY(), TagList.Select(item => new XElement(acp.gi(), item)))
            );
        }

        public string VariableTag { get; set; }

        public List<string> CategoryPath { get; set; }

        public List<string> TagList { get; set; }

        /// <summary>
        /// The sequences are copied, so later changes to the caller's collections don't reach this
        /// syntax.
        /// </summary>
        public TagSetupSyntax(IEnumerable<string> categoryPath, IEnumerable<string> tags, string variableTag)
        {
            CategoryPath = new List<string>(categoryPath);
            TagList = new List<string>(tags);
            VariableTag = variableTag;
        }

        public string Name => GetType().Name;

        /// <summary>
        /// By default the setup is kept as a JSON string; subclasses override this to convert it.
        /// </summary>
        protected virtual JsonNode ToSetupJsonNode(string setup) => setup;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList)
        {
            JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;
            var unparsedText = jsonObject[acp.aw()]?.GetValue<string>();
            if (unparsedText == null) return;
            // The text is passed by ref, and whatever it holds after the call is what gets stored
            // back at the end.
            List<TagSetup> tagSetupList =
                NcSyntaxUtil.GrabTagSetup(ref unparsedText, TagList, VariableTag);
            // Returning here, before any wrapping, leaves the JSON object and its unparsed text
            // unchanged when no tag setup is found.
            if (!tagSetupList.Any()) return;

            JsonObject target = SoftNcUtil.WrapJsonObject(jsonObject);
            NcSyntaxUtil.ApplyTagSetups(target, CategoryPath, tagSetupList, ToSetupJsonNode);
            SoftNcUtil.SetAndTrimUnparsedText(jsonObject, unparsedText);
        }
    }

    public class FloatTagSetupSyntax : TagSetupSyntax
    {
        static FloatTagSetupSyntax()
        {
            XFactory.Regs.Add(XName, (src, _, _, _) => new FloatTagSetupSyntax(src));
        }

        public static string XName => acp.Jn();

        public FloatTagSetupSyntax(XElement src) : base(src)
        {
        }

        public FloatTagSetupSyntax(IEnumerable<string> categoryPath, IEnumerable<string> tags, string variableTag) : base(
            categoryPath, tags,
            variableTag)
        {
        }

        public static JsonNode ToFloat(string setup)
        {
            // The invariant culture keeps '.' as the decimal mark under any locale. For example,
            // "2.5" becomes 2.5, "1e3" becomes 1000, and "abc" stays a string.
            bool success = double.TryParse(setup, NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
            return success ? value : setup;
        }

        protected override JsonNode ToSetupJsonNode(string setup) => ToFloat(setup);
    }

    public class IntegerTagSetupSyntax : TagSetupSyntax
    {
        static IntegerTagSetupSyntax()
        {
            XFactory.Regs.Add(XName, (src, _, _, _) => new IntegerTagSetupSyntax(src));
        }

        public static string XName => acp.JO();

        public IntegerTagSetupSyntax(XElement src) : base(src)
        {
        }

        public IntegerTagSetupSyntax(IEnumerable<string> categoryPath, IEnumerable<string> tags, string variableTag) : base(
            categoryPath, tags,
            variableTag)
        {
        }

        public static JsonNode ToInteger(string setup)
        {
            // This uses the current culture and integer style, so "3.0" or a value beyond the int
            // range fails to parse and the text is kept as a string.
            bool success = int.TryParse(setup, out var value);
            return success ? value : setup;
        }

        protected override JsonNode ToSetupJsonNode(string setup) => ToInteger(setup);
    }
}
