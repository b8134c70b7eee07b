/*
 * Places an inner mesh source in the scene under an optional transformer. Meshes are built from
 * the inner geometry, at a given resolution when it supports one, and then moved by the
 * transformer's matrix. Bounding boxes get the same matrix. Duplication, XML round trips and cache
 * release all pass through to the two members, which can each be null.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.Geom.Resolution;
using TalvoVan.Topo;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;

namespace Hi.Geom;


/// <summary>
/// 変形幾何
/// </summary>
[DisplayName("Transformation Geometry")]
public partial class TransformationGeom : IStlSource, IGetStl, IMakeXmlSource, IGeomProperty, IGenStl, IGenStlBodies, IExpandToBox3d, IDuplicate, IReleaseStlCache
{
	private ITransformer? _Transformer;
	private IGetStl? _Geom;

	/// <summary>
	/// Registers the transformer types first, then generators for this element name; TryAdd keeps
	/// any generator already registered under a name.
	/// </summary>
	public static void Reg(XFactory? factory = null)
	{
		factory ??= XFactory.Default;
		TransformerUtil.Reg(factory);
		factory.Generators.TryAdd(XName, (d, s, f, p, _) => new TransformationGeom(d, s, p));
		factory.Generators.TryAdd(XName_, (d, s, f, p, _) => new TransformationGeom(d, s, p));
	}

	#region プロパティ

	/// <summary>変換</summary>
	public ITransformer? Transformer { get => _Transformer; set => _Transformer = value; }
	/// <summary>幾何</summary>
	public IGetStl? Geom { get => _Geom; set => _Geom = value; }

	#endregion

	#region コンストラクタ

	/// <summary>
	/// コンストラクタ
	/// </summary>
	public TransformationGeom()
	{
	}
	/// <summary>
	/// コンストラクタ
	/// </summary>
	/// <param name="geom">幾何</param>
	public TransformationGeom(IGetStl geom)
	{
		this.Geom = geom;
	}

	#endregion // コンストラクタ

	#region XML 入出力

	/// <summary>XML要素名</summary>
	public static string XName => XName_;
	/// <summary>
	/// コンストラクタ
	/// </summary>
	public TransformationGeom(XElement src, string? baseDirectory, IProgress<IMessage>? progress)
	{
		// The transformer is always read from its child element, but Geom is read only when its
		// element exists and otherwise stays null.
		this.Transformer = XFactory.GenByChild<ITransformer>(src.Element(XName_Transformer), baseDirectory, progress);
		if (src.Element(XName_Geom) != null) this.Geom = XFactory.GenByChild<IGetStl>(src.Element(XName_Geom), baseDirectory, progress);
	}
	/// <summary>
	/// XML要素の出力
	/// </summary>
	public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
	{
		// A member that is null or lacks IMakeXmlSource is written as an empty child element.
		return new XElement(XName, [
			new XElement(XName_Transformer, (this.Transformer as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly)),
			new XElement(XName_Geom, (this.Geom as IMakeXmlSource)?.MakeXmlSource(baseDirectory, null, exhibitionOnly)) ]);
	}

	#endregion XML 入出力

	#region IDuplicate の実装

	public object Duplicate(params object[] res)
	{
		// The transformer is cloned and the geometry duplicated through TryDuplicate; res is
		// ignored.
		return new TransformationGeom() { Transformer = this.Transformer?.Clone(), Geom = this.Geom?.TryDuplicate() };
	}

	#endregion

	#region IGetStl の実装

	/// <summary>
	/// IStlSource で引用しているオブジェクトから Stl を取り出す。
	/// </summary>
	public Stl? GetStl()
	{
		return this.GenStl(null);
	}

	#endregion

	#region IGenStl の実装

	/// <summary>
	/// 分解能を指定して Stl を作る。
	/// </summary>
	public Stl? GenStl(IPolarResolution2d? resolution)
	{
		if (Geom == null) return null;
		// Inner geometry that can take a resolution gets one; other geometry supplies its fixed
		// mesh.
		var geom = Geom is IGenStl gen ? gen.GenStl(resolution) : Geom.GetStl();
		if (geom == null) return null;
		// With no transformer the inner mesh is returned untransformed.
		return Transformer != null ? new Stl(geom).Transform(Transformer.GetMat()) : geom;
	}

	#endregion

	#region IGenStlBodies の実装
	/// <summary>
	/// Geom が複合体(IGenStlBodies)なら、その各要素に同じ変換を適用して返す。
	/// </summary>
	public IEnumerable<StlBody> GenStlBodies(IPolarResolution2d? resolution)
	{
		if (this.Geom == null) yield break;

		if (this.Geom is IGenStlBodies composite)
		{
			// The matrix is fetched once and applied to every body, and each body keeps its own
			// Source.
			var mat = this.Transformer?.GetMat();
			foreach (var body in composite.GenStlBodies(resolution))
			{
				yield return mat is { } m ? new StlBody(new Stl(body.Stl).Transform(m), body.Source) : body;
			}
		}
		else
		{
			{
				// A non-composite geometry yields at most one body, whose source is the inner
				// geometry.
				var stl = this.GenStl(resolution);
				if (stl != null)
				{
					yield return new StlBody(stl, this.Geom);
				}
			}
		}
	}
	#endregion


	#region IReleaseStlCache の実装

	/// <returns>
	/// 何らかの解放を行った場合は true、解放対象が無かった場合は
	/// false を返す。
	/// </returns>
	public bool ReleaseStlCache()
	{
		// Returns false when the inner geometry cannot release a cache.
		return (this.Geom as IReleaseStlCache)?.ReleaseStlCache() is true;
	}

	#endregion // IReleaseStlCache

	#region IExpandToBox3d の実装

	public void ExpandToBox3d(ref box3d_t dst)
	{
		if (Geom is not IExpandToBox3d t) return;
		var a = new box3d_t(t);
		// When the inner box is IsReversedPoleBox, dst stays unchanged.
		if (a.IsReversedPoleBox) return;
		// The inner box is mapped through the matrix, or the identity when there is no
		// transformer, and merged into dst.
		GeomUtil.ExpandToBox3d(a, Transformer?.GetMat() ?? mat4d_t.Idt, ref dst);
	}


	#endregion // IExpandToBox3d

	public override string ToString()
	{
		return $"{XName}, Transformer = {Transformer}, Geom = {Geom}";
	}
}
