/*
 * Starts the server application in-process for tests and holds an admin client already signed in
 * to it. StartAsync builds the app with extra command-line settings, reads back the address it
 * bound, and logs the admin in; NewUserAsync and ClientAsync then create and sign in more clients
 * against that same Url. DisposeAsync disposes the admin client and then stops the app.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using WelnoVo.Client.Core;
using WelnoVo.Server;

namespace WelnoVo.Client.Core.Tests;

/// <summary>The server stand-in started in-process on a free loopback port.</summary>
public sealed class TestServer : IAsyncDisposable
{
    public const string AdminPassword = "admin-pass-1";
    private readonly WebApplication _app;
    public string Url { get; }
    public ApiClient Admin { get; } = new();

    private TestServer(WebApplication app, string url)
    {
        _app = app;
        Url = url;
    }

    public static async Task<TestServer> StartAsync(params string[] args)
    {
        // Port 0 lets the operating system pick a free loopback port, and the admin password set
        // here is the one the login below uses.
        var app = ServerApp.Create(args.Concat(new[]
        {
            "--urls", "http://127.0.0.1:0", "--Admin:Password", AdminPassword, "--Logging:LogLevel:Default", "Warning",
        }).ToArray());
        await app.StartAsync();
        // The actual address is known only after start, so it is read from the server addresses
        // feature.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var server = new TestServer(app, url);
        server.Admin.Configure(url);
        await server.Admin.LoginAsync("admin", AdminPassword);
        return server;
    }

    public async Task<ApiClient> ClientAsync(string username, string password = "password-1")
    {
        var api = new ApiClient();
        api.Configure(Url);
        await api.LoginAsync(username, password);
        return api;
    }

    /// <summary>Creates an account through the admin and signs it in.</summary>
    public async Task<ApiClient> NewUserAsync(string username, string? displayName = null)
    {
        // Every new user gets the same password, matching the default in ClientAsync.
        await Admin.CreateUserAsync(username, "password-1", displayName ?? username, null);
        return await ClientAsync(username);
    }

    public async ValueTask DisposeAsync()
    {
        Admin.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
