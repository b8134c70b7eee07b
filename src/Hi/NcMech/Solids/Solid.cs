using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Disp;
using Hi.Geom;
using System;
using System.Xml.Linq;

namespace Hi.NcMech.Solids
{
	/// <summary>
	/// A geometry hung on an anchor, with its colour.
	/// </summary>
	public class Solid : IMakeXmlSource, IDisplayee, IExpandToBox3d, IDisposable
	{
		public static string XName => nameof(Solid);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new Solid(src, baseDirectory, progress));
		}

		public IGetStl Geom { get; set; }

		/// <summary>
		/// Colour (red, green, blue in 0..1); null for the colour chosen by the viewer.
		/// </summary>
		public vec3d_t? Rgb { get; set; }

		public Solid() { }

		public Solid(IGetStl geom) { Geom = geom; }

		public Solid(XElement src, string baseDirectory, IProgress<IMessage> progress)
		{
			Geom = XFactory.GenByChild<IGetStl>(src.Element(nameof(Geom)), baseDirectory, progress);
			if (src.Element(nameof(Rgb)) is XElement rgb) Rgb = vec3d_t.ParseByCsv(rgb.Value);
		}

		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
			=> new(XName, new XElement(nameof(Geom), (Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, relFile, exhibitionOnly)),
				Rgb is vec3d_t rgb ? new XElement(nameof(Rgb), rgb.CsvText) : null);

		private Drawing drawing;

		/// <summary>
		/// Draws the faces of <see cref="Geom"/> in <see cref="Rgb"/> when it is set.
		/// </summary>
		public void Display(Bind bind)
		{
			drawing ??= Geom?.GetStl() is Stl stl ? Tri3dDispUtil.GetFaceDrawing(stl.Tris) : null;
			if (Rgb is vec3d_t rgb) bind.PushColorByRgb(rgb);
			drawing?.Display(bind);
			if (Rgb.HasValue) bind.PopColor();
		}

		public void ExpandToBox3d(ref box3d_t dst) => (Geom as IExpandToBox3d)?.ExpandToBox3d(ref dst);

		public void Dispose()
		{
			drawing?.Dispose();
			drawing = null;
			(Geom as IReleaseStlCache)?.ReleaseStlCache();
		}
	}
}
