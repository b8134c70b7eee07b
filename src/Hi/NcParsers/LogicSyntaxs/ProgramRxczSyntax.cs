/*
 * Reads a block's linear, rotary and depth words and turns them into a pose, an executing end
 * point and an ordinary program point, which it writes back into the block's JSON. The pose is
 * incremental or absolute, and missing words fall back to the previous block's values. Build
 * returns before changing anything when there is no state point or the block already holds a pose,
 * so each block is handled once. Build then hands the previous and new executing points to
 * BuildArc. BuildArc picks a motion code from this block's flags or from the previous block's
 * recorded mode. For circular codes it computes the centre, direction and rotation index, consumes
 * the arc words and records the mode for the next block.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using DrameLio;
using DrameLio.Args;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using App.Localization;
using App.Motion;


namespace Hi.NcParsers.LogicSyntaxs {
	/// <summary>
	/// 极坐标插补程序段语法：把直线字、转轴字与深度字转换为执行点，并解析圆弧。
	/// </summary>
	public class ProgramRxczSyntax : ISituNcSyntax, IMakeXmlSource {

		public const string ArcCenterNotFoundDiagId = "FanucPolar--ArcCenterNotFound";


		/// <summary>
		/// TryAdd leaves an earlier registration under the same name in place. The generator
		/// ignores the source element, so this syntax reads no settings.
		/// </summary>
		public static void Reg( XFactory factory = null ) {
			if ((object)factory == null ) factory = XFactory.Default;

			factory.Generators.TryAdd( XName, ( src, baseDirectory, relFile, progress, args ) => new ProgramRxczSyntax() );
		}

		public static string XName {
			get => StringTable.StringAt3643();
		}

		public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly ) {
			return new XElement( ( XName )XName );
		}


		public ProgramRxczSyntax() {
		}

		public ProgramRxczSyntax( XElement src ) {
		}


		public string Name {
			get => XName;
		}


		/// <summary>
		/// Word values are parsed with diagnostics, the consumed words are removed from the nested
		/// word dictionary, and the results are stored under fixed keys on the same JSON object.
		/// </summary>
		public void Build( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress ) {
			JsonObject jsonObject = syntaxPieceNode.Value.JsonObject;

			vec3d_t? statePoint = MotionStateUtil.ReadVec3dState( jsonObject );
			// Without a state point there is no base to offset from, so the block is left
			// untouched.
			if ( !statePoint.HasValue ) return;
			vec3d_t bPrePoint = statePoint.Value;
			if ( jsonObject[StringTable.GetString576()] != null ) return; // 已处理，不重复解析
			SyntaxPiece syntaxPiece = syntaxPieceNode.Value;

			JsonObject dict = SoftNcUtil.GetNestedObject( jsonObject );

			PolarPairDef rxcz = MotionStateUtil.ParsePolarPair( jsonObject );

			double? xcVal = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, rxcz.LinearWord, syntaxPiece, ncDiagnosticProgress );
			// With diameter programming the linear word is halved: X 50 gives a radial value of
			// 25. An absent word stays null through the division.
			double xUnitPerRev = rxcz.IsDiameterProgrammed ? 2d : 1d;
			double? ncXc = xcVal / xUnitPerRev;
			double? ncThe = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, rxcz.RotaryAxis, syntaxPiece, ncDiagnosticProgress );
			double? ncZc = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, rxcz.DepthWord, syntaxPiece, ncDiagnosticProgress );

			vec3d_t bp = MotionStateUtil.FindPreviousVec3d( syntaxPieceNode ) ?? vec3d_t.Zero;
			vec3d_t ModifyPose;
			// Incremental mode adds each word to the previous pose, and a missing word adds 0. For
			// example, previous X 10 with a diameter-programmed word of 4 gives 10 + 2 = 12.
			if ( jsonObject[StringTable.GetString510()]?.AsObject()?[StringTable.GetString447()]?.GetValue<string>() == StringTable.GetString511() ) {
				ModifyPose = new vec3d_t( bp.X + ( ncXc ?? 0d ), bp.Y + ( ncThe ?? 0d ), bp.Z + ( ncZc ?? 0d ) );
			}
			else {
				// Absolute mode takes each given word and keeps the previous coordinate for any
				// word that is missing.
				ModifyPose = new vec3d_t( ncXc ?? bp.X, ncThe ?? bp.Y, ncZc ?? bp.Z );
			}
			// The consumed words are dropped from the dictionary so they are not left behind for
			// later processing of the same block.
			if ( dict != null ) {
				dict.Remove( rxcz.LinearWord );
				dict.Remove( rxcz.RotaryAxis );
				dict.Remove( rxcz.DepthWord );
			}
			SoftNcUtil.SetVec3d( jsonObject, StringTable.GetString576(), ModifyPose );



			// Both points are offset by the same state point. The point built from the previous
			// pose becomes the arc start passed to BuildArc.
			vec3d_t EPoint = bPrePoint + ModifyPose;
			vec3d_t cylinderCenter = bPrePoint + bp;

			// This is the previous block's angle in radians, or 0 when no earlier block has one.
			double ordinaryThe = MotionStateUtil.FindPreviousAngleRadians( syntaxPieceNode, rxcz.RotaryAxis ) ?? 0d;

			vec3d_t OrdinaryProgramPoint = MechNcUtil.GetOrdinaryProgramXcz_rad( EPoint, ordinaryThe, cylinderCenter );
			vec3d_t? bPreProgramPoint = ProgramXyzUtil.FindPreviousStoredProgramXyz( syntaxPieceNode );
			vec3d_t bpp = bPreProgramPoint ?? vec3d_t.Zero;
			// The depth component at KeepIndex is carried over from the last stored program point.
			// It becomes 0 when there is no such point or the value is NaN.
			double keptDepth = bpp.At( rxcz.KeepIndex );
			if ( double.IsNaN( keptDepth ) ) keptDepth = 0d;

			vec3d_t ProgramPoint = new vec3d_t( 0d, 0d, 0d );
			ProgramPoint[rxcz.KeepIndex] = keptDepth;

			// All components start at 0 except the kept one, and ComposePoint then places the
			// ordinary X and Z into the vector.
			SoftNcUtil.SetVec3d( jsonObject, StringTable.GetString553(), rxcz.ComposePoint( OrdinaryProgramPoint.X, OrdinaryProgramPoint.Z, ProgramPoint ) );

			// The Y of the ordinary program point holds the angle in radians. It is stored in
			// degrees under the rotary axis name, merged into any existing object.
			double ordinaryThe_deg = MathUtil.ToDeg( OrdinaryProgramPoint.Y );

			if ( jsonObject[StringTable.GetString442()] is JsonObject ordinary_program_point ) ordinary_program_point[rxcz.RotaryAxis] = ordinaryThe_deg;
			else jsonObject[StringTable.GetString442()] = new JsonObject { [rxcz.RotaryAxis] = ordinaryThe_deg };

			BuildArc( syntaxPieceNode, jsonObject, dict, ncXc, ncThe, ncZc, cylinderCenter, EPoint, syntaxPiece, ncDiagnosticProgress );

			SoftNcUtil.PruneEmptyEntries( jsonObject );
		}


		/// <summary>
		/// SPoint is the previous executing point and EPoint the new one. Centre and turn count are
		/// computed in plane index 2.
		/// </summary>
		private void BuildArc( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, JsonObject jsonObject, JsonObject dict,
			double? ncXc, double? ncThe, double? ncZc,
			vec3d_t SPoint, vec3d_t EPoint, ISentenceCarrier sentenceCarrier, NcDiagnosticProgress ncDiagnosticProgress ) {

			if ( jsonObject[StringTable.GetString453()] != null ) return;

			// The method returns when a motion event already occupies the block, so an existing
			// motion is not overwritten.
			if ( SoftNcUtil.GetOccupiedMotionEventForm( jsonObject ) != null ) return;

			// A flag in this block overrides the mode carried from the previous block, so the mode
			// stays in effect until another arc code appears.
			string flagCode = FindArcFlag( dict );
			string gcode = flagCode
				?? FindPreviousArcMode( syntaxPieceNode );

			if ( gcode == null ) return;

			double? ArcR = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, StringTable.CachedText333(), sentenceCarrier, ncDiagnosticProgress );
			double? ncI = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, StringTable.CachedText329(), sentenceCarrier, ncDiagnosticProgress );
			double? ncJ = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, StringTable.CachedText330(), sentenceCarrier, ncDiagnosticProgress );
			double? ncK = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, StringTable.CachedText331(), sentenceCarrier, ncDiagnosticProgress );

			// If there is no flag and no axis or arc word, the block makes no move, and the method
			// returns without changes.
			if ( !( flagCode != null || ncXc.HasValue || ncThe.HasValue || ncZc.HasValue || ArcR.HasValue || ncI.HasValue || ncJ.HasValue || ncK.HasValue ) ) return; // no circular motion

			// The first two arc codes are not circular. They record the mode and a plain motion,
			// and only the first code also sets a true flag.
			if ( !( gcode.Equals( StringTable.GetString518(), StringComparison.OrdinalIgnoreCase ) || gcode.Equals( StringTable.GetString519(), StringComparison.OrdinalIgnoreCase ) ) ) {
				ClearArcFlags( dict );
				SoftNcUtil.PruneEmptyEntries( jsonObject );
				jsonObject[StringTable.GetString520()] = new JsonObject {
					[StringTable.GetString447()] = gcode,
				};
				JsonObject motion = new JsonObject {
					[StringTable.CachedText295()] = StringTable.GetString458(),
				};
				if ( gcode.Equals( StringTable.GetString516(), StringComparison.OrdinalIgnoreCase ) ) motion[StringTable.GetString454()] = true;
				jsonObject[StringTable.CachedText294()] = motion;
				return;
			}
			// Only the fourth arc code is clockwise. The third is the other circular direction.
			bool Clockwise = gcode.Equals( StringTable.GetString519(), StringComparison.OrdinalIgnoreCase );

			vec3d_t arcCenter;
			// R takes precedence over I/J/K. A missing I, J or K component is passed as NaN.
			if ( ArcR.HasValue ) {
				arcCenter = CircularMotionMath.ComputeArcCenter( SPoint, EPoint, 2, Clockwise, ArcR.Value );
			}
			else if ( ncI.HasValue || ncJ.HasValue || ncK.HasValue ) {
				arcCenter = CircularMotionMath.OffsetPoint( SPoint, 2, ncI ?? double.NaN, ncJ ?? double.NaN, ncK ?? double.NaN );
			}
			else {
				// With neither R nor I/J/K only a warning is issued, and the arc words stay in the
				// dictionary.
				ncDiagnosticProgress?.ValidationWarning( sentenceCarrier, StringTable.StringAt3644(), StringTable.StringAt3645(), ( object )null );
				return;
			}

			double? ncRev = dict == null ? null : SoftNcUtil.GetParsedDouble( dict, StringTable.CachedText323(), sentenceCarrier, ncDiagnosticProgress );
			// The revolution word is cast to int, which truncates toward zero: 2.7 becomes 2.
			int? revCount = ncRev is null ? null : ( int?)( int )ncRev.Value;

			int rotationIndex = CircularMotionSyntax.ResolveRotationIndex( ArcR.HasValue, ncI, ncJ, ncK, revCount, SPoint, EPoint, 2, sentenceCarrier, ncDiagnosticProgress );

			ClearArcFlags( dict );
			dict?.Remove( StringTable.CachedText333() );
			dict?.Remove( StringTable.CachedText329() );
			dict?.Remove( StringTable.CachedText330() );
			dict?.Remove( StringTable.CachedText331() );
			dict?.Remove( StringTable.CachedText323() );
			SoftNcUtil.PruneEmptyEntries( jsonObject );
			// The recorded mode is what FindPreviousArcMode reads on the next block.
			jsonObject[StringTable.GetString520()] = new JsonObject {
				[StringTable.GetString447()] = gcode,
			};
			jsonObject[StringTable.CachedText294()] = new JsonObject {
				[StringTable.CachedText295()] = StringTable.CachedString830(),
				[StringTable.GetString449()] = new JsonObject {
					[StringTable.CachedText152()] = arcCenter.X,
					[StringTable.CachedText153()] = arcCenter.Y,
					[StringTable.CachedText154()] = arcCenter.Z,
				},
				[StringTable.GetString450()] = Clockwise,
				[StringTable.GetString451()] = rotationIndex,
			};
		}


		/// <summary>
		/// Every flag is checked, so the last arc code in the array wins. The returned value is the
		/// spelling from ArcCodes, not the block's own casing.
		/// </summary>
		private static string FindArcFlag( JsonObject dict ) {
			JsonArray arr = dict?[StringTable.CachedText306()] as JsonArray;
			if ( arr == null ) return null;
			string lastArc = null;

			foreach ( JsonNode node in arr ) {
				string gcode = node?.GetValue<string>();
				if ( gcode == null ) continue;
				foreach ( string candidate in ArcCodes ) {
					if ( gcode.Equals( candidate, StringComparison.OrdinalIgnoreCase ) ) lastArc = candidate;
				}
			}

			return lastArc;
		}


		/// <summary>从上一语段读取圆弧模式。</summary>
		private static string FindPreviousArcMode( LazyLinkedListNode<SyntaxPiece> syntaxPieceNode ) {
			// Only the immediate previous block is checked. The mode carries forward because each
			// handled arc block records it again.
			JsonObject previousDict = syntaxPieceNode.Previous?.Value.JsonObject[StringTable.GetString520()]?.AsObject();
			string existing = previousDict?[StringTable.GetString447()]?.GetValue<string>();
			if ( existing == null ) return null;

			foreach ( string candidate in ArcCodes ) {
				if ( existing.Equals( candidate, StringComparison.OrdinalIgnoreCase ) ) return candidate;
			}
			return null;
		}


		private static void ClearArcFlags( JsonObject dict ) {
			if ( dict == null ) return;

			foreach ( string code in ArcCodes ) {
				SoftNcUtil.RemoveFlagFromArray( dict, code );
			}
		}

		/// <summary>
		/// The order is significant: indices 0 and 1 are the non-circular codes, and 2 and 3 are
		/// the circular ones.
		/// </summary>
		private static readonly string[] ArcCodes = new string[] { StringTable.GetString516(), StringTable.GetString517(), StringTable.GetString518(), StringTable.GetString519() };
	}
}
