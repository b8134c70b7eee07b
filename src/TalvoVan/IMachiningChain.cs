/*
 * A mechanism with table-mount and tool-mount anchor getters, plus a McCodes string array and a
 * McTransformers array of IDynamicRegular.
 */
using Hi.Common;
using Hi.Common.XmlUtils;
using TalvoVan.Topo;

namespace TalvoVan
{
	public interface IMachiningChain : IMechanism, ITopo, IGetAsmb, IGetTopoIndex, IGetAnchor, IGetAnchoredDisplayeeList, IGetAnchorToSolidDictionary, IMakeXmlSource
	{
		IGetAnchor GetTableMount();

		IGetAnchor GetToolMount();

		string[] McCodes { get; }

		IDynamicRegular[] McTransformers { get; }
	}
}
