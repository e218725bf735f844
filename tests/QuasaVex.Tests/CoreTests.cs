/*
 * Unit tests for helpers that need no network: endpoint ordering, CSTP frame encoding, parsing of
 * excluded routes, mask-to-prefix conversion, and BytePipe's reads over an in-memory stream.
 */
using System.Text;

namespace QuasaVex.Tests;

public sealed class EndpointsTests
{
    [Fact]
    public void Order_puts_typed_first_keeps_only_https_and_drops_duplicates()
    {
        var order = Endpoints.Order(
            " https://my.example/ ",
            ["http://plain.example", "HTTPS://MY.EXAMPLE", "https://other.example/", "https://other.example"]);

        Assert.Equal("https://my.example", order[0]);
        Assert.Equal(Endpoints.DefaultApi, order[1]);
        Assert.Equal("https://other.example", order[^1]);
        Assert.DoesNotContain(order, item => item.StartsWith("http:"));
        Assert.Equal(order.Count, order.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Fact]
    public void Order_sorts_vpn_hosts_by_number_with_unnumbered_last()
    {
        // Numbered vpn hosts merge with the default edges by their number: vpn2 falls between the
        // second and third default, vpn10 comes after the third, and the unnumbered host comes
        // last.
        var order = Endpoints.Order(null, ["https://vpn10.example", "https://vpn.example", "https://vpn2.example"]);

        Assert.Equal(
            [
                Endpoints.DefaultApi, Endpoints.DefaultEdges[0], Endpoints.DefaultEdges[1], "https://vpn2.example",
                Endpoints.DefaultEdges[2], "https://vpn10.example", "https://vpn.example",
            ],
            order);
    }
}

public sealed class FrameTests
{
    [Fact]
    public void EncodeFrame_writes_the_header_and_refuses_oversized_payloads()
    {
        var frame = CstpConnection.EncodeFrame(3, [1, 2, 3, 4, 5]);

        // The expected frame is three fixed bytes, a 1, the payload length as big-endian 16 bits
        // (0, 5), the type 3, a zero byte, and then the payload. A length of 65536 does not fit in
        // 16 bits.
        Assert.Equal(new byte[] { 0x53, 0x54, 0x46, 1, 0, 5, 3, 0, 1, 2, 3, 4, 5 }, frame);
        Assert.Throws<IOException>(() => CstpConnection.EncodeFrame(0, new byte[65536]));
    }
}

public sealed class ExcludeTests
{
    [Fact]
    public void ParseExcludes_takes_bit_counts_and_masks_and_drops_ipv6_and_bad_items()
    {
        var excludes = CstpConnection.ParseExcludes(
            ["10.0.0.0/8, 198.51.100.0/255.255.255.0", "fd00::/64 1.2.3.4 300.1.1.1/24 192.0.2.0/0 192.0.2.0/x"]);

        Assert.Equal([("10.0.0.0", 8), ("198.51.100.0", 24)], excludes);
    }

    [Fact]
    public void PrefixOf_counts_mask_bits_and_falls_back_to_24()
    {
        Assert.Equal(20, CstpConnection.PrefixOf("255.255.240.0"));
        Assert.Equal(24, CstpConnection.PrefixOf("255.255"));
        Assert.Equal(24, CstpConnection.PrefixOf("255.256.0.0"));
    }
}

public sealed class BytePipeTests
{
    private static BytePipe Over(string text) => new(new MemoryStream(Encoding.Latin1.GetBytes(text)));

    [Fact]
    public void ReadExact_throws_when_the_stream_ends_early()
    {
        Assert.Throws<IOException>(() => Over("abc").ReadExact(4));
    }

    [Fact]
    public void ReadLine_drops_carriage_returns()
    {
        // A lone \r is dropped as well, not only one before \n, so "a\rb" reads as "ab".
        var pipe = Over("a\rb\r\nnext\n");

        Assert.Equal("ab", pipe.ReadLine());
        Assert.Equal("next", pipe.ReadLine());
    }

    [Fact]
    public void ReadHeader_stops_at_the_blank_line_and_leaves_the_body()
    {
        var pipe = Over("HTTP/1.1 200 OK\r\nA: b\r\n\r\nbody");

        // ReadHeader returns everything up to and including the blank line, with the CRLFs kept,
        // and leaves the body unread.
        Assert.Equal("HTTP/1.1 200 OK\r\nA: b\r\n\r\n", pipe.ReadHeader());
        Assert.Equal("body", Encoding.Latin1.GetString(pipe.ReadExact(4)));
    }
}
