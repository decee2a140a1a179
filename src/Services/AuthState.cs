namespace RalbeTec.Services;

/// <summary>
/// SignedOut comes first, so it is the default state.
/// </summary>
public enum AuthState
{
    SignedOut,
    SignedIn,
    TwoFactorPending,
    PinSetupRequired
}
