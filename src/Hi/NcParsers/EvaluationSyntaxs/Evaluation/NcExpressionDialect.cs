/*
 * Dialect selector: None is explicitly 0, and the three dialects run from 1 to 3.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation
{
	public enum NcExpressionDialect
	{
		None = 0,
		Fanuc,
		Siemens,
		Heidenhain
	}
}
