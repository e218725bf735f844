/*
 * Opens a TLS connection on port 443, logs in by posting XML forms over HTTP, then sends a CONNECT
 * request and exchanges length-prefixed tunnel frames on the same stream. Open runs the whole
 * sequence: TCP connect, TLS handshake, up to four login posts with cookies merged from each
 * reply, then ConnectTunnel, whose response headers become the TunnelConfig. HTTP replies during
 * Open are read through one BytePipe, and the instance then reads frames through its own BytePipe
 * over the same SslStream. Send serializes frame writes under a lock, while Read takes no lock.
 */
using System.Net;
using System.Numerics;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace QuasaVex;

public sealed class CstpConnection : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly BytePipe _pipe;
    /// <summary>
    /// Held for a whole frame write, so frames sent from different threads are not interleaved on
    /// the TLS stream.
    /// </summary>
    private readonly object _writeLock = new();

    private CstpConnection(TcpClient tcp, SslStream ssl, TunnelConfig config)
    {
        _tcp = tcp;
        _ssl = ssl;
        // A new BytePipe works here because BytePipe keeps no buffer, so the one used during Open
        // left no unread bytes behind.
        _pipe = new BytePipe(ssl);
        Config = config;
    }

    public TunnelConfig Config { get; }

    public static CstpConnection Open(string host, string username, string password, IPAddress? bind)
    {
        var tcp = new TcpClient();
        try
        {
            tcp.NoDelay = true;
            ClientLog.Write("cstp bind " + (bind?.ToString() ?? "any"));
            try
            {
                // Binding to a chosen local address pins the source interface, and port 0 lets the
                // system pick the port. A bind failure is only logged, and the connect goes ahead
                // from any address.
                if (bind is not null)
                    tcp.Client.Bind(new IPEndPoint(bind, 0));
            }
            catch (SocketException ex)
            {
                ClientLog.Write("cstp bind failed: " + ex.SocketErrorCode);
            }
            try
            {
                // Waits up to 15 seconds, and a timeout or an unconnected socket throws. A failed
                // connect surfaces from Wait as an AggregateException, which the catch unwraps to
                // its underlying exception.
                if (!tcp.ConnectAsync(host, 443).Wait(TimeSpan.FromSeconds(15)) || !tcp.Connected)
                    throw new IOException("сервер не ответил на порту 443");
                ClientLog.Write("cstp tcp " + host + ":443 local " + tcp.Client.LocalEndPoint);
            }
            catch (AggregateException ex)
            {
                throw ex.GetBaseException();
            }
            var ssl = new SslStream(tcp.GetStream(), false);
            ssl.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                      System.Security.Authentication.SslProtocols.Tls13
            });
            ClientLog.Write("cstp tls " + ssl.SslProtocol);
            var pipe = new BytePipe(ssl);
            var cookies = new List<string>();
            var body = InitXml(host);
            var complete = false;
            // Each round merges the reply's cookies, and a body with type complete ends the loop.
            // Otherwise the next post answers only the username and password fields the form asked
            // for, and a form asking for neither stops the loop.
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                var reply = PostXml(ssl, pipe, host, body, cookies);
                ClientLog.Write("cstp auth " + attempt + " http " + reply.Status + " bytes " + reply.Body.Length);
                cookies = MergeCookies(cookies, reply.Headers.GetValueOrDefault("set-cookie") ?? []);
                if (reply.Body.Contains("type=\"complete\"", StringComparison.OrdinalIgnoreCase) ||
                    reply.Body.Contains("type='complete'", StringComparison.OrdinalIgnoreCase))
                {
                    complete = true;
                    break;
                }
                var asksUsername = reply.Body.Contains("name=\"username\"", StringComparison.OrdinalIgnoreCase) ||
                                   reply.Body.Contains("name='username'", StringComparison.OrdinalIgnoreCase);
                var asksPassword = reply.Body.Contains("name=\"password\"", StringComparison.OrdinalIgnoreCase) ||
                                   reply.Body.Contains("name='password'", StringComparison.OrdinalIgnoreCase);
                if (!asksUsername && !asksPassword)
                    break;
                body = ReplyXml(asksUsername ? username : null, asksPassword ? password : null);
            }
            // Login counts as accepted if a complete reply arrived or any cookie was collected.
            // For example, four rounds that still ask for a password but set a cookie still go on
            // to CONNECT.
            if (!complete && cookies.Count == 0)
                throw new IOException("сервер не принял логин");
            var config = ConnectTunnel(ssl, pipe, host, cookies);
            return new CstpConnection(tcp, ssl, config);
        }
        catch
        {
            // Any failure after the TcpClient exists disposes it before rethrowing, so the socket
            // is not left open.
            tcp.Dispose();
            throw;
        }
    }

    public void Send(int type, byte[]? payload = null)
    {
        payload ??= Array.Empty<byte>();
        var frame = EncodeFrame(type, payload);
        lock (_writeLock)
        {
            _ssl.Write(frame);
            _ssl.Flush();
        }
    }

    /// <summary>
    /// The 8-byte header holds three marker bytes, version 1 at byte 3, a big-endian payload length
    /// at bytes 4 and 5, the type at byte 6 and a zero at byte 7. For example, 0x05 0xDC in bytes 4
    /// and 5 gives a length of 1500.
    /// </summary>
    public (int type, byte[] payload) Read()
    {
        var head = _pipe.ReadExact(8);
        if (head[0] != 0x53 || head[1] != 0x54 || head[2] != 0x46)
            throw new IOException("неизвестный пакет туннеля");
        var length = head[4] << 8 | head[5];
        // Incoming payloads are capped at 20000 bytes, below the 65535 that EncodeFrame permits
        // for outgoing ones.
        if (head[3] != 1 || head[7] != 0 || length > 20000)
            throw new IOException("плохая длина пакета");
        return (head[6], _pipe.ReadExact(length));
    }

    public void Dispose()
    {
        // Each disposal is wrapped on its own, so a failure in one still lets the other run.
        try { _ssl.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
    }

    internal static byte[] EncodeFrame(int type, byte[] payload)
    {
        var length = payload.Length;
        // The length must fit the two-byte field, and byte 7 stays zero from array initialization.
        if (length > 0xffff)
            throw new IOException("слишком большой пакет");
        var frame = new byte[length + 8];
        frame[0] = 0x53; frame[1] = 0x54; frame[2] = 0x46; frame[3] = 0x01;
        frame[4] = (byte)(length >> 8);
        frame[5] = (byte)length;
        frame[6] = (byte)type;
        payload.CopyTo(frame, 8);
        return frame;
    }

    internal static string InitXml(string host)
    {
        // This is the first body of the login exchange, and the host becomes the group-access URL.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><config-auth client=\"vpn\" type=\"init\" aggregate-auth-version=\"2\"><version who=\"vpn\">5.1.0.0</version><device-id>windows-quasavex</device-id><group-access>https://" + host + "</group-access></config-auth>";
    }

    internal static string ReplyXml(string? username, string? password)
    {
        // A null name or password leaves its element out entirely, so only the fields the server's
        // form asked for are sent.
        var user = username is null ? "" : "<username>" + Escape(username) + "</username>";
        var pass = password is null ? "" : "<password>" + Escape(password) + "</password>";
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><config-auth client=\"vpn\" type=\"auth-reply\" aggregate-auth-version=\"2\"><version who=\"vpn\">5.1.0.0</version><auth>" + user + pass + "</auth></config-auth>";
    }

    internal static string Escape(string value)
    {
        // Credentials go into element text, not attributes, and only these three characters are
        // replaced. Ampersand is replaced first so the entities added afterwards are not escaped
        // again.
        return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    internal static List<(string Address, int Prefix)> ParseExcludes(IEnumerable<string> headers)
    {
        var result = new List<(string, int)>();
        foreach (var header in headers)
            foreach (var item in header.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split('/');
                if (parts.Length != 2 || parts[0].Contains(':'))
                    continue;
                if (!int.TryParse(parts[1], out var prefix))
                    prefix = PrefixOf(parts[1], 0);
                if (prefix < 1 || prefix > 32 || !IPAddress.TryParse(parts[0], out var address) ||
                    address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                result.Add((parts[0], prefix));
            }
        return result;
    }

    internal static int PrefixOf(string mask, int fallback = 24)
    {
        var parts = mask.Split('.');
        if (parts.Length != 4)
            return fallback;
        var result = 0;
        foreach (var part in parts)
        {
            if (!int.TryParse(part, out var value) || value < 0 || value > 255)
                return fallback;
            result += BitOperations.PopCount((uint)value);
        }
        return Math.Clamp(result, 0, 32);
    }

    private static TunnelConfig ConnectTunnel(SslStream ssl, BytePipe pipe, string host, List<string> cookies)
    {
        // Sends the collected cookies with the CONNECT. After a 200 the stream carries tunnel
        // frames rather than a body, so allowEmpty lets the header-only reply through.
        var request = "CONNECT /CSCOSSLC/tunnel HTTP/1.1\r\nHost: " + host + "\r\nUser-Agent: AnyConnect Windows 5.1.0.0\r\nCookie: " +
            string.Join("; ", cookies) + "\r\nX-CSTP-Version: 1\r\nX-CSTP-Hostname: windows\r\nX-CSTP-MTU: 1280\r\nX-CSTP-Base-MTU: 1280\r\nX-CSTP-Address-Type: IPv4\r\nX-CSTP-Full-IPv6-Capability: false\r\nConnection: close\r\n\r\n";
        ssl.Write(Encoding.Latin1.GetBytes(request));
        ssl.Flush();
        var reply = ReadReply(pipe, allowEmpty: true);
        ClientLog.Write("cstp connect http " + reply.Status);
        if (reply.Status != 200)
            throw new IOException($"туннель отклонён: HTTP {reply.Status}");
        var address = First(reply.Headers, "x-cstp-address") ?? throw new IOException("сервер не выдал адрес");
        var mask = First(reply.Headers, "x-cstp-netmask") ?? "255.255.255.0";
        var dns = reply.Headers.GetValueOrDefault("x-cstp-dns") ?? [];
        // A missing or unparsable MTU becomes 1280, and any MTU is then clamped to 576 to 1400, so
        // 1500 becomes 1400.
        var mtu = int.TryParse(First(reply.Headers, "x-cstp-mtu"), out var value) ? value : 1280;
        var excludes = ParseExcludes(reply.Headers.GetValueOrDefault("x-cstp-split-exclude") ?? []);
        ClientLog.Write("cstp address " + address + " mask " + mask + " mtu " + mtu + " dns " + string.Join(",", dns) + " excludes " + excludes.Count);
        return new TunnelConfig(address, PrefixOf(mask), dns, Math.Clamp(mtu, 576, 1400), excludes);
    }

    private static HttpReply PostXml(SslStream ssl, BytePipe pipe, string host, string xml, List<string> cookies)
    {
        // Content-Length is taken from the encoded bytes, so multi-byte UTF-8 characters are
        // counted correctly.
        var payload = Encoding.UTF8.GetBytes(xml);
        // The Cookie header is left out when no cookies are held yet, as on the first post.
        var cookie = cookies.Count == 0 ? "" : "Cookie: " + string.Join("; ", cookies) + "\r\n";
        var head = "POST / HTTP/1.1\r\nHost: " + host + "\r\nUser-Agent: AnyConnect Windows 5.1.0.0\r\nAccept: */*\r\nAccept-Encoding: identity\r\nX-Transcend-Version: 1\r\nX-Aggregate-Auth: 1\r\nX-AnyConnect-Platform: win\r\nContent-Type: application/xml\r\n" +
            $"Content-Length: {payload.Length}\r\n" + cookie + "Connection: keep-alive\r\n\r\n";
        ssl.Write(Encoding.Latin1.GetBytes(head));
        ssl.Write(payload);
        ssl.Flush();
        return ReadReply(pipe, allowEmpty: false);
    }

    /// <summary>
    /// Reads one HTTP response; the body comes from Content-Length when positive, otherwise chunked
    /// encoding, otherwise it is empty, which only allowEmpty accepts.
    /// </summary>
    private static HttpReply ReadReply(BytePipe pipe, bool allowEmpty)
    {
        var header = pipe.ReadHeader();
        var lines = header.Split("\r\n");
        var startParts = lines[0].Split(' ');
        if (startParts.Length < 2 || !int.TryParse(startParts[1], out var status))
            throw new IOException("плохой ответ сервера");
        // Header names compare case-insensitively, and repeated headers, such as several
        // Set-Cookie lines, are kept in order in one list.
        var headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var split = line.IndexOf(':');
            // Skips the empty lines left by the closing CR LF CR LF and any line with no name
            // before its colon.
            if (split <= 0)
                continue;
            var key = line[..split].Trim();
            if (headers.TryGetValue(key, out var list))
                list.Add(line[(split + 1)..].Trim());
            else
                headers[key] = [line[(split + 1)..].Trim()];
        }
        var length = int.TryParse(First(headers, "content-length"), out var value) ? value : 0;
        var chunked = (headers.GetValueOrDefault("transfer-encoding") ?? []).Any(item => item.Contains("chunked", StringComparison.OrdinalIgnoreCase));
        var body = length > 0 ? Encoding.UTF8.GetString(pipe.ReadExact(length)) :
            chunked ? ReadChunks(pipe) : (allowEmpty ? "" : throw new IOException("пустой ответ сервера"));
        return new HttpReply(status, headers, body);
    }

    private static string? First(Dictionary<string, List<string>> headers, string name)
    {
        return headers.TryGetValue(name, out var values) && values.Count > 0 ? values[0] : null;
    }

    private static string ReadChunks(BytePipe pipe)
    {
        var builder = new StringBuilder();
        for (;;)
        {
            // The size line is hexadecimal, and anything after a semicolon is ignored, so "1a;x=y"
            // gives 26. The CR LF after each chunk's data is consumed by ReadExact(2).
            var size = Convert.ToInt32(pipe.ReadLine().Split(';')[0].Trim(), 16);
            if (size == 0)
            {
                // After the zero-size chunk, reads the one line that follows it.
                pipe.ReadLine();
                break;
            }
            builder.Append(Encoding.UTF8.GetString(pipe.ReadExact(size)));
            pipe.ReadExact(2);
        }
        return builder.ToString();
    }

    private static List<string> MergeCookies(List<string> existing, List<string> raw)
    {
        // Cookies are keyed by the text before the first equals sign. The existing list is either
        // empty or the output of an earlier merge, so its keys are unique for ToDictionary.
        var map = existing.ToDictionary(item => item.Split('=')[0], item => item);
        foreach (var value in raw)
        {
            // Attributes after the semicolon are dropped, and a later cookie with the same name
            // replaces the earlier one, so "sid=abc; Path=/" stores "sid=abc".
            var cookie = value.Split(';')[0].Trim();
            var key = cookie.Split('=')[0];
            if (cookie.Contains('='))
                map[key] = cookie;
        }
        return map.Values.ToList();
    }

    private sealed record HttpReply(int Status, Dictionary<string, List<string>> Headers, string Body);
}
