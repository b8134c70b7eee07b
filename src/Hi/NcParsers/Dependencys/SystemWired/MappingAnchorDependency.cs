/*
 * Converts absolute times to video timecodes through a pluggable delegate. Like the other
 * dependencies here it serializes as an empty element, so the delegate is lost on a round trip.
 * ToTimecode returns null until code assigns ToTimecodeProvider again.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;
#pragma warning disable CS1591

using App.Localization;
using Common.Messages;
using Common.XmlUtils;
using System;
using System.Xml.Linq;

public class MappingAnchorDependency : INcDependency, IMakeXmlSource
{
    #region actives

    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
            factory = XFactory.Default;

        // Builds an instance without a converter, whatever the element holds.
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new MappingAnchorDependency());
    }

    #endregion actives

    #region XName

    public static string XName => StringTable.CachedString2368();

    #endregion XName

    #region IDependable

    #endregion IDependable

    #region IMakeXmlSource

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    #endregion IMakeXmlSource

    #region Interfaces

    /// <summary>
    /// Called once per ToTimecode call, and its result is wrapped as a nullable, so a registered
    /// provider always yields a value.
    /// </summary>
    public Func<DateTime, TimeSpan> ToTimecodeProvider { get; set; }

    /// <summary>
    /// 절대시간을 영상 타임코드로 변환. 등록이 없으면 null.
    /// </summary>
    public TimeSpan? ToTimecode(DateTime instant) => ToTimecodeProvider == null ? null : ToTimecodeProvider(instant);

    #endregion Interfaces

    #region ctor

    public MappingAnchorDependency()
    {
    }

    #endregion ctor
}
