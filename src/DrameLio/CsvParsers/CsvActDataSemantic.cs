/*
 * Turns one row's nested JSON object into a single ActData that holds every column
 * MappedStepColumns does not skip. Columns that have an entry in the CsvRunnerConfig's
 * ParsingDictionary are converted by that parser from their string form. All other columns keep a
 * typed value from ToDisplayValue. Reg lets XFactory build the semantic under XName.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;
using App.Motion;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Mapping;
using DrameLio.Acts;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;

namespace DrameLio.CsvParsers; 

public class CsvActDataSemantic : INcSemantic, IMakeXmlSource {
	public static void Reg(XFactory? factory = null) {
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (d, _, _, _, _) => new CsvActDataSemantic());
	}

	public static string XName => StringTable.CachedString2172();
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

	public string DisplayName => XName;

	public IEnumerable<IAct> Resolve(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> dependencyList, NcDiagnosticProgress? ncDiagnosticProgress) {
		var jsonObject = JsonHelper.GetNestedObject(syntaxPieceNode.Value.JsonObject);
		if (jsonObject == null) { yield break; }

		// A null dependency list, or one without a CsvRunnerConfig, falls back to a new default
		// config, so the parser lookup below still runs.
		var runnerConfig = dependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new CsvRunnerConfig();

		var dict = new Dictionary<string, object?>();
		foreach (var kvp in jsonObject) {
			var key = kvp.Key;
			if (MappedStepColumns.IsSkipped(key)) { continue; }
			dict[key] = runnerConfig.ParsingDictionary.TryGetValue(key, out var parser)
				? parser(JsonHelper.GetString(jsonObject, key))
				: ToDisplayValue(kvp.Value);
		}

		// A row whose columns are all skipped yields no act at all, not an empty ActData.
		if (dict.Count == 0) { yield break; }

		yield return new ActData(dict);
	}

	/// <summary>
	/// Checks double, then bool, then string. For example, 3 becomes 3.0 and true stays a bool.
	/// Objects and arrays become their JSON text, and a null node gives null.
	/// </summary>
	private static object? ToDisplayValue(JsonNode? node) {
		if (node is JsonValue jv) {
			if (jv.TryGetValue<double>(out var d)) { return d; }
			if (jv.TryGetValue<bool>(out var b)) { return b; }
			if (jv.TryGetValue<string>(out var s)) { return s; }
		}
		return node?.ToJsonString();
	}
}
