/*
 * Results of patching one tag: four change states and three refusal reasons.
 */
namespace Hi.NcParsers.NcWriteback;

public enum NcPatchTagResult
{
    Unchanged,

    Replaced,

    Removed,

    Inserted,

    RefusedVariableValue,

    RefusedKeywordValue,

    RefusedProtectedText
}
