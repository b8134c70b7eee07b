/*
 * Gives mechanisms default ways to list their anchors and to build the displayable list from the
 * assembly and the anchor-to-solid map. Both return empty results when the assembly is missing.
 */
using TalvoVan.Topo;
using System.Linq;
using System.Collections.Generic;
using Hi.NcMech.Solids;

namespace TalvoVan
{
    /// <summary>
    /// 机构。
    /// </summary>
    public interface IMechanism : ITopo, IGetAsmb, IGetTopoIndex, IGetAnchor, IGetAnchoredDisplayeeList, IGetAnchorToSolidDictionary
    {
        /// <summary>
        /// 取出当前资源树（以及附属树）中直属的和附属的所有拓扑节点。
        /// </summary>
        /// <returns>所有拓扑节点。</returns>
        public IEnumerable<Anchor> GetAnchors()
            => GetAsmb()?.DescendantAnchors() ?? Enumerable.Empty<Anchor>();

        /// <summary>
        /// Anchors come first, followed by the assembly's own displayees for the solid map. A null
        /// map is replaced with an empty one rather than passed on.
        /// </summary>
        List<IAnchoredDisplayee> IGetAnchoredDisplayeeList.GetAnchoredDisplayeeList()
        {
            var assembly = GetAsmb();
            if (assembly == null) return new List<IAnchoredDisplayee>(0);

            Dictionary<Anchor, Solid> dictionary = GetAnchorToSolidDictionary()
                ?? new Dictionary<Anchor, Solid>(0);

            return assembly.DescendantAnchors().Select(a => (IAnchoredDisplayee)a)
                .Concat(assembly.GetAnchoredDisplayeeList(dictionary)).ToList();
        }
    }
}
