/*
 * Groups situational syntaxes under one name so they can be saved as a single XML element and run
 * as one step. The XML constructor reads the name child and loads every other child element as a
 * syntax through the factory, and MakeXmlSource writes the same shape back with the name first.
 * Build passes the same node, dependency list and diagnostics to each member in list order.
 */
using App.Localization;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers.Syntaxs;

/// <summary>
/// Synthetic <see cref="ISituNcSyntax"/> that bundles (names) an ordered sequence of other
/// situational syntaxs.
/// </summary>
public class BundleSyntax : ISituNcSyntax, IMakeXmlSource {
	/// <summary>Registers the bundle with the XML factory under its sentinel element name.</summary>
	public static void Reg(XFactory? factory = null) {
		(factory ?? XFactory.Default).Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new BundleSyntax(src, baseDirectory, relFile, progress));
	}
	public static string XName => StringTable.acp();
	readonly List<ISituNcSyntax> syntaxList = [];
	string bundleName = StringTable.acp();
	public BundleSyntax(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress) {
		// Without a name element, the bundle takes the same string as its element name.
		Name = src.Element(StringTable.lQ())?.Value ?? StringTable.acp();
		// Leaving out the name element keeps it from being loaded as a syntax.
		syntaxList = XFactory.GenListSkippingUnloadable<ISituNcSyntax>(src.Elements().Where(d => d.Name.LocalName != StringTable.lQ()), baseDirectory, progress);
	}
	public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) {
		var root = new XElement(XName, new XElement(StringTable.lQ(), Name));
		foreach(var syntax in SyntaxList) {
			// A null member adds nothing, because XElement.Add ignores null content.
			root.Add(syntax?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly));
		}
		return root;
	}

	/// <summary>
	/// The live list is returned, so a caller's edits change both what Build runs and what is
	/// written out.
	/// </summary>
	public List<ISituNcSyntax> SyntaxList => syntaxList;

	/// <summary>Parameterless ctor for building bundles in code.</summary>
	public BundleSyntax() { }
	public BundleSyntax(string name, IEnumerable<ISituNcSyntax> syntaxes) {
		Name = name;
		syntaxList = [.. syntaxes];
	}
	public BundleSyntax(IEnumerable<ISituNcSyntax> syntaxes) {
		syntaxList = [.. syntaxes];
	}

	public string Name { get => bundleName; set => bundleName = value; }

	public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress) {
		// Every member gets the same node and dependency list, so the list order is the order in
		// which they act on them.
		foreach(var syntax in SyntaxList) syntax.Build(syntaxPieceNode, ncDependencyList, ncDiagnosticProgress);
	}
}
