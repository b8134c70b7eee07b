/*
 * Reads a working node out of each syntax piece's JSON, resolves a program XYZ origin from it,
 * writes that origin back, and strips the consumed X, Y and Z entries. The working node is found
 * by trying a list of key paths. The path list round-trips through XML as "/"-joined Path
 * elements, and Reg registers the XML constructor with an XFactory.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs
{
    public class ProgramXyzSyntax : ISituNcSyntax, IMakeXmlSource
    {
        public static void Reg(XFactory factory = null)
        {
            factory ??= XFactory.Default;
            // TryAdd keeps any generator already registered under this name, and the lambda uses
            // only the source element.
            _ = factory.Generators.TryAdd(XName, (e, _2, _3, _4, _5) => new ProgramXyzSyntax(e));
        }

        /// <summary>
        /// XFactory に生成方法を登録するための識別子。
        /// </summary>
        public static string XName => Nouns.ソフトNC要素.LongName();

        private const string PathElementName = "Path";

        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            var e = new XElement(XName);
            foreach (var path in WorkingPathList)
            {
                // A path ["A","B"] is written as <Path>A/B</Path>, which the XElement constructor
                // splits back.
                e.Add(new XElement(PathElementName, string.Join(PathSeparator, path)));
            }
            return e;
        }
        private const string PathSeparator = "/";
        private readonly List<List<string>> workingPathList;
        public List<List<string>> WorkingPathList => workingPathList;

        /// <summary>
        /// Each access builds a new instance holding one single-segment path.
        /// </summary>
        public static ProgramXyzSyntax Default => new([[Nouns.ワーキング座標系.LongName()]]);

        public ProgramXyzSyntax(List<List<string>> workingPathList)
        {
            this.workingPathList = workingPathList;
        }

        public ProgramXyzSyntax(XElement src)
        {
            // An element without children falls back to the default path list. Empty segments are
            // dropped, so "A//B" reads as ["A","B"].
            workingPathList = src.HasElements ? src.Elements(PathElementName).Select(static e => e.Value.Split(PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList()).ToList() : Default.WorkingPathList;
        }

        public string Name => XName;

        public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
        {
            var jsonObject = syntaxPieceNode.Value.JsonObject;
            // Paths are tried in list order, and the first one that resolves to a non-null node
            // wins.
            var workingNode = WorkingPathList.Select(path => JsonUtil.GetJsonNodeByPath(jsonObject, path)).FirstOrDefault(static node => node is not null);
            if (workingNode is null)
            {
                return;
            }
            // If no origin resolves, the JSON is left unchanged.
            if (ProgramXyzUtil.ResolveProgramXyz(workingNode, syntaxPieceNode, syntaxPieceNode.Value, ncDiagnosticProgress) is vec3d_t origin)
            {
                SoftNcUtil.SetVec3d(jsonObject, Nouns.原点.LongName(), origin);
            }
            else
            {
                return;
            }
            // X, Y and Z are removed only after the origin is stored, and only when the working
            // node is an object.
            if (workingNode is JsonObject workingObject)
            {
                _ = workingObject.Remove(Nouns.X要素.LongName());
                _ = workingObject.Remove(Nouns.Y要素.LongName());
                _ = workingObject.Remove(Nouns.Z要素.LongName());
            }
            // Pruning afterwards clears entries left empty by those removals.
            SoftNcUtil.PruneEmptyEntries(jsonObject);
        }
    }
}
