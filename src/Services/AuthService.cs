/*
 * Keeps sign-in state for a tenant-specific backend. The chosen tenant fixes the API base URL, and
 * the session record is held in memory and saved as JSON in the "settings" bucket so
 * InitializeAsync can restore it at startup. Online login posts credentials, then moves to
 * two-factor, PIN setup or signed-in, depending on the server's redirect and the offline-user
 * repository. Offline login builds a session from a stored profile with no request. Each method
 * that changes CurrentState raises AuthStateChanged afterwards, and SignOutAsync clears the stored
 * session and cookies but keeps the tenant.
 */
using System.Text.Json;
using RalbeTec.Models;

namespace RalbeTec.Services;

public sealed class AuthService
{
    /// <summary>
    /// The tenant record and the session record share this one bucket under separate keys.
    /// </summary>
    private const string SessionBucket = "settings";
    private const string TenantKey = "tenant";
    private const string SessionKey = "session";
    private readonly KeyValueRepository _kv;
    private readonly CaltevikApiClient _api;
    private readonly AppConfigurationService _configuration;
    private readonly CookieStore _cookieStore;
    private readonly OfflineUserRepository _offlineUsers;
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private SessionInfo? _currentSession;
    private TenantInfo? _currentTenant;
    /// <summary>
    /// Starts at MinValue, so the first unforced ping is never throttled.
    /// </summary>
    private DateTimeOffset _lastPing = DateTimeOffset.MinValue;

    public event EventHandler? AuthStateChanged;

    public AuthService(KeyValueRepository kv, CaltevikApiClient api, AppConfigurationService configuration, CookieStore cookieStore, OfflineUserRepository offlineUsers)
    {
        _kv = kv;
        _api = api;
        _configuration = configuration;
        _cookieStore = cookieStore;
        _offlineUsers = offlineUsers;
    }

    public bool IsReady { get; private set; }
    public AuthState CurrentState { get; private set; }
    public SessionInfo? CurrentSession => _currentSession;
    public TenantInfo? CurrentTenant => _currentTenant;
    /// <summary>
    /// Empty when either tenant or session is missing; otherwise the same lowercased key form that
    /// the offline-user repository is keyed by.
    /// </summary>
    public string CurrentUserKey => (_currentTenant is not null && _currentSession is not null)
        ? BuildUserKey(_currentTenant.Domain, _currentSession.Username)
        : string.Empty;

    /// <summary>
    /// Both parts are lowercased so the key is case-insensitive, e.g. "Alpha.Edu" and "JDoe" give
    /// "alpha.edu:jdoe".
    /// </summary>
    public static string BuildUserKey(string tenantDomain, string username) =>
        $"{tenantDomain.ToLowerInvariant()}:{username.ToLowerInvariant()}";

    /// <summary>
    /// The tenant is restored first so the base URL and its cookies are in place before the session
    /// is judged and pinged.
    /// </summary>
    public async Task InitializeAsync()
    {
        AppPaths.EnsureCreated();

        var tenantRaw = await _kv.GetAsync(SessionBucket, TenantKey);
        // Malformed tenant JSON is swallowed; the tenant stays null while a stored session may
        // still be restored below.
        if (!string.IsNullOrWhiteSpace(tenantRaw))
        {
            try
            {
                var tenant = JsonSerializer.Deserialize<TenantInfo>(tenantRaw);
                if (tenant is not null)
                {
                    _currentTenant = tenant;
                    var baseUrl = CaltevikUrls.GetBaseUrlForTenant(tenant.Domain);
                    CaltevikUrls.SetBaseUrlOverride(baseUrl);
                    _api.SetBaseUrl(baseUrl);
                    await _api.LoadCookiesAsync();
                }
            }
            catch
            {
                // ignore malformed tenant state
            }
        }

        var sessionRaw = await _kv.GetAsync(SessionBucket, SessionKey);
        if (!string.IsNullOrWhiteSpace(sessionRaw))
        {
            try
            {
                _currentSession = JsonSerializer.Deserialize<SessionInfo>(sessionRaw);
                // A session saved mid-challenge comes back as pending rather than signed in.
                if (_currentSession?.TwoFactorPending == true)
                {
                    CurrentState = AuthState.TwoFactorPending;
                }
                else if (_currentSession is not null)
                {
                    // Offline sessions are not carried across restarts; the user has to choose
                    // offline login again.
                    if (_currentSession.IsOffline)
                    {
                        _currentSession = null;
                        CurrentState = AuthState.SignedOut;
                    }
                    else
                    {
                        CurrentState = AuthState.SignedIn;
                    }
                }
            }
            catch
            {
                // Corrupt session JSON is treated as signed out.
                _currentSession = null;
                CurrentState = AuthState.SignedOut;
            }
        }

        // Readiness is announced before the network ping, so listeners are not held up by it.
        IsReady = true;
        RaiseChanged();

        // The forced ping checks the restored online session right away; a 401 or 423 reply signs
        // it out.
        if (_currentSession is not null && !_currentSession.TwoFactorPending && !_currentSession.IsOffline)
        {
            await PingIfNeededAsync(force: true);
        }
    }

    /// <summary>
    /// Null clears the URL override and the stored tenant but leaves session and cookies alone; no
    /// AuthStateChanged is raised either way.
    /// </summary>
    public async Task SetTenantAsync(TenantInfo? tenant)
    {
        _currentTenant = tenant;
        if (tenant is null)
        {
            CaltevikUrls.SetBaseUrlOverride(null);
            _api.SetBaseUrl(null);
            await _kv.RemoveAsync(SessionBucket, TenantKey);
            return;
        }

        var baseUrl = CaltevikUrls.GetBaseUrlForTenant(tenant.Domain);
        CaltevikUrls.SetBaseUrlOverride(baseUrl);
        _api.SetBaseUrl(baseUrl);
        await _kv.SetAsync(SessionBucket, TenantKey, JsonSerializer.Serialize(tenant));
        await _api.LoadCookiesAsync();
    }

    public async Task<SessionInfo> LoginAsync(string identifier, string password, bool remember)
    {
        if (_currentTenant is null)
        {
            throw new InvalidOperationException("Please select your school first.");
        }

        // The base URL is re-derived from the tenant domain on each login, and a blank result is
        // rejected before any request.
        var baseUrl = CaltevikUrls.GetBaseUrlForTenant(_currentTenant.Domain);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("Selected tenant domain is invalid.");
        }

        CaltevikUrls.SetBaseUrlOverride(baseUrl);
        _api.SetBaseUrl(baseUrl);

        if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Please enter both email/username and password.");
        }

        // The identifier is trimmed but the password is sent exactly as typed.
        var response = await _api.PostJsonAsync(
            "/auth-signin/api.php",
            new { identifier = identifier.Trim(), password, remember },
            new Dictionary<string, string?> { ["action"] = "login" });

        var root = response.RootElement;
        // A missing or false "ok" fails the login, using the server's "error" text or "Login
        // failed" as the message.
        if (!root.TryGetProperty("ok", out var okElement) || !okElement.GetBoolean())
        {
            var message = root.TryGetProperty("error", out var err) ? err.GetString() : "Login failed";
            throw new InvalidOperationException(message ?? "Login failed");
        }

        var redirect = root.TryGetProperty("redirect", out var redirectElement) ? redirectElement.GetString() ?? string.Empty : string.Empty;
        // Two-factor is detected only from a redirect containing "auth-verify-code", in any case;
        // no redirect means not pending.
        var pending = redirect.Contains("auth-verify-code", StringComparison.OrdinalIgnoreCase);

        var teacherName = DeriveTeacherName(identifier);
        var session = new SessionInfo(
            identifier.Trim(),
            teacherName,
            remember,
            pending,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsOffline: false);

        // Session and cookies are saved before branching, so a pending challenge survives a
        // restart.
        _currentSession = session;
        await _kv.SetAsync(SessionBucket, SessionKey, JsonSerializer.Serialize(session));
        await _api.SaveCookiesAsync();

        if (pending)
        {
            CurrentState = AuthState.TwoFactorPending;
            RaiseChanged();
            return session;
        }

        // The offline profile is written only once fully signed in; a pending login defers this to
        // CompleteTwoFactorAsync.
        var userKey = BuildUserKey(_currentTenant.Domain, identifier.Trim());
        await _offlineUsers.UpsertProfileAsync(userKey, _currentTenant, teacherName, identifier.Trim());
        var hasPin = await _offlineUsers.HasPinAsync(userKey);
        var pinSkipped = await _offlineUsers.IsPinSetupSkippedAsync(userKey);

        // PIN setup is demanded only when the user has neither a PIN nor a recorded skip.
        if (!hasPin && !pinSkipped)
        {
            CurrentState = AuthState.PinSetupRequired;
            RaiseChanged();
            return session;
        }

        CurrentState = AuthState.SignedIn;
        RaiseChanged();
        return session;
    }

    /// <summary>
    /// Only flips the state; it checks nothing and writes nothing to the repositories.
    /// </summary>
    public async Task CompletePinSetupAsync()
    {
        CurrentState = AuthState.SignedIn;
        await Task.CompletedTask;
        RaiseChanged();
    }

    /// <summary>
    /// Does nothing unless a challenge is pending; the cleared flag is saved so a restart restores
    /// SignedIn.
    /// </summary>
    public async Task CompleteTwoFactorAsync()
    {
        if (_currentSession is null || !_currentSession.TwoFactorPending)
        {
            return;
        }

        _currentSession = _currentSession with { TwoFactorPending = false };
        CurrentState = AuthState.SignedIn;
        await _kv.SetAsync(SessionBucket, SessionKey, JsonSerializer.Serialize(_currentSession));

        // Without a tenant the profile and PIN checks are skipped and the state stays SignedIn.
        if (_currentTenant is not null)
        {
            var userKey = BuildUserKey(_currentTenant.Domain, _currentSession.Username);
            await _offlineUsers.UpsertProfileAsync(userKey, _currentTenant, _currentSession.TeacherName, _currentSession.Username);
            var hasPin = await _offlineUsers.HasPinAsync(userKey);
            var pinSkipped = await _offlineUsers.IsPinSetupSkippedAsync(userKey);
            if (!hasPin && !pinSkipped)
            {
                CurrentState = AuthState.PinSetupRequired;
                RaiseChanged();
                return;
            }
        }

        RaiseChanged();
    }

    public async Task VerifyTwoFactorAsync(string otp)
    {
        if (_currentSession is null || !_currentSession.TwoFactorPending)
        {
            throw new InvalidOperationException("No two-factor challenge is pending.");
        }

        // The server must accept the code before local state is completed.
        var response = await _api.PostJsonAsync(
            "/auth-verify-code/index.php",
            new { otp },
            new Dictionary<string, string?> { ["action"] = "verify" });

        var root = response.RootElement;
        if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            var message = root.TryGetProperty("error", out var errorEl) ? errorEl.GetString() : "Verification failed";
            throw new InvalidOperationException(message ?? "Verification failed");
        }

        await CompleteTwoFactorAsync();
    }

    public async Task ResendTwoFactorAsync()
    {
        var response = await _api.PostJsonAsync(
            "/auth-verify-code/index.php",
            null,
            new Dictionary<string, string?> { ["action"] = "resend" });

        var root = response.RootElement;
        if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            var message = root.TryGetProperty("error", out var errorEl) ? errorEl.GetString() : "Unable to resend code";
            throw new InvalidOperationException(message ?? "Unable to resend code");
        }
    }

    public async Task CancelTwoFactorAsync()
    {
        try
        {
            // Failure here still leads to the local sign-out below.
            await _api.GetAsync("/auth-verify-code/index.php", new Dictionary<string, string?> { ["action"] = "cancel" });
        }
        catch
        {
            // Always clear local state even if cancel cannot reach backend.
        }

        await SignOutAsync();
    }

    /// <summary>
    /// Makes no request; the tenant is saved but the session lives only in memory.
    /// </summary>
    public async Task LoginOfflineAsync(OfflineUser user)
    {
        var tenant = user.Tenant ?? throw new InvalidOperationException("Offline user profile is corrupted (missing tenant).");

        _currentTenant = tenant;
        var baseUrl = CaltevikUrls.GetBaseUrlForTenant(tenant.Domain);
        CaltevikUrls.SetBaseUrlOverride(baseUrl);
        _api.SetBaseUrl(baseUrl);
        await _kv.SetAsync(SessionBucket, TenantKey, JsonSerializer.Serialize(tenant));

        var session = new SessionInfo(
            user.Username,
            user.DisplayName,
            Remember: true,
            TwoFactorPending: false,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsOffline: true);

        _currentSession = session;
        CurrentState = AuthState.SignedIn;

        await _offlineUsers.UpdateLastLoginAsync(user.UserKey);
        RaiseChanged();
    }

    /// <summary>
    /// The logout request is sent only for online sessions; the stored session and cookie file are
    /// cleared in every case.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (_currentSession is not null && !_currentSession.IsOffline)
        {
            try
            {
                await _api.GetAsync("/auth-signin/index.php", new Dictionary<string, string?> { ["action"] = "logout" });
            }
            catch
            {
                // Ignore network errors during logout.
            }
        }

        _currentSession = null;
        CurrentState = AuthState.SignedOut;

        await _kv.RemoveAsync(SessionBucket, SessionKey);
        await _api.ClearCookiesAsync();
        RaiseChanged();
    }

    /// <summary>
    /// Runs only for an online, fully signed-in session, at most once a minute unless forced.
    /// </summary>
    public async Task PingIfNeededAsync(bool force = false)
    {
        if (_currentSession is null || _currentSession.TwoFactorPending || _currentSession.IsOffline)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // E.g. last success at 10:00:30 and a call at 10:01:10 gives 40 seconds, under one minute,
        // so it returns.
        if (!force && now - _lastPing < TimeSpan.FromMinutes(1))
        {
            return;
        }

        try
        {
            var response = await _api.GetAsync("/includes/library/session.php", new Dictionary<string, string?> { ["action"] = "ping" });
            var root = response.RootElement;
            // Status comes from a numeric "_httpStatus" property, defaulting to 200 when absent.
            var status = root.TryGetProperty("_httpStatus", out var statusEl) && statusEl.TryGetInt32(out var parsedStatus)
                ? parsedStatus
                : 200;

            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            // 401 or 423 signs out whatever "ok" says.
            var unauthorized = status is 401 or 423;
            if (unauthorized)
            {
                await SignOutAsync();
                return;
            }

            // The body's "status" field is consulted only when "ok" is not true.
            if (!ok && root.TryGetProperty("status", out var statusAlt))
            {
                var statusCode = statusAlt.GetInt32();
                if (statusCode is 401 or 423)
                {
                    await SignOutAsync();
                    return;
                }
            }

            if (ok)
            {
                // Only a successful ping advances the throttle, so a failed one is retried on the
                // next call.
                _lastPing = now;
            }
        }
        catch
        {
            // Ignore ping failures.
        }
    }

    private static string DeriveTeacherName(string username)
    {
        var cleaned = username.Trim().Split('@')[0].Replace('.', ' ').Replace('_', ' ').Replace('-', ' ').Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "Teacher" : cleaned;
    }

    private void RaiseChanged() => AuthStateChanged?.Invoke(this, EventArgs.Empty);
}
