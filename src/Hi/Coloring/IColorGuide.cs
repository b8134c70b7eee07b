/*
 * Try-pattern lookups of an RGB vec3d_t for a step object, one of which also returns an attachment
 * priority.
 */
using Hi.Common.XmlUtils;
using Hi.Geom;

namespace Hi.Coloring
{
	public interface IColorGuide : IMakeXmlSource, IGetColorGuide
	{
		bool TryGetRgbWithPriority(object step, out vec3d_t rgb, out double attachmentPriority);

		bool TryGetRgb(object step, out vec3d_t rgb);
	}
}
