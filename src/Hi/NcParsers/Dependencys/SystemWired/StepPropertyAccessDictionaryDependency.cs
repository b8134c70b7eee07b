/*
 * Hands the host's step-property dictionary to the CSV segmenter, which registers the free data
 * columns in it. The host sets Host at run time; the XML element is empty.
 */
namespace Hi.NcParsers.Dependencys.SystemWired;

using Common.XmlUtils;
using Hi.MachiningSteps;
using System.Xml.Linq;

/// <summary>
/// 步属性访问字典的宿主。
/// </summary>
public class StepPropertyAccessDictionaryDependency : INcDependency, IMakeXmlSource
{
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (element, baseDirectory, relFile, sw, args) => new StepPropertyAccessDictionaryDependency());
    }

    public static string XName => nameof(StepPropertyAccessDictionaryDependency);

    public IStepPropertyAccessHost Host { get; set; }

    public StepPropertyAccessDictionaryDependency() { }

    public StepPropertyAccessDictionaryDependency(IStepPropertyAccessHost host) => Host = host;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new XElement(XName);
}
