/*
 * Talks to a VPN account service over HTTPS. ApiClient registers, confirms and logs in users and
 * fetches the server list, sending each request to its base URLs in turn until one answers.
 * Endpoints.Order builds that URL list and is also the constructor's fallback. Measure times a TCP
 * connect to each server and sorts by latency. ClientLog appends timestamped lines to a per-user
 * file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaVex;

public sealed record Session(string Token, string Email, string Username);

public sealed record VpnServer(
    string Fqdn,
    string City,
    string Country,
    int Port,
    string Api,
    int? PingMs);

public sealed class ApiClient
{
    private readonly IReadOnlyList<string> _bases;

    public ApiClient(IReadOnlyList<string> bases)
    {
        // An empty list becomes the default order, which always holds at least DefaultApi, so Send
        // has a base to try.
        _bases = bases.Count > 0 ? bases : Endpoints.Order(null, null);
    }

    public async Task Register(
        string email,
        string password,
        CancellationToken cancel = default)
    {
        using var _ = await Post(
            "/v1/app/register",
            new { email, password },
            null,
            cancel);
    }

    public async Task<Session> Confirm(
        string email,
        string code,
        string password,
        CancellationToken cancel = default)
    {
        using var body = await Post(
            "/v1/app/confirm",
            new { email, code, password },
            null,
            cancel);
        return ReadSession(body);
    }

    public async Task<Session> Login(
        string email,
        string password,
        CancellationToken cancel = default)
    {
        using var body = await Post(
            "/v1/app/login",
            new { email, password },
            null,
            cancel);
        return ReadSession(body);
    }

    public async Task<IReadOnlyList<VpnServer>> Servers(
        string token,
        CancellationToken cancel = default)
    {
        using var body = await Send(
            HttpMethod.Get,
            "/v1/app/servers",
            null,
            token,
            cancel);
        // A reply without servers, including the empty object SendOne substitutes for a non-JSON
        // body, yields an empty list.
        if (!body.RootElement.TryGetProperty("servers", out var items))
        {
            return [];
        }

        var rows = new List<VpnServer>();
        foreach (var item in items.EnumerateArray())
        {
            var fqdn = item.TryGetProperty("fqdn", out var fqdnElement)
                ? fqdnElement.GetString() ?? ""
                : "";
            // Entries without an fqdn are dropped; other missing fields become empty strings, and
            // a missing or non-integer port becomes 443.
            if (fqdn.Length == 0)
            {
                continue;
            }

            rows.Add(new VpnServer(
                fqdn,
                item.TryGetProperty("city", out var city) ? city.GetString() ?? "" : "",
                item.TryGetProperty("country", out var country) ? country.GetString() ?? "" : "",
                item.TryGetProperty("port", out var port) &&
                port.TryGetInt32(out var portNumber)
                    ? portNumber
                    : 443,
                item.TryGetProperty("api", out var api) ? api.GetString() ?? "" : "",
                null));
        }

        return rows;
    }

    public static async Task<IReadOnlyList<VpnServer>> Measure(
        IReadOnlyList<VpnServer> servers,
        CancellationToken cancel = default)
    {
        // All probes run concurrently; each returns a copy of the server with PingMs set, or null
        // when the connect failed or timed out.
        var probes = servers.Select(async server =>
        {
            var ping = await TcpPing(server.Fqdn, server.Port, cancel);
            return server with { PingMs = ping };
        });
        var done = await Task.WhenAll(probes);
        // Reachable servers come first, fastest first; unreachable ones go last in input order,
        // since OrderBy is stable. Pings 40, none, 12 sort as 12, 40, none.
        return done.OrderBy(item => !item.PingMs.HasValue)
            .ThenBy(item => item.PingMs ?? int.MaxValue)
            .ToList();
    }

    private Task<JsonDocument> Post(
        string path,
        object payload,
        string? token,
        CancellationToken cancel)
    {
        return Send(HttpMethod.Post, path, payload, token, cancel);
    }

    private async Task<JsonDocument> Send(
        HttpMethod method,
        string path,
        object? payload,
        string? token,
        CancellationToken cancel)
    {
        Exception? last = null;
        // Transport failures, timeouts and 5xx replies move on to the next base; a 4xx reply
        // throws InvalidOperationException, which is not caught here and ends the loop.
        foreach (var baseUrl in _bases)
        {
            try
            {
                return await SendOne(
                    baseUrl,
                    method,
                    path,
                    payload,
                    token,
                    cancel);
            }
            catch (Exception ex) when (ex is HttpRequestException or
                                          TaskCanceledException or
                                          IOException)
            {
                // HttpClient reports its own timeout as TaskCanceledException too, so only a
                // cancellation from the caller is rethrown.
                if (cancel.IsCancellationRequested)
                {
                    throw;
                }

                last = ex;
            }
        }

        throw last ?? new IOException("нет связи с серверами");
    }

    private static async Task<JsonDocument> SendOne(
        string baseUrl,
        HttpMethod method,
        string path,
        object? payload,
        string? token,
        CancellationToken cancel)
    {
        // A new handler and client per request cap the connect at 4 seconds and the whole exchange
        // at 30 seconds for each base URL.
        using var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(4),
        };
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        using var request = new HttpRequestMessage(
            method,
            baseUrl.TrimEnd('/') + path);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        request.Headers.TryAddWithoutValidation(
            "User-Agent",
            "QuasaVex-Windows/0.1");
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.TryAddWithoutValidation(
                "Authorization",
                "Bearer " + token);
        }

        if (payload != null)
        {
            var json = JsonSerializer.Serialize(payload);
            request.Content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");
        }

        using var response = await client.SendAsync(request, cancel);
        var raw = await response.Content.ReadAsStringAsync(cancel);
        // Bodies not starting with a brace, such as empty 204 replies, become an empty object; a
        // brace-led body that is invalid JSON makes Parse throw JsonException, which Send does not
        // catch.
        var body = raw.TrimStart().StartsWith('{')
            ? JsonDocument.Parse(raw)
            : JsonDocument.Parse("{}");

        var error = body.RootElement.TryGetProperty("error", out var errorElement)
            ? errorElement.GetString()
            : null;

        // Throwing HttpRequestException makes Send try the next base; the document is disposed
        // because no caller receives it.
        if ((int)response.StatusCode >= 500)
        {
            body.Dispose();
            throw new HttpRequestException(
                string.IsNullOrWhiteSpace(error)
                    ? $"HTTP {(int)response.StatusCode}"
                    : error);
        }

        // Only 200 and 204 count as success; other 2xx codes throw as well.
        if (response.StatusCode != HttpStatusCode.OK &&
            response.StatusCode != HttpStatusCode.NoContent)
        {
            body.Dispose();
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(error)
                    ? $"HTTP {(int)response.StatusCode}"
                    : error);
        }

        return body;
    }

    /// <summary>
    /// Throws KeyNotFoundException if token, email or username is absent; a JSON null becomes an
    /// empty string.
    /// </summary>
    private static Session ReadSession(JsonDocument body)
    {
        var root = body.RootElement;
        return new Session(
            root.GetProperty("token").GetString() ?? "",
            root.GetProperty("email").GetString() ?? "",
            root.GetProperty("username").GetString() ?? "");
    }

    private static async Task<int?> TcpPing(
        string host,
        int port,
        CancellationToken cancel)
    {
        var started = Environment.TickCount64;
        try
        {
            using var socket = new TcpClient();
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancel);
            // The linked source adds a 3-second limit while still honouring the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await socket.ConnectAsync(host, port, timeout.Token);
            return (int)(Environment.TickCount64 - started);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Only the 3-second limit fired, so the server counts as unreachable.
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cancellation by the caller passes neither filter and propagates out of Measure.
            return null;
        }
    }
}

public static class ClientLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// Appends to client.log in a QuasaVex folder under the ApplicationData special folder; the
    /// lock serialises writes within this process, and every failure is swallowed so logging never
    /// throws.
    /// </summary>
    public static void Write(string text)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "QuasaVex");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "client.log");
            var line = DateTime.Now.ToString("HH:mm:ss.fff ") + text +
                       Environment.NewLine;
            lock (Gate)
            {
                File.AppendAllText(path, line);
            }
        }
        catch
        {
        }
    }
}

public static class Endpoints
{
    public const string DefaultApi = "https://orch.tunnel-provider.example";
    public static readonly string[] DefaultEdges =
    [
        "https://vpn1.tunnel-provider.example:8443",
        "https://vpn2.tunnel-provider.example:8443",
        "https://vpn3.tunnel-provider.example:8443",
    ];

    public static IReadOnlyList<string> Order(
        string? typed,
        IEnumerable<string>? learned)
    {
        var ordered = new List<string>();
        void Add(string? value)
        {
            var url = (value ?? "").Trim().TrimEnd('/');
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (ordered.Any(item => item.Equals(url, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            ordered.Add(url);
        }

        Add(typed);
        Add(DefaultApi);
        var values = DefaultEdges
            .Concat(learned ?? [])
            .Select(item => item.Trim().TrimEnd('/'))
            .Where(item => item.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            .Where(item => !ordered.Any(have => have.Equals(
                item,
                StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Grouping needs ://vpn right after the scheme, while VpnIndex searches the whole URL.
        var vpn = values.Where(item => item.Contains("://vpn", StringComparison.OrdinalIgnoreCase))
            .OrderBy(VpnIndex)
            .ToList();
        var rest = values.Where(item => !vpn.Contains(item, StringComparer.OrdinalIgnoreCase));
        return ordered.Concat(vpn).Concat(rest).ToList();
    }

    public static int VpnIndex(string url)
    {
        // Reads the digits after the first vpn; no match, or a number too large for int, gives
        // 1000, sorting after hosts numbered up to 999.
        var match = Regex.Match(url, @"vpn(\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out var value)
            ? value
            : 1000;
    }
}
