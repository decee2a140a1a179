using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RalbeTec.Tests.Support;

/// <summary>
/// A loopback server that answers every request with the JSON it currently holds, for replies the
/// server stand-in never gives (malformed releases, unknown workflow states, marks without an
/// entered value).
/// </summary>
internal sealed class CannedServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CannedServer(WebApplication app) => _app = app;

    public string Json { get; set; } = "{}";
    public string Url => _app.Urls.Single().TrimEnd('/');

    public static async Task<CannedServer> StartAsync()
    {
        var app = WebApplication.CreateSlimBuilder(["--urls", "http://127.0.0.1:0"]).Build();
        var server = new CannedServer(app);
        app.Run(context =>
        {
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(server.Json);
        });
        await app.StartAsync();
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
