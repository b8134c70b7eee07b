/*
 * Each name property returns its own member name as text.
 */
namespace Hi.Geom;

public partial class TransformationGeom
{
	public static string XName_ => nameof(XName_);
	public static string XName_Geom => nameof(XName_Geom);
	public static string XName_Transformer => nameof(XName_Transformer);
}
