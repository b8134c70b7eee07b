/*
 * Defines the constant key string "AddedBy" for syntax stages.
 */
namespace Hi.NcParsers.Syntaxs;

public static class SyntaxStageKeys
{
  public const string AddedByKey = "AddedBy";
}
