/*
 * Lets a destination mechanism reuse solids from a source by matching anchors first by Guid and
 * then by name. The destination's own solid is replaced and disposed, and the destination anchor
 * adopts the source anchor's Guid.
 */
using TalvoVan.Topo;
using System.Collections.Generic;
using System.Linq;
using Hi.NcMech.Solids;

namespace TalvoVan
{
    /// <summary>
    /// 机构实体共享工具类。
    /// </summary>
    public static class MechanismSolidShare
    {
        /// <summary>
        /// 比较两组实体对应的拓扑节点的Guid，若相等，则在目标（目标中的ID与Guid同时修改）中使用源中的实体共享。
        /// </summary>
        /// <param name="src">提供实体共享的源。</param>
        /// <param name="dst">要求实体共享的目标。</param>
        /// <returns>由源提供的实体数量。</returns>
        public static int Share(IGetAnchorToSolidDictionary src,
             IGetAnchorToSolidDictionary dst)
        {
            Dictionary<Anchor, Solid> srcDict = src?.GetAnchorToSolidDictionary();
            Dictionary<Anchor, Solid> dstDict = dst?.GetAnchorToSolidDictionary();
            if (srcDict == null || dstDict == null) return 0;

            // Builds lookup tables from the source. TryAdd keeps the first entry for a repeated
            // Guid or name, and anchors with null names are left out of name matching.
            var guidDict = new Dictionary<System.Guid, KeyValuePair<Anchor, Solid>>();
            var nameDict = new Dictionary<string, KeyValuePair<Anchor, Solid>>();
            foreach (var kv in srcDict)
            {
                guidDict.TryAdd(kv.Key.Guid, kv);
                if (kv.Key.Name != null) nameDict.TryAdd(kv.Key.Name, kv);
            }

            int result = 0;
            // Keys are copied to a list because the dictionary's values are reassigned inside the
            // loop.
            foreach (var anchor in dstDict.Keys.ToList())
            {
                if ((guidDict.TryGetValue(anchor.Guid, out var srcKv)
                     || (anchor.Name != null && nameDict.TryGetValue(anchor.Name, out srcKv)))
                    && srcKv.Value != null)
                {
                    Solid old = dstDict[anchor];
                    // A solid that is already shared is neither counted nor disposed again, so a
                    // second Share call on the same pair returns 0.
                    if (!ReferenceEquals(old, srcKv.Value))
                    {
                        dstDict[anchor] = srcKv.Value;
                        // The old solid is disposed only after the new one has been stored under
                        // the anchor.
                        old?.Dispose();
                        anchor.Guid = srcKv.Key.Guid;
                        result++;
                    }
                }
            }
            return result;
        }
    }
}
