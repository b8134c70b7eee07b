/*
 * Holds one settable ToolWordTriggersChange boolean.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
	public interface IToolChangeTriggerConfig : INcDependency, IMakeXmlSource
	{
		bool ToolWordTriggersChange { get; set; }
	}
}
