/*
 * Reduces an NcExpr tree to a single double by recursive evaluation, returning problems as failed
 * EvalResult values instead of throwing. Evaluate checks its arguments and hands off to
 * EvaluateNode, which dispatches on the node type. Operator and function nodes evaluate their
 * operands left to right and return the first failure unchanged. Variable values come from the
 * supplied IVariableLookup at each reference. Comparisons yield 1.0 or 0.0, trigonometric
 * functions work in degrees, and And, Or and Xor act bitwise after truncating their operands to
 * long.
 */
using System;
using System.Globalization;

namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation;

public sealed class NcExpressionEvaluator {
    /// <summary>
    /// These codes go into EvalResult.ErrorCode; VacantErrorCode covers both direct and indirect
    /// variable misses, and MathErrorCode also covers unknown operators and node types.
    /// </summary>
    public const string VacantErrorCode = "Variable--Vacant";
    public const string UnsupportedFunctionCode = "BuiltinFunction--Unsupported";
    public const string ArgumentMismatchCode = "BuiltinFunction--ArgumentMismatch";
    public const string MathErrorCode = "Arithmetic--MathError";

    /// <summary>
    /// Null arguments throw; evaluation problems further down come back as a failed EvalResult.
    /// </summary>
    public EvalResult Evaluate(NcExpr expr, IVariableLookup variables) {
        if (expr is null) throw new ArgumentNullException(nameof(expr));
        if (variables is null) throw new ArgumentNullException(nameof(variables));
        return this.EvaluateNode(expr, variables);
    }

    private EvalResult EvaluateNode(NcExpr node, IVariableLookup variables) {
        switch (node) {
            case NcLiteralExpr lit:
                return EvalResult.Success(lit.Value);

            case NcVariableExpr v:
                double? vv = variables.Get(v.Key);
                // A null from the lookup means the variable has no value and becomes a Vacant
                // failure naming the key.
                return vv.HasValue ? EvalResult.Success(vv.Value) : EvalResult.Failure(VacantErrorCode, "Variable not found: " + v.Key);

            case NcIndirectVariableExpr iv: {
                // The index is evaluated first, truncated toward zero and appended to Prefix, so
                // prefix "#" with an index of 3.7 reads key "#3", and an index of -2.9 reads
                // "#-2".
                EvalResult idxResult = this.EvaluateNode(iv.Index, variables);
                if (!idxResult.IsSuccess) return idxResult;
                int index = (int)Math.Truncate(idxResult.Value!.Value);
                string key = iv.Prefix + index.ToString(CultureInfo.InvariantCulture);
                double? iVal = variables.Get(key);
                return iVal.HasValue ? EvalResult.Success(iVal.Value) : EvalResult.Failure(VacantErrorCode, "Variable not found: " + key);
            }

            case NcUnaryExpr u: {
                EvalResult r = this.EvaluateNode(u.Operand, variables);
                if (!r.IsSuccess) return r;
                // Only Minus changes the value; any other unary operator returns the operand as it
                // is.
                double res = u.Op == NcUnaryOp.Minus ? -r.Value!.Value : r.Value!.Value;
                return EvalResult.Success(res);
            }

            case NcBinaryExpr b: {
                // The left side is evaluated before the right, and a left failure returns without
                // evaluating the right, so the reported error is the leftmost one.
                EvalResult lResult = this.EvaluateNode(b.Left, variables);
                if (!lResult.IsSuccess) return lResult;
                EvalResult rResult = this.EvaluateNode(b.Right, variables);
                if (!rResult.IsSuccess) return rResult;

                double l = lResult.Value!.Value;
                double r = rResult.Value!.Value;
                switch (b.Op) {
                    case NcBinaryOp.Add: return EvalResult.Success(l + r);
                    case NcBinaryOp.Subtract: return EvalResult.Success(l - r);
                    case NcBinaryOp.Multiply: return EvalResult.Success(l * r);
                    case NcBinaryOp.Divide:
                        // Only an exact zero divisor is rejected; a very small non-zero divisor
                        // still divides and can give infinity.
                        return r == 0.0 ? EvalResult.Failure(MathErrorCode, "Divide by zero") : EvalResult.Success(l / r);
                    case NcBinaryOp.Mod: {
                        if (r == 0.0) return EvalResult.Failure(MathErrorCode, "Mod by zero");
                        // The quotient is truncated, so the remainder keeps the dividend's sign:
                        // -7 Mod 3 is -7 - (-2)*3 = -1, and 7 Mod -3 is 7 - (-2)*(-3) = 1.
                        return EvalResult.Success(l - Math.Truncate(l / r) * r);
                    }
                    // Comparisons use exact floating equality, so a NaN operand makes every
                    // comparison except Ne give 0.0.
                    case NcBinaryOp.Eq: return EvalResult.Success(l == r ? 1.0 : 0.0);
                    case NcBinaryOp.Ne: return EvalResult.Success(l != r ? 1.0 : 0.0);
                    case NcBinaryOp.Gt: return EvalResult.Success(l > r ? 1.0 : 0.0);
                    case NcBinaryOp.Ge: return EvalResult.Success(l >= r ? 1.0 : 0.0);
                    case NcBinaryOp.Lt: return EvalResult.Success(l < r ? 1.0 : 0.0);
                    case NcBinaryOp.Le: return EvalResult.Success(l <= r ? 1.0 : 0.0);
                    case NcBinaryOp.And:
                    case NcBinaryOp.Or:
                    case NcBinaryOp.Xor:
                        // These are bitwise on truncated integers, not logical: 6 And 3 gives 2,
                        // and 5.9 Or 2 gives 5 | 2 = 7.
                        return EvaluateBitwise(b.Op, l, r);
                    default:
                        return EvalResult.Failure(MathErrorCode, "Unknown binary operator: " + b.Op);
                }
            }

            case NcFunctionExpr f: {
                return this.EvaluateFunction(f, variables);
            }

            default:
                return EvalResult.Failure(MathErrorCode, "Unknown expression type: " + node.GetType().Name);
        }
    }

    private EvalResult EvaluateFunction(NcFunctionExpr f, IVariableLookup variables) {
        // 引数評価
        double[] args = new double[f.Args.Count];
        // All arguments are evaluated before the name is checked, so an argument failure is
        // reported even for an unsupported function, and arity is checked against the evaluated
        // count.
        for (int i = 0; i < f.Args.Count; i++) {
            EvalResult argResult = this.EvaluateNode(f.Args[i], variables);
            if (!argResult.IsSuccess) return argResult;
            args[i] = argResult.Value!.Value;
        }

        // Names match case-insensitively, while the unsupported-function message keeps the
        // original spelling.
        string name = f.Name.ToUpperInvariant();
        switch (name) {
            case "SIN":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                // The argument is in degrees and is converted to radians, so SIN(30) gives about
                // 0.5.
                return EvalResult.Success(Math.Sin(args[0] * (Math.PI / 180)));
            case "COS":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                return EvalResult.Success(Math.Cos(args[0] * (Math.PI / 180)));
            case "TAN":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                return EvalResult.Success(Math.Tan(args[0] * (Math.PI / 180)));
            case "ASIN":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                // The argument must lie in [-1, 1], and the result is in degrees, so ASIN(1) gives
                // 90.
                if (args[0] < -1 || args[0] > 1) return EvalResult.Failure(MathErrorCode, "Asin domain: " + args[0]);
                return EvalResult.Success(Math.Asin(args[0]) * (180 / Math.PI));
            case "ACOS":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                if (args[0] < -1 || args[0] > 1) return EvalResult.Failure(MathErrorCode, "Acos domain: " + args[0]);
                return EvalResult.Success(Math.Acos(args[0]) * (180 / Math.PI));
            case "ATAN":
                // With two arguments, the first acts as y and the second as x, which keeps the
                // quadrant: ATAN(1, -1) gives 135, while ATAN(-1) gives -45.
                if (args.Length == 1) return EvalResult.Success(Math.Atan(args[0]) * (180 / Math.PI));
                else if (args.Length == 2) return EvalResult.Success(Math.Atan2(args[0], args[1]) * (180 / Math.PI));
                return EvalResult.Failure(ArgumentMismatchCode, "ATAN expected 1 or 2 arguments, got " + args.Length);
            case "SQRT":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                if (args[0] < 0) return EvalResult.Failure(MathErrorCode, "SQRT domain: " + args[0]);
                return EvalResult.Success(Math.Sqrt(args[0]));
            case "ABS":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                return EvalResult.Success(Math.Abs(args[0]));
            case "ROUND":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                // Halves round away from zero instead of to even: 2.5 gives 3 and -2.5 gives -3.
                return EvalResult.Success(Math.Round(args[0], MidpointRounding.AwayFromZero));
            case "TRUNC":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                // 0 方向切り捨て
                return EvalResult.Success(Math.Truncate(args[0]));
            case "CEIL":
                // For example, 1.2 gives 2 and -1.2 gives -2, where Math.Ceiling alone would give
                // -1.
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                // 0 から離れる方向へ切り上げ
                return EvalResult.Success(args[0] >= 0 ? Math.Ceiling(args[0]) : Math.Floor(args[0]));
            case "LN":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                // Zero is rejected along with negative values, because the logarithm is undefined
                // there.
                if (args[0] <= 0) return EvalResult.Failure(MathErrorCode, "LN domain: " + args[0]);
                // 自然対数 ln。EXP の逆関数
                return EvalResult.Success(Math.Log(args[0]));
            case "EXP":
                if (args.Length != 1) return g_fail(name, 1, args.Length);
                // 指数関数 e^x。LN の逆関数
                return EvalResult.Success(Math.Exp(args[0]));
            case "POW":
                // No domain check is made, so whatever Math.Pow returns, including NaN or
                // infinity, comes back as a success.
                if (args.Length != 2) return g_fail(name, 2, args.Length);
                // 累乗 x^y
                return EvalResult.Success(Math.Pow(args[0], args[1]));
            default:
                return EvalResult.Failure(UnsupportedFunctionCode, "Function not supported: " + f.Name);
        }
    }

    /// <summary>
    /// Builds the arity failure shared by the fixed-arity functions; ATAN builds its own message
    /// because it accepts two counts.
    /// </summary>
    private static EvalResult g_fail(string name, int expected, int got)
        => EvalResult.Failure(ArgumentMismatchCode, name + " expected " + expected + " arguments, got " + got);

    /// <summary>
    /// Each operand is range-checked separately, left first. The long result goes back as a double,
    /// so magnitudes above 2^53 lose low bits.
    /// </summary>
    private static EvalResult EvaluateBitwise(NcBinaryOp op, double l, double r) {
        if (!TryToLongInvariant(l, out long lL)) return EvalResult.Failure(MathErrorCode, op + " left operand out of range for long: " + l);
        if (!TryToLongInvariant(r, out long rL)) return EvalResult.Failure(MathErrorCode, op + " right operand out of range for long: " + r);
        long res = op switch {
            NcBinaryOp.And => lL & rL,
            NcBinaryOp.Or => lL | rL,
            NcBinaryOp.Xor => lL ^ rL,
            _ => 0
        };
        return EvalResult.Success(res);
    }

    private static bool TryToLongInvariant(double value, out long result) {
        // NaN and infinities have no integer value and are rejected before truncation.
        if (double.IsNaN(value) || double.IsInfinity(value)) {
            result = 0L;
            return false;
        }
        double truncated = Math.Truncate(value);
        // (double)long.MaxValue rounds up to 2^63, and adding 1.0 leaves it at 2^63, so the >=
        // test excludes exactly 2^63 and above; long.MinValue, -2^63, is exactly representable and
        // accepted.
        if (truncated >= (double)long.MaxValue + 1.0 || truncated < (double)long.MinValue) {
            result = 0L;
            return false;
        }
        // After the range check, the cast only drops the fraction toward zero: 3.9 gives 3 and
        // -3.9 gives -3.
        result = (long)truncated;
        return true;
    }
}
