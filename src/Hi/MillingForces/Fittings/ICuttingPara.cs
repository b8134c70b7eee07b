/*
 * Cutting parameters read and written by element index through Get/SetElementByIndex, alongside an
 * ElementNum count. They also support template cloning, XML template output and generation of
 * per-unit parameter lists.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.MillingForces.Fittings
{
	public interface ICuttingPara : IMakeXmlSource, IGetCuttingPara, INameNote
	{
		int FluteFormNum { get; }

		int ElementNum { get; }

		XElement ToTemplateXElement();

		List<ICuttingPara> GenUnitParas();

		void SetElementByIndex(int elementIndex, double v);

		double GetElementByIndex(int elementIndex);

		ICuttingPara CloneTemplate();

		int? PhysicsModelVersion { get; set; }
	}
}
