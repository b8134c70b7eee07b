/*
 * Names string keys for raw-material and gap components and for their cutting, reducing, residual
 * and portion parts. Each constant's value is its own member name through nameof, so renaming a
 * member also changes the key text.
 */
namespace Hi.Milling.Engagements
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class LayerMillingProcessor
    {
        public const string GapComponentsKey = nameof(GapComponentsKey);
        public const string GapCuttingComponentsKey = nameof(GapCuttingComponentsKey);
        public const string GapCuttingResidualPortionKey = nameof(GapCuttingResidualPortionKey);
        public const string GapResidualPortionKey = nameof(GapResidualPortionKey);
        public const string RawMaterialComponentsKey = nameof(RawMaterialComponentsKey);
        public const string RawMaterialCuttingComponentsKey = nameof(RawMaterialCuttingComponentsKey);
        public const string RawMaterialReducingComponentsKey = nameof(RawMaterialReducingComponentsKey);
        public const string RawMaterialResidualComponentsKey = nameof(RawMaterialResidualComponentsKey);
    }
}
