/*
 * Specialises TagAssignmentSyntax for assignments whose head is matched by the LocalVar pattern,
 * with right-hand sides evaluated in the Heidenhain dialect. The class supplies only registration,
 * its constructors and the prefix-stripping override; the assignment handling itself comes from
 * the base class.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.Messages.MessageItemUtil;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static System.Net.Mime.MediaTypeNames;


namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainFnAssignmentSyntax : TagAssignmentSyntax
{
    #region 저장 및 복원

    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }

        // The factory builds instances through the XElement constructor and hands it the source
        // element.
        factory.Generators.TryAdd(
            XName,
            (d, e, f, g, h) => new HeidenhainFnAssignmentSyntax(d));
    }

    public static string XName { get; } = HeiParsingSyntaxsStaticHelper.FunctionAssignSyntax;

    public HeidenhainFnAssignmentSyntax(XElement src) : base(src)
    {

    }

    #endregion

    #region 생성자

    public HeidenhainFnAssignmentSyntax() : base(null, [], NcSyntaxUtil.CrossTagValueSeperateRegex, null)
    {
        // This path sets the dialect itself, after giving the base no source, an empty list and
        // the cross tag-value separator regex.
        this.RhsDialect = Evaluation.NcExpressionDialect.Heidenhain;
    }

    #endregion

    #region override

    /// <summary>
    /// Returns false and leaves the text unchanged when there is no match; otherwise it removes the
    /// first match. LocalVar is inserted unescaped, so its characters are read as a regex pattern.
    /// </summary>
    protected override bool TryStripPrefix(ref string unparsedText)
    {
        var m = Regex.Match(unparsedText, SoftNcUtil.RegexFlagPrefix + HeiParsingSyntaxsStaticHelper.LocalVar, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!m.Success) return false;

        unparsedText = unparsedText.Remove(m.Index, m.Length);

        return true;
    }
    #endregion
}
