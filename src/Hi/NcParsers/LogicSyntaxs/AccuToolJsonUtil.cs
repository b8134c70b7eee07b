using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Kinds of the tool-transform entries of the transform chain.</summary>
    public static class AccuToolJsonUtil
    {
        /// <summary>A tilt rotation is a static chain entry.</summary>
        public const string TransformRotation = TransformationUtil.KindStatic;
    }
}
