/*
 * Exposes a mutable List of per-case INcDependency entries.
 */
using System.Collections.Generic;

namespace Hi.NcParsers.Dependencys
{
	public interface INcDependencyListHost
	{
		List<INcDependency> PerCaseNcDependencyList { get; }
	}
}
