/*
 * Hands out consecutive per-file numbers that start over whenever the session is reset. Reg adds a
 * generator that builds a fresh counter from its XML element, and MakeXmlSource writes back only
 * that empty element, so a counter loaded from XML always starts at zero.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using App.Localization;
using Common.Messages;
using Common.XmlUtils;
using System.Xml.Linq;

/// <summary>
/// 파일별 인덱스를 발급하는 카운터. Dependencys용.
/// <para/>
/// 같은 세션 안에서 단조 증가하는 값을 <see cref="Allocate"/>하며, <see cref="OnSessionReset"/> 시 0부터 다시 시작한다.
/// </summary>
public class FileIndexCounterDependency : INcDependency, IMakeXmlSource, ISessionResettable
{
    #region actives

    /// <summary>
    /// TryAdd keeps any generator already registered under XName, so repeated calls change nothing;
    /// a null factory means XFactory.Default.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
            factory = XFactory.Default;

        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new FileIndexCounterDependency());
    }

    #endregion actives

    #region statics

    public static string XName => StringTable.CachedString2366();

    #endregion statics

    #region IDependable

    /// <summary>
    /// Holds the next index to hand out; Allocate returns it and then increments it, so the first
    /// call gives 0 and leaves 1 stored.
    /// </summary>
    int _index;

    /// <summary>파일별 고유 인덱스를 발급한다. 같은 세션 안에서 0, 1, 2... 순.</summary>
    public int Allocate() => _index++;

    /// <summary>
    /// Only rewinds the counter; indexes handed out earlier are not tracked.
    /// </summary>
    public void OnSessionReset() => _index = 0;

    #endregion IDependable

    #region IMakeXmlSource

    // _index는 세션 전용 런타임 상태이므로 직렬화하지 않는다.
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);

    #endregion IMakeXmlSource
}
