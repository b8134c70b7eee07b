/*
 * Contract for the machine's axis set: callers read the axes through AxisNames, change them one at
 * a time with SetAxis and RemoveAxis, and persist them through IMakeXmlSource.
 */
using Hi.Common.XmlUtils;
using System.Collections.Generic;

namespace Hi.NcParsers.Dependencys
{
	/// <summary>
	/// Definition of the machine axis set: axis names and whether each axis is rotary.
	/// IsModularRotary defaults to IsRotaryAxis.
	/// </summary>
	public interface IMachineAxisConfig : INcDependency, IMakeXmlSource
	{
		IEnumerable<string> AxisNames { get; }

		bool IsRotaryAxis(string axisName);
		void SetAxis(string axisName, AxisType type);
		void RemoveAxis(string axisName);

		bool IsModularRotary(string axisName) => IsRotaryAxis(axisName);
	}
}
