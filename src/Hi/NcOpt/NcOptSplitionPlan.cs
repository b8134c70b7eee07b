/*
 * Holds a whole split program as an ordered list of fragment plans, together with the token rules
 * applied to its rows. A shared static table lists every modal flag token that may be removed,
 * while each plan instance keeps its own StripModalTokens list and a flag for the work-offset
 * index word, which start empty and false on a new plan. Nothing here links the two lists, so a
 * token is stripped only when a caller copies it into StripModalTokens. Work-offset selection is
 * recognised through a case-insensitive set whose two entries also appear in the candidate table,
 * so each such token can be both stripped and identified. IsWorkOffsetSelectionToken returns false
 * for null through its explicit check, before the set is consulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using Hi.Geom;

namespace Hi.NcOpt;

/// <summary>
/// An optimized splition NC program.
/// Each fragment represents the G-code block for one cutting step.
/// </summary>
public class NcOptSplitionPlan
{
	/// <summary>
	/// All modal flag-token candidates we're willing to delete from a row's text.
	/// </summary>
	public static readonly string[] ModalFlagTokenCandidates = new[]
	{
		StringTable.CachedString857(),
		StringTable.CachedString858(),
		StringTable.CachedText318(),
		StringTable.CachedText312(),
		StringTable.GetString630(),
		StringTable.GetString631(),
		StringTable.GetString632(),
		StringTable.GetString633(),
		StringTable.GetString634(),
		StringTable.GetString635(),
		StringTable.GetString636(),
		StringTable.GetString637(),
		StringTable.GetString638(),
		StringTable.GetString361(),
		StringTable.GetString516(),
		StringTable.GetString517(),
		StringTable.GetString518(),
		StringTable.GetString519(),
		StringTable.GetString622(),
		StringTable.GetString623(),
		StringTable.GetString624(),
		StringTable.CachedText345(),
		StringTable.CachedText347(),
		StringTable.CachedString859(),
		StringTable.GetString355(),
		StringTable.GetString356(),
		StringTable.GetString357(),
		StringTable.GetString358(),
		StringTable.CachedString860(),
		StringTable.GetString359(),
		StringTable.CachedText317(),
		StringTable.GetString639(),
		StringTable.GetString640(),
		StringTable.GetString641(),
		StringTable.GetString642(),
		StringTable.GetString643(),
		StringTable.CachedString861(),
		StringTable.CachedString862(),
		StringTable.CachedString863(),
		StringTable.CachedString864(),
		StringTable.CachedString865(),
		StringTable.GetString360(),
		StringTable.GetString579(),
		StringTable.CachedText346(),
		StringTable.CachedText348(),
		StringTable.GetString506(),
		StringTable.GetString615(),
		StringTable.GetString616(),
		StringTable.GetString617(),
		StringTable.GetString618(),
		StringTable.GetString619(),
		StringTable.CachedString866(),
		StringTable.GetString511(),
		StringTable.GetString508(),
		StringTable.CachedString867(),
		StringTable.CachedString868(),
		StringTable.GetString513(),
		StringTable.GetString514(),
		StringTable.GetString686(),
		StringTable.GetString628(),
		StringTable.GetString629(),
		StringTable.CachedString869(),
		StringTable.CachedString870(),
		StringTable.CachedString871(),
		StringTable.CachedString872(),
		StringTable.CachedString873(),
		StringTable.CachedString874(),
		StringTable.GetString394(),
		StringTable.GetString395(),
		StringTable.CachedString875(),
		StringTable.CachedString841(),
		StringTable.GetString362(),
		StringTable.CachedString876(),
		StringTable.CachedString877(),
		StringTable.CachedString878(),
		StringTable.CachedString879(),
		StringTable.CachedString880()
	};

	/// <summary>
	/// Set of work-coordinate-offset selection tokens, compared case-insensitively.
	/// </summary>
	private static readonly HashSet<string> WPSTokens =
		new(new[]
		{
			StringTable.CachedText312(),
			StringTable.CachedText317()
		}, System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Return whether flag names to the set of WPS.
	/// </summary>
	public static bool IsWorkOffsetSelectionToken(string token)
		=> token is not null && WPSTokens.Contains(token);

	/// <summary>
	/// Full list of modal flag tokens
	/// stripped from NC rows along with fragment emissions/splits.
	/// </summary>
	public List<string> StripModalTokens { get; set; } = new();

	/// <summary>
	/// Starts false, so a new plan keeps the work-offset index word on its rows until a caller sets
	/// the property to true. Nothing in this class reads the value.
	/// </summary>
	private bool _StripWorkOffsetIndexWord;

	/// <summary>
	/// True when the work-offset index word should be stripped.
	/// </summary>
	public bool StripWorkOffsetIndexWord
	{
		// Both accessors pass the value straight through with no check and no side effect, so
		// setting the property only records the choice for the code that writes out the rows.
		get => _StripWorkOffsetIndexWord;
		set => _StripWorkOffsetIndexWord = value;
	}

	/// <summary>
	/// A collection of splittion fragments.
	/// </summary>
	public List<NcOptSplitionFragmentPlan> Fragments { get; set; } = new();

	/// <summary>Removes every <see cref="StripModalTokens"/> word outside the comments of the block and, when
	/// <see cref="StripWorkOffsetIndexWord"/> is set, the index word that follows a work-offset selection.</summary>
	public void ApplyModalStrip(ref string blockText, Func<string?, IReadOnlyList<(int, int)>?>? commentSpanProvider, string varPrefix)
	{
		foreach (var token in StripModalTokens)
		{
			while (Hi.NcParsers.NcWriteback.NcPatchUtil.RemoveFlagTrimmingTail(ref blockText, System.Text.RegularExpressions.Regex.Escape(token), out int at, commentSpanProvider?.Invoke(blockText)))
			{
				if (StripWorkOffsetIndexWord && IsWorkOffsetSelectionToken(token))
					Hi.NcParsers.NcWriteback.NcPatchUtil.RemoveScopedParamWordTrimmingTail(ref blockText, at, "P", varPrefix, commentSpanProvider?.Invoke(blockText));
			}
		}
	}
}
