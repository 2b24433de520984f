/*
 * Four kinds of ADB failure, held as a plain enum.
 */
namespace CleanShieldTV;

internal enum AdbFailure
{
    /// <summary>
    /// Value zero, so default(AdbFailure) reads as Unreachable.
    /// </summary>
    Unreachable,
    NeedsApproval,
    NotApproved,
    Protocol,
}
