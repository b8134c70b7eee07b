/*
 * Classifies a tag value as absent, numeric or unpatchable; the default is Absent.
 */
namespace Hi.NcParsers.NcWriteback;

public enum NcTagValueKind
{
    Absent,

    Number,

    Unpatchable
}
