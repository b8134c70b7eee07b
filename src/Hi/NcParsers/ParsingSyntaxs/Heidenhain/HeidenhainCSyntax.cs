/*
 * Recognises a circular-move block that starts with a standalone C word and records it in the
 * block's nested object. Build strips the C and then takes an optional DR sign. It then takes
 * absolute axis words, then I-prefixed incremental axis words through
 * HeidenhainIncrementalAxisWordUtil, then any flag words from HeidenhainLSyntax.CompWords, and
 * writes the leftover text back. Text that does not start with C is left untouched.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.GeometryUtils;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainCSyntax : ISituNcSyntax, IMakeXmlSource
{

	#region 저장 및 복원

	public const string StatementKey = "CArc";

	public const string DrKey = "DR";

	/// <summary>
	/// Registers a generator under XName, using XFactory.Default when no factory is given. TryAdd
	/// keeps any generator already registered under that name.
	/// </summary>
	public static void Reg(XFactory factory = null)
	{
		if (factory == null)
		{
			factory = XFactory.Default;
		}

		factory.Generators.TryAdd(
			XName,
			(d, e, f, g, h) => new HeidenhainCSyntax());
	}

	public static string XName { get; } = HeiParsingSyntaxsStaticHelper.HeidenhainC;

	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
	{
		return new XElement(XName);
	}

	public HeidenhainCSyntax()
	{
	}

	public HeidenhainCSyntax(XElement src)
	{

	}

	#endregion


	public string Name
	{
		get
		{
			return XName;
		}
	}

	public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
	{
		var jo = syntaxPieceNode.Value.JsonObject;

		// CTag
		var unparsedText = jo[JsonNames.UnparsedText]?.GetValue<string>();

		if (unparsedText == null)
		{
			return;
		}


		// The \b after C needs a non-word character or the end of the text, so "C X+10" matches
		// while "CC X+10" does not.
		var match = Regex.Match(unparsedText,
			@"^C\b");
		if (match.Success == false) return;


		unparsedText = unparsedText.Remove(match.Index, match.Length);


		var arcJC = SoftNcUtil.GetOrCreateNestedObject(jo);

		arcJC[App.Localization.StringTable.ArcMarkKey()] = true;
		arcJC[App.Localization.StringTable.ArcTypeKey()] = App.Localization.StringTable.DirectionArcType();


		// DR.
		match = Regex.Match(unparsedText,
			@"\bDR([+-])");
		// DR is taken wherever it stands in what follows the C, and its sign is stored as the string
		// "+" or "-".
		if (match.Success)
		{
			arcJC["DR"] = match.Groups[1].Value;
			unparsedText = unparsedText.Remove(match.Index, match.Length);
		}



		NcSyntaxUtil.SetGrabbedTagValues(arcJC, [], ref unparsedText, NcSyntaxUtil.AxisTagList,
			NcSyntaxUtil.CrossTagValueSeperateRegex, FloatTagValueSyntax.ToFloat, false);

		HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(jo, arcJC, [], ref unparsedText,
			NcSyntaxUtil.AxisTagList);

		foreach (var tag in HeidenhainLSyntax.CompWords)
		{
			if (SoftNcUtil.GrabFlag(ref unparsedText, tag))
			{

				arcJC[tag] = true;
			}
		}

		SoftNcUtil.SetAndTrimUnparsedText(jo, unparsedText);
	}
}
