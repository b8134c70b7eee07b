using Hi.Common.XmlUtils;

namespace Hi.NcParsers.Dependencys
{
	/// <summary>
	/// 数控管线的依赖项（配置、表格、计数器等）。
	/// </summary>
	public interface INcDependency : IMakeXmlSource
	{
		/// <summary>
		/// 在有效依赖列表中代替本项的对象；返回 null 时本项被略去。
		/// </summary>
		INcDependency OnSuppressed() => this;
	}
}
