// Stand-in for the provider's account service, which can't be had here: register, confirm, login
// and the server list, with accounts in memory. It "mails" a confirmation code by printing it and
// writing it to MAIL/EMAIL.code, and adds each confirmed account to the gateway's (ocserv's)
// password file with ocpasswd. Settings: Mail (folder), Passwd (file), servers.json (the list).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var mail = app.Configuration["Mail"] ?? "mail";
var passwd = app.Configuration["Passwd"];
var servers = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json"));
var pending = new ConcurrentDictionary<string, (string Code, string Password)>(StringComparer.OrdinalIgnoreCase);
var accounts = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, string>();
var gate = new object();

app.MapPost("/v1/app/register", (Form form) =>
{
    if (string.IsNullOrEmpty(form.Email) || string.IsNullOrEmpty(form.Password))
        return Refuse(400, "укажите почту и пароль");
    if (accounts.ContainsKey(form.Email))
        return Refuse(409, "эта почта уже зарегистрирована");
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    pending[form.Email] = (code, form.Password);
    Directory.CreateDirectory(mail);
    File.WriteAllText(Path.Combine(mail, form.Email + ".code"), code);
    Console.WriteLine($"код для {form.Email}: {code}");
    return Results.NoContent();
});

app.MapPost("/v1/app/confirm", (Form form) =>
{
    if (form.Email is null || !pending.TryGetValue(form.Email, out var wait) ||
        wait.Code != form.Code || wait.Password != form.Password)
        return Refuse(400, "неверный код или пароль");
    // ocpasswd fails when another run holds the password file, so confirms add users one at a time.
    if (passwd is not null)
        lock (gate)
            AddToGateway(passwd, Username(form.Email), wait.Password);
    accounts[form.Email] = wait.Password;
    pending.TryRemove(form.Email, out _);
    return Issue(form.Email);
});

app.MapPost("/v1/app/login", (Form form) =>
    form.Email is not null && accounts.TryGetValue(form.Email, out var password) && password == form.Password
        ? Issue(form.Email)
        : Refuse(401, "неверная почта или пароль"));

app.MapGet("/v1/app/servers", (HttpRequest request) =>
    tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""))
        ? Results.Text(servers, "application/json")
        : Refuse(401, "сессия недействительна"));

app.Run();

IResult Issue(string email)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[token] = email;
    return Results.Json(new { token, email, username = Username(email) });
}

// The gateway's user name and the session's are the same: the part of the email before '@'.
static string Username(string email) => email.Split('@')[0];

static IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);

// ocpasswd reads the new password twice from standard input.
static void AddToGateway(string file, string username, string password)
{
    var start = new ProcessStartInfo("ocpasswd", ["-c", file, username]) { RedirectStandardInput = true };
    using var process = Process.Start(start)!;
    process.StandardInput.Write(password + "\n" + password + "\n");
    process.StandardInput.Close();
    process.WaitForExit();
    if (process.ExitCode != 0)
        throw new InvalidOperationException("ocpasswd: код " + process.ExitCode);
}

internal sealed record Form(string? Email, string? Password, string? Code);
