using Hi.NcParsers;
using DrameLio.Acts;

namespace DrameLio;

/// <summary>
/// 若某个动作是某程序内容的来源，那么把这个动作与这个程序内容的组合称为“被溯源的动作”。
/// </summary>
/// <param name="SentenceSource">程序内容。</param>
/// <param name="Act">动作。</param>
public record SourcedActEntry(ISentenceCarrier SentenceSource, IAct Act);
