/*
 * Holds a settable Func<int>, so the count is pulled on demand by invoking the delegate.
 */
using System;

namespace Hi.Milling.FluteContours
{
	public interface IFluteNumSourceProperty
	{
		Func<int> FluteNumSource { get; set; }
	}
}
