/*
 * Holds either a numeric value or an error code with a message; success depends only on ErrorCode
 * being null.
 */
namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation;

public readonly record struct EvalResult(double? Value,
    string? ErrorCode,
    string? ErrorMessage) {
    public static EvalResult Success(double value) => new(value, null, null);

    public static EvalResult Failure(string errorCode, string errorMessage) => new(null, errorCode, errorMessage);

    public bool IsSuccess => this.ErrorCode == null;
}
