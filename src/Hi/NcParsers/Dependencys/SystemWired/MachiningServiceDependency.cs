/*
 * Holds a delegate that supplies the machining service during compilation. The element written to
 * and read from XML is empty, so the delegate is never stored. After loading, it must be assigned
 * again in code, through the provider constructor or the ServiceProvider property.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;
#pragma warning disable CS1591

using App.Localization;
using Common.Messages;
using Common.XmlUtils;
using Hi.MachiningSteps;
using System;
using System.Xml.Linq;

public class MachiningServiceDependency : INcDependency, IMakeXmlSource
{
    #region actives

    /// <summary>
    /// A null factory means XFactory.Default, and TryAdd leaves an existing generator under XName
    /// in place.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
            factory = XFactory.Default;

        // The generator ignores every argument and returns an instance with no provider.
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new MachiningServiceDependency());
    }

    #endregion actives

    #region XName

    public static string XName => StringTable.CachedString2367();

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

    public Func<IMachiningService> ServiceProvider { get; set; }
    /// <summary>
    /// Invokes the provider on every read, so each access may yield a different service; it is null
    /// while no provider is set.
    /// </summary>
    public IMachiningService Service => ServiceProvider?.Invoke();

    #endregion Interfaces

    #region ctor

    public MachiningServiceDependency()
    {
    }

    public MachiningServiceDependency(Func<IMachiningService> provider)
    {
        ServiceProvider = provider;
    }

    #endregion ctor
}
