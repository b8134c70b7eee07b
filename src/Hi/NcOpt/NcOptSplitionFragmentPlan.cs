/*
 * Carries the per-step settings needed to rebuild one fragment of the cutting program: whether it
 * was emitted, which feed rate to write and to carry forward, which XYZ position, ABC angles and
 * arc IJK offsets to force, and which modal tokens, comments or R words to drop. It holds data
 * only and runs no logic of its own. Unset numeric values use double.NaN and unset vectors or
 * notes use null, so a reader tells "leave as is" apart from an explicit value only by these
 * markers.
 */
using Hi.Geom;

namespace Hi.NcOpt;

/// <summary>
/// NaN compares unequal to everything, itself included, so code reading the feed rate properties
/// has to test them with double.IsNaN rather than == double.NaN. A new instance starts with all
/// three feed rate values NaN, every vector and the note null, and every flag false.
/// </summary>
public class NcOptSplitionFragmentPlan
{
	/// <summary>0-based index of the cutting step this fragment represents.</summary>
	public int StepIndex { get; set; }

	/// <summary>True if this fragment's main NC text has been emitted into the new program.</summary>
	public bool IsEmitted { get; set; }

	/// <summary>True if a standalone feedrate line is required at the start of this fragment.</summary>
	public bool IsFeedrateAssigned { get; set; }

	/// <summary>The feedrate operator used with <see cref="FeedrateValue_mmdmin"/>.</summary>
	public NcOptFeedrateTextOp FeedrateOp { get; set; }

	/// <summary>The feedrate value in mm/min that should be written on a standalone feedrate line
	/// at the start of this fragment, OR <c>double.NaN</c> when the fragment doesn't need one.</summary>
	public double FeedrateValue_mmdmin { get; set; } = double.NaN;

	/// <summary>The modal feedrate (mm/min) <em>after</em> this fragment.
	/// <c>double.NaN</c> when not set.</summary>
	public double ModalFeedrateAfter_mmdmin { get; set; } = double.NaN;

	/// <summary>The XYZ coordinates this fragment writes explicitly on its first G-code row.
	/// <c>null</c> = use the row's own coordinates as-is.</summary>
	public vec3d_t? WriteProgramXyz_mm { get; set; }

	/// <summary>
	/// The ABC angles (deg) that should precede the fragment, or <c>null</c> if unchanged.
	/// </summary>
	public vec3d_t? WriteAbc_deg { get; set; }

	/// <summary>True if modal flag tokens should be stripped from this fragment.</summary>
	public bool StripModalFlagTokens { get; set; }

	/// <summary>True if this fragment's first row shouldn't have comment statements.</summary>
	public bool StripComment { get; set; }

	/// <summary>File init value of feedrate.</summary>
	public double FileInitFeedrate_mmdmin { get; set; } = double.NaN;

	/// <summary>True if this fragment should omit the R word.</summary>
	public bool DeleteRWord { get; set; }

	/// <summary>
	/// Override the IJK word of G2/G3.
	/// <c>null</c> = use the row's own IJK words as-is.
	/// </summary>
	public vec3d_t? ArcIjk_mm { get; set; }

	/// <summary>
	/// A short diagnostic label emitted as a comment line immediately before this fragment's G-code.
	/// <c>null</c> = no embedded comment.
	/// </summary>
	public string? EmbeddedNote { get; set; }
}
