using App.Localization;
using Hi.Common;
using Hi.Geom;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using JN = System.Text.Json.Nodes.JsonNode;
using JO = System.Text.Json.Nodes.JsonObject;
using JV = System.Text.Json.Nodes.JsonValue;

namespace Hi.NcParsers;

/// <summary>
/// Shared helpers used by multiple NC syntax parsers.
/// </summary>
public static class SoftNcUtil {

	// -------------------------------------------------------------------- XYZ ------

	/// <summary>Reads a vec3d from a json section. Returns <c>null</c> when absent/empty.</summary>
	public static vec3d_t? GetVec3d(JO json, string sectionKey, ISentenceCarrier sentenceCarrier, NcDiagnosticProgress diag) {
		var section = json[sectionKey] as JO;
		if(section is null) return null;
		var x = GetParsedDouble(section, StringTable.CachedText152(), sentenceCarrier, diag);
		var y = GetParsedDouble(section, StringTable.CachedText153(), sentenceCarrier, diag);
		var z = GetParsedDouble(section, StringTable.CachedText154(), sentenceCarrier, diag);
		if(x is null && y is null && z is null) return null;
		return new vec3d_t(x ?? Double.NaN, y ?? Double.NaN, z ?? Double.NaN);
	}
	public static vec3d_t GetVec3d(JO json, string sectionKey, vec3d_t fallback, ISentenceCarrier sentenceCarrier, NcDiagnosticProgress diag) {
		var section = json[sectionKey] as JO;
		if(section is null) return fallback;
		var x = GetParsedDouble(section, StringTable.CachedText152(), sentenceCarrier, diag) ?? fallback.X;
		var y = GetParsedDouble(section, StringTable.CachedText153(), sentenceCarrier, diag) ?? fallback.Y;
		var z = GetParsedDouble(section, StringTable.CachedText154(), sentenceCarrier, diag) ?? fallback.Z;
		return new vec3d_t(x, y, z);
	}
	/// <summary>Like <see cref="GetVec3d(JO,string,ISentenceCarrier,NcDiagnosticProgress)"/> but reads machine-state axes (current position, velocity, machine position) and throws on an unreadable value instead of reporting it.</summary>
	public static vec3d_t? GetMachineStateVec3d(this JO json, string sectionKey) {
		var section = json[sectionKey] as JO;
		if(section is null) return null;
		var x = GetMachineStateDouble(section, StringTable.CachedText152());
		var y = GetMachineStateDouble(section, StringTable.CachedText153());
		var z = GetMachineStateDouble(section, StringTable.CachedText154());
		if(x is null && y is null && z is null) return null;
		return new vec3d_t(x ?? Double.NaN, y ?? Double.NaN, z ?? Double.NaN);
	}
	/// <summary>Writes a vec3d into a json section, creating the section when absent.</summary>
	public static void SetVec3d(JO json, string sectionKey, vec3d_t v) {
		if(json[sectionKey] is JO section) {
			section[StringTable.CachedText152()] = v.X;
			section[StringTable.CachedText153()] = v.Y;
			section[StringTable.CachedText154()] = v.Z;
		} else {
			json[sectionKey] = new JO {
				[StringTable.CachedText152()] = v.X,
				[StringTable.CachedText153()] = v.Y,
				[StringTable.CachedText154()] = v.Z,
			};
		}
	}
	// ---------------------------------------------- OccupiedMotionEvent section ------

	/// <summary>Returns the ancillary's "occupiedmotionevent" section, or null if absent.</summary>
	internal static JO? GetNestedObject(this JO d) {
		return d[StringTable.CachedText293()]?.AsObject();
	}

	/// <summary>Returns the ancillary's "occupiedmotionevent" section, creating it if necessary.</summary>
	internal static JO GetOrCreateNestedObject(this JO d) {
		var occupiedMotion = GetNestedObject(d);
		if(occupiedMotion is null) {
			occupiedMotion = new JO();
			d[StringTable.CachedText293()] = occupiedMotion;
		}
		return occupiedMotion;
	}
	public static string? GetOccupiedMotionEventForm(this JO json) {
		return json[StringTable.CachedText294()]?.AsObject()?[StringTable.CachedText295()]?.GetValue<string>();
	}
	/// <summary>
	/// Lenient double extraction for any JSON number-or-numeric-value property anywhere in an
	/// NC document. Accepts floats, integers, and numeric strings; returns <c>null</c> (and
	/// issues an <see cref="NcDiagnosticProgress.UnsupportedErrorFmt"/> at the sentence) for
	/// anything else. Use this instead of <c>section[key]?.GetValue&lt;double?&gt;()</c> anywhere
	/// a reader may encounter a foreign or hand-written JSON that stores the number as a string.
	/// </summary>
	public static double? GetParsedDouble(this JO section, string key, ISentenceCarrier sentenceCarrier, NcDiagnosticProgress diag) {
		var node = section?[key];
		if(node is null) return null;
		var result = node.GetDouble();
		if(result is not null) return result;
		// The node exists but is not a number/numeric string.
		var raw = node is JV j && j.TryGetValue<string>(out var s) ? s : node.ToString();
		diag?.UnsupportedErrorFmt(sentenceCarrier, StringTable.CachedText296(),
			$"({key}) = {raw?.Trim()}");
		return null;
	}
	/// <summary>
	/// Lenient Int32 extraction for any JSON integer-or-numeric-value property. Strictly an NC
	/// document may only carry integer-valued numbers in an integer slot — a non-round float (or
	/// a numeric string thereof) is a diagnosable error, reported as a validation error at the
	/// sentence. A non-number is reported by
	/// <see cref="GetParsedDouble(JO, string, ISentenceCarrier, NcDiagnosticProgress)"/>.
	/// </summary>
	public static int? GetParsedInt(this JO section, string key, ISentenceCarrier sentenceCarrier, NcDiagnosticProgress diag) {
		var node = section?[key];
		if(node is null) return null;
		var asInt = node.GetInt();
		if(asInt is not null) return asInt;
		var asDouble = section!.GetParsedDouble(key, sentenceCarrier, diag);
		if(asDouble is not null) diag?.ValidationErrorFmt(sentenceCarrier, StringTable.CachedText298(), $"({key}) = {asDouble.Value}");
		return null;
	}
	/// <summary>
	/// Lenient double extraction for machine-state magnitudes — a position, a velocity, or a machine
	/// position that the machine reports as-is. Accepts any numeric value, floats included, and
	/// returns it unchanged: unlike a designed command a position may carry absolutely any decimals,
	/// and nothing here curtails one. A genuinely unreadable value still throws InvalidOperationException.
	/// </summary>
	public static double? GetMachineStateDouble(this JO section, string key) {
		var node = section?[key];
		if(node is null) return null;
		var result = node.GetDouble();
		if(result is not null) return result;
		var raw = node is JV j && j.TryGetValue<string>(out var s) ? s : node.ToString();
		throw new InvalidOperationException($"Ancillary machine state ({key}) has unreadable value {raw?.Trim()}. A machine position, like a designed command, only accepts integer values.");
	}
	// -------------------------------------------------------OccupiedMotionEvent Section-----------

	/// <summary>Removes empty ancillary sections like {}.</summary>
	internal static void PruneEmptyEntries(this JO d) {
		var occupiedMotion = GetNestedObject(d);
		if(occupiedMotion is null) return;
		// Remove empty sections like {}
		var emptyKeys = occupiedMotion.Where(kv => (kv.Value is JO jo && jo.Count == 0) || (kv.Value is JsonArray j && j.Count == 0)).Select(kv => kv.Key).ToList();
		foreach(var key in emptyKeys) occupiedMotion.Remove(key);
		// If occupiedmotionevent is now empty, remove the whole section
		if(occupiedMotion.Count == 0) d.Remove(StringTable.CachedText293());
	}

	// ---------------------------------------------------------------Utils---------------

	/// <summary>
	/// Checks whether the "parse" JsonArray contains a flag by case-insensitive string match.
	/// </summary>
	public static bool HasFlagInArray(this JO parsing, string flag) {
		if(parsing[StringTable.CachedText306()] is not JsonArray arr) return false;
		foreach(var item in arr) {
			if(item?.GetValue<string>()?.Equals(flag, StringComparison.OrdinalIgnoreCase) == true) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Removes a flag (as string element) from the "parse" JsonArray by case-insensitive match.
	/// </summary>
	public static void RemoveFlagFromArray(this JO parsing, string flag) {
		if(parsing[StringTable.CachedText306()] is not JsonArray arr) return;

		for(var i = arr.Count - 1; i >= 0; i--) {
			if(arr[i]?.GetValue<string>()?.Equals(flag, StringComparison.OrdinalIgnoreCase) == true) {
				arr.RemoveAt(i);
			}
		}
	}
	public static void SetAndTrimUnparsedText(this JO root, string? unparsedText) {
		unparsedText = unparsedText == null ? null : StringUtil.RemoveWhiteSpaceLines(unparsedText).Trim();
		if(String.IsNullOrWhiteSpace(unparsedText)) {
			root.Remove(StringTable.CachedText307());
		} else {
			root[StringTable.CachedText307()] = unparsedText;
		}
	}

	/// <summary>
	/// Prefix only partial key match matched.
	/// </summary>
	public static string RegexFlagPrefix => "(?<=^|\\s)";

	/// <summary>Ends a flag that may be glued to the next word (G90G54) but not run into a number (G1 in G10).</summary>
	public static string RegexFlagGluedFollower => "(?![0-9.])";

	/// <summary>Ends a flag that must stand alone: whitespace or the end of the text follows.</summary>
	public static string RegexFlagUnglued => "(?=\\s|$)";

	// Heidenhain keys and tokens (placeholders naming themselves; the unparsed-text key is the block's).
	public static string UnparsedTextPath => StringTable.CachedText307();
	public const string TOrXXX_XTEMPLATE = nameof(TOrXXX_XTEMPLATE);
	public const string SPath_n = nameof(SPath_n);
	public const string OPath_ps = nameof(OPath_ps);
	public const string TPath_l = nameof(TPath_l);
	public const string TPath_r = nameof(TPath_r);
	/// <summary>Variable prefix of the TOOL DEF values: the Heidenhain Q prefix.</summary>
	public static string TPath_DL => StringTable.CachedText332();
	public const string FlagShort7 = nameof(FlagShort7);
	public static readonly Regex RegexCyclDef7 = new(Regex.Escape(nameof(RegexCyclDef7)), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	/// <summary>The datum-number word followed by its number (group 1).</summary>
	public const string ShortOptN = nameof(ShortOptN) + "\\s*(\\d+)";
	public const string Datum = nameof(Datum);
	public static string G247X1 => StringTable.CachedText152();
	public static string G247Y1 => StringTable.CachedText153();
	public static string G247Z1 => StringTable.CachedText154();

	/// <summary>
	/// Tries to find and remove the first regex flag match in text.
	/// If found, removes the match and returns true; otherwise returns false with no modification.
	/// </summary>
	public static bool GrabFlag(ref string text, string regexTag) {
		var match = Regex.Match(text, RegexFlagPrefix + regexTag + "(?=(\\s|$))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		if(match.Success) {
			text = text.Remove(match.Index, match.Length);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tries to find and remove the first regex flag match in text.
	/// If found, removes the match and returns true; otherwise returns false with no modification.
	/// </summary>
	public static bool GrabFlags(ref string text, IEnumerable<string> tags) {
		var all = "(?:" + String.Join("|", tags.Select(Regex.Escape)) + ")";
		var match = Regex.Match(text, RegexFlagPrefix + all + "(?=(\\s|$))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		if(match.Success) {
			text = text.Remove(match.Index, match.Length);
			return true;
		}
		return false;
	}

	// ---------------------------------------------------Completely match keyword----------------

	/// <summary>
	/// Checks if the given text contains the specified flag as a whole whitespace-delimited word (ignoring case).
	/// </summary>
	public static bool HasAnyFlag(string text, string flag) {
		return HasAnyFlag(text, [flag]);
	}

	/// <summary>
	/// Checks if the given text contains any of the specified flags as a whole whitespace-delimited word (ignoring case).
	/// </summary>
	public static bool HasAnyFlag(string text, IEnumerable<string> flags) {
		var all = "(?:" + String.Join("|", flags.Select(Regex.Escape)) + ")";
		var match = Regex.Match(text, RegexFlagPrefix + all + "(?=(\\s|$))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		return match.Success;
	}
	// ---------------------------------------------------Complicated regex---------------------

	/// <summary>
	/// Tries to find and remove the first decimal number following a regex tag.
	/// If found, removes the match and returns the decimal value; otherwise returns NaN with no modification.
	/// </summary>
	public static double GrabDouble(ref string text, string tag, bool enableIntegerShrink) {
		var match = Regex.Match(text, RegexFlagPrefix + tag + "(?<decimal>-?(?:(?!0+(?!\\.))\\d+(?:\\.\\d*)?|(?!\\d+(?!\\.))\\.\\d+)|(?!0[xbo])(?:0|[1-9][0-9]*))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		if(match.Success) {
			var decimalValue = Double.Parse(match.Value.Replace(tag, "", StringComparison.OrdinalIgnoreCase), NumberStyles.Float, CultureInfo.InvariantCulture);
			// Shrink integer
			if(enableIntegerShrink && match.Value.IndexOf('.') == -1) decimalValue *= 0.001;
			text = text.Remove(match.Index, match.Length);
			return decimalValue;
		}
		return Double.NaN;
	}
}
