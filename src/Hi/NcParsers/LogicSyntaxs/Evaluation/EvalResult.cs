using System.Numerics;
using zy;

namespace Hi.NcParsers.LogicSyntaxs.Evaluation;

/// <summary>
/// 求值结果。不可变结构体，按"要么是值，要么是错误码+错误信息"建模。
/// </summary>
public readonly record struct EvalResult(double? Value, string ErrorCode, string ErrorMessage)
{
	/// <summary>成功结果。</summary>
	public static EvalResult Success(double value) => new EvalResult(value, null, null);

	/// <summary>错误结果。</summary>
	public static EvalResult Failure(string errorCode, string errorMessage) => new(null, errorCode, errorMessage);

	/// <summary>求值是否成功。</summary>
	public bool IsSuccess => ErrorCode == null;
}
