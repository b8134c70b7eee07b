using System.ComponentModel;
using System.Reflection;

namespace Hi.Geom;

/// <summary>
/// 幾何の供給元
/// </summary>
public interface IStlSource : IGetStl, Hi.Common.XmlUtils.IMakeXmlSource
{
	/// <summary>種類の名前 (<see cref="DisplayNameAttribute"/> か型名)</summary>
	string KindName() => GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? GetType().Name;
}
