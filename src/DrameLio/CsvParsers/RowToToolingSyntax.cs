/*
 * Turns a CSV row's tool id column into a Tooling scope that holds the id and a change flag. Build
 * reads the id tag named by CsvRunnerConfig from the nested argument object and removes the tag.
 * When an integer was found, it compares that id with the Tooling id of the immediately previous
 * piece to set IsChange.
 */
using System.Collections.Generic;
using System.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using System.Xml.Linq;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;
using App.Motion;

namespace DrameLio.CsvParsers;

/// <inheritdoc/>
public class RowToToolingSyntax : ISituNcSyntax
{
	#region XFactory登録プロパティ/メソッド

	/// <summary>XFactory.GeneratorsにXNameとXGeneratorDelegateを登録します</summary>
	public static void Reg(XFactory? factory = null)
	{
		factory ??= XFactory.Default;
		factory.Generators.TryAdd(XName, (d, _, _, _, _) => new RowToToolingSyntax());
	}

	/// <summary><see cref="C.XNames.CsvTooling"/></summary>
	public static string XName => C.XNames.CsvTooling;

	#endregion

	#region IMakeXmlSource

	/// <inheritdoc/>
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
	{
		return new XElement(XName);
	}

	#endregion

	#region INcSyntax

	/// <inheritdoc/>
	public string Name => XName;

	/// <inheritdoc/>
	public void Build(
		LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
		List<INcDependency>? ncDependencyList, NcDiagnosticProgress? ncDiagnosticProgress
	)
	{
		JsonObject? jo = syntaxPieceNode.Value.JsonObject;
		JsonObject? joArg = JsonHelper.GetNestedObject(jo);
		if (joArg is null) return;

		var cs = ncDependencyList?.OfType<CsvRunnerConfig>().FirstOrDefault() ?? new();

		// The tag is removed even when it holds no integer; in that case no Tooling scope is
		// written.
		bool hasToolId = JsonHelper.TryGetInt(joArg, cs.ToolIdTag, out int toolId);
		joArg.Remove(cs.ToolIdTag);
		if (!hasToolId) return;

		// A null previous id never equals an int, so the first piece, or one after a piece with no
		// Tooling scope, is flagged as a change; an id of 3 following 3 gives false.
		bool isChange = FindPreviousToolId(syntaxPieceNode) != toolId;
		jo![C.Cr.EScope.Tooling] = new JsonObject
		{
			[C.Cr.EToolingKey.ToolId] = toolId,
			[C.Cr.EToolingKey.IsChange] = isChange,
		};
	}

	private static int? FindPreviousToolId(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode)
	{
		// Only the immediately previous piece is checked, with no walk further back.
		JsonObject? joTooling = syntaxPieceNode.Previous?.Value.JsonObject[C.Cr.EScope.Tooling]?.AsObject();
		JsonNode? jnToolId = joTooling?[C.Cr.EToolingKey.ToolId];
		if (jnToolId is null) return null;
		return jnToolId.GetValue<int>();
	}

	#endregion
}
