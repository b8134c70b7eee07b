/*
 * Inserts three using-alias lines into a C# script, after any leading #define, #undef, #r, #!, or
 * #load directives and extern aliases, followed by a #line directive so the lines after the
 * insertion keep their original line numbers. Apply parses the text as a script, gets the offset
 * from FindInsertionPoint, and splices the aliases in there.
 */
using App.Localization;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Hi.MachiningProcs;

public static class ScriptRenameBridge
{
	private static readonly CSharpParseOptions ScriptParseOptions=CSharpParseOptions.Default
		.WithKind (Microsoft.CodeAnalysis.SourceCodeKind.Script);

	public const string UsingAliasLines=
		"using MillingPhysicsBrief = Hi.MillingForces.MillingForceBrief;\n"
		+"using SeqPhysicsBrief = Hi.Physics.SeqPhysicsState;\n"
		+"using MillingInstance = Hi.MachiningSteps.MachiningStep;\n";

	public static string Apply(string? scriptText)
	{
		// A null script is replaced with the StringTable.CachedText17 text.
		scriptText??=StringTable.CachedText17 ();
		var text=Microsoft.CodeAnalysis.Text.SourceText.From (scriptText);
		var root=CSharpSyntaxTree.ParseText (text,ScriptParseOptions,StringTable.CachedText17 ())
			.GetCompilationUnitRoot ();
		int insertionPoint=ScriptRenameBridge.FindInsertionPoint (text,root);
		string head=scriptText.Substring (0,insertionPoint);
		// Ensures the alias lines start on a line of their own.
		if(head.Length>0&&!ScriptRenameBridge.IsLineBreak (head[head.Length-1]))
			head+=System.Environment.NewLine;
		int insertedLine=text.Lines.GetLineFromPosition (insertionPoint).LineNumber+1;
		return head+UsingAliasLines+$"#line {insertedLine}"+System.Environment.NewLine+scriptText
			.Substring (insertionPoint);
	}

	private static int FindInsertionPoint(Microsoft.CodeAnalysis.Text.SourceText text,
		CompilationUnitSyntax root)
	{
		int end=0;
		var first=root.GetFirstToken (includeZeroWidth: true);
		// Only directives in the trivia before the first token count; the last matching one sets
		// the end.
		foreach(var t in first.LeadingTrivia)
			if(ScriptRenameBridge.IsLeadingDirective (t))
				end=t.FullSpan.End;
		var externsx=root.Externs;
		// The end is moved past the whole line of the last extern alias, line break included.
		if(externsx.Count>0)
			end=System.Math.Max (end,text.Lines.GetLineFromPosition (
				externsx[externsx.Count-1].Span.End)
				.EndIncludingLineBreak);
		return end;
	}

	private static bool IsLeadingDirective(Microsoft.CodeAnalysis.SyntaxTrivia trvia)
	=> trvia.GetStructure () is DirectiveTriviaSyntax d
		&&d.IsActive
		&&trvia.Kind () is Microsoft.CodeAnalysis.CSharp
			.SyntaxKind.DefineDirectiveTrivia
			or Microsoft.CodeAnalysis.CSharp.SyntaxKind.UndefDirectiveTrivia
			or Microsoft.CodeAnalysis.CSharp.SyntaxKind.ReferenceDirectiveTrivia
			or Microsoft.CodeAnalysis.CSharp.SyntaxKind.ShebangDirectiveTrivia
			or Microsoft.CodeAnalysis.CSharp.SyntaxKind.LoadDirectiveTrivia;

	private static bool IsLineBreak(char ch)
	=> ch is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029';
}
