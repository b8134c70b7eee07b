/*
 * A collidable getter keyed by a string and tied to an Anchor, which is also an IMakeXmlSource.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using TalvoVan.Topo;

namespace Hi.Collision
{
	public interface ICollisionIndex : IGetCollidable, IMakeXmlSource
	{
		string Key { get; }

		Anchor Anchor { get; }
	}
}
