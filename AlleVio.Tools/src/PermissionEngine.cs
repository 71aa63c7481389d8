namespace AlleVio.Tools;

/// What a permission prompt shows the operator.
public sealed record ApprovalRequest(ToolCaller Caller, ToolDescriptor Tool, IReadOnlyDictionary<string, object?> Arguments, string CallId);

/// The engine's verdict on one call.
public sealed record PermissionDecision(bool Allowed, bool NeedsApproval, string? Reason)
{
    /// <summary>
    /// Allowed with no prompt; the null reason means nothing to show.
    /// </summary>
    public static PermissionDecision Allow { get; } = new(true, false, null);
    /// <summary>
    /// Allowed only after the operator confirms; Allowed is true but NeedsApproval gates it.
    /// </summary>
    public static PermissionDecision Approve { get; } = new(true, true, null);
    /// <summary>
    /// A denial never asks for approval and always carries a reason.
    /// </summary>
    public static PermissionDecision Deny(string reason) => new(false, false, reason);
}
