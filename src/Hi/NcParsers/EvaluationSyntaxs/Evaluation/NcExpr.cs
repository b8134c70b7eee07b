/*
 * Models a parsed NC expression as an immutable record tree of literals, plain and indexed
 * variable references, unary and binary operators, and named function calls.
 */
using System.Collections.Generic;

namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation;

public abstract record NcExpr;

public sealed record NcLiteralExpr(double Value) : NcExpr;

public sealed record NcVariableExpr(string Key) : NcExpr;

public sealed record NcIndirectVariableExpr(string Prefix, NcExpr Index) : NcExpr;

public sealed record NcUnaryExpr(NcUnaryOp Op, NcExpr Operand) : NcExpr;

public sealed record NcBinaryExpr(NcBinaryOp Op, NcExpr Left, NcExpr Right) : NcExpr;

public sealed record NcFunctionExpr(string Name, IReadOnlyList<NcExpr> Args) : NcExpr;
