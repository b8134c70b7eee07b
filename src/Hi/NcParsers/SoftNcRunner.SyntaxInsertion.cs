/*
 * Inserts a syntax object next to an anchor syntax inside each BundleSyntax of the runner's syntax
 * list, and serializes the runner's version, dependencies, conventions, initializations, syntaxes
 * and semantics into one XML element. Both insertion methods work the same way and differ only in
 * whether the new item lands after or before the anchor.
 */
using Hi.Common.XmlUtils;
using DrameLio;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Initializers;
using Hi.NcParsers.Segmenters;
using Hi.NcParsers.Semantics;
using Hi.NcParsers.Syntaxs;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Hi.NcParsers
{
    /// <summary>
    /// ソフト固有のNCに対するランナー
    /// </summary>
    public partial class SoftNcRunner
        : INcRunner,
            IMakeXmlSource
    {
        #region Method
        #region 追加
        /// <summary>
        /// 文法の後に挿入を試みる
        /// </summary>
        /// <param name="anchorType">挿入ターゲットの対象</param>
        /// <param name="syntax">挿入する最終規定</param>
        private void AddSyntaxAfter(Type anchorType, ISituNcSyntax syntax)
        {
            // With no syntax list there is nothing to insert into, so the call does nothing.
            if (NcSyntaxList == null) return;
            // Only top-level BundleSyntax entries are visited, and the same syntax instance is
            // added to every bundle that qualifies.
            foreach (var bundleSyntax in NcSyntaxList.OfType<BundleSyntax>())
            {
                var list = bundleSyntax.SyntaxList;
                // Duplicate check compares exact runtime types, so a bundle already holding a
                // subclass of the syntax's type still receives it.
                var any = list.Any(n => n.GetType() == syntax.GetType());
                if (any) continue;
                // The anchor match uses IsInstanceOfType, so subclasses of anchorType also count,
                // and FindIndex takes the first match only.
                var addAnchor = list.FindIndex(n => anchorType.IsInstanceOfType(n));
                if (addAnchor < 0) continue;
                // Inserting at the anchor index plus one puts it right after the anchor: an anchor
                // at index 2 gives the new item index 3.
                list.Insert(addAnchor + 1, syntax);
            }
        }
        /// <summary>
        /// 文法の前に挿入を試みる
        /// </summary>
        /// <param name="anchorType">挿入ターゲットの対象</param>
        /// <param name="syntax">挿入する最終規定</param>
        private void AddSyntaxBefore(Type anchorType, ISituNcSyntax syntax)
        {
            if (NcSyntaxList == null) return;
            foreach (var bundleSyntax in NcSyntaxList.OfType<BundleSyntax>())
            {
                var list = bundleSyntax.SyntaxList;
                var any = list.Any(n => n.GetType() == syntax.GetType());
                if (any) continue;
                var addAnchor = list.FindIndex(n => anchorType.IsInstanceOfType(n));
                if (addAnchor < 0) continue;
                // Inserting at the anchor's own index shifts the anchor one place later, so the
                // new item comes directly before it.
                list.Insert(addAnchor, syntax);
            }
        }
        #endregion
        #region IMakeXmlSource メンバ

        /// <summary>
        /// Xmlを生成する
        /// </summary>
        public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName,
            ApiVersion is null ? null : new XAttribute(SoftNcRunner.Names.VER, ApiVersion),
            PipelineNcDependencyList is null ? null : new XElement(Names.Dependencies, PipelineNcDependencyList.Select(n => n.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))),
            new XElement(Names.Conventions, Segmenter?.ToXElement()),
            NcInitializationList is null ? null : new XElement(Names.Initializations, NcInitializationList.Select(n => n.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))),
            new XElement(Names.Syntaxes, NcSyntaxList?.Select(n => n.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))),
            new XElement(Names.Semantics, NcSemanticList?.Select(n => n.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));
        #endregion
        #endregion
    }
}
