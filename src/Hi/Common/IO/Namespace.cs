// Namespace that first-commit files import without using a type from it.
namespace Hi.Common.IO { }
