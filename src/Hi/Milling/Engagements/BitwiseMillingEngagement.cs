namespace Hi.Milling.Engagements
{
    /// <summary>
    /// Engagement bits: for each cutter layer, one bit per rotation division telling whether the cutting edge there is in the material.
    /// </summary>
    public class BitwiseMillingEngagement
    {
        readonly List<ulong[]> layers = new();

        public BitwiseMillingEngagement(int rotationDivisionNum) { RotationDivisionNum = rotationDivisionNum; }

        public BitwiseMillingEngagement(BinaryReader reader) : this(reader.ReadInt32())
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                layers.Add(Enumerable.Range(0, WordNum).Select(_ => reader.ReadUInt64()).ToArray());
        }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(RotationDivisionNum);
            writer.Write(layers.Count);
            foreach (var words in layers)
                foreach (var w in words) writer.Write(w);
        }

        public int RotationDivisionNum { get; }
        int WordNum => (RotationDivisionNum + 63) / 64;
        public int LayerCount => layers.Count;

        /// <summary>Appends a layer with no division engaged; returns its index.</summary>
        public int AddLayer()
        {
            layers.Add(new ulong[WordNum]);
            return layers.Count - 1;
        }

        public bool this[int layer, int division]
        {
            get => (layers[layer][division >> 6] & (1UL << (division & 63))) != 0;
            set
            {
                if (value) layers[layer][division >> 6] |= 1UL << (division & 63);
                else layers[layer][division >> 6] &= ~(1UL << (division & 63));
            }
        }

        /// <summary>The engaged divisions of <paramref name="layer"/>.</summary>
        public int GetEngagedCount(int layer) => layers[layer].Sum(w => System.Numerics.BitOperations.PopCount(w));

        /// <summary>Whether any layer is engaged at <paramref name="division"/>.</summary>
        public bool IsTouched(int division) => layers.Any(w => (w[division >> 6] & (1UL << (division & 63))) != 0);
    }
}
