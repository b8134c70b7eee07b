using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.Initializers
{
    /// <summary>
    /// NC 依赖项初始化接口。
    /// </summary>
    public interface INcInitializer : IMakeXmlSource
    {
        /// <summary>
        /// 初始化器名称。
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 使用解析后的 JSON 对象初始化依赖项，并追加到依赖列表中。
        /// </summary>
        void Initialize(JsonObject jsonObject, List<INcDependency> ncDependencyList);
    }
}
