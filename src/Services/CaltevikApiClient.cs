/*
 * Wraps one HttpClient whose handler shares a CookieContainer, so cookies set by any response are
 * sent on later requests and can be loaded, saved or cleared through CookieStore. SetBaseUrl
 * should be called before the cookie methods, because each of them does nothing while no base URI
 * is set. SetBaseUrl also pushes the override into CaltevikUrls, and BuildUri reads it back
 * through RequireBaseUrl unless the provisioner URL is requested. The JSON calls go through
 * SendAsync, which does not throw on a non-success status but records the status inside the
 * returned document. The byte and string calls throw on a non-success status instead.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalbeTec.Services;

public sealed class CaltevikApiClient
{
    private readonly CookieStore _cookieStore;
    private readonly AppConfigurationService _configuration;
    private HttpClient _client;
    private Uri? _baseUri;
    /// <summary>
    /// The same instance is handed to the handler in CreateClient, so response cookies land here
    /// and the cookie methods act on what requests actually send.
    /// </summary>
    private readonly CookieContainer _cookies = new();

    public CaltevikApiClient(AppConfigurationService configuration, CookieStore cookieStore)
    {
        _configuration = configuration;
        _cookieStore = cookieStore;
        _client = CreateClient(_cookies);
    }

    public CookieContainer Cookies => _cookies;

    /// <summary>
    /// Null, blank or relative input resets both the local URI and the CaltevikUrls override. For
    /// example, "api" is not absolute, so it leaves no base URL set and turns the cookie methods
    /// into no-ops.
    /// </summary>
    public void SetBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            _baseUri = null;
            CaltevikUrls.SetBaseUrlOverride(null);
            return;
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            _baseUri = null;
            CaltevikUrls.SetBaseUrlOverride(null);
            return;
        }

        _baseUri = uri;
        // The override gets the caller's original string, not the parsed Uri's normalized form.
        CaltevikUrls.SetBaseUrlOverride(baseUrl);
    }

    public async Task LoadCookiesAsync()
    {
        if (_baseUri == null)
        {
            return;
        }

        await _cookieStore.LoadAsync(GetCookieKey(), _cookies, _baseUri);
    }

    public async Task SaveCookiesAsync()
    {
        if (_baseUri == null)
        {
            return;
        }

        await _cookieStore.SaveAsync(GetCookieKey(), _cookies, _baseUri);
    }

    public async Task ClearCookiesAsync()
    {
        if (_baseUri == null)
        {
            return;
        }

        // The container is shared with the handler, so the base URL's cookies are expired there too.
        foreach (Cookie cookie in _cookies.GetCookies(_baseUri))
        {
            cookie.Expired = true;
        }

        // The persisted copy is cleared after local expiry so that a later LoadCookiesAsync cannot
        // bring the cookies back.
        await _cookieStore.ClearAsync(GetCookieKey());
    }

    /// <summary>
    /// With useProvisioner set, the request goes to the configured provisioner base URL instead of
    /// the CaltevikUrls base.
    /// </summary>
    public async Task<JsonDocument> GetAsync(string path, IDictionary<string, string>? query = null, bool useProvisioner = false)
    {
        return await SendAsync(HttpMethod.Get, path, null, query, useProvisioner);
    }

    public async Task<JsonDocument> PostJsonAsync(string path, object? body = null, IDictionary<string, string>? query = null)
    {
        return await SendAsync(HttpMethod.Post, path, body, query, false);
    }

    /// <summary>
    /// Unlike the JSON methods, this throws on a non-success status through
    /// EnsureSuccessStatusCode.
    /// </summary>
    public async Task<byte[]> GetBytesAsync(string path, IDictionary<string, string>? query = null)
    {
        var uri = BuildUri(path, query, false);
        var response = await _client.GetAsync(uri);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task<string> GetStringAsync(string path, IDictionary<string, string>? query = null)
    {
        var uri = BuildUri(path, query, false);
        var response = await _client.GetAsync(uri);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, IDictionary<string, string>? query, bool useProvisioner)
    {
        var uri = BuildUri(path, query, useProvisioner);
        var request = new HttpRequestMessage(method, uri);
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        var response = await _client.SendAsync(request);
        // The body is read before the status check so that error bodies from the server are kept.
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // An empty failure body becomes text such as "HTTP 404", which is not JSON. It fails
            // to parse and reaches the catch, which returns {ok:false, error:"HTTP 404",
            // _httpStatus:404, _httpOk:false}.
            text = string.IsNullOrWhiteSpace(text) ? $"HTTP {(int)response.StatusCode}" : text;
        }

        try
        {
            // An empty success body is parsed as "{}", so callers still get an object carrying the
            // two status fields.
            var node = JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            if (node is JsonObject obj)
            {
                obj["_httpStatus"] = (int)response.StatusCode;
                obj["_httpOk"] = response.IsSuccessStatusCode;
                // An "ok" value sent by the server is kept; false is only added when the server's
                // object lacks it.
                if (!response.IsSuccessStatusCode && obj["ok"] == null)
                {
                    obj["ok"] = false;
                }

                // The mutated JsonNode is serialized and reparsed because JsonDocument cannot be
                // built from it directly.
                return JsonDocument.Parse(obj.ToJsonString());
            }

            // Arrays and scalar roots are wrapped under "value", with ok taken from the HTTP
            // status.
            return JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                ok = response.IsSuccessStatusCode,
                value = node,
                _httpStatus = (int)response.StatusCode,
                _httpOk = response.IsSuccessStatusCode
            }));
        }
        catch
        {
            // Text that is not JSON, such as an HTML error page, is returned under "error".
            return JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                ok = response.IsSuccessStatusCode,
                error = text,
                _httpStatus = (int)response.StatusCode,
                _httpOk = response.IsSuccessStatusCode
            }));
        }
    }

    /// <summary>
    /// Blank-valued query entries are dropped and the rest are percent-escaped. For example,
    /// {"term":"2","class":" "} yields "term=2". Setting Query replaces any query already present
    /// in the combined URL.
    /// </summary>
    private Uri BuildUri(string path, IDictionary<string, string>? query, bool useProvisioner)
    {
        var builder = new UriBuilder(CaltevikUrls.CombineUrl(useProvisioner ? _configuration.ProvisionerBaseUrl : CaltevikUrls.RequireBaseUrl(), path));
        if (query != null && query.Count > 0)
        {
            var queryString = string.Join("&", query
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            builder.Query = queryString;
        }

        return builder.Uri;
    }

    private string GetCookieKey()
    {
        return _baseUri?.ToString() ?? _configuration.ProvisionerBaseUrl;
    }

    /// <summary>
    /// The client has a 60-second timeout and transparently decompresses gzip and deflate
    /// responses.
    /// </summary>
    private static HttpClient CreateClient(CookieContainer cookies)
    {
        var client = new HttpClient(new HttpClientHandler
        {
            CookieContainer = cookies,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        client.Timeout = TimeSpan.FromSeconds(60);
        return client;
    }
}
