/*
 * Holds string constants for the XYZABC machine tool namespace, each equal to its member name via
 * nameof; Solid has the same text as Solid.XName and PathKeys.Solid, so the three stay equal only
 * while their names do.
 */
namespace Hi.NcMech.Xyzabc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class TypeNames
    {
        public const string Chain = nameof(Chain);
        public const string CodeXyzabcMachineTool = nameof(CodeXyzabcMachineTool);
        public const string CodeXyzabcMachineToolUri = nameof(CodeXyzabcMachineToolUri);
        public const string CollisionIndexPairs = nameof(CollisionIndexPairs);
        public const string EnableAutoGeneratingCollisionIndexPairs = nameof(EnableAutoGeneratingCollisionIndexPairs);
        public const string Flag = nameof(Flag);
        public const string GeneralXyzabcMachineTool = nameof(GeneralXyzabcMachineTool);
        public const string IsEncrypted = nameof(IsEncrypted);
        public const string Solid = nameof(Solid);
        public const string Solids = nameof(Solids);
    }
}
