// Stand-in for the PelroTro server, which cannot be had here: a small in-memory server that
// answers exactly the calls of the program's account, owner-binding and device-link clients, and
// serves the few account-site pages they open. Accounts come from appsettings.json; everything
// else lives in memory and is gone when it stops.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace PelroTro.StandInServer;

public sealed record StandInAccount(string Password, string DisplayName, string Level);

public static class StandInServer
{
    private sealed record LoginRequest(string Login, string Password);
    private sealed record CodeRequest(string Code, string? DeviceId);

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        // The settings lie beside the server's own assembly, wherever it is started from.
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var accounts = app.Configuration.GetSection("Accounts").Get<Dictionary<string, StandInAccount>>() ?? [];
        var browserLoginLifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("BrowserLogin:ExpirySeconds", 300));
        var pollIntervalMs = app.Configuration.GetValue("BrowserLogin:PollIntervalMs", 1000);
        var tokens = new ConcurrentDictionary<string, string>();          // access token -> login
        var secrets = new ConcurrentDictionary<string, string>();         // device id -> first secret seen
        var bindings = new ConcurrentDictionary<string, (string Login, string Status)>(); // device id -> account
        var browserLogins = new ConcurrentDictionary<string, (DateTimeOffset ExpiresAt, string? Token)>();
        var linkCodes = new ConcurrentDictionary<string, string>();       // one-time code -> login

        static IResult Refuse(int status, string message) => Results.Json(new { error = message }, statusCode: status);
        static IResult Page(string title, string body) => Results.Content(
            $"<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>{title}</title><h1>{title}</h1>{body}</html>", "text/html; charset=utf-8");
        static string NewSecretValue(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
        bool PasswordFits(string? login, string? password) =>
            login is not null && accounts.TryGetValue(login, out var account) && account.Password == password;
        string IssueToken(string login)
        {
            var token = NewSecretValue(32);
            tokens[token] = login;
            return token;
        }
        string? Engineer(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) &&
            tokens.TryGetValue(header["Bearer ".Length..], out var login) ? login : null;
        object Owner(string login, string status) => new { accountName = accounts[login].DisplayName, level = accounts[login].Level, status };

        app.MapPost("/api/engineer/login", (LoginRequest body) => PasswordFits(body.Login, body.Password)
            ? Results.Json(new { accessToken = IssueToken(body.Login) })
            : Refuse(401, "Неверный логин или пароль."));
        app.MapGet("/api/engineer/profile", (HttpRequest request) => Engineer(request) is { } login
            ? Results.Json(new { login, displayName = accounts[login].DisplayName })
            : Refuse(401, "Вход в аккаунт не выполнен."));
        app.MapPost("/api/engineer/browser-logins", () =>
        {
            var id = NewSecretValue(16);
            browserLogins[id] = (DateTimeOffset.UtcNow + browserLoginLifetime, null);
            return Results.Json(new { id, pagePath = $"sign-in/{id}", pollIntervalMs });
        });
        app.MapGet("/api/engineer/browser-logins/{id}", (string id) =>
        {
            if (!browserLogins.TryGetValue(id, out var login)) return Refuse(404, "Вход через сайт не найден.");
            // The token is handed over once; afterwards the sign-in no longer exists.
            if (login.Token is not null && browserLogins.TryRemove(id, out _)) return Results.Json(new { status = "approved", accessToken = login.Token });
            return Results.Json(new { status = DateTimeOffset.UtcNow > login.ExpiresAt ? "expired" : "pending" });
        });
        app.MapPost("/api/engineer/device-link-codes", (HttpRequest request) =>
        {
            if (Engineer(request) is not { } login) return Refuse(401, "Вход в аккаунт не выполнен.");
            var code = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
            linkCodes[code] = login;
            return Results.Json(new { code });
        });

        // Device calls: the first secret seen for a device id is that device's, so another secret
        // under the same id is someone else and is refused.
        var device = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            string id = headers["X-Device-Id"].ToString(), secret = headers["X-Device-Secret"].ToString();
            if (id.Length == 0 || secret.Length == 0) return Refuse(401, "Устройство не представилось.");
            return secrets.GetOrAdd(id, secret) == secret ? await next(context) : Refuse(401, "Ключ устройства не совпадает с известным серверу.");
        });
        static string DeviceId(HttpRequest request) => request.Headers["X-Device-Id"].ToString();
        device.MapGet("/gateway/owner", (HttpRequest request) => bindings.TryGetValue(DeviceId(request), out var binding)
            ? Results.Json(Owner(binding.Login, binding.Status))
            : Results.NoContent());
        IResult Bind(HttpRequest request, string status)
        {
            if (Engineer(request) is not { } login) return Refuse(401, "Вход в аккаунт не выполнен.");
            bindings[DeviceId(request)] = (login, status);
            return Results.Json(Owner(login, status));
        }
        device.MapPost("/gateway/owner", (HttpRequest request) => Bind(request, "Владелец подтверждён"));
        device.MapPost("/account/computers", (HttpRequest request) => Bind(request, "Компьютер подключён к аккаунту"));
        device.MapPost("/device-links/inspect", (CodeRequest body, HttpRequest request) => linkCodes.TryGetValue(body.Code, out var login)
            ? Results.Json(new { accountName = accounts[login].DisplayName, deviceId = DeviceId(request) })
            : Refuse(404, "Код привязки не найден или уже использован. Получите новый код на сайте."));
        device.MapPost("/device-links/approve", (CodeRequest body, HttpRequest request) =>
        {
            if (body.DeviceId != DeviceId(request)) return Refuse(400, "Код проверялся для другого компьютера.");
            if (!linkCodes.TryRemove(body.Code, out var login)) return Refuse(404, "Код привязки не найден или уже использован. Получите новый код на сайте.");
            bindings[DeviceId(request)] = (login, "Компьютер подключён к аккаунту");
            return Results.Ok();
        });

        // The account site's pages.
        app.MapGet("/", () => Page("Аккаунт PelroTro", "<p>Мои компьютеры и настройки аккаунта.</p>"));
        app.MapGet("/forgot-password", () => Page("Восстановление пароля", "<p>Обратитесь к администратору стенда: пароли задаются в его настройках.</p>"));
        app.MapGet("/sign-in/{id}", (string id) => Page("Вход в PelroTro",
            "<form method=\"post\"><input name=\"login\" placeholder=\"Логин\"><input name=\"password\" type=\"password\" placeholder=\"Пароль\"><button>Войти и подтвердить</button></form>"));
        app.MapPost("/sign-in/{id}", async (string id, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? login = form["login"], password = form["password"];
            if (!browserLogins.TryGetValue(id, out var pending) || DateTimeOffset.UtcNow > pending.ExpiresAt)
                return Page("Вход не найден", "<p>Время входа истекло. Начните вход в программе заново.</p>");
            if (!PasswordFits(login, password)) return Page("Вход в PelroTro", "<p>Неверный логин или пароль.</p>");
            browserLogins[id] = pending with { Token = IssueToken(login!) };
            return Page("Вход подтверждён", "<p>Вернитесь в программу PelroTro.</p>");
        });
        return app;
    }
}
