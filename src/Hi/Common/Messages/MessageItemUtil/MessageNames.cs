namespace Hi.Common.Messages.MessageItemUtil;

/// <summary>
/// Message names; name-derived placeholders.
/// </summary>
public static class MessageNames
{
    public const string CyclePcBBase = nameof(CyclePcBBase);
    public const string FunctionBase = nameof(FunctionBase);
}
