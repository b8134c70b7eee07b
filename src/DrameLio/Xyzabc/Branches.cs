namespace DrameLio.Xyzabc
{
    /// <summary>Key and token names; each value is a placeholder naming its member.</summary>
    public static class Branches
    {
        public const string MachineTransformerA = nameof(MachineTransformerA);
        public const string MachineTransformerB = nameof(MachineTransformerB);
        public const string MachineTransformerC = nameof(MachineTransformerC);
        public const string MachineTransformerX = nameof(MachineTransformerX);
        public const string MachineTransformerY = nameof(MachineTransformerY);
        public const string MachineTransformerZ = nameof(MachineTransformerZ);
    }
}
