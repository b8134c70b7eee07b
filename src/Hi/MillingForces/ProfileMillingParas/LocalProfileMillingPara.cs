/*
 * Holds six cutting-force coefficients for profile milling, a shear group Ks and a ploughing group
 * Kp with three components each, and moves them between objects, XML and CSV. Reg installs an XML
 * generator keyed by XName that calls the XElement constructor, which reads back the six child
 * elements MakeXmlSource writes. The CSV title and value strings use one fixed name order, and the
 * CsvText setter parses its fields by position in that same order. The named presets are
 * expression-bodied, so each access returns a new instance, while Zero is one shared instance
 * created once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

using Hi.Geom;
using Hi.MillingForces;
using Hi.Common;
using Hi.Common.CsvUtils;
using Hi.Common.XmlUtils;


namespace Hi.MillingForces.ProfileMillingParas
{
	public partial class LocalProfileMillingPara : IEquatable<LocalProfileMillingPara>,
		IMakeXmlSource, IGetLocalProfileMillingPara, ICsvRowIo
	{
		#region XFactory.Generator

		/// <summary>
		/// When no factory is passed, the generator goes into XFactory.Default. It is added with
		/// TryAdd, so a second call for the same XName does not replace the generator already
		/// stored.
		/// </summary>
		static public void Reg(XFactory factory = null)
		{
			if (factory == null)
			{
				factory = XFactory.Default;
			}

			// Registration of generator
			factory.Generators.TryAdd(
				XName,
				(src, baseDirectory, relFile, progress, args) => new LocalProfileMillingPara(src));
		}

		#endregion

		#region SingleCuttingPara

		/// <summary>
		/// Every coefficient is NaN, so any force computed from it is NaN. Because Equals compares
		/// with ==, a NaN instance never equals another NaN instance, not even itself.
		/// </summary>
		static public LocalProfileMillingPara NaN
		{
			get =>
				new()
				{
					Ksr = double.NaN,
					Kst = double.NaN,
					Ksa = double.NaN,
					Kpr = double.NaN,
					Kpt = double.NaN,
					Kpa = double.NaN
				};
		}

		/// <summary>
		/// Preset arguments follow the six-value constructor: the three Ks values first, then the
		/// three Kp values.
		/// </summary>
		static public LocalProfileMillingPara Ti6Al4V_Altintas2001 => new(848.9, 2172.1, -725.07,        // Ks:(shear)
				7.79, 17.29, -6.63);     // Kp:(ploughing)

		static public LocalProfileMillingPara Ti6Al4V => new(1071.1, 2119.3, 752.7,       //  Ks
			19.7, 7.4, -0.1);  // Kp

		static public LocalProfileMillingPara Inconel718 => new(22.57e3, 7.893e3, -782.0,  // ks
			-250.9, -15.6, 19.7);                     // Kp

		static public LocalProfileMillingPara AA7075 => new(1448.4, 1590, 516.4,  // ks
		  5.9, 7.2, -0.9);   // Kp

		static public LocalProfileMillingPara Steel17_4PH => new(1296.4, 2227.1, 548.9,  // ks
			22.0, 21.6, 0.8);    // Kp

		static public LocalProfileMillingPara Al6061T6Alternate => new(114.782, 771.52, -262.4887, // ks
			72.7582, 44.7215, -0.2363); // Kp

		static public LocalProfileMillingPara Al6061T6 => new(
			   268.6862743, 1134.629335, -266.7843467,  // ks
				   10.0218406, 11.24629084, -0.490821123); //	  Kp

		/// <summary>
		/// This is internal and returns a new instance on each call, so callers may change the
		/// result without affecting other callers.
		/// </summary>
		internal static LocalProfileMillingPara DefaultCoefficients() => new(-1167.589457, -2087.161883, -1284.349456,// ks
			-93.37629711, -31.07212778, 34.64227008);

		static public LocalProfileMillingPara Al6061T6_R0p5 => new(
				420.0847134, 1238.087796, 82.09152166,	// Ks
				13.80685122, 14.49726313, -1.837282299);

		static public LocalProfileMillingPara SS304 => new(1450,        // ks
			2500, 0,  80, 40, 0);

		static public LocalProfileMillingPara SS304_R0 => new(1.44666666666670E+003,  // ks
			2.44666666666670E+003, 7.17330322579000E+002,
			38.7463093863000, 42.7256600911000, 0.4);


		static public LocalProfileMillingPara SS304_R0p5 => new(1300.933333,        // ks
			2341.2, 759.2182246,
				14.15130411, 22.35557332, -12d);

		static public LocalProfileMillingPara SS304_R3 => new(1130, 2289.14,       // ks
			-1456.128195,
			2.591813939, 25.04320584, -11);


		#region S45C_ColumnEnd

		static public LocalProfileMillingPara S45C_ColumnEnd => new(1.4696519043749976E+03,  // ks
			1.6237204834203597E+03, -5.1305524963398329E+02,
	17.5663995183293, 9.5650609930311, -4.5903874929776);

		#endregion

		#endregion

		public double Ksr
		{
			get => mKrc; set => mKrc = value;
		}
		public double Kst
		{
			get => mKtc; set => mKtc = value;
		}
		public double Ksa
		{
			get => mKac; set => mKac = value;
		}
		public double Kpr
		{
			get => mKre; set => mKre = value;
		}
		public double Kpt
		{
			get => mKte; set => mKte = value;
		}
		public double Kpa
		{
			get => mKae; set => mKae = value;
		}

		/// <summary>
		/// Maps x, y, z to Ksr, Kst, Ksa. The getter builds a new vec3d_t, so changing the returned
		/// vector leaves this object unchanged, and the setter writes all three fields from one
		/// tuple.
		/// </summary>
		public vec3d_t Ks
		{
			get => new vec3d_t(Ksr, Kst, Ksa);
			set => (Ksr, Kst, Ksa) = (value.x, value.y, value.z);

		}
		public vec3d_t Kp
		{
			get => new vec3d_t(Kpr, Kpt, Kpa);
			set => (Kpr, Kpt, Kpa) = (value.x, value.y, value.z);
		}

		public LocalProfileMillingPara()
		{ }

		/// <summary>
		/// Arguments go in order into Ksr, Kst, Ksa, Kpr, Kpt and Kpa.
		/// </summary>
		public LocalProfileMillingPara(double Krc, double Ktc, double Kac,
			double Kre, double Kte, double Kae)
		{
			this.Ksr = Krc;
			this.Kst = Ktc;
			this.Ksa = Kac;
			this.Kpr = Kre;
			this.Kpt = Kte;
			this.Kpa = Kae;
		}

		public LocalProfileMillingPara(vec3d_t shearPara, vec3d_t ploughPara)
			: this(shearPara.X, shearPara.Y, shearPara.Z,
				   ploughPara.X, ploughPara.Y, ploughPara.Z)
		{

		}

		/// <summary>
		/// Copies all six values, so the copy and srcPara can then be changed independently.
		/// </summary>
		public LocalProfileMillingPara(LocalProfileMillingPara srcPara)
		{
			this.Ksr = srcPara.Ksr;
			this.Kst = srcPara.Kst;
			this.Ksa = srcPara.Ksa;
			this.Kpr = srcPara.Kpr;
			this.Kpt = srcPara.Kpt;
			this.Kpa = srcPara.Kpa;
		}

		/// <summary>
		/// Any key outside the six coefficient keys throws NotImplementedException;
		/// SetElementByIndex uses the same mapping.
		/// </summary>
		public double GetElementByIndex(RtaMillingParaKey key)
		{
			switch (key)
			{
				case RtaMillingParaKey.Ksr: return this.Ksr;
				case RtaMillingParaKey.Kst: return this.Kst;
				case RtaMillingParaKey.Ksa: return this.Ksa;
				case RtaMillingParaKey.Kpr: return this.Kpr;
				case RtaMillingParaKey.Kpt: return this.Kpt;
				case RtaMillingParaKey.Kpa: return this.Kpa;
				default: throw new NotImplementedException();
			}
		}

		public void SetElementByIndex(RtaMillingParaKey key, double v)
		{
			switch (key)
			{
				case RtaMillingParaKey.Ksr: this.Ksr = v; return;
				case RtaMillingParaKey.Kst: this.Kst = v; return;
				case RtaMillingParaKey.Ksa: this.Ksa = v; return;
				case RtaMillingParaKey.Kpr: this.Kpr = v; return;
				case RtaMillingParaKey.Kpt: this.Kpt = v; return;
				case RtaMillingParaKey.Kpa: this.Kpa = v; return;
				default: throw new NotImplementedException();
			}
		}

		public override string ToString()
		{
			return $"Ksr:{Ksr:0.00}, Kst:{Kst:0.00}, Ksa:{Ksa:0.00}, Kpr:{Kpr:0.00}, Kpt:{Kpt:0.00}, Kpa:{Kpa:0.00}";
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as LocalProfileMillingPara);
		}

		/// <summary>
		/// Exact equality with no tolerance, so values that differ only in the last bit are
		/// unequal; null is never equal.
		/// </summary>
		public bool Equals(LocalProfileMillingPara other)
		{
			return other != null &&
				   Ksr == other.Ksr &&
				   Kst == other.Kst &&
				   Ksa == other.Ksa &&
				   Kpr == other.Kpr &&
				   Kpt == other.Kpt &&
				   Kpa == other.Kpa;
		}

		/// <summary>
		/// Combines the six hashes in a fixed order by multiply-and-add. The unchecked block lets
		/// the multiplication wrap around instead of throwing on overflow.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				var hash = -1367921934;
				hash = hash * -1521134295 + Ksr.GetHashCode();
				hash = hash * -1521134295 + Kst.GetHashCode();
				hash = hash * -1521134295 + Ksa.GetHashCode();
				hash = hash * -1521134295 + Kpr.GetHashCode();
				hash = hash * -1521134295 + Kpt.GetHashCode();
				hash = hash * -1521134295 + Kpa.GetHashCode();

				return hash;
			}
		}

		/// <summary>
		/// Backing fields for the six properties; all reads and writes in this file go through the
		/// properties.
		/// </summary>
		double mKrc, mKtc, mKac, mKre, mKte, mKae;

		#region IMakeXmlSource

		static public string XName => "MilLocalPara";

		/// <summary>
		/// The XML element names and CSV headers are the property names, so renaming a property
		/// changes both stored formats.
		/// </summary>
		const string KsrName = nameof(Ksr), KstName = nameof(Kst), KsaName = nameof(Ksa);
		const string KprName = nameof(Kpr), KptName = nameof(Kpt), KpaName = nameof(Kpa);

		public LocalProfileMillingPara(XElement src)
		{
			this.Ksr = XmlConvert.ToDouble(src.Element(KsrName).Value);
			this.Kst = XmlConvert.ToDouble(src.Element(KstName).Value);
			this.Ksa = XmlConvert.ToDouble(src.Element(KsaName).Value);

			this.Kpr = XmlConvert.ToDouble(src.Element(KprName).Value);
			this.Kpt = XmlConvert.ToDouble(src.Element(KptName).Value);
			this.Kpa = XmlConvert.ToDouble(src.Element(KpaName).Value);
		}

		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			// Writes the children in the order Ks then Kp, though the reading constructor finds
			// them by name, so their order does not matter.
			return new XElement(XName,
				new XElement(KsrName, this.Ksr), new XElement(KstName, this.Kst), new XElement(KsaName, this.Ksa),
				new XElement(KprName, this.Kpr), new XElement(KptName, this.Kpt), new XElement(KpaName, this.Kpa));
		}

		#endregion

		#region IGetLocalProfileMillingPara

		/// <summary>
		/// Returns this instance, not a copy, so a caller that changes the result changes this
		/// object.
		/// </summary>
		public LocalProfileMillingPara GetMillingPara()
		{
			return this;
		}

		#endregion

		#region ICsvRowIo

		public string CsvTitleText
		{
			get
			{
				return string.Join(
					sInterval,
					KsrName, KstName, KsaName,
					KprName, KptName, KpaName);
			}
		}

		public string CsvText
		{
			get
			{
				// Invariant culture keeps the decimal separator the same on every machine locale,
				// so the setter can parse the text back.
				return string.Join(
					sInterval,
					Ksr.ToString(sNoFormat, System.Globalization.CultureInfo.InvariantCulture),
					Kst.ToString(sNoFormat, System.Globalization.CultureInfo.InvariantCulture),
					Ksa.ToString(sNoFormat, System.Globalization.CultureInfo.InvariantCulture),
					Kpr.ToString(sNoFormat, System.Globalization.CultureInfo.InvariantCulture),
					Kpt.ToString(sNoFormat, System.Globalization.CultureInfo.InvariantCulture),
					Kpa.ToString(sNoFormat, System.Globalization.CultureInfo.InvariantCulture));
			}
			set
			{
				// The first six trimmed fields are read in title order. Fewer than six fields
				// throws when indexing, and any fields after the sixth are ignored.
				var ss = value.Split(sInterval, StringSplitOptions.TrimEntries);

				this.Ksr = XmlConvert.ToDouble(ss[0]);
				this.Kst = XmlConvert.ToDouble(ss[1]);
				this.Ksa = XmlConvert.ToDouble(ss[2]);
				this.Kpr = XmlConvert.ToDouble(ss[3]);
				this.Kpt = XmlConvert.ToDouble(ss[4]);
				this.Kpa = XmlConvert.ToDouble(ss[5]);
			}
		}

		#endregion

		/// <summary>
		/// A single static instance with all coefficients zero; any change made through it is seen
		/// by every user of Zero.
		/// </summary>
		public static LocalProfileMillingPara Zero = new LocalProfileMillingPara(0, 0, 0, 0, 0, 0);
	}
}
