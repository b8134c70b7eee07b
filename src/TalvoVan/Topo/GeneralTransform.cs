/*
 * Holds a uniform scale with a static rotation and a static translation, built by the registered
 * generator from XML, from the three parts, or by splitting a matrix. Both parts are attached to
 * this transform's link. GetMat multiplies the three matrices and takes a missing part as
 * identity.
 */
using App.Motion;
using Hi.Common.XmlUtils;
using Hi.Geom;
using System;
using System.Xml.Linq;

namespace TalvoVan.Topo
{
	/// <summary>
	/// Uniform scale, then rotation, then translation.
	/// </summary>
	public class GeneralTransform : LinkedTransformer, IStaticTransformer
	{
		public static string XName => nameof(GeneralTransform);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			// Scale falls back to 1 when absent; the rotation and the translation are built from
			// the child of their wrapper elements.
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new GeneralTransform(
				TransformerXml.GetDouble(src, nameof(Scale), 1),
				XFactory.GenByChild<StaticRotation>(src.Element(nameof(Rotation)), baseDirectory, progress),
				XFactory.GenByChild<StaticTranslation>(src.Element(nameof(Translation)), baseDirectory, progress)));
		}

		public double Scale { get; }

		public StaticRotation Rotation { get; }

		public StaticTranslation Translation { get; }

		public GeneralTransform(double scale, StaticRotation rotation, StaticTranslation translation)
		{
			Scale = scale;
			Rotation = rotation;
			Translation = translation;
			TransformerLink.Attach(rotation, TransformerLink.LinkOf(this));
			TransformerLink.Attach(translation, TransformerLink.LinkOf(this));
		}

		/// <summary>
		/// Splits a matrix of uniform scale into scale, rotation about the origin and translation.
		/// </summary>
		public GeneralTransform(mat4d_t mat) : this(Decompose(mat, out var rotation, out var translation), rotation, translation) { }

		private static double Decompose(mat4d_t mat, out StaticRotation rotation, out StaticTranslation translation)
		{
			// s is the length of the first column, and r reads the column-major 3x3 with s divided
			// out; scale 2 with no rotation gives m[0]=2, s=2 and r as the identity.
			double s = new vec3d_t(mat.m[0], mat.m[1], mat.m[2]).Length;
			double r(int i, int j) => mat.m[4 * j + i] / s;
			// v is twice the sine times the axis, and cos comes from the trace; 90 degrees about z
			// gives v=(0,0,2), cos=0, angle=pi/2 and axis (0,0,1).
			vec3d_t v = new(r(2, 1) - r(1, 2), r(0, 2) - r(2, 0), r(1, 0) - r(0, 1));
			double cos = (r(0, 0) + r(1, 1) + r(2, 2) - 1) / 2;
			double angle = Math.Atan2(v.Length / 2, cos);
			vec3d_t axis = v.Length > 1e-9 ? v / v.Length : new vec3d_t(0, 0, 1);
			// At 180 degrees v vanishes, so the axis comes from the largest diagonal entry; 180
			// degrees about x gives diagonal (1,-1,-1), p=0, kp=1 and axis (1,0,0).
			if (v.Length <= 1e-9 && cos < 0)
			{
				int p = r(0, 0) >= r(1, 1) && r(0, 0) >= r(2, 2) ? 0 : r(1, 1) >= r(2, 2) ? 1 : 2;
				double kp = Math.Sqrt((r(p, p) + 1) / 2);
				double k(int q) => q == p ? kp : (r(p, q) + r(q, p)) / (4 * kp);
				axis = new vec3d_t(k(0), k(1), k(2));
			}
			rotation = new StaticRotation(axis, angle, vec3d_t.Zero);
			translation = new StaticTranslation(mat.Trans);
			return s;
		}

		public override mat4d_t GetMat()
			=> new mat4d_t(Scale) * (Rotation?.GetMat() ?? mat4d_t.Idt) * (Translation?.GetMat() ?? mat4d_t.Idt);

		/// <summary>
		/// Clones the parts as well, so the copy's parts join the copy's link.
		/// </summary>
		public override ITransformer Clone() => new GeneralTransform(Scale, (StaticRotation)Rotation?.Clone(), (StaticTranslation)Translation?.Clone());

		public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, new XElement(nameof(Scale), Scale),
				new XElement(nameof(Rotation), Rotation?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
				new XElement(nameof(Translation), Translation?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)));
	}
}
