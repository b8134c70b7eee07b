using Hi.Geom;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.Dependencys
{
    /// <summary>
    /// 可通电重置的依赖项接口。
    /// </summary>
    public interface IPowerResettable : INcDependency
    {
        /// <summary>
        /// 通电重置。
        /// </summary>
        void OnPowerReset();
    }
}
