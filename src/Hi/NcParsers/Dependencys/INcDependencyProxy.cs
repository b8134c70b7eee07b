/*
 * A dependency that forwards: its default OnSuppressed returns whatever GetNcDependency yields.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
	public interface INcDependencyProxy : INcDependency, IMakeXmlSource
	{
		void InitNcDependencyHost(INcDependencyListHost host);

		INcDependency GetNcDependency();

		INcDependency INcDependency.OnSuppressed() => GetNcDependency();
	}
}
