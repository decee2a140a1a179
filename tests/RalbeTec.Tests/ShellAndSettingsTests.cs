/*
 * Drives the shell, home and settings view models of a started test app, each test building its
 * own TestApp inside UiThread.Run and disposing it at the end. The badge test fills the mark queue
 * through MarkQueue.UpsertAsync and rereads the shell after each batch. The others sign in, call
 * Refresh and compare view-model text with the seeded account. The update test reads the log file
 * after a quiet check and accepts either outcome, depending on connectivity at run time.
 */
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Tests.Support;
using RalbeTec.Views;

namespace RalbeTec.Tests;

public class ShellAndSettingsTests
{
    [Fact]
    public Task ShellBadgeCountsTheQueueUpToNinetyNine() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync();
        var userKey = app.Services.Auth.CurrentUserKey;
        var shell = app.Services.ShellVm;
        // The expected label follows the live connectivity service, so this holds whether or not
        // the test machine is online.
        Assert.Equal(app.Services.Connectivity.IsOnline ? "Online" : "Offline", shell.ConnectivityLabel);

        // Within one call each change gets its own paper id "P"+i, so count calls queue changes
        // for count distinct scopes; later calls reuse ids from P0 upward.
        async Task<string> BadgeFor(int count)
        {
            for (var i = 0; i < count; i++)
            {
                var scope = new MarksScope("exam", "EX1", null, "C1", "ALL", "SB1", "P" + i, null, null);
                await app.Services.MarkQueue.UpsertAsync(new QueuedMarkChange(scope, "STU1", "10", 100, i), userKey);
            }

            // SyncBadge is read only after RefreshAsync, so the refresh must follow the inserts.
            await shell.RefreshAsync();
            return shell.SyncBadge;
        }

        // An empty queue shows no badge at all rather than "0".
        Assert.Equal(string.Empty, await BadgeFor(0));
        Assert.Equal("7", await BadgeFor(7));
        // Counts above ninety-nine are shown as "99+".
        Assert.Equal("99+", await BadgeFor(100));
    });

    [Fact]
    public Task HomeGreetsTheSignedInTeacherAndLinksTheMarksPages() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInAsync();
        var home = app.Services.HomeVm;

        home.Refresh();

        Assert.Equal("Welcome, amina okello", home.WelcomeText);
        // Modules are expected in this order, marks entry before the marks bank.
        Assert.Equal([typeof(MarksEntryPage), typeof(MarksBankPage)], home.Modules.Select(m => m.TargetPage));
    });

    [Fact]
    public Task SettingsShowTheAccountAndVersion() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        // remember: true is what the RememberMe value in the tuple below is checked against.
        await app.SignInAsync(remember: true);
        var settings = app.Services.SettingsVm;

        settings.Refresh();

        // "Check for updates" always ends in a WinUI dialog, which cannot open here; the update
        // check it runs is followed in the quiet-check test below.
        Assert.Equal(("Demo Secondary School", app.Domain, TestApp.Teacher, "amina okello", true, "1.0.0"),
            (settings.TenantName, settings.TenantDomain, settings.Username, settings.TeacherName, settings.RememberMe, settings.AppVersion));
    });

    [Fact]
    public Task QuietUpdateCheckOnlyWritesTheLog() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();

        // userInitiated: false takes the quiet path, which is expected to write log lines and open
        // no dialog.
        await app.Services.Updates.CheckForUpdatesAsync(userInitiated: false);

        var log = File.ReadAllText(Path.Combine(AppPaths.LogsDirectory, "ralbetec.log"));
        Assert.Contains("Desktop update check started. Trigger=startup", log);
        // Offline, the check is expected to stop before contacting the server and log that it
        // skipped.
        Assert.Contains(app.Services.Connectivity.IsOnline
            ? "Latest server version: 1.0.0"
            : "Update check skipped because no network connection is available.", log);
    });
}
