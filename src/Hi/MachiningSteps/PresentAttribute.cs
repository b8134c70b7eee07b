using Hi.Geom.UnitUtils;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// Marks a property that is presented to the user: name, short name, unit and number format.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PresentAttribute : Attribute
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public PhysicsUnit PhysicsUnit { get; set; }
        public string FormatString { get; set; }
        /// <summary>True when the values are categories rather than magnitudes.</summary>
        public bool IsCategorical { get; set; }

        public PresentAttribute(string name, string shortName, PhysicsUnit physicsUnit, string formatString)
        {
            Name = name;
            ShortName = shortName;
            PhysicsUnit = physicsUnit;
            FormatString = formatString;
        }

        public PresentAttribute(PresentAttribute src)
            : this(src.Name, src.ShortName, src.PhysicsUnit, src.FormatString)
            => IsCategorical = src.IsCategorical;
    }
}
