using Hi.Common;
using Hi.Common.XmlUtils;
using TalvoVan.Topo;
using NormeTo.MachiningEquipmentUtils;

namespace App.Selection;

/// <summary>
/// 装备成员与装配体之间的绑定接口
/// </summary>
internal interface IEquipmentMemberBinder
{
    /// <summary>
    /// 将装备成员绑定到加工装备
    /// </summary>
    /// <param name="member"></param>
    /// <param name="parameter"></param>
    /// <param name="machiningEquipment"></param>
    void BindEquipment(EquipmentMember member, object parameter, IMachiningEquipment machiningEquipment);

    /// <summary>
    /// 根据装配体查找对应的装备成员
    /// </summary>
    /// <param name="asmb"></param>
    /// <returns></returns>
    EquipmentMember? FindEquipmentMember(Asmb asmb);
}
