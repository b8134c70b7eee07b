/*
 * A read-only map from M-code to SpindleDirection, with Try-pattern resolution and methods to
 * configure or remove a code's direction.
 */
using System.Collections.Generic;
using Hi.Common.XmlUtils;
using DrameLio;

namespace Hi.NcParsers.Dependencys
{
	public interface ISpindleControlConfig : INcDependency, IMakeXmlSource
	{
		IReadOnlyDictionary<string, SpindleDirection> SpindleDirectionCodes { get; }

		bool TryResolveDirection(string mCode, out SpindleDirection direction);

		void ConfigureSpindleDirectionCode(string mCode, SpindleDirection direction);

		void RemoveSpindleDirectionCode(string mCode);
	}
}
