// Stand-in for the WelnoVo server: builds the minimal API. Every /api route but sign-in, refresh,
// sign-out and health needs a bearer token; requests are served one at a time over the in-memory
// Store.
using System.Text.Json;
using WelnoVo.Client.Core;

namespace WelnoVo.Server;

public static class ServerApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        });
        // The office page is built from a string (opaque origin): its text may be read from anywhere.
        builder.Services.AddCors(o => o.AddPolicy("office", p => p.AllowAnyOrigin()));
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64L * 1024 * 1024);
        var app = builder.Build();
        var cfg = app.Configuration;
        var store = new Store(
            cfg["Admin:Username"] ?? "admin",
            cfg["Admin:Password"] ?? "admin1234",
            int.TryParse(cfg["AccessTokenSeconds"], out var ttl) ? ttl : 900);
        // The editor and call pages run on the desktop's virtual host and call the API themselves.
        app.UseCors(p => p.WithOrigins("https://dalvobex.editor").AllowAnyHeader().AllowAnyMethod()
            .WithExposedHeaders("X-Version-Number", "X-Sha256"));

        var gate = new SemaphoreSlim(1, 1);
        var open = app.MapGroup("");
        open.AddEndpointFilter(async (ctx, next) =>
        {
            await gate.WaitAsync();
            try { return await next(ctx); } finally { gate.Release(); }
        });
        var api = app.MapGroup("/api");
        api.AddEndpointFilter(async (ctx, next) =>
        {
            await gate.WaitAsync();
            try
            {
                var user = store.Authenticate(ctx.HttpContext);
                if (user is null) return Store.Error(401, "unauthorized", "Session expirée.");
                ctx.HttpContext.Items["user"] = user;
                return await next(ctx);
            }
            finally { gate.Release(); }
        });

        AuthEndpoints.Map(open, api, store);
        FileEndpoints.Map(open, api, store);
        TaskEndpoints.Map(api, store);
        ChatEndpoints.Map(api, store);
        MiscEndpoints.Map(open, api, store, cfg);
        return app;
    }
}
