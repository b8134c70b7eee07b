// Namespaces that first-commit files import without using a type from them.
namespace Hi.Common.Presentation { }
namespace Hi.Common.Graphs { }
namespace Hi.Common.GeometryUtils { }
namespace Hi.Common.Expressions { }
namespace Hi.Common.Mathematics { }
namespace Hi.Common.TextSentenceUtils { }
namespace Hi.Common.SyncLazySequences { }
namespace Hi.Common.Serialization { }
namespace Hi.Common.Extensions { }
namespace Hi.Common.Utils { }
namespace Hi.Common.IONamingUtils { }
namespace Hi.Common.NamedTagValueUtils.MatchDelegatorImpls { }
namespace Hi.Common.Messages.MessageContainers { }
namespace Hi.Common.Messages.MessageItemUtil { }
