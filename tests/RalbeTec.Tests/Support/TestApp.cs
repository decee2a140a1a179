using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using RalbeTec.Services;
using SchoolServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalbeTec.Tests.Support;

/// <summary>
/// One test's world: the server stand-in on a free loopback port, the client pointed at it through
/// CALTEVIK_PROVISIONER_BASE_URL, and the app joined by <c>new AppServices()</c> over an empty data
/// folder. AppPaths and CaltevikUrls are process-wide, so tests run one at a time.
/// </summary>
internal sealed class TestApp : IAsyncDisposable
{
    public const string Teacher = "amina.okello";
    public const string TeacherPassword = "chalk-2026";
    public const string TwoFactorTeacher = "john.mukasa";
    public const string TwoFactorPassword = "board-2026";

    private readonly List<WebApplication> _servers = [];

    /// <summary>
    /// LocalApplicationData follows XDG_DATA_HOME on Linux; it is set before AppPaths is first used.
    /// GetFolderPath gives an empty path for a folder that does not exist, so it is created here.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ralbetec-tests-").FullName);

    private TestApp(string serverUrl, StringWriter mail)
    {
        ServerUrl = serverUrl;
        Mail = mail;
    }

    public string ServerUrl { get; }
    public string Domain => new Uri(ServerUrl).Authority;
    public string SchoolBaseUrl => ServerUrl + "/caltevik";
    public StringWriter Mail { get; }
    public AppServices Services { get; private set; } = null!;

    public static async Task<TestApp> StartAsync()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(AppPaths.BaseDirectory)) Directory.Delete(AppPaths.BaseDirectory, recursive: true);
        CaltevikUrls.SetBaseUrlOverride(null);
        var mail = new StringWriter();
        var (server, url) = await StartServerAsync(mail);
        var app = new TestApp(url, mail);
        app._servers.Add(server);
        Environment.SetEnvironmentVariable("CALTEVIK_PROVISIONER_BASE_URL", app.ServerUrl);
        app.Services = new AppServices();
        return app;
    }

    /// <summary>Another stand-in on its own port, for a second school server.</summary>
    public async Task<string> StartOtherServerAsync()
    {
        var (server, url) = await StartServerAsync(Mail);
        _servers.Add(server);
        return url;
    }

    /// <summary>Stops the school's server, as when the network is gone.</summary>
    public Task StopServerAsync() => _servers[0].StopAsync();

    /// <summary>The app started again over the same data folder, as after a restart.</summary>
    public AppServices Restart()
    {
        SqliteConnection.ClearAllPools();
        CaltevikUrls.SetBaseUrlOverride(null);
        return Services = new AppServices();
    }

    /// <summary>The last code the stand-in "emailed".</summary>
    public string LastMailedCode => Regex.Matches(Mail.ToString(), @"code is (\d{6})").Last().Groups[1].Value;

    /// <summary>Start-up, then sign-in through the login page's view model.</summary>
    public async Task SignInAsync(string user = Teacher, string password = TeacherPassword, bool remember = false)
    {
        await Services.InitializeAsync();
        await UiThread.Until(() => Services.Auth.CurrentTenant is not null);
        var login = Services.LoginVm;
        login.Identifier = user;
        login.Password = password;
        login.RememberMe = remember;
        await UiThread.Current.ExecuteAsync(login.LoginCommand);
    }

    /// <summary>Sign-in as the seeded teacher with PIN setup skipped.</summary>
    public async Task SignInSkippingPinAsync(bool remember = false)
    {
        await SignInAsync(remember: remember);
        await UiThread.Current.ExecuteAsync(Services.OfflinePinSetupVm.SkipCommand);
        Assert.Equal(AuthState.SignedIn, Services.Auth.CurrentState);
    }

    /// <summary>Signed in with PIN setup skipped, and the marks entry page's lists loaded.</summary>
    public async Task SignInForMarksAsync()
    {
        await SignInSkippingPinAsync();
        await Services.MarksEntryVm.InitializeAsync();
        Assert.Equal("Scope loaded.", Services.MarksEntryVm.Message);
    }

    /// <summary>
    /// A teacher working on the school's website: a separate session that changes marks there.
    /// </summary>
    public async Task WebSaveExamMarksAsync(double outOf, params (string StudentId, string Mark)[] rows)
    {
        using var web = new HttpClient(new HttpClientHandler { CookieContainer = new() }) { BaseAddress = new Uri(SchoolBaseUrl + "/") };
        (await web.PostAsJsonAsync("auth-signin/api.php?action=login", new { identifier = Teacher, password = TeacherPassword, remember = false })).EnsureSuccessStatusCode();
        var body = new
        {
            exam_setup_id = "EX1", class_id = "C1", stream_name = "ALL", subject_id = "SB1", out_of = outOf,
            rows = rows.Select(r => new { paper_id = "P1", student_id = r.StudentId, raw_mark = r.Mark })
        };
        (await web.PostAsJsonAsync("marks-entry/api.php?action=marks_save", body)).EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var server in _servers)
        {
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }

    private static async Task<(WebApplication Server, string Url)> StartServerAsync(TextWriter mail)
    {
        var server = StandInServer.Build(["--urls", "http://127.0.0.1:0"], mail);
        await server.StartAsync();
        return (server, server.Urls.Single().TrimEnd('/'));
    }
}
