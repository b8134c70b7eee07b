/*
 * Reads and writes a mechanism as XML with three children: the assembly, a Root element holding
 * the anchor's index XML, and an AnchorToSolid list of Entry elements keyed by anchor Guid.
 * Reading rebuilds the assembly first, which fills the Guid lookups that the root and the entries
 * then resolve through, so that order matters. Helper pairs write and read anchor or branch
 * references as a named element wrapping the index XML. An absent reference is either omitted or
 * written as an empty element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using TalvoVan.Topo;
using Hi.Common.XmlUtils;
using System.Linq;
using Hi.NcMech.Solids;
using Hi.Common.Messages;

namespace TalvoVan
{
    /// <summary>
    /// 机构Xml读写工具。
    /// </summary>
    public static class MechanismXml
    {
        /// <summary>
        /// 在Xml中，表示当前机构信息的共有的根节点名称。
        /// </summary>
        public const string RootXName = "Root";

        /// <summary>
        /// 拓扑节点与实体关联元素名。
        /// </summary>
        public const string AnchorToSolidXName = "AnchorToSolid";

        /// <summary>
        /// 拓扑节点与实体关联条目元素名。
        /// </summary>
        public const string EntryXName = "Entry";

        /// <summary>从Xml中读取以简常机构（<see cref="Asmb"/>的子类）。</summary>
        /// <param name="host">要读取的数据。 </param>
        /// <param name="baseDirectory">基目录。</param>
        /// <param name="progress">进度、消息的通知交换器。</param>
        /// <param name="asmb">已生成的资源树。</param>
        /// <param name="root">已生成资源树的根节点。用于产生拓扑节点索引树。</param>
        /// <param name="anchorToSolid">解析出的拓扑节点与实体的关联字典。</param>
        /// <param name="guidToAnc">标识查拓扑节点字典。</param>
        public static void Read(XElement host, string baseDirectory, IProgress<IMessage> progress,
            out Asmb asmb, out Anchor root, out Dictionary<Anchor, Solid> anchorToSolid, out Dictionary<Guid, Anchor> guidToAnc)
            => Read(host, baseDirectory, progress, out asmb, out root, out anchorToSolid, out guidToAnc, out _);

        /// <summary>从Xml中读取以简常机构（<see cref="Asmb"/>的子类）。</summary>
        /// <param name="host">要读取的数据。 </param>
        /// <param name="baseDirectory">基目录。</param>
        /// <param name="progress">进度、消息的通知交换器。</param>
        /// <param name="asmb">已生成的资源树。</param>
        /// <param name="root">已生成资源树的根节点。用于产生拓扑节点索引树。</param>
        /// <param name="anchorToSolid">解析出的拓扑节点与实体的关联字典。</param>
        /// <param name="guidToAnc">标识查拓扑节点字典。</param>
        /// <param name="guidToBrn">标识查分支字典。</param>
        public static void Read(XElement host, string baseDirectory, IProgress<IMessage> progress,
            out Asmb asmb, out Anchor root, out Dictionary<Anchor, Solid> anchorToSolid, out Dictionary<Guid, Anchor> guidToAnc,
            out Dictionary<Guid, Branch> guidToBrn)
        {
            // Fresh lookups are created here and filled while the assembly is read; the caller
            // gets them back for resolving further references.
            guidToAnc = new Dictionary<Guid, Anchor>();
            guidToBrn = new Dictionary<Guid, Branch>();
            asmb = Asmb.CallAsmb(host.Element(Asmb.XName), baseDirectory, null, guidToAnc, guidToBrn, progress);

            // The first child element of Root is taken as the anchor index XML written by Write.
            root = Anchor.GetByIndexXml(host.Element(RootXName).GetFirstChildElement(), guidToAnc);

            // Out parameters cannot be captured in lambdas, so the lookup is copied to a local for
            // the key selector below.
            var ancDict = guidToAnc;
            // Each Entry's Guid attribute must name an anchor found while reading the assembly, or
            // the indexer throws KeyNotFoundException. Two entries for the same anchor make
            // ToDictionary throw ArgumentException.
            anchorToSolid = host.Element(AnchorToSolidXName).Elements(EntryXName).ToDictionary(
                elem => ancDict[Guid.Parse(elem.Attribute(CadDxf.CommonGuidName).Value)],
                elem => XFactory.GenByChild<Solid>(elem, baseDirectory, progress));
        }

        /// <summary>向Xml中写入通用机械实体机构。</summary>
        /// <param name="host">要写入的数据。 </param>
        /// <param name="mechanism">已生成的机构。</param>
        /// <param name="baseDirectory">基目录。</param>
        /// <param name="exhibitionOnly">是否只输出视觉数据，省略计算数据。</param>
        public static void Write(XElement host, IMechanism mechanism, string baseDirectory, bool exhibitionOnly)
        {
            // A mechanism without an anchor cannot be written. A missing solid map is written as
            // an empty AnchorToSolid element.
            Anchor anchor = mechanism.GetAnchor()
                 ?? throw new InvalidOperationException("无实体时不应能够执行该方法。");

            var anchorToSolid = mechanism.GetAnchorToSolidDictionary()
                ?? new Dictionary<Anchor, Solid>(0);

            // Entry order follows the dictionary's enumeration. A null solid yields an Entry with
            // only its Guid attribute, and exhibitionOnly affects only the solid content.
            host.Add(
                mechanism.GetAsmb().ToXElement(baseDirectory),
                new XElement(RootXName, anchor.IndexXml),
                new XElement(AnchorToSolidXName, anchorToSolid.Select(kv => new XElement(
                    EntryXName, new XAttribute(CadDxf.CommonGuidName, kv.Key.Guid),
                    kv.Value?.MakeXmlSource(baseDirectory, null, exhibitionOnly)))));
        }

        /// <summary>向机构Xml中写入拓扑节点引用。</summary>
        /// <param name="host">要写入的数据。 </param>
        /// <param name="name">指定的拓扑节点引用元素名称。</param>
        /// <param name="anchor">要被引用的拓扑节点。将使用<see cref="IndexAble.IndexXml"/>属性进行描述。
        /// 可为空（实参省略或明确为<c>null</c>），表示引用为空。</param>
        /// <param name="emptyWhenUnbound">当 <paramref name="anchor"/> 为空时，是否将其编码为无子元素的空元素，还是不写该字段。</param>
        public static void WriteAnchorReference(XElement host, string name, Anchor anchor, bool emptyWhenUnbound = false)
        {
            // With emptyWhenUnbound set, a null anchor becomes an element with no child, which
            // ReadAnchorReference returns as null, just like an omitted element.
            if (anchor != null || emptyWhenUnbound) host.Add(new XElement(name, anchor?.IndexXml));
        }

        /// <summary>从机械Xml中读取拓扑节点引用。</summary>
        /// <param name="host">要读取的数据。 </param>
        /// <param name="name">指定的拓扑节点引用元素名称。</param>
        /// <param name="guidToAnc">标识查拓扑节点字典。</param>
        /// <returns>被引用的拓扑节点。返回空表示引用节点未找到。</returns>
        public static Anchor ReadAnchorReference(XElement host, string name, Dictionary<Guid, Anchor> guidToAnc)
            => host.Element(name)?.Element(Anchor.IndexXName) is XElement e
            ? Anchor.GetByIndexXml(e, guidToAnc) : null;

        /// <summary>向机构Xml中写入分支引用。</summary>
        /// <param name="host">要写入的数据。 </param>
        /// <param name="name">指定的分支引用元素名称。</param>
        /// <param name="branch">要被引用的分支。将使用<see cref="IndexAble.IndexXml"/>属性进行描述。
        /// 可为空（实参省略或明确为<c>null</c>），表示引用为空。</param>
        /// <param name="emptyWhenUnbound">当 <paramref name="branch"/> 为空时，是否将其编码为无子元素的空元素，还是不写该字段。</param>
        public static void WriteBranchReference(XElement host, string name, Branch branch, bool emptyWhenUnbound = false)
        {
            // Follows the same rule as WriteAnchorReference, using the branch's index XML.
            if (branch != null || emptyWhenUnbound) host.Add(new XElement(name, branch?.IndexXml));
        }

        /// <summary>
        /// 从机构Xml中读取分支引用。
        /// </summary>
        /// <param name="host">要读取的数据。 </param>
        /// <param name="name">指定的分支引用元素名称。</param>
        /// <param name="guidToBrn">标识查分支字典。</param>
        /// <returns>被引用的分支。返回空表示引用分支未找到。</returns>
        public static Branch ReadBranchReference(XElement host, string name, Dictionary<Guid, Branch> guidToBrn)
            => host.Element(name)?.Element(Branch.IndexXName) is XElement e
            ? Branch.GetByIndexXml(e, guidToBrn) : null;
    }
}
