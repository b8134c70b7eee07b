/*
 * Carries a CancellationToken inside the NC dependency list so that code holding only the list can
 * find it through TokenOf. Instances built from XML, and the XML they write, hold no token. The
 * token is assigned afterwards from inside the assembly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys.SystemWired;

/// <summary>
/// キャンセルトークンを渡す依存
/// </summary>
public class CancellationTokenDependency : INcDependency, IMakeXmlSource
{
    /// <summary>
    /// XFactory へ登録する
    /// </summary>
    public static void Reg( XFactory factory = null )
    {
        // A null factory means registration goes to the shared default factory.
        factory ??= XFactory.Default;
        // TryAdd leaves any generator already registered under this name in place. The generator
        // ignores its XML arguments and returns an instance whose token is default.
        factory.Generators.TryAdd( XName, ( xe, dir, relFile, progress, args ) => new CancellationTokenDependency() );
    }

    /// <summary>
    /// Xmlタグ名
    /// </summary>
    public static string XName
    {
        get { return "CancellationTokenDependency"; }
    }

    public CancellationToken Token
    {
        get;
        // Only code in the same assembly can assign the token; it stays default until then.
        internal set => field = value;
    }

    public static CancellationToken TokenOf( List<INcDependency> ncDependencyList )
    {
        // Uses the first matching dependency. A null list or one without such a dependency gives
        // the default token, which never signals cancellation.
        return ncDependencyList?.OfType<CancellationTokenDependency>().FirstOrDefault()?.Token ?? default;
    }

    /// <summary>
    /// XML ソースを作る
    /// </summary>
    public XElement MakeXmlSource( string baseDirectory, string relFile, bool exhibitionOnly )
    {
        // The element carries no attributes, because a token cannot be serialized.
        XElement xe = new( XName );
        return xe;
    }
}
