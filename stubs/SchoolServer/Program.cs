// Stand-in for the two outside services the RalbeTec client calls, which cannot be had here:
// - the provisioner, at the root: the public school list and the latest desktop release;
// - a school's server, under /caltevik: sign-in with an optional emailed 6-digit code, the session
//   ping, classes and streams, marks entry and the marks bank.
// It works in memory from seed.json. The verification codes it would email are written to its
// console instead. Start it with:  dotnet run --project stubs/SchoolServer -- --urls http://127.0.0.1:5180
// Each school in the list gets the address the client reached the stand-in by as its domain.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SchoolServer;

public static class Program
{
    public static void Main(string[] args) => StandInServer.Build(args).Run();
}

public static class StandInServer
{
    private const string SessionCookie = "CALTEVIKSESSID";

    /// <summary>
    /// Builds the server from the usual ASP.NET Core arguments (--urls). The codes that would be
    /// emailed go to <paramref name="mailOut"/>, the console unless another writer is given.
    /// </summary>
    public static WebApplication Build(string[] args, TextWriter? mailOut = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var school = School.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var sessions = new Dictionary<string, Session>();
        mailOut ??= Console.Out;

        Session? SessionOf(HttpContext context)
        {
            var token = context.Request.Cookies[SessionCookie];
            lock (sessions)
            {
                return token is not null && sessions.TryGetValue(token, out var session) ? session : null;
            }
        }

        Account? SignedIn(HttpContext context) => SessionOf(context) is { Pending: false } session ? session.Account : null;

        void EndSession(HttpContext context)
        {
            if (context.Request.Cookies[SessionCookie] is { } token)
            {
                lock (sessions)
                {
                    sessions.Remove(token);
                }
            }

            context.Response.Cookies.Delete(SessionCookie, new CookieOptions { Path = "/caltevik" });
        }

        void SendCode(Session session)
        {
            session.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lock (mailOut)
            {
                mailOut.WriteLine($"[mail to {session.Account.Email}] Your verification code is {session.Code}");
                mailOut.Flush();
            }
        }

        // ── provisioner ──────────────────────────────────────────────────────────
        app.MapGet("/tenants/api.php", (HttpContext context) =>
        {
            if (Reply.Query(context, "action") != "public_list")
            {
                return Reply.Fail(400, "Unknown action.");
            }

            var host = context.Request.Host.Value ?? string.Empty;
            return Reply.Ok(new
            {
                ok = true,
                tenants = school.Seed.Tenants.Select(t => new { name = t.Name, domain = t.Domain.Replace("{host}", host) })
            });
        });

        app.MapGet("/api/desktop-updates/latest", (HttpContext context) =>
        {
            var appName = Reply.Query(context, "app");
            if (appName.Length == 0)
            {
                return Reply.Fail(400, "The app name is required.");
            }

            var release = school.Seed.Releases.FirstOrDefault(r => string.Equals(r.AppName, appName, StringComparison.OrdinalIgnoreCase));
            return release is null
                ? Reply.Ok(new { updateAvailable = false })
                : Reply.Ok(new
                {
                    updateAvailable = true,
                    appName = release.AppName,
                    version = release.Version,
                    downloadUrl = release.DownloadUrl,
                    sha256 = release.Sha256,
                    releaseNotes = release.ReleaseNotes,
                    mandatory = release.Mandatory
                });
        });

        // ── sign-in ──────────────────────────────────────────────────────────────
        app.MapPost("/caltevik/auth-signin/api.php", async (HttpContext context) =>
        {
            if (Reply.Query(context, "action") != "login")
            {
                return Reply.Fail(400, "Unknown action.");
            }

            var body = await Reply.BodyAsync(context);
            var account = school.FindAccount(Reply.Str(body["identifier"]).Trim());
            if (account is null || account.Password != Reply.Str(body["password"]))
            {
                return Reply.Fail(401, "Invalid email/username or password.");
            }

            var session = new Session(account) { Pending = account.TwoFactor };
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            lock (sessions)
            {
                sessions[token] = session;
            }

            var remember = body["remember"] is JsonValue rememberValue && rememberValue.GetValueKind() == JsonValueKind.True;
            context.Response.Cookies.Append(SessionCookie, token, new CookieOptions
            {
                Path = "/caltevik",
                HttpOnly = true,
                Expires = remember ? DateTimeOffset.UtcNow.AddDays(30) : null
            });

            if (session.Pending)
            {
                SendCode(session);
                return Reply.Ok(new { ok = true, redirect = "/caltevik/auth-verify-code/" });
            }

            return Reply.Ok(new { ok = true, redirect = "/caltevik/dashboard/" });
        });

        app.MapGet("/caltevik/auth-signin/index.php", (HttpContext context) =>
        {
            if (Reply.Query(context, "action") != "logout")
            {
                return Reply.Fail(400, "Unknown action.");
            }

            EndSession(context);
            return Reply.Ok(new { ok = true });
        });

        app.MapMethods("/caltevik/auth-verify-code/index.php", ["GET", "POST"], async (HttpContext context) =>
        {
            var action = Reply.Query(context, "action");
            var session = SessionOf(context);
            if (session is not { Pending: true })
            {
                return Reply.Fail(401, "No verification is pending. Please sign in again.");
            }

            switch (action)
            {
                case "verify":
                    var body = await Reply.BodyAsync(context);
                    if (Reply.Str(body["otp"]).Trim() != session.Code)
                    {
                        return Reply.Fail(400, "The verification code is incorrect.");
                    }

                    session.Pending = false;
                    session.Code = null;
                    return Reply.Ok(new { ok = true, redirect = "/caltevik/dashboard/" });
                case "resend":
                    SendCode(session);
                    return Reply.Ok(new { ok = true });
                case "cancel":
                    EndSession(context);
                    return Reply.Ok(new { ok = true });
                default:
                    return Reply.Fail(400, "Unknown action.");
            }
        });

        app.MapGet("/caltevik/includes/library/session.php", (HttpContext context) =>
            SignedIn(context) is { } account
                ? Reply.Ok(new { ok = true, user = account.Username })
                : Reply.Fail(401, "Your session has ended. Please sign in again."));

        // ── school data ──────────────────────────────────────────────────────────
        app.MapGet("/caltevik/classes-streams/api.php", (HttpContext context) =>
        {
            if (SignedIn(context) is null)
            {
                return Reply.NotSignedIn();
            }

            lock (school.Sync)
            {
                return Reply.Ok(new
                {
                    ok = true,
                    classes = school.Seed.Classes.Select(c => new
                    {
                        id = c.Id,
                        label = $"{c.Code} • {c.Name}",
                        name = c.Name,
                        streams = c.Streams.Select(s => new { name = s.Name, code = s.Code, status = s.Status })
                    })
                });
            }
        });

        app.MapMethods("/caltevik/marks-entry/api.php", ["GET", "POST"], async (HttpContext context) =>
        {
            var action = Reply.Query(context, "action");
            var account = SignedIn(context);
            // Templates are opened in the browser, which holds no session cookie.
            if (account is null && !action.StartsWith("template_", StringComparison.Ordinal))
            {
                return Reply.NotSignedIn();
            }

            var body = HttpMethods.IsPost(context.Request.Method) ? await Reply.BodyAsync(context) : new JsonObject();
            lock (school.Sync)
            {
                return MarksEntryApi.Handle(school, account, action, context.Request.Query, body);
            }
        });

        app.MapGet("/caltevik/marks-bank/api.php", (HttpContext context) =>
        {
            if (SignedIn(context) is null)
            {
                return Reply.NotSignedIn();
            }

            lock (school.Sync)
            {
                return MarksBankApi.Handle(school, Reply.Query(context, "action"), context.Request.Query);
            }
        });

        return app;
    }

    private sealed class Session(Account account)
    {
        public Account Account { get; } = account;
        public bool Pending { get; set; }
        public string? Code { get; set; }
    }
}

/// <summary>Reading requests and writing the JSON replies in the shape the client reads.</summary>
internal static class Reply
{
    private static readonly JsonSerializerOptions Options = new();
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    public static IResult Ok(object body) => Results.Json(body, Options);

    public static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, Options, statusCode: status);

    public static IResult NotSignedIn() => Fail(401, "Please sign in.");

    public static string Query(HttpContext context, string name) => context.Request.Query[name].ToString().Trim();

    /// <summary>A body that is missing or not a JSON object reads as an empty object.</summary>
    public static async Task<JsonObject> BodyAsync(HttpContext context)
    {
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body, NodeOptions) as JsonObject ?? new JsonObject(NodeOptions);
        }
        catch (JsonException)
        {
            return new JsonObject(NodeOptions);
        }
    }

    /// <summary>A JSON string as it is, a number or boolean as its JSON text, anything else as "".</summary>
    public static string Str(JsonNode? node) => node is JsonValue value
        ? value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString()
        : string.Empty;
}
