namespace Retheme.Core;

/// <summary>
/// Typed outcome of a manual progression command: success, or the single
/// blocker the player asked about.
/// </summary>
public readonly struct CommandResult
{
    public bool Ok { get; }
    public Failure Reason { get; }

    /// <summary>
    /// The constructor is private, so results come only from Success, which always carries
    /// Failure.None, or from Fail.
    /// </summary>
    private CommandResult(bool ok, Failure reason) { Ok = ok; Reason = reason; }

    public static CommandResult Success() => new(true, Failure.None);
    public static CommandResult Fail(Failure reason) => new(false, reason);
}
