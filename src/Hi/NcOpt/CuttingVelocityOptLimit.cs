/*
 * Holds a lower and an upper cutting velocity limit, stored in mm/s and exposed in mm/min for XML
 * and editing. The XML format, the factory generator and Duplicate all round-trip the two limits,
 * and the getter methods return the mm/s values.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Hi.NcOpt
{
    /// <summary>
    /// Minimum and maximum cutting velocity limit.
    /// </summary>
    public class CuttingVelocityOptLimit : ICuttingVelocityOptLimit, IMakeXmlSource, IDuplicate, IToXElement
    {
        /// <summary>
        /// The upper limit is positive infinity, so a new limit allows any velocity from zero up.
        /// </summary>
        public CuttingVelocityOptLimit()
        {
            MinCuttingVelocity_mmdmin = 0;
            MaxCuttingVelocity_mmdmin = double.PositiveInfinity;
        }

        public static void Reg(XFactory
                factory = null)
        {
            if (factory == null)
            {
                factory = XFactory.Default;
            }
            // The generator passes the XML element and the base directory to the constructor.
            factory.Generators.TryAdd(XName, (d, e, f, g, h) => new CuttingVelocityOptLimit(d, e));
        }

        public static string XName { get { return "CuttingVelocityOptLimit"; } }


        /// <summary>
        /// Both child elements are required and are read in mm/min.
        /// </summary>
        public CuttingVelocityOptLimit(XElement src, string baseDirectory)
        {
            MinCuttingVelocity_mmdmin =
                System.Xml.XmlConvert.ToDouble(src.Element("MinCuttingVelocity_mmdmin").Value);
            MaxCuttingVelocity_mmdmin =
                System.Xml.XmlConvert.ToDouble(src.Element("MaxCuttingVelocity_mmdmin").Value);
        }


        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        {
            return ToXElement();
        }


        /// <summary>
        /// The mm/s fields are the only stored state; the mm/min properties convert through
        /// MathUtil on every get and set.
        /// </summary>
        private double minCuttingVelocity_mmds;
        public double MinCuttingVelocity_mmds
        {
            get { return minCuttingVelocity_mmds; }
            set { minCuttingVelocity_mmds = value; }
        }

        private double maxCuttingVelocity_mmds;
        public double MaxCuttingVelocity_mmds
        {
            get { return maxCuttingVelocity_mmds; }
            set { maxCuttingVelocity_mmds = value; }
        }

        public double MinCuttingVelocity_mmdmin
        {
            get { return MathUtil.Convert_mmds_To_mmdmin(MinCuttingVelocity_mmds); }
            set { MinCuttingVelocity_mmds = MathUtil.Convert_mmdmin_To_mmds(value); }
        }

        public double MaxCuttingVelocity_mmdmin
        {
            get { return MathUtil.Convert_mmds_To_mmdmin(MaxCuttingVelocity_mmds); }
            set { MaxCuttingVelocity_mmds = MathUtil.Convert_mmdmin_To_mmds(value); }
        }

        public double GetMaxCuttingVelocity_mmds()
        {
            return MaxCuttingVelocity_mmds;
        }

        public double GetMinCuttingVelocity_mmds()
        {
            return MinCuttingVelocity_mmds;
        }
        public XElement ToXElement()
        {
            return new XElement(XName,
                new XElement("MinCuttingVelocity_mmdmin", MinCuttingVelocity_mmdmin),
                new XElement("MaxCuttingVelocity_mmdmin", MaxCuttingVelocity_mmdmin)
            );
        }

        /// <summary>
        /// Returns a duplicate instance of the CuttingVelocityOptLimit object.
        /// </summary>
        public object Duplicate(params object[] res)
        {
            // Copies the mm/s fields directly, so the copy does not go through the unit
            // conversion; res is not read.
            return new CuttingVelocityOptLimit
            {
                minCuttingVelocity_mmds = this.MinCuttingVelocity_mmds,
                maxCuttingVelocity_mmds = this.MaxCuttingVelocity_mmds,
            };
        }
    }
}
