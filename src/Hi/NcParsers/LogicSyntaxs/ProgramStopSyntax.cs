/*
 * Finds a program-stop code among a block's flag codes, removes every supported stop code from the
 * flags and records the found code under its own key. The supported list defaults to the standard
 * stop codes. It can be replaced from XML, and MakeXmlSource writes it back in the same element
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Keywords.Generic;
using Hi.NcParsers.Syntaxs;
using Hi.NcParsers.Dependencys;
using App.Localization;


namespace Hi.NcParsers.LogicSyntaxs {
	/// <summary>
	/// 程序暂停代码语法。
	/// </summary>
	public class ProgramStopSyntax : ISituNcSyntax, IMakeXmlSource {

		public static void Reg( XFactory factory = null ) {
			if ( ( object )factory == null ) factory = XFactory.Default;

			// The source element is passed on, so a configured code list is read.
			factory.Generators.TryAdd( XName, ( src, baseDirectory, relFile, progress, args ) => new ProgramStopSyntax( src ) );
		}

		public static string XName {
			get => StringTable.StringAt3646();
		}

		/// <summary>程序暂停代码列表。</summary>
		public List<string> SupportedCodes {
			get => supportedCodes;
			set => supportedCodes = value;
		}
		List<string> supportedCodes = new List<string>( IsoKeywords.ProgramStopCodes );


		public ProgramStopSyntax() {
		}

		public ProgramStopSyntax( XElement src ) {
			supportedCodes = new List<string>( IsoKeywords.ProgramStopCodes );
			// When the element or its list container is missing, the default list stays. A
			// container with no entries leaves an empty list, and then no stop is ever detected.
			supportedCodes = src?.Element( StringTable.StringAt3574() )?.Elements( StringTable.CachedString3107() ).Select( c => c.Value ).ToList() ?? SupportedCodes;
		}

		public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly ) {
			return new XElement( ( XName )XName,
				new XElement( ( XName )StringTable.StringAt3574(),
					SupportedCodes.Select( code => new XElement( ( XName )StringTable.CachedString3107(), code ) )
				)
			);
		}

		public string Name {
			get => XName;
		}


		public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
			List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress ) {

			JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

			JsonObject dict = jsonObject[StringTable.CachedText293()]?.AsObject();
			string stopCode = FindStopCode( dict );
			if ( stopCode == null ) return;

			// Every supported code is removed, not only the one found, so duplicates or a second
			// stop code in the same block disappear as well.
			foreach ( string code in SupportedCodes ) {
				SoftNcUtil.RemoveFlagFromArray( dict, code );
			}

			SoftNcUtil.PruneEmptyEntries( jsonObject );
			jsonObject[StringTable.StringAt3647()] = new JsonObject {
				[StringTable.GetString447()] = stopCode,
			};
		}


		/// <summary>
		/// Candidates are tried in SupportedCodes order, so list order, not flag order, decides
		/// which code wins. Non-value nodes are skipped.
		/// </summary>
		private string FindStopCode( JsonObject dict ) {
			JsonArray arr = dict?[StringTable.CachedText306()] as JsonArray;
			if ( arr == null ) return null;

			foreach ( string candidate in SupportedCodes ) {
				foreach ( JsonNode node in arr ) {
					string gcode = ( node as JsonValue )?.GetValue<string>();
					if ( gcode != null && gcode.Equals( candidate, StringComparison.OrdinalIgnoreCase ) ) return candidate;
				}
			}

			return null;
		}

	}
}
