/*
 * Tracks which binder owns each Asmb in a static ConditionalWeakTable, whose keys are held weakly,
 * so an entry disappears once its Asmb is garbage collected. Reparent moves a child under a new
 * parent and records the new owner. Unregister drops an entry only for its current owner, and
 * GetOwner reads an entry, returning null when there is none.
 */
using System.Runtime.CompilerServices;
using Hi.Geom;
using TalvoVan.Topo;

namespace App.Selection
{
    internal static class OwnerTable
    {
        /// <summary>
        /// 从中记录 Member 信息与挂载归属。
        ///
        /// 结构时序语义为：先建立挂载关系，再写入可跨实体共享的成员对象。
        /// </summary>
        internal static void Reparent(IEquipmentMemberBinder binder, Asmb parent, Asmb child, object memberObject)
        {
            // Set only when a different binder owned the child. It is captured before the child is
            // moved or the table is overwritten, and later drives a BindEquipment call on that
            // previous owner.
            NormeTo.MachiningEquipmentUtils.EquipmentMember?
                prevMountSlot = default;

            if (owners.TryGetValue(child, out IEquipmentMemberBinder prevOwner) && 
                !ReferenceEquals(prevOwner, binder))
            {
                prevMountSlot = prevOwner.FindEquipmentMember(child);
            }

            // The child is removed from its old parent only when that parent differs, so
            // reparenting under the same parent skips Remove and goes straight to Add.
            Asmb prevParent = child.Parent;
            if (prevParent != null && !ReferenceEquals(prevParent, parent))
            {
                prevParent.Remove(child);
            }

            parent.Add(child);
            owners.AddOrUpdate(child, binder);

            if (prevMountSlot != null)
            {
                NormeTo.MachiningEquipmentUtils
                    .EquipmentMember prevMount = prevMountSlot.Value;

                // binder is cast to IMachiningEquipment here, so a binder that does not implement
                // it throws InvalidCastException after the move and the table update have already
                // happened.
                prevOwner.BindEquipment(
                    prevMount, memberObject,
                    (NormeTo.MachiningEquipmentUtils.IMachiningEquipment)binder);
            }
        }

        /// <summary>
        /// 从中移除 Asmb 的归属映射。
        /// 只有映射仍属于当前 Equipment 时才执行移除，避免误删新设备上下文。
        /// </summary>
        internal static void Unregister(IEquipmentMemberBinder binder, Asmb nsTopo)
        {
            if (owners.TryGetValue(nsTopo, out IEquipmentMemberBinder ownerOrNull) &&
                ReferenceEquals(ownerOrNull, binder))
            {
                owners.Remove(nsTopo);
            }
        }

        internal static IEquipmentMemberBinder GetOwner(Asmb child) => owners.TryGetValue(child, out var owner) ? owner : null;

        private static readonly ConditionalWeakTable<Asmb, IEquipmentMemberBinder> owners =
            new ConditionalWeakTable<Asmb, IEquipmentMemberBinder>();
    }
}
