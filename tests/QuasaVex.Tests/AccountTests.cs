/*
 * Runs the account client against the local account service at localhost:8443: register and
 * confirm, login, the server list and its ranking by ping, and failover past a dead address. Stand
 * builds a client the same way the program does and gives each test its own email so accounts
 * never collide. Its Confirmed helper reads the mailed code from stubs/run/mail. Refusals from the
 * service arrive as InvalidOperationException carrying the service's error text.
 */
namespace QuasaVex.Tests;

/// <summary>
/// The stand-ins that stubs/start runs: the account service and the gateway.
/// </summary>
internal static class Stand
{
    public const string Api = "https://localhost:8443";

    /// <summary>
    /// Root climbs parent folders from the build output until one of them contains a stubs folder.
    /// </summary>
    public static readonly string Run = Path.Combine(Root(AppContext.BaseDirectory), "stubs", "run");

    /// <summary>The client as the program makes it for --api.</summary>
    public static ApiClient Client() => new(Endpoints.Order(Api, null));

    public static string NewEmail() => "t" + Guid.NewGuid().ToString("N")[..12] + "@example.com";

    /// <summary>Registers and confirms a new account with the code that the stand-in mailed.</summary>
    public static async Task<Session> Confirmed(string email, string password)
    {
        var api = Client();
        await api.Register(email, password);
        // The code file is written during Register, so it can only be read after Register returns
        // and before Confirm.
        var code = File.ReadAllText(Path.Combine(Run, "mail", email + ".code"));
        return await api.Confirm(email, code, password);
    }

    private static string Root(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : Root(Path.GetDirectoryName(folder)!);
}

public sealed class AccountTests
{
    [Fact]
    public async Task Register_and_confirm_give_a_session_and_a_second_register_is_refused()
    {
        var email = Stand.NewEmail();

        var session = await Stand.Confirmed(email, "pass1");

        Assert.Equal(email, session.Email);
        Assert.Equal(email.Split('@')[0], session.Username);
        Assert.NotEmpty(session.Token);
        // The second Register comes after confirmation, when the email is already an account, so
        // the service answers 409 and its message becomes the exception text.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Stand.Client().Register(email, "pass1"));
        Assert.Equal("эта почта уже зарегистрирована", refused.Message);
    }

    [Fact]
    public async Task Login_with_the_right_password_gives_a_new_token_and_a_wrong_one_is_refused()
    {
        var email = Stand.NewEmail();
        var confirmed = await Stand.Confirmed(email, "pass2");

        var session = await Stand.Client().Login(email, "pass2");

        Assert.Equal(confirmed.Username, session.Username);
        // Every login issues a fresh random token, so it differs from the token that confirm gave.
        Assert.NotEqual(confirmed.Token, session.Token);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Stand.Client().Login(email, "wrong"));
    }

    [Fact]
    public async Task Servers_drop_entries_without_fqdn_default_the_port_and_need_a_valid_token()
    {
        var session = await Stand.Confirmed(Stand.NewEmail(), "pass3");

        var servers = await Stand.Client().Servers(session.Token);

        // Three entries are left after those without an fqdn are dropped. The entry with no port
        // gets 443.
        Assert.Equal(3, servers.Count);
        Assert.All(servers, server => Assert.Equal("localhost", server.Fqdn));
        Assert.Equal(443, servers.Single(server => server.City == "Без порта").Port);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Stand.Client().Servers("bad"));
    }

    [Fact]
    public async Task Measure_puts_reachable_servers_first_and_the_dead_one_last()
    {
        var session = await Stand.Confirmed(Stand.NewEmail(), "pass4");

        var ranked = await ApiClient.Measure(await Stand.Client().Servers(session.Token));

        Assert.NotNull(ranked[0].PingMs);
        // The entry on port 1 never answers, so it must sort last with a null ping.
        Assert.Equal(1, ranked[^1].Port);
        Assert.Null(ranked[^1].PingMs);
    }

    [Fact]
    public async Task A_dead_first_address_fails_over_to_the_next()
    {
        var email = Stand.NewEmail();
        await Stand.Confirmed(email, "pass5");

        // Nothing listens on port 1, so the call fails there and the client moves on to the second
        // address.
        var session = await new ApiClient(["https://localhost:1", Stand.Api]).Login(email, "pass5");

        Assert.Equal(email, session.Email);
    }
}
