// The string table of the Heidenhain sub-program call: a missing resource class whose accessors
// return placeholders naming themselves; the keys that other
// classes write or read refer to those classes' keys.
namespace App.Localization.Resources2;

/// <summary>
/// Supplies string keys, option names, diagnostic codes and message formats to the Heidenhain
/// sub-program call code as parameterless static methods. Most return their own method name through
/// nameof, so CallDepthExceededCode() yields "CallDepthExceededCode". A few forward to constants on
/// the Heidenhain parsing types or on CallStackUtil, so anything stored or looked up through them
/// shares those types' keys. Two delegate to the StringTable in the parent namespace.
/// </summary>
internal static class StringTable
{
  /// <summary>
  /// The argument key is the call word's target-label constant, so it matches the key the
  /// Heidenhain call parser uses.
  /// </summary>
  public static string ArgumentKey() => Hi.NcParsers.ParsingSyntaxs.Heidenhain.CallWord.Constants.TargetLabelConstant;
  /// <summary>
  /// Because the result is the method's own name, renaming any of these nameof-based methods also
  /// changes the string it returns, and with it every key, code or option name already written
  /// under the old text.
  /// </summary>
  public static string BaseDirectoryOptionName() => nameof(BaseDirectoryOptionName);
  /// <summary>
  /// The full qualification reaches App.Localization.StringTable; an unqualified StringTable would
  /// bind to this class and call itself forever.
  /// </summary>
  public static string CachedString832() => App.Localization.StringTable.CachedString832();
  public static string CachedString855() => App.Localization.StringTable.CachedString855();
  public static string CallDepthExceededCode() => nameof(CallDepthExceededCode);
  public static string CallDepthExceededFormat() => nameof(CallDepthExceededFormat);
  /// <summary>
  /// nameof on a type gives only its simple name, "CallWord", without the namespace.
  /// </summary>
  public static string CallKey() => nameof(Hi.NcParsers.ParsingSyntaxs.Heidenhain.CallWord);
  /// <summary>
  /// Taken from CallStackUtil so call-stack entries are read and written under the same key.
  /// </summary>
  public static string CallStackKey() => Hi.NcParsers.EvaluationSyntaxs.CallStackUtil.CallStackKey;
  public static string CalledFileKey() => nameof(CalledFileKey);
  public static string EmptyRepetitionCode() => nameof(EmptyRepetitionCode);
  public static string EmptyRepetitionFormat() => nameof(EmptyRepetitionFormat);
  public static string FramesKey() => Hi.NcParsers.EvaluationSyntaxs.CallStackUtil.FramesKey;
  public static string InternalFolderOptionName() => nameof(InternalFolderOptionName);
  public static string InvalidRepetitionCode() => nameof(InvalidRepetitionCode);
  public static string LabelCallContextPrefix() => nameof(LabelCallContextPrefix);
  /// <summary>
  /// Equal to LabelParsingStaticHelper.LabelSyntax, the key the label parser uses.
  /// </summary>
  public static string LabelKey() => Hi.NcParsers.ParsingSyntaxs.Heidenhain.LabelParsingStaticHelper.LabelSyntax;
  public static string LabelNotFoundCode() => nameof(LabelNotFoundCode);
  public static string LabelNotFoundFormat() => nameof(LabelNotFoundFormat);
  public static string LabelScanContextPrefix() => nameof(LabelScanContextPrefix);
  public static string LayerDependencyName() => nameof(LayerDependencyName);
  public static string MacroFileNotFoundCode() => nameof(MacroFileNotFoundCode);
  public static string MissingCallTargetCode() => nameof(MissingCallTargetCode);
  public static string MissingCallTargetText() => nameof(MissingCallTargetText);
  public static string MissingDependencyFormat() => nameof(MissingDependencyFormat);
  public static string MissingLayersCode() => nameof(MissingLayersCode);
  public static string MissingSegmenterCode() => nameof(MissingSegmenterCode);
  public static string PendingExitKey() => nameof(PendingExitKey);
  public static string RepetitionCountKey() => nameof(RepetitionCountKey);
  /// <summary>
  /// Equal to the call word's repeat-count constant, so repetition values are stored and looked up
  /// under the parser's key.
  /// </summary>
  public static string RepetitionKey() => Hi.NcParsers.ParsingSyntaxs.Heidenhain.CallWord.Constants.RepeatCountConstant;
  public static string RepetitionSeparator() => nameof(RepetitionSeparator);
  public static string ReturnLabel() => nameof(ReturnLabel);
  public static string ReturnLabelCallCode() => nameof(ReturnLabelCallCode);
  public static string ReturnLabelCallText() => nameof(ReturnLabelCallText);
  public static string ReturnLabelNotFoundCode() => nameof(ReturnLabelNotFoundCode);
  public static string ReturnLabelNotFoundFormat() => nameof(ReturnLabelNotFoundFormat);
  public static string SegmenterDependencyName() => nameof(SegmenterDependencyName);
  public static string SourcePathUnresolvedCode() => nameof(SourcePathUnresolvedCode);
  public static string SourcePathUnresolvedFormat() => nameof(SourcePathUnresolvedFormat);
  public static string SubProgramContextPrefix() => nameof(SubProgramContextPrefix);
  public static string SubProgramKind() => nameof(SubProgramKind);
  public static string TooManyRepetitionsCode() => nameof(TooManyRepetitionsCode);
}
