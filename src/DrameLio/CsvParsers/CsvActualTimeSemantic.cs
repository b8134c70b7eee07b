/*
 * Reads the row's timing object with PieceTiming.TryReadDate. When a date is found, it yields an
 * actual timecode and then the actual date-time. Rows without a readable date yield nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using DrameLio.Acts;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.SystemWired;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;

namespace DrameLio.CsvParsers;

public class CsvActualTimeSemantic : INcSemantic, IMakeXmlSource {
	public static void Reg(XFactory? factory = null) {
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (d, _, _, _, _) => new CsvActualTimeSemantic());
	}

	public static string XName => StringTable.CachedString2173();

	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

	public string DisplayName => XName;

	public IEnumerable<IAct> Resolve(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress? ncDiagnosticProgress) {
		var t = syntaxPieceNode.Value.JsonObject[StringTable.CachedText201()]?.AsObject();
		if (PieceTiming.TryReadDate(t, out var dtRaw, out var wasTimestamp)) {
			// When present, a MappingAnchorDependency decides the timecode for the read date.
			var mapping = dependencyList?.OfType<MappingAnchorDependency>().FirstOrDefault();
			// Without a mapping, a value read as a timestamp becomes its whole span from
			// default(DateTime). Any other value keeps only its time of day, so a reading of
			// 14:30:05 gives 14:30:05 whatever its date.
			yield return new ActActualTimecode(mapping?.ToTimecode(dtRaw) ?? (wasTimestamp ? dtRaw - default(DateTime) : dtRaw.TimeOfDay));
			yield return new ActActualDateTime(dtRaw);
		}
	}
}
