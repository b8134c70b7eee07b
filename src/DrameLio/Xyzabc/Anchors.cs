namespace DrameLio.Xyzabc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Anchors
    {
        public const string MachineTableBuckle = nameof(MachineTableBuckle);
        public const string MachineToolBuckle = nameof(MachineToolBuckle);
    }
}
