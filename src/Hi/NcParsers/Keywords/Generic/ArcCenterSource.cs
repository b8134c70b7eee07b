/*
 * Names two arc-center sources, each value equal to its identifier.
 */
namespace Hi.NcParsers.Keywords.Generic
{
    public static class ArcCenterSource
    {
        public const string ModalCircleCenter = nameof(ModalCircleCenter);

        public const string StartPoint = nameof(StartPoint);
    }
}
