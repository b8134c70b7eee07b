namespace Hi.MachiningSteps
{
    /// <summary>
    /// Reads a presented property of <typeparamref name="T"/>: as a quantity, or as a value of any type.
    /// </summary>
    public class PropertyAccess<T>
    {
        public PresentAttribute PresentAttribute { get; }
        public Func<T, double?> QuantityFunc { get; }
        public Func<T, object> ValueFunc { get; }
        /// <summary>Reads the quantity from a resident store instead, when set.</summary>
        public Func<T, double?> ResidentQuantityFunc { get; set; }

        public PropertyAccess(PresentAttribute presentAttribute, Func<T, double?> quantityFunc)
        {
            PresentAttribute = presentAttribute;
            QuantityFunc = quantityFunc;
            ValueFunc = d => quantityFunc(d);
        }

        public PropertyAccess(PresentAttribute presentAttribute, Func<T, object> valueFunc)
        {
            PresentAttribute = presentAttribute;
            ValueFunc = valueFunc;
        }
    }
}
