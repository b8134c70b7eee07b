/*
 * Hands out consecutive sentence indexes that start over whenever the session is reset; the same
 * shape as FileIndexCounterDependency.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using Common.XmlUtils;
using System.Xml.Linq;

/// <summary>
/// 数控语句序号的计数器。同一会话内单调递增，<see cref="OnSessionReset"/> 时从 0 重新开始。
/// </summary>
public class SentenceIndexCounterDependency : INcDependency, IMakeXmlSource, ISessionResettable
{
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new SentenceIndexCounterDependency());
    }

    public static string XName => nameof(SentenceIndexCounterDependency);

    int _index;

    /// <summary>发放下一个语句序号：0, 1, 2...</summary>
    public int Allocate() => _index++;

    public void OnSessionReset() => _index = 0;

    // 计数是会话内的运行状态，不序列化。
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);
}
