/*
 * Runs ApiClient's session handling against a new TestServer in each test: login, refresh-token
 * rotation, logout, restoring a session from a saved refresh token, and the refresh that follows a
 * 401 or an expired access token. The tests observe the TokensRefreshed and SessionExpired events,
 * so handlers are attached before the call under test. The file also covers user administration
 * through the server's ready-made admin client, and the settings SessionStore keeps under the
 * directory named by an environment variable.
 */
namespace WelnoVo.Client.Core.Tests;

public class AuthTests
{
    [Fact]
    public async Task SignIn_Refresh_SignOut()
    {
        await using var srv = await TestServer.StartAsync();
        var api = new ApiClient();
        // Configured with a trailing slash here and without one later, so both base-URL forms are
        // exercised.
        api.Configure(srv.Url + "/");
        var login = await api.LoginAsync("admin", TestServer.AdminPassword);
        Assert.Equal("admin", api.CurrentUser!.Role);

        TokenPair? rotated = null;
        api.TokensRefreshed += t => rotated = t;
        await api.RefreshAsync();
        Assert.NotNull(rotated);
        // A refresh must rotate the refresh token, not just renew the access token.
        Assert.NotEqual(login.Tokens.RefreshToken, api.RefreshToken);

        // Captured before logout, because the server must reject this token afterwards.
        var refresh = api.RefreshToken!;
        await api.LogoutAsync();
        Assert.Null(api.CurrentUser);
        var restored = new ApiClient();
        restored.Configure(srv.Url);
        restored.RestoreSession(refresh);
        // The restored client has no access token, so its first call needs the refresh token; that
        // token was invalidated at logout, so the call fails.
        await Assert.ThrowsAsync<ApiException>(() => restored.GetUsersAsync());
    }

    [Fact]
    public async Task WrongPassword_IsRefusedWithTheServersMessage()
    {
        await using var srv = await TestServer.StartAsync();
        var ex = await Assert.ThrowsAsync<ApiException>(() => srv.ClientAsync("admin", "nope"));
        Assert.Equal(401, ex.StatusCode);
        Assert.Equal("Identifiant ou mot de passe incorrect.", ex.Message);
    }

    [Fact]
    public async Task RestoredSession_RefreshesOnFirst401_AndRotatesTheToken()
    {
        await using var srv = await TestServer.StartAsync();
        var api = new ApiClient();
        api.Configure(srv.Url);
        // A client holding only a refresh token must get a 401 on its first request, refresh, and
        // then retry that request.
        api.RestoreSession(srv.Admin.RefreshToken!);
        var saved = new List<string>();
        api.TokensRefreshed += t => saved.Add(t.RefreshToken);

        Assert.NotEmpty(await api.GetUsersAsync());
        Assert.Equal("admin", api.CurrentUser!.Username);
        // Exactly one rotation: the refresh happened once and the retried call did not trigger
        // another.
        Assert.Single(saved);
        Assert.NotEqual(srv.Admin.RefreshToken, saved[0]);

        // The rotated-away token is spent: the admin client's next refresh ends its session.
        var expired = false;
        srv.Admin.SessionExpired += () => expired = true;
        // The admin client still holds the token rotated away above, so its refresh gets a 401,
        // raises SessionExpired and clears RefreshToken.
        var ex = await Assert.ThrowsAsync<ApiException>(() => srv.Admin.RefreshAsync());
        Assert.Equal(401, ex.StatusCode);
        Assert.True(expired);
        Assert.Null(srv.Admin.RefreshToken);
    }

    [Fact]
    public async Task Concurrent401s_ShareOneRefresh()
    {
        await using var srv = await TestServer.StartAsync();
        // Two passes over the same scenario, one with a live refresh token and one with a token
        // the server does not know.
        foreach (var (token, valid) in new[] { (srv.Admin.RefreshToken!, true), ("spent", false) })
        {
            var api = new ApiClient(new SlowRefresh());
            api.Configure(srv.Url);
            api.RestoreSession(token);
            int rotated = 0, expired = 0;
            api.TokensRefreshed += _ => Interlocked.Increment(ref rotated);
            api.SessionExpired += () => Interlocked.Increment(ref expired);
            // Three requests start together, so all of them hit a 401 while SlowRefresh still
            // holds the first refresh open.
            var calls = Enumerable.Range(0, 3).Select(_ => api.GetUsersAsync()).ToArray();
            if (valid)
                await Task.WhenAll(calls);
            else
                foreach (var call in calls)
                    Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => call)).StatusCode);
            // A live token gives one rotation and no expiry. A dead token gives one expiry and no
            // rotation, even though three calls failed.
            Assert.Equal((valid ? 1 : 0, valid ? 0 : 1), (rotated, expired));
        }
    }

    /// <summary>Holds each refresh long enough for the other 401s to queue behind it.</summary>
    private sealed class SlowRefresh() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the refresh endpoint is delayed; the 300 ms gives the other requests time to
            // queue behind it.
            if (request.RequestUri!.AbsolutePath == "/api/auth/refresh")
                await Task.Delay(300, ct);
            return await base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRefreshedTransparently()
    {
        // Access tokens last one second, so the 1.5 s wait below is sure to outlive the admin's
        // token.
        await using var srv = await TestServer.StartAsync("--AccessTokenSeconds", "1");
        var before = srv.Admin.AccessToken;
        await Task.Delay(1500);
        Assert.NotEmpty(await srv.Admin.GetUsersAsync());
        Assert.NotEqual(before, srv.Admin.AccessToken);
    }

    [Fact]
    public async Task UsersAdmin()
    {
        await using var srv = await TestServer.StartAsync();
        var created = await srv.Admin.CreateUserAsync("marie", "password-1", "Marie Durand", null);
        Assert.Equal("user", created.Role);
        var marie = await srv.ClientAsync("marie");

        var ex = await Assert.ThrowsAsync<ApiException>(() => marie.CreateUserAsync("paul", "password-1", "Paul", null));
        Assert.Equal(403, ex.StatusCode);
        // Usernames clash without regard to case, so "MARIE" collides with "marie" and gets a 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(
            () => srv.Admin.CreateUserAsync("MARIE", "password-1", null, null))).StatusCode);

        await marie.UpdateMeAsync(new { displayName = "Marie D." });
        Assert.Equal("Marie D.", marie.CurrentUser!.DisplayName);
        var wrong = await Assert.ThrowsAsync<ApiException>(
            () => marie.UpdateMeAsync(new { currentPassword = "bad", newPassword = "password-2" }));
        // A wrong current password must not come back as 401, because the client would read that
        // as an expired access token and try to refresh.
        Assert.NotEqual(401, wrong.StatusCode);

        await srv.Admin.UpdateUserAsync(created.Id, new { isActive = false });
        Assert.False((await srv.Admin.GetUsersAsync()).Single(u => u.Id == created.Id).IsActive);
        // A deactivated account can no longer log in.
        await Assert.ThrowsAsync<ApiException>(() => srv.ClientAsync("marie"));
    }

    [Fact]
    public void Settings_SaveAndLoad_ThroughTheDataDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welnovo-" + Guid.NewGuid().ToString("N"));
        // SessionStore resolves its directory from this variable, so each run gets its own
        // temporary folder.
        Environment.SetEnvironmentVariable("DALVOBEX_DATA_DIR", dir);
        try
        {
            // With no settings file, LoadSettings returns the default theme "clair".
            Assert.Equal("clair", SessionStore.LoadSettings().Theme);
            SessionStore.SaveSettings(new AppSettings { Theme = "sombre", PinnedFolderIds = { "f1" }, FilesSortDescending = true });
            var loaded = SessionStore.LoadSettings();
            Assert.Equal("sombre", loaded.Theme);
            Assert.Equal(new[] { "f1" }, loaded.PinnedFolderIds);
            Assert.True(loaded.FilesSortDescending);
            // A settings file that is not valid JSON makes LoadSettings fall back to the defaults
            // instead of throwing.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{ not json");
            Assert.Equal("clair", SessionStore.LoadSettings().Theme);
        }
        finally
        {
            // Cleared first so later tests don't point at the deleted folder.
            Environment.SetEnvironmentVariable("DALVOBEX_DATA_DIR", null);
            Directory.Delete(dir, true);
        }
    }
}
