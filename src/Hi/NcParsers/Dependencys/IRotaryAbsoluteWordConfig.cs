/*
 * Per-axis rotary settings by axis name: plain and explicit absolute-word paths, checks for what
 * is configured, and out-of-range conversion. Three setting strings are exposed as properties.
 */
using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
	public interface IRotaryAbsoluteWordConfig : INcDependency, IMakeXmlSource
	{
		RotaryAbsoluteWordPath PlainWordPath(string axisName);

		RotaryAbsoluteWordPath ExplicitAbsoluteWordPath(string axisName);

		bool IsPlainWordPathConfigured(string axisName);

		bool IsModuloSettingConfigured(string axisName);

		bool ConvertsOutOfRangeAbsoluteWord(string axisName);

		string PlainWordPathSetting { get; }

		string OutOfRangeConversionSetting { get; }

		string ModuloSetting { get; }
	}
}
