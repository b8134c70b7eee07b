using HiGeom = Hi.Geom;
using HiMilling = Hi.Milling;

namespace Hi.MachiningSteps
{
    /// <summary>
    /// Stateless conventions about the specification of the step variable values and assignments.
    /// </summary>
    public static class StepVariableValue
    {
        /// <summary>
        /// Normalizes value according to the storing convention of step variable values: numeric values are stored as double, bool as double 1.0/0.0, string as string.
        /// </summary>
        /// <param name="value">The value to be normalized (can be null).</param>
        /// <param name="stored">The normalized value when true.</param>
        /// <returns>true if value was normalized; false if it is not of the supported types.</returns>
        public static bool TryNormalize(object value, out object stored)
        {
            if (value is null) { stored = null; return true; }

            switch (value)
            {
                case double v: stored = v; return true;
                case string v: stored = v; return true;
                case float v: stored = (double)v; return true;
                case int v: stored = (double)v; return true;
                case long v: stored = (double)v; return true;
                case decimal v: stored = (double)v; return true;
                case short v: stored = (double)v; return true;
                case ushort v: stored = (double)v; return true;
                case uint v: stored = (double)v; return true;
                case ulong v: stored = (double)v; return true;
                case byte v: stored = (double)v; return true;
                case sbyte v: stored = (double)v; return true;
                case bool v: stored = v ? 1.0 : 0.0; return true;
                default: stored = null; return false;
            }
        }

        /// <summary>
        /// The double content of a stored value, or null when not stored as double.
        /// </summary>
        public static double? AsDouble(object stored)
        {
            return stored is double d ? d : (double?)null;
        }
    }
}
