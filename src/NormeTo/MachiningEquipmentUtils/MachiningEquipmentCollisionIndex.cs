using Hi.Collision;
using Hi.Common.XmlUtils;
using System.Xml.Linq;
using TalvoVan.Topo;

namespace NormeTo.MachiningEquipmentUtils
{
	/// <summary>
	/// A collision index named by its key: the name of an anchor of the machining chain or an <see cref="EquipmentMember"/>.
	/// The equipment that binds the key sets its <see cref="Anchor"/> and <see cref="Collidable"/>.
	/// </summary>
	public class MachiningEquipmentCollisionIndex : ICollisionIndex
	{
		public static string XName => nameof(MachiningEquipmentCollisionIndex);

		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new MachiningEquipmentCollisionIndex(src.Element(nameof(Key))?.Value));
		}

		public MachiningEquipmentCollisionIndex(string key) { Key = key; }

		public string Key { get; }

		public Anchor Anchor { get; set; }

		public ICollidable Collidable { get; set; }

		public ICollidable GetCollidable() => Collidable;

		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName, new XElement(nameof(Key), Key));

		public override bool Equals(object obj) => obj is MachiningEquipmentCollisionIndex other && other.Key == Key;

		public override int GetHashCode() => Key?.GetHashCode() ?? 0;

		public override string ToString() => Key;
	}
}
