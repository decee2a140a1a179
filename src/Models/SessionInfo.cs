namespace RalbeTec.Models;

/// <summary>
/// The signed-in user, stored as JSON. SignedInAt is the sign-in time in Unix milliseconds.
/// </summary>
public sealed record SessionInfo(
    string Username,
    string TeacherName,
    bool Remember,
    bool TwoFactorPending,
    long SignedInAt,
    bool IsOffline);
