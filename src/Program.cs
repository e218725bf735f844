/*
 * Parses an optional --api address and a command, checks its argument count, then runs it against
 * the account API. The connect command goes further: it opens a CSTP tunnel to the fastest server
 * that answered, checks the tunnel with a DPD frame, and waits for Enter before it disconnects.
 * Main returns 0 on success, 2 on a wrong command or argument count, and 1 when any step throws,
 * after printing the exception's message.
 */
namespace QuasaVex;

/// <summary>
/// Console front: one command per job, each run through ApiClient and CstpConnection.
/// </summary>
internal static class Program
{
    private const string Usage = """
        Использование: QuasaVex [--api URL] КОМАНДА
          register EMAIL PASSWORD        регистрация, код придёт на почту
          confirm EMAIL CODE PASSWORD    подтверждение регистрации
          login EMAIL PASSWORD           вход
          servers TOKEN                  серверы по скорости ответа
          connect EMAIL PASSWORD         туннель через самый быстрый сервер
        """;

    public static async Task<int> Main(string[] args)
    {
        string? typed = null;
        if (args.Length >= 2 && args[0] == "--api")
        {
            typed = args[1];
            args = args[2..];
        }

        // need counts the command word itself, so "login EMAIL PASSWORD" needs 3. A missing or
        // unknown command gets -1, which no length can equal, so it prints the usage text.
        var need = args.Length == 0 ? -1 : args[0] switch
        {
            "register" or "login" or "connect" => 3,
            "confirm" => 4,
            "servers" => 2,
            _ => -1,
        };
        if (args.Length != need)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // The typed address is tried first, then the built-in ones.
        var api = new ApiClient(Endpoints.Order(typed, null));
        try
        {
            switch (args[0])
            {
                case "register":
                    await api.Register(args[1], args[2]);
                    Console.WriteLine("Код подтверждения отправлен на " + args[1]);
                    break;
                case "confirm":
                    Print(await api.Confirm(args[1], args[2], args[3]));
                    break;
                case "login":
                    Print(await api.Login(args[1], args[2]));
                    break;
                case "servers":
                    // Servers are printed in the order Measure returns them, and a null PingMs
                    // prints as no answer.
                    foreach (var server in await ApiClient.Measure(await api.Servers(args[1])))
                    {
                        Console.WriteLine(
                            $"{server.Fqdn}:{server.Port} {server.City}, {server.Country}: " +
                            (server.PingMs is { } ping ? ping + " мс" : "не ответил"));
                    }
                    break;
                case "connect":
                    // connect logs in again to get a token and a username, and passes the plain
                    // password on, because CstpConnection.Open takes the password, not the token.
                    await Connect(await api.Login(args[1], args[2]), args[2], api);
                    break;
            }

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Ошибка: " + ex.Message);
            return 1;
        }
    }

    private static void Print(Session session)
    {
        Console.WriteLine("Пользователь: " + session.Username);
        Console.WriteLine("Почта: " + session.Email);
        Console.WriteLine("Токен: " + session.Token);
    }

    private static async Task Connect(Session session, string password, ApiClient api)
    {
        var servers = await ApiClient.Measure(await api.Servers(session.Token));
        // Relies on Measure's order: the first server with a ping wins. If none answered, the
        // throw reaches Main's catch and gives exit code 1.
        var server = servers.FirstOrDefault(item => item.PingMs.HasValue) ??
                     throw new IOException("ни один сервер не ответил");
        Console.WriteLine($"Сервер: {server.Fqdn} ({server.City}, {server.Country})");
        // using disposes the connection on every way out of this method, including exceptions from
        // Read.
        using var connection = CstpConnection.Open(server.Fqdn, session.Username, password, null);
        var config = connection.Config;
        Console.WriteLine($"Адрес туннеля: {config.Address}/{config.Prefix}");
        foreach (var dns in config.Dns)
        {
            Console.WriteLine("DNS: " + dns);
        }

        Console.WriteLine("MTU: " + config.Mtu);
        foreach (var (ip, prefix) in config.Excludes)
        {
            Console.WriteLine($"Мимо туннеля: {ip}/{prefix}");
        }

        // Type 3 asks for a DPD reply. The loop below waits for type 4 with no limit on how many
        // frames it skips.
        connection.Send(3);
        // Frames other than the DPD response, such as keepalives, are skipped.
        while (connection.Read().type != 4)
        {
        }

        Console.WriteLine("Шлюз ответил на DPD. Туннель открыт, Enter отключает.");
        // ReadLine returns on Enter or when input ends, so closing standard input also ends the
        // session.
        Console.ReadLine();
        // Type 5 asks the gateway to disconnect before the connection is disposed.
        connection.Send(5);
        Console.WriteLine("Отключено.");
    }
}
