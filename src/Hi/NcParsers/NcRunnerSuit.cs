/*
 * Bundles one SoftNcRunner with a list of per-case NC dependencies, loads both from XML and writes
 * them back. Reg adds the runner's generators and then this class's generator, so a suit can be
 * built by name through the factory. The XML constructor first loads the runner, which may come
 * from a referenced file whose path is kept for saving. It then loads the dependency list and
 * finally passes this suit as host to every proxy in the runner's pipeline dependency list. If the
 * runner or that list is replaced later, WireNcDependencyProxies has to be called again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;

namespace Hi.NcParsers;

public class NcRunnerSuit : IMakeXmlSource, INcDependencyListHost
{
    public static string XName => nameof(NcRunnerSuit);

    /// <summary>
    /// A null factory falls back to XFactory.Default; TryAdd leaves an existing entry under XName
    /// in place, so calling Reg twice keeps the first generator.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;

        SoftNcRunner.Reg(factory);

        factory.Generators.TryAdd(XName,
            static (src, baseDirectory, relFile, progress, res) =>
                new NcRunnerSuit(src, baseDirectory, relFile, progress, res));
    }

    private string softNcRunnerFile;

    /// <summary>
    /// Used whenever the XML has no SoftNcRunner element or the parameterless constructor is used.
    /// </summary>
    private SoftNcRunner softNcRunner = SoftNcRunner.FanucNcRunner;

    private List<INcDependency> perCaseNcDependencyList = [];

    public NcRunnerSuit(XElement src, string baseDirectory, string relFile, IProgress<IMessage> progress,
        object[] res = null)
    {
        if (src.Element(nameof(this.SoftNcRunner)) != null)
        {
            this.SoftNcRunner = XFactory.GenByChild<SoftNcRunner>(src.Element(nameof(this.SoftNcRunner)), baseDirectory,
                out var file, progress, true, res);
            this.SoftNcRunnerFile = file;
        }

        // Either element name is accepted; the first one wins if both are present.
        var dependencyElement = src.Element(nameof(this.PerCaseNcDependencyList)) ?? src.Element("PerCaseNcDependencys");
        if (dependencyElement != null)
        {
            // Entries that cannot be loaded are skipped, so the list can be shorter than the
            // number of child elements.
            this.PerCaseNcDependencyList = XFactory.GenListSkippingUnloadable<INcDependency>(dependencyElement.Elements(),
                baseDirectory, progress, true);
        }

        // Runs after the runner is assigned so the proxies of the loaded runner, not the default
        // one, get this suit as host.
        WireNcDependencyProxies();
    }

    /// <summary>
    /// The runner goes through MakeXmlSourceToFileRef with SoftNcRunnerFile, so a runner loaded
    /// from a file can be written as a reference. The list element is omitted when the list is
    /// null, and a null entry adds no child.
    /// </summary>
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(
            XName,
            new XElement(nameof(this.SoftNcRunner),
                XmlUtil.MakeXmlSourceToFileRef(this.SoftNcRunner, baseDirectory, this.SoftNcRunnerFile,
                    exhibitionOnly)),
            (this.PerCaseNcDependencyList != null)
                ? new XElement(nameof(this.PerCaseNcDependencyList),
                    from d in this.PerCaseNcDependencyList
                    select d?.MakeXmlSource(baseDirectory, null, exhibitionOnly)
                )
                : null);
    }

    public NcRunnerSuit()
    {
    }

    public string SoftNcRunnerFile { get => this.softNcRunnerFile; set => this.softNcRunnerFile = value; }

    public SoftNcRunner SoftNcRunner { get => this.softNcRunner; set => this.softNcRunner = value; }

    public List<INcDependency> PerCaseNcDependencyList { get => this.perCaseNcDependencyList; set => this.perCaseNcDependencyList = value; }

    /// <summary>
    /// Does nothing when there is no runner or pipeline list; only entries implementing
    /// INcDependencyProxy are touched.
    /// </summary>
    public void WireNcDependencyProxies()
    {
        if (this.SoftNcRunner?.PipelineNcDependencyList is null)
        {
            return;
        }

        foreach (var d in this.SoftNcRunner.PipelineNcDependencyList.OfType<INcDependencyProxy>())
        {
            d.InitNcDependencyHost(this);
        }
    }
}
