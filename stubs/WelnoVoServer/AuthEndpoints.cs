// Stand-in for the WelnoVo server: sign-in with rotating refresh tokens, users and roles.
using System.Text.Json;
using WelnoVo.Client.Core;

namespace WelnoVo.Server;

public static class AuthEndpoints
{
    public static async Task<JsonElement> Body(HttpContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static void Map(RouteGroupBuilder open, RouteGroupBuilder api, Store s)
    {
        open.MapPost("/api/auth/login", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var u = s.Users.FirstOrDefault(x => string.Equals(x.Username, Store.Str(b, "username"), StringComparison.OrdinalIgnoreCase));
            if (u is null || !u.IsActive || u.PasswordHash != Store.Hash(Store.Str(b, "password") ?? ""))
                return Store.Error(401, "invalid_credentials", "Identifiant ou mot de passe incorrect.");
            u.LastSeenAt = DateTimeOffset.UtcNow;
            s.Record(u, "auth.login", "Connexion", "user", u.Id, u.DisplayName);
            return Results.Json(s.Issue(u));
        });
        open.MapPost("/api/auth/refresh", async (HttpContext ctx) =>
        {
            var result = s.Rotate(Store.Str(await Body(ctx), "refreshToken") ?? "");
            return result is null ? Store.Error(401, "invalid_refresh", "Session expirée.") : Results.Json(result);
        });
        open.MapPost("/api/auth/logout", async (HttpContext ctx) =>
        {
            s.Revoke(Store.Str(await Body(ctx), "refreshToken") ?? "");
            return Store.Ok();
        });
        open.MapGet("/api/health", () => Results.Json(new ApiClient.HealthDto("ok", "WelnoVo", DateTimeOffset.UtcNow)));

        api.MapGet("/users", () => Results.Json(new { users = s.Users.Select(u => u.Dto()) }));
        api.MapPost("/users", async (HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            var b = await Body(ctx);
            var username = Store.Str(b, "username")?.Trim() ?? "";
            var password = Store.Str(b, "password") ?? "";
            if (username.Length == 0 || password.Length < 8)
                return Store.Error(400, "invalid", "Identifiant requis et mot de passe de 8 caractères minimum.");
            if (s.Users.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                return Store.Error(409, "exists", "Cet identifiant existe déjà.");
            var user = new User
            {
                Username = username, PasswordHash = Store.Hash(password),
                DisplayName = Store.Str(b, "displayName") is { Length: > 0 } d ? d : username,
                Role = Store.Str(b, "role") == "admin" ? "admin" : "user",
            };
            s.Users.Add(user);
            s.Record(ctx.Me(), "user.create", "Utilisateur créé", "user", user.Id, user.DisplayName);
            return Results.Json(new { user = user.Dto() });
        });
        api.MapPatch("/users/me", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var b = await Body(ctx);
            if (Store.Str(b, "displayName") is { Length: > 0 } name) me.DisplayName = name;
            if (Store.Str(b, "newPassword") is { } pass)
            {
                if (me.PasswordHash != Store.Hash(Store.Str(b, "currentPassword") ?? ""))
                    return Store.Error(403, "wrong_password", "Mot de passe actuel incorrect.");
                if (pass.Length < 8) return Store.Error(400, "invalid", "Mot de passe de 8 caractères minimum.");
                me.PasswordHash = Store.Hash(pass);
            }
            return Results.Json(new { user = me.Dto() });
        });
        api.MapPatch("/users/{id}", async (string id, HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            var u = s.UserById(id);
            if (u is null) return NotFound();
            var b = await Body(ctx);
            if (Store.Str(b, "password") is { } pass)
            {
                if (pass.Length < 8) return Store.Error(400, "invalid", "Mot de passe de 8 caractères minimum.");
                u.PasswordHash = Store.Hash(pass);
            }
            if (Store.Str(b, "displayName") is { Length: > 0 } name) u.DisplayName = name;
            if (Store.Str(b, "role") is { } role) u.Role = role;
            if (Store.Has(b, "isActive")) u.IsActive = b.GetProperty("isActive").GetBoolean();
            return Results.Json(new { user = u.Dto() });
        });
        api.MapPut("/users/{id}/roles", async (string id, HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            var u = s.UserById(id);
            if (u is null) return NotFound();
            u.RoleIds = Store.Strings(await Body(ctx), "roleIds").Where(s.Roles.ContainsKey).Distinct().ToList();
            s.FilesRev++;
            return Store.Ok();
        });

        api.MapGet("/roles", () => Results.Json(new { roles = s.Roles.Values.Select(s.RoleDto) }));
        api.MapPost("/roles", async (HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            var b = await Body(ctx);
            var name = Store.Str(b, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Store.Error(400, "invalid", "Nom requis.");
            var role = new RoleDto(Store.NewId(), name, Store.Str(b, "color") ?? "#6B7280");
            s.Roles[role.Id] = role;
            return Results.Json(s.RoleDto(role));
        });
        api.MapPatch("/roles/{id}", async (string id, HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            if (!s.Roles.TryGetValue(id, out var role)) return NotFound();
            var b = await Body(ctx);
            s.Roles[id] = role with { Name = Store.Str(b, "name") ?? role.Name, Color = Store.Str(b, "color") ?? role.Color };
            return Store.Ok();
        });
        api.MapDelete("/roles/{id}", (string id, HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            if (!s.Roles.Remove(id)) return NotFound();
            foreach (var u in s.Users) u.RoleIds.Remove(id);
            foreach (var f in s.Folders) f.Roles.RemoveAll(r => r.RoleId == id);
            foreach (var t in s.Tasks) t.RoleIds.Remove(id);
            s.FilesRev++;
            return Store.Ok();
        });
    }

    public static IResult Forbidden() => Store.Error(403, "forbidden", "Action réservée aux administrateurs.");
    public static IResult NotFound() => Store.Error(404, "not_found", "Introuvable.");
}
