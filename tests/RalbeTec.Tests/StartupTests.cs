/*
 * Starts a fresh app and runs InitializeAsync with a callback that records each status text. It
 * checks the order of the startup steps and what they leave behind: auth signed out, the single
 * school preselected for login, an empty sync count, and the version shown in settings and written
 * to the log.
 */
using RalbeTec.Services;
using RalbeTec.Tests.Support;

namespace RalbeTec.Tests;

public class StartupTests
{
    [Fact]
    public Task StartUpLoadsSchoolsAndLeavesTheUserSignedOut() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        var statuses = new List<string>();

        await app.Services.InitializeAsync(statuses.Add);

        Assert.Equal(["Setting up local database…", "Checking session…", "Loading schools…", "Loading sync queue…", "Applying settings…", "Almost ready…"], statuses);
        Assert.Equal(AuthState.SignedOut, app.Services.Auth.CurrentState);
        var school = Assert.Single(app.Services.LoginVm.Tenants);
        Assert.Equal(("Demo Secondary School", app.Domain), (school.Name, school.Domain));
        Assert.Same(school, app.Services.LoginVm.SelectedTenant);
        // The selected school's base URL is set asynchronously, hence the wait.
        await UiThread.Until(() => CaltevikUrls.CurrentBaseUrl == app.SchoolBaseUrl);
        Assert.Equal(0, app.Services.SyncVm.MarksCount);
        Assert.Equal("Welcome", app.Services.HomeVm.WelcomeText);
        Assert.Equal("1.0.0", app.Services.SettingsVm.AppVersion);
        Assert.Contains("[INFO] Application startup initialized. Version 1.0.0", File.ReadAllText(Path.Combine(AppPaths.LogsDirectory, "ralbetec.log")));
    });
}
