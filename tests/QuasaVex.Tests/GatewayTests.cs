/*
 * End-to-end tests against ocserv on localhost:443 together with the account service. A confirmed
 * account opens a CSTP tunnel, receives its address, DNS servers, MTU and excluded routes, gets a
 * DPD answer and writes the client log. A wrong password fails, and the built program's connect
 * command runs through to exit. Each test confirms a fresh account first, because confirmation is
 * what adds the user to the gateway's password file.
 */
using System.Diagnostics;
using System.Net;

namespace QuasaVex.Tests;

/// <summary>
/// Against Debian's ocserv on localhost:443. Only DPD and DISCONNECT frames are sent: nothing goes
/// to the tunnel addresses that the gateway hands out.
/// </summary>
public sealed class GatewayTests
{
    [Fact]
    public async Task Open_with_a_confirmed_account_gives_the_settings_answers_dpd_and_logs()
    {
        var session = await Stand.Confirmed(Stand.NewEmail(), "gate1");

        using var connection = CstpConnection.Open("localhost", session.Username, "gate1", null);
        var config = connection.Config;
        connection.Send(3);
        // The gateway may push other frames first (its new tun device's own packets); the program
        // skips them too.
        var type = connection.Read().type;
        // At most 20 frames are skipped, so a gateway that never answers DPD fails the assert
        // instead of hanging the test.
        for (var skipped = 0; type != 4 && skipped < 20; skipped++)
            type = connection.Read().type;

        // Only the first three bytes are checked, because the gateway picks the host part of the
        // address.
        Assert.Equal([10, 10, 0], IPAddress.Parse(config.Address).GetAddressBytes()[..3]);
        Assert.Equal(24, config.Prefix);
        Assert.Equal(["10.10.0.1", "10.10.0.2"], config.Dns);
        Assert.InRange(config.Mtu, 576, 1400);
        Assert.Equal([("198.51.100.0", 24)], config.Excludes);
        Assert.Equal(4, type);
        // Open writes client.log under the user's ApplicationData folder, and the assigned address
        // must appear in it.
        var log = File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuasaVex", "client.log"));
        Assert.Contains("cstp address " + config.Address, log);
        connection.Send(5);
    }

    [Fact]
    public async Task Open_with_a_wrong_password_ends_in_an_IOException()
    {
        var session = await Stand.Confirmed(Stand.NewEmail(), "gate2");

        Assert.Throws<IOException>(() => CstpConnection.Open("localhost", session.Username, "wrong", null));
    }

    [Fact]
    public async Task The_connect_command_prints_the_tunnel_and_exits_when_input_ends()
    {
        var email = Stand.NewEmail();
        await Stand.Confirmed(email, "gate3");
        var start = new ProcessStartInfo(
            "dotnet",
            [Path.Combine(AppContext.BaseDirectory, "QuasaVex.dll"), "--api", Stand.Api, "connect", email, "gate3"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };

        using var program = Process.Start(start)!;
        // Closing standard input makes Console.ReadLine in Connect return at once, so the program
        // sends DISCONNECT and exits without anyone pressing Enter.
        program.StandardInput.Close();
        var output = await program.StandardOutput.ReadToEndAsync();
        // The 60-second token makes a hung program fail the test with a cancellation instead of
        // blocking forever.
        await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

        Assert.Equal(0, program.ExitCode);
        Assert.Contains("Адрес туннеля: 10.10.0.", output);
        Assert.Contains("Шлюз ответил на DPD", output);
    }
}
