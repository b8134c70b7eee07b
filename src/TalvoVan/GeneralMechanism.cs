/*
 * Bundles an asmb, its root anchor and a map of solids hung on anchors. It hands them out through
 * the IMechanism getters and reads and writes them as XML through MechanismXml.
 */
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcMech.Solids;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using TalvoVan.Topo;

namespace TalvoVan
{
	/// <summary>
	/// A mechanism made of an asmb, its root anchor and the solids hung on its anchors.
	/// </summary>
	public class GeneralMechanism : IMechanism, IMakeXmlSource
	{
		public static string XName => nameof(GeneralMechanism);

		/// <summary>
		/// Registers the transformer and solid generators before its own, so nested elements can be
		/// built; TryAdd leaves any earlier generator under XName in place.
		/// </summary>
		public static void Reg(XFactory factory = null)
		{
			factory ??= XFactory.Default;
			TransformerUtil.Reg(factory);
			Solid.Reg(factory);
			factory.Generators.TryAdd(XName, (src, baseDirectory, relFile, progress, args) => new GeneralMechanism(src, baseDirectory, progress));
		}

		public Asmb Asmb { get; set; }

		public Anchor Root { get; set; }

		public Dictionary<Anchor, Solid> AnchorToSolid { get; set; }

		public GeneralMechanism() { }

		public GeneralMechanism(Asmb asmb, Anchor root, Dictionary<Anchor, Solid> anchorToSolid)
		{
			Asmb = asmb;
			Root = root;
			AnchorToSolid = anchorToSolid;
		}

		public GeneralMechanism(XElement src, string baseDirectory, IProgress<IMessage> progress)
		{
			// Read fills all three parts in one call; its last output is discarded.
			MechanismXml.Read(src, baseDirectory, progress, out var asmb, out var root, out var anchorToSolid, out _);
			Asmb = asmb;
			Root = root;
			AnchorToSolid = anchorToSolid;
		}

		public Asmb GetAsmb() => Asmb;

		public Anchor GetAnchor() => Root;

		public Dictionary<Anchor, Solid> GetAnchorToSolidDictionary() => AnchorToSolid;

		/// <summary>
		/// The element is named XName, matching the generator that Reg adds.
		/// </summary>
		public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
		{
			XElement dst = new(XName);
			MechanismXml.Write(dst, this, baseDirectory, exhibitionOnly);
			return dst;
		}
	}
}
