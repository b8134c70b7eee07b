namespace Hi.Milling.Engagements
{
    /// <summary>
    /// The engagement of a milling step per cutter layer and rotation angle: each layer's height <see cref="Z_mm"/> from the tool tip,
    /// thickness <see cref="Dz_mm"/> and radius <see cref="R_mm"/>, and the engaged divisions of a revolution counted
    /// counterclockwise from the tool-running X (the moving direction).
    /// </summary>
    public class LayerMillingEngagement
    {
        public LayerMillingEngagement(int rotationDivisionNum)
        {
            BitwiseMillingEngagement = new BitwiseMillingEngagement(rotationDivisionNum);
        }

        public LayerMillingEngagement(BinaryReader reader)
        {
            StepIndex = reader.ReadInt32();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Z_mm.Add(reader.ReadDouble());
                Dz_mm.Add(reader.ReadDouble());
                R_mm.Add(reader.ReadDouble());
            }
            BitwiseMillingEngagement = new BitwiseMillingEngagement(reader);
        }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(StepIndex);
            writer.Write(Count);
            for (int i = 0; i < Count; i++)
            {
                writer.Write(Z_mm[i]);
                writer.Write(Dz_mm[i]);
                writer.Write(R_mm[i]);
            }
            BitwiseMillingEngagement.WriteBin(writer);
        }

        public int StepIndex { get; set; }
        public List<double> Z_mm { get; } = new();
        public List<double> Dz_mm { get; } = new();
        public List<double> R_mm { get; } = new();
        public BitwiseMillingEngagement BitwiseMillingEngagement { get; set; }

        public int Count => Z_mm.Count;
        public int RotationDivisionNum => BitwiseMillingEngagement.RotationDivisionNum;

        /// <summary>The angle [rad] at the middle of <paramref name="division"/>.</summary>
        public double GetAngle_rad(int division) => 2 * Math.PI * (division + 0.5) / RotationDivisionNum;

        /// <summary>Appends a layer; returns its index.</summary>
        public int Add(double z_mm, double dz_mm, double r_mm)
        {
            Z_mm.Add(z_mm);
            Dz_mm.Add(dz_mm);
            R_mm.Add(r_mm);
            return BitwiseMillingEngagement.AddLayer();
        }

        public bool IsEngaged(int layer, int division) => BitwiseMillingEngagement[layer, division];

        /// <summary>The engaged share of a revolution at <paramref name="layer"/>.</summary>
        public double GetEngagedRatio(int layer) => (double)BitwiseMillingEngagement.GetEngagedCount(layer) / RotationDivisionNum;

        /// <summary>The share of a revolution in which some layer is in the material.</summary>
        public double AvgTouchedPeriodRatio => Count == 0 ? 0 :
            (double)Enumerable.Range(0, RotationDivisionNum).Count(BitwiseMillingEngagement.IsTouched) / RotationDivisionNum;

        public bool IsTouched => AvgTouchedPeriodRatio > 0;
    }
}
