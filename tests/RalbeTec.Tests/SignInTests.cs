/*
 * Walks the sign-in flow end to end against a test server that TestApp starts. It covers choosing
 * a school, password sign-in and its errors, the emailed six-digit code, the offline PIN, offline
 * sign-in, session pings and sign-out. Each test starts a fresh TestApp inside UiThread.Run and
 * runs view-model commands through UiThread.Current.ExecuteAsync. It then checks AuthService
 * state, the session stored under settings/session and the cookie jar. Restart builds services
 * over the same stored data, which is how persistence across launches is checked.
 */
using System.Net;
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Tests.Support;

namespace RalbeTec.Tests;

public class SignInTests
{
    [Fact]
    public Task ChoosingASchoolPointsTheClientAtItsServerAndIsKept() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.Services.InitializeAsync();
        var login = app.Services.LoginVm;
        // The school picked during InitializeAsync is kept so it can be set back after clearing.
        var school = login.SelectedTenant!;

        login.SelectedTenant = null;
        // The selection reaches AuthService asynchronously, so the test waits for it instead of
        // asserting at once.
        await UiThread.Until(() => app.Services.Auth.CurrentTenant is null);
        // With no school there is no base URL, and the login command refuses with a prompt to pick
        // one.
        Assert.Null(CaltevikUrls.CurrentBaseUrl);
        await UiThread.Current.ExecuteAsync(login.LoginCommand);
        Assert.Equal("Please select your school first.", login.ErrorMessage);

        login.SelectedTenant = school;
        await UiThread.Until(() => app.Services.Auth.CurrentTenant == school);
        Assert.Equal(app.SchoolBaseUrl, CaltevikUrls.CurrentBaseUrl);
        // A new service set from Restart must read the same tenant back from storage when its
        // AuthService initializes.
        var restarted = app.Restart();
        await restarted.Auth.InitializeAsync();
        Assert.Equal(school, restarted.Auth.CurrentTenant);
    });

    [Fact]
    public Task SignInReportsErrorsThenAsksForAPin() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        // An empty password gets its own client-side message, distinct from the wrong-password
        // message the server answer produces below.
        await app.SignInAsync(password: "");
        Assert.Equal("Please enter both email/username and password.", app.Services.LoginVm.ErrorMessage);

        app.Services.LoginVm.Password = "wrong";
        await UiThread.Current.ExecuteAsync(app.Services.LoginVm.LoginCommand);
        Assert.Equal("Invalid email/username or password.", app.Services.LoginVm.ErrorMessage);
        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);

        app.Services.LoginVm.Password = TestApp.TeacherPassword;
        await UiThread.Current.ExecuteAsync(app.Services.LoginVm.LoginCommand);
        Assert.Null(app.Services.LoginVm.ErrorMessage);
        // The correct password on an account without a PIN stops at PinSetupRequired rather than
        // SignedIn.
        Assert.Equal(AuthState.PinSetupRequired, app.Services.Auth.CurrentState);
        Assert.Equal("amina okello", app.Services.Auth.CurrentSession!.TeacherName);
        // The offline user record is looked up by the key BuildUserKey makes from domain and
        // username, so the account was saved for offline use.
        Assert.True(await app.Services.OfflineUsers.ExistsAsync(AuthService.BuildUserKey(app.Domain, TestApp.Teacher)));
    });

    [Fact]
    public Task EmailedCodeIsCheckedResentAndVerified() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync(TestApp.TwoFactorTeacher, TestApp.TwoFactorPassword);
        Assert.Equal(AuthState.TwoFactorPending, app.Services.Auth.CurrentState);
        var verify = app.Services.VerifyCodeVm;
        // LastMailedCode is whatever the test server last mailed; it can change on resend, which
        // the steps below rely on.
        var firstCode = app.LastMailedCode;

        // Five digits fail the length check before any server check.
        verify.OtpCode = "12345";
        await UiThread.Current.ExecuteAsync(verify.VerifyCommand);
        Assert.Equal("Please enter the 6-digit verification code.", verify.ErrorMessage);

        verify.OtpCode = firstCode;
        await UiThread.Current.ExecuteAsync(verify.ResendCommand);
        Assert.Equal("A new verification code has been sent to your email.", verify.InfoMessage);
        // Resend clears the entered code, so the old code must be typed again.
        Assert.Equal(string.Empty, verify.OtpCode);
        // If the resend mailed the same code again, 000000 is used instead, so a code other than
        // the current one is submitted.
        verify.OtpCode = firstCode == app.LastMailedCode ? "000000" : firstCode;
        await UiThread.Current.ExecuteAsync(verify.VerifyCommand);
        Assert.Equal("The verification code is incorrect.", verify.ErrorMessage);

        // Surrounding spaces show that the entry is trimmed before it is checked.
        verify.OtpCode = $" {app.LastMailedCode} ";
        await UiThread.Current.ExecuteAsync(verify.VerifyCommand);
        Assert.Null(verify.ErrorMessage);
        Assert.Equal(AuthState.PinSetupRequired, app.Services.Auth.CurrentState);
        Assert.False(app.Services.Auth.CurrentSession!.TwoFactorPending);
    });

    [Fact]
    public Task CancellingTheCodeSignsOut() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync(TestApp.TwoFactorTeacher, TestApp.TwoFactorPassword);

        // Cancelling at the code step clears the stored session, so a restart does not resume the
        // half-finished sign-in.
        await UiThread.Current.ExecuteAsync(app.Services.VerifyCodeVm.CancelCommand);

        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);
        Assert.Null(await app.Services.KeyValue.GetAsync("settings", "session"));
        await app.Restart().InitializeAsync();
        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);
    });

    [Fact]
    public Task PinMustBeFourOrMoreMatchingDigitsBeforeItIsSet() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync();
        var setup = app.Services.OfflinePinSetupVm;

        // Each row breaks one rule: three digits are too short, a letter is not a digit, and the
        // two entries differ.
        foreach (var (pin, confirm, error) in new[]
        {
            ("123", "123", "PIN must be at least 4 digits."),
            ("12a4", "12a4", "PIN must contain digits only."),
            ("2468", "2469", "PINs do not match."),
        })
        {
            (setup.Pin, setup.ConfirmPin) = (pin, confirm);
            await UiThread.Current.ExecuteAsync(setup.SetPinCommand);
            Assert.Equal(error, setup.ErrorMessage);
            Assert.Equal(AuthState.PinSetupRequired, app.Services.Auth.CurrentState);
        }

        (setup.Pin, setup.ConfirmPin) = ("2468", "2468");
        await UiThread.Current.ExecuteAsync(setup.SetPinCommand);
        Assert.Null(setup.ErrorMessage);
        Assert.Equal(AuthState.SignedIn, app.Services.Auth.CurrentState);
        // VerifyPinAsync under the current user key confirms the PIN was stored for offline
        // sign-in.
        Assert.True(await app.Services.OfflineUsers.VerifyPinAsync(app.Services.Auth.CurrentUserKey, "2468"));
    });

    [Fact]
    public Task SkippedPinIsNotAskedForAgainAndLeavesNoOfflineAccess() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync();
        await UiThread.Current.ExecuteAsync(app.Services.OfflinePinSetupVm.SkipCommand);
        Assert.Equal(AuthState.SignedIn, app.Services.Auth.CurrentState);

        await UiThread.Current.ExecuteAsync(app.Services.SettingsVm.LogoutCommand);
        // After logout the fields are still filled, so LoginCommand signs straight back in; the
        // earlier skip is remembered and no PIN step returns.
        await UiThread.Current.ExecuteAsync(app.Services.LoginVm.LoginCommand);
        Assert.Equal(AuthState.SignedIn, app.Services.Auth.CurrentState);

        // The account is listed for offline sign-in, but with no stored PIN any entry is refused
        // with a pointer to online login.
        var offline = app.Services.OfflineLoginVm;
        await offline.LoadUsersAsync();
        offline.Pin = "2468";
        await UiThread.Current.ExecuteAsync(offline.LoginCommand);
        Assert.Equal("Offline access is not set up for this account. Please log in online to create an offline PIN.", offline.ErrorMessage);
    });

    [Fact]
    public Task OfflineSignInNeedsTheRightPinAndCanGoBackOnline() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync();
        var setup = app.Services.OfflinePinSetupVm;
        (setup.Pin, setup.ConfirmPin) = ("2468", "2468");
        await UiThread.Current.ExecuteAsync(setup.SetPinCommand);
        await UiThread.Current.ExecuteAsync(app.Services.SettingsVm.LogoutCommand);
        // Tenants are loaded before WorkOfflineCommand is checked, which is expected to be
        // available once an offline PIN exists.
        await app.Services.LoginVm.LoadTenantsAsync();
        Assert.True(app.Services.LoginVm.WorkOfflineCommand.CanExecute(null));

        var offline = app.Services.OfflineLoginVm;
        await offline.LoadUsersAsync();
        // The teacher is the one offline user created here, so it is selected by default.
        Assert.Equal(TestApp.Teacher, offline.SelectedUser!.Username);
        offline.Pin = "1357";
        await UiThread.Current.ExecuteAsync(offline.LoginCommand);
        Assert.Equal("Incorrect PIN. Please try again.", offline.ErrorMessage);
        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);

        offline.Pin = "2468";
        await UiThread.Current.ExecuteAsync(offline.LoginCommand);
        Assert.Equal(AuthState.SignedIn, app.Services.Auth.CurrentState);
        // IsOffline marks a session opened by PIN rather than by the server.
        Assert.True(app.Services.Auth.CurrentSession!.IsOffline);

        // Going online from an offline session signs out, so the user goes back through password
        // login.
        await UiThread.Current.ExecuteAsync(offline.LoginOnlineCommand);
        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);
    });

    [Fact]
    public Task PingKeepsALiveSessionAndSignsOutWhenTheServerAnswers401() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInSkippingPinAsync();

        await app.Services.Auth.PingIfNeededAsync();
        Assert.Equal(AuthState.SignedIn, app.Services.Auth.CurrentState);

        // With every cookie expired, an unforced ping right after the last one is expected to be
        // skipped as not yet needed, so the state stays SignedIn.
        foreach (Cookie cookie in app.Services.Api.Cookies.GetAllCookies()) cookie.Expired = true;
        await app.Services.Auth.PingIfNeededAsync();
        Assert.Equal(AuthState.SignedIn, app.Services.Auth.CurrentState);

        // force: true sends the ping anyway; the server answers 401, and the client signs out and
        // deletes the stored session.
        await app.Services.Auth.PingIfNeededAsync(force: true);
        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);
        Assert.Null(await app.Services.KeyValue.GetAsync("settings", "session"));
    });

    [Fact]
    public Task SignOutEndsTheSessionOnBothSides() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInSkippingPinAsync(remember: true);
        // The session cookie value is read before logout so it can be replayed below.
        var token = app.Services.Api.Cookies.GetCookies(new Uri(app.SchoolBaseUrl))["CALTEVIKSESSID"]!.Value;

        await UiThread.Current.ExecuteAsync(app.Services.SettingsVm.LogoutCommand);

        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);
        Assert.Null(app.Services.Auth.CurrentSession);
        Assert.Null(await app.Services.KeyValue.GetAsync("settings", "session"));
        // remember: true wrote cookie files to disk, and logout must leave that directory empty.
        Assert.Empty(Directory.GetFiles(AppPaths.CookieDirectory));
        // A separate HttpClient sends the old cookie by hand to show the server ended the session
        // too.
        using var stale = new HttpClient();
        stale.DefaultRequestHeaders.Add("Cookie", "CALTEVIKSESSID=" + token);
        var ping = await stale.GetAsync(app.SchoolBaseUrl + "/includes/library/session.php?action=ping");
        Assert.Equal(HttpStatusCode.Unauthorized, ping.StatusCode);

        // Signed out with the server out of reach, the session cookie still leaves the client.
        await UiThread.Current.ExecuteAsync(app.Services.LoginVm.LoginCommand);
        // With the server stopped the logout request cannot reach it, yet the cookie must still be
        // cleared from the client jar.
        await app.StopServerAsync();
        await UiThread.Current.ExecuteAsync(app.Services.SettingsVm.LogoutCommand);
        Assert.Empty(app.Services.Api.Cookies.GetCookies(new Uri(app.SchoolBaseUrl)));
    });

    [Fact]
    public Task CookiesAreSavedPerServerAndRestoreTheSession() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInSkippingPinAsync(remember: true);
        // The second server runs on another host, so the two schools' cookies are kept under
        // different base URLs.
        var otherDomain = new Uri(await app.StartOtherServerAsync()).Authority;
        app.Services.LoginVm.SelectedTenant = new TenantInfo("Other School", otherDomain);
        await UiThread.Current.ExecuteAsync(app.Services.LoginVm.LoginCommand);
        await UiThread.Current.ExecuteAsync(app.Services.OfflinePinSetupVm.SkipCommand);

        var saved = new List<string>();
        // Each base URL is loaded into a fresh jar, so each school must have exactly one saved
        // cookie, and the two must differ.
        foreach (var baseUrl in new[] { app.SchoolBaseUrl, CaltevikUrls.GetBaseUrlForTenant(otherDomain) })
        {
            var jar = new CookieContainer();
            await app.Services.CookieStore.LoadAsync(baseUrl, jar, new Uri(baseUrl));
            saved.Add(Assert.Single(jar.GetCookies(new Uri(baseUrl))).Value);
        }
        Assert.NotEqual(saved[0], saved[1]);

        // Switching back to the first school before the restart makes it the tenant that gets
        // restored.
        app.Services.LoginVm.SelectedTenant = app.Services.LoginVm.Tenants[0];
        await UiThread.Until(() => app.Services.Auth.CurrentTenant!.Domain == app.Domain);
        var restarted = app.Restart();
        await restarted.InitializeAsync();
        Assert.Equal(AuthState.SignedIn, restarted.Auth.CurrentState);
        // The restored jar holds the first school's saved cookie, and the session is live enough
        // for MarksEntryVm to hold the four students of the test data.
        Assert.Equal(saved[0], restarted.Api.Cookies.GetCookies(new Uri(app.SchoolBaseUrl))["CALTEVIKSESSID"]!.Value);
        Assert.Equal(4, restarted.MarksEntryVm.Students.Count);
    });
}
