/*
 * Wraps calls to the WelnoVo HTTP API behind one HttpClient, and holds the signed-in user and a
 * bearer/refresh token pair as shared mutable state. Most endpoint methods build their request
 * through NewRequest inside a factory lambda, hand it to SendAsync, and then either decode the
 * reply with ReadAsync or stream it into a caller's stream. SendAsync retries once after
 * RefreshAsync when a 401 arrives and a refresh token is held, which is why requests are passed as
 * factories rather than as objects. Configure must run before any call, and LoginAsync, SetSession
 * or RestoreSession supplies the tokens later calls rely on. Uploads come in two forms: a single
 * streamed PUT, and a resumable chunked form driven by UploadFileChunkedAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelnoVo.Client.Core;

/// <summary>
/// Bearer JWT client for the WelnoVo API.
///
/// Transparently refreshes the access token once on a 401 (session rotation).
/// Fires <see cref="TokensRefreshed"/> so the caller can persist the rotated
/// refresh token, and <see cref="SessionExpired"/> when the session is lost.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// One HttpClient is shared by every request this instance makes, including the bare login,
    /// refresh, logout and installer calls that bypass SendAsync; Dispose releases it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Binary semaphore with one slot, held by RefreshAsync around the refresh POST so that at most
    /// one rotation per instance is in flight.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Stored without trailing slashes by Configure; each request URL is a plain concatenation of
    /// this value and a path starting with a slash, so it must be set before the first call.
    /// </summary>
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// NewRequest attaches this as a Bearer header when it is non-null. It is replaced on login and
    /// on each refresh, and it is null after ClearSession or when only RestoreSession has run.
    /// </summary>
    public string? AccessToken { get; private set; }
    /// <summary>
    /// When non-null, SendAsync may try a refresh after a 401; RefreshAsync compares this value
    /// before and after waiting on the lock to detect a rotation done by another caller.
    /// </summary>
    public string? RefreshToken { get; private set; }
    /// <summary>
    /// Cached profile of the signed-in user, set from login and refresh replies and by
    /// UpdateMeAsync; RestoreSession leaves it untouched.
    /// </summary>
    public PublicUser? CurrentUser { get; private set; }

    /// <summary>
    /// Raised inside RefreshAsync after a successful rotation, while the refresh lock is still
    /// held, carrying the new pair so the caller can store the rotated refresh token.
    /// </summary>
    public event Action<TokenPair>? TokensRefreshed;
    /// <summary>
    /// Raised only when the refresh endpoint answers 401 or 403, after the session fields have
    /// already been cleared; LogoutAsync and ClearSession never raise it.
    /// </summary>
    public event Action? SessionExpired;

    /// <summary>
    /// When a handler is supplied, the HttpClient(handler) constructor takes ownership of it, so
    /// Dispose releases the handler too; without one a default client is created.
    /// </summary>
    public ApiClient(HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromMinutes(30); // uploads can be large
        // Force HTTP/1.1 (no HTTP/2 negotiation).
        _http.DefaultRequestVersion = HttpVersion.Version11;
        // With a 1.1 default, RequestVersionOrLower lets a request drop to HTTP/1.0 but never
        // upgrades it to HTTP/2 or HTTP/3.
        _http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        // Set on DefaultRequestHeaders, so the User-Agent goes out on every request, including the
        // installer download that carries no Authorization header.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("WelnoVo-Desktop/1.1");
    }

    /// <summary>
    /// Strips every trailing slash so that appending a path such as "/api/health" never yields a
    /// double slash; for example "host/api//" becomes "host/api".
    /// </summary>
    public void Configure(string baseUrl) => BaseUrl = baseUrl.TrimEnd('/');

    /// <summary>
    /// Replaces user, access token and refresh token together, so the three always come from the
    /// same login or refresh response.
    /// </summary>
    public void SetSession(PublicUser user, TokenPair tokens)
    {
        CurrentUser = user;
        AccessToken = tokens.AccessToken;
        RefreshToken = tokens.RefreshToken;
    }

    /// <summary>
    /// Only the refresh token is restored, so the next call carries no bearer header, or a leftover
    /// one. If the server answers 401, SendAsync refreshes and retries; calling RefreshAsync
    /// directly fetches the access token up front.
    /// </summary>
    public void RestoreSession(string refreshToken) => RefreshToken = refreshToken;

    /// <summary>
    /// Purely local: it sends nothing and raises no event. Afterwards SendAsync stops attempting
    /// refreshes because RefreshToken is null.
    /// </summary>
    public void ClearSession()
    {
        CurrentUser = null;
        AccessToken = null;
        RefreshToken = null;
    }

    /// <summary>
    /// Builds a fresh message on each call, because HttpClient refuses to send the same
    /// HttpRequestMessage twice; the retry in SendAsync depends on this. The token is read at call
    /// time, so a request built after a refresh carries the new access token.
    /// </summary>
    private HttpRequestMessage NewRequest(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        if (AccessToken is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        return req;
    }

    /// <summary>
    /// Turns a failed response into an ApiException. The defaults embed the numeric status, e.g. a
    /// 404 gives code "http_error" and message "Erreur serveur (404)."; they are replaced only when
    /// the body parses as JSON with a non-null error object.
    /// </summary>
    private static async Task<ApiException> ToApiException(HttpResponseMessage resp)
    {
        string code = "http_error";
        string message = $"Erreur serveur ({(int)resp.StatusCode}).";
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<ApiErrorBody>(Json.Options);
            if (body?.Error is not null)
            {
                code = body.Error.Code;
                message = body.Error.Message;
            }
        }
        catch
        {
            // Non-JSON error body; keep the generic message.
        }
        return new ApiException((int)resp.StatusCode, code, message);
    }

    /// <summary>
    /// Central send path for authenticated calls; makeRequest is a factory so the request can be
    /// rebuilt after a refresh. Only one retry happens: if the second attempt also returns 401, it
    /// is handed back as-is and the reader turns it into an ApiException. Without a refresh token,
    /// a 401 goes straight to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> makeRequest, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns as soon as headers arrive and leaves the body unbuffered, so
        // downloads can stream; callers own the response and dispose it with using.
        var resp = await _http.SendAsync(makeRequest(), HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized && RefreshToken is not null)
        {
            // The first response is released before refreshing, so its connection is not held
            // while the refresh POST runs.
            resp.Dispose();
            // Exceptions from the refresh propagate to the caller and no retry is sent; this
            // includes the 401/403 case that clears the session.
            await RefreshAsync(ct);
            // Calling makeRequest again makes NewRequest read the rotated AccessToken and rebuilds
            // any request body.
            return await _http.SendAsync(makeRequest(), HttpCompletionOption.ResponseHeadersRead, ct);
        }
        return resp;
    }

    /// <summary>
    /// A non-success status throws through ToApiException before any body is deserialized. A JSON
    /// null body is reported as a 500 "empty" ApiException, so callers' null-forgiving unwraps
    /// never see null; for a struct T such as JsonElement this fallback cannot trigger.
    /// </summary>
    private async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct = default)
    {
        if (!resp.IsSuccessStatusCode)
            throw await ToApiException(resp);
        var result = await resp.Content.ReadFromJsonAsync<T>(Json.Options, ct);
        return result ?? throw new ApiException(500, "empty", "Réponse vide du serveur.");
    }

    /// <summary>
    /// The response is disposed only after ReadAsync has deserialized it, so the returned object is
    /// fully materialized.
    /// </summary>
    private async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var resp = await SendAsync(() => NewRequest(HttpMethod.Get, path), ct);
        return await ReadAsync<T>(resp, ct);
    }

    /// <summary>
    /// The factory captures body and serializes it into new JsonContent on each attempt; a null
    /// body sends no content, which DELETE and body-less POST calls rely on.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(
        HttpMethod method, string path, object? body, CancellationToken ct = default)
    {
        using var resp = await SendAsync(() =>
        {
            var req = NewRequest(method, path);
            if (body is not null)
                req.Content = JsonContent.Create(body, options: Json.Options);
            return req;
        }, ct);
        return await ReadAsync<T>(resp, ct);
    }

    // ─── Auth ────────────────────────────────────────────────────────

    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        // Posts straight through _http rather than SendAsync, so a 401 for bad credentials never
        // triggers a refresh.
        using var resp = await _http.PostAsJsonAsync(BaseUrl + "/api/auth/login",
            new { username, password }, Json.Options, ct);
        // ReadAsync throws on failure before SetSession runs, so a rejected login leaves any
        // existing session fields unchanged.
        var result = await ReadAsync<LoginResponse>(resp, ct);
        SetSession(result.User, result.Tokens);
        return result;
    }

    /// <summary>Rotates the token pair. 401/403 means the session is gone.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The token is read before the lock, so a caller that waited can tell whether a concurrent
        // refresh already rotated or cleared it.
        var stale = RefreshToken;
        // With no stored token there is nothing to rotate; this raises the same 401 no_session
        // error as when a concurrent caller has cleared the session.
        if (stale is null)
            throw new ApiException(401, "no_session", "Aucune session.");

        // The lock serializes refreshes; a caller that waited here shares the refresh that ran
        // meanwhile instead of rotating again or posting a cleared token.
        await _refreshLock.WaitAsync(ct);
        try
        {
            if (RefreshToken != stale)
            {
                if (RefreshToken is null)
                    throw new ApiException(401, "no_session", "Aucune session.");
                // Another caller rotated the token while this one waited, so returning without a
                // POST lets the retry in SendAsync use the new AccessToken.
                return;
            }
            // Sent through _http directly, so a 401 from the refresh endpoint cannot recurse into
            // another refresh.
            using var resp = await _http.PostAsJsonAsync(BaseUrl + "/api/auth/refresh",
                new { refreshToken = RefreshToken }, Json.Options, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Only 401 and 403 count as a lost session. Other failures, such as a 5xx reply or
                // a network exception from the POST, keep the tokens so a later call can try
                // again.
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    ClearSession();
                    // Handlers run after the fields are null, so they see the signed-out state;
                    // the ApiException is still thrown afterwards.
                    SessionExpired?.Invoke();
                }
                throw await ToApiException(resp);
            }
            var result = await resp.Content.ReadFromJsonAsync<LoginResponse>(Json.Options, ct)
                         ?? throw new ApiException(500, "empty", "Réponse vide.");
            // The old refresh token is replaced here, which is the value later waiters compare
            // against their stale copy.
            SetSession(result.User, result.Tokens);
            // Handlers run before the finally block releases the lock.
            TokensRefreshed?.Invoke(result.Tokens);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Best-effort server logout followed by an unconditional local ClearSession.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        if (RefreshToken is not null)
        {
            try
            {
                // The discard still disposes the response; its status is not inspected.
                using var _ = await _http.PostAsJsonAsync(BaseUrl + "/api/auth/logout",
                    new { refreshToken = RefreshToken }, Json.Options, ct);
            }
            catch
            {
                // Best effort: the local session is cleared regardless.
            }
        }
        // Runs even when the POST threw or was cancelled, because the catch swallows every
        // exception.
        ClearSession();
    }

    // ─── Health / Users ──────────────────────────────────────────────

    public Task<HealthDto?> HealthAsync(CancellationToken ct = default)
        => GetAsync<HealthDto?>("/api/health", ct);

    /// <summary>
    /// Unwraps the users array from its wrapper object; the null-forgiving operator holds because
    /// ReadAsync has already rejected a null body.
    /// </summary>
    public async Task<List<PublicUser>> GetUsersAsync(CancellationToken ct = default)
        => (await GetAsync<UsersBody?>("/api/users", ct))!.Users;

    /// <summary>
    /// displayName and role are included in the JSON body even when null; how nulls are written
    /// depends on Json.Options.
    /// </summary>
    public async Task<PublicUser> CreateUserAsync(string username, string password,
        string? displayName, string? role, CancellationToken ct = default)
        => (await SendJsonAsync<UserBody?>(HttpMethod.Post, "/api/users",
            new { username, password, displayName, role }, ct))!.User;

    /// <summary>
    /// patch can be any object serialized as the JSON body, so only its properties are sent; the
    /// updated user comes back in the reply.
    /// </summary>
    public async Task<PublicUser> UpdateUserAsync(string id, object patch, CancellationToken ct = default)
        => (await SendJsonAsync<UserBody?>(HttpMethod.Patch, "/api/users/" + id, patch, ct))!.User;

    public async Task<PublicUser> UpdateMeAsync(object patch, CancellationToken ct = default)
    {
        var user = (await SendJsonAsync<UserBody?>(HttpMethod.Patch, "/api/users/me", patch, ct))!.User;
        // Keeps the cached CurrentUser in step with the server's copy after editing one's own
        // profile.
        CurrentUser = user;
        return user;
    }

    // ─── Folders ─────────────────────────────────────────────────────

    public async Task<List<FolderNode>> GetFolderTreeAsync(CancellationToken ct = default)
        => (await GetAsync<TreeBody?>("/api/folders/tree", ct))!.Tree;

    /// <summary>
    /// Returns the created folder's id, parent id and name as given in the reply.
    /// </summary>
    public async Task<FolderCreated> CreateFolderAsync(string parentId, string name, CancellationToken ct = default)
        => (await SendJsonAsync<FolderBody?>(HttpMethod.Post, "/api/folders",
            new { parentId, name }, ct))!.Folder;

    /// <summary>
    /// Rename and move share the same PATCH route; the body carries only the field being changed.
    /// </summary>
    public Task RenameFolderAsync(string id, string name, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Patch, "/api/folders/" + id, new { name }, ct);

    public Task MoveFolderAsync(string id, string parentId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Patch, "/api/folders/" + id, new { parentId }, ct);

    /// <summary>
    /// The reply is decoded as JsonElement, so any JSON reply is accepted and then discarded;
    /// newName is optional and sent as given.
    /// </summary>
    public Task CopyFolderAsync(string id, string targetParentId, string? newName = null,
        CancellationToken ct = default)
        => SendJsonAsync<JsonElement>(HttpMethod.Post, "/api/folders/" + id + "/copy",
            new { targetParentId, newName }, ct);

    public Task DeleteFolderAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/folders/" + id, null, ct);

    /// <summary>
    /// Uses the authenticated SendAsync path, so an expired access token is refreshed before the
    /// archive is streamed.
    /// </summary>
    public async Task DownloadFolderZipAsync(string id, Stream destination,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        using var resp = await SendAsync(
            () => NewRequest(HttpMethod.Get, "/api/folders/" + id + "/download"), ct);
        if (!resp.IsSuccessStatusCode)
            throw await ToApiException(resp);
        // The body is copied in 80 KiB blocks, and progress receives the running byte count rather
        // than a percentage, since no length is consulted.
        await CopyWithProgressAsync(await resp.Content.ReadAsStreamAsync(ct), destination, progress, ct);
    }

    // ─── Response bodies ─────────────────────────────────────────────

    private sealed record OkBody(bool Ok);
    /// <summary>
    /// The private records mirror the JSON wrapper objects, so the public methods can unwrap the
    /// inner list or entity; the public records are handed back to callers directly.
    /// </summary>
    public sealed record HealthDto(string Status, string Name, DateTimeOffset Time);
    private sealed record UsersBody(List<PublicUser> Users);
    private sealed record UserBody(PublicUser User);
    private sealed record TreeBody(List<FolderNode> Tree);
    private sealed record FolderBody(FolderCreated Folder);
    public sealed record FolderCreated(string Id, string ParentId, string Name);
    private sealed record FilesBody(List<FileDto> Files);
    private sealed record VersionsBody(List<FileVersionDto> Versions);
    /// <summary>
    /// PurgeDays defaults to 0 when the reply omits it, and GetTrashAsync passes it on unchanged.
    /// </summary>
    private sealed record TrashBody(List<TrashItemDto> Items, int PurgeDays = 0);
    private sealed record SearchBody(List<SearchResultDto> Results);
    private sealed record LockBody(LockDto? Lock);
    /// <summary>
    /// Count defaults to 0 when absent, and MarkAllFilesSeenAsync returns it.
    /// </summary>
    private sealed record SeenAllBody(bool Ok, int Count = 0);
    private sealed record TagsBody(List<TagDto> Tags);
    private sealed record RolesBody(List<RoleDto> Roles);
    private sealed record CommentsBody(List<DocCommentDto> Comments);
    /// <summary>
    /// Sample may be null; GetJarvisSampleAsync maps that to an empty string.
    /// </summary>
    private sealed record JarvisSampleBody(string? Sample);
    private sealed record ShareLinksBody(List<ShareLinkDto> Links);
    private sealed record ShareLinkBody(ShareLinkDto Link);
    private sealed record ActivityBody(List<ActivityEntryDto> Entries);
    /// <summary>
    /// Carries only the server's running total of bytes received for an upload session, which
    /// becomes the next chunk offset.
    /// </summary>
    private sealed record UploadSessionChunkBody(long ReceivedBytes);

    // ─── Files ───────────────────────────────────────────────────────

    public async Task<List<FileDto>> GetFilesAsync(string folderId, CancellationToken ct = default)
        => (await GetAsync<FilesBody?>("/api/files?folderId=" + folderId, ct))!.Files;

    public async Task<List<FileDto>> GetRecentFilesAsync(CancellationToken ct = default)
        => (await GetAsync<FilesBody?>("/api/files/recent", ct))!.Files;

    /// <summary>
    /// The query is percent-escaped, e.g. "a&amp;b c" becomes "a%26b%20c", so reserved characters
    /// cannot split the query string.
    /// </summary>
    public async Task<List<SearchResultDto>> SearchAsync(string query, CancellationToken ct = default)
        => (await GetAsync<SearchBody?>("/api/files/search?q=" + Uri.EscapeDataString(query), ct))!.Results;

    public Task<UnseenFilesDto?> GetUnseenFilesAsync(CancellationToken ct = default)
        => GetAsync<UnseenFilesDto?>("/api/files/unseen", ct);

    /// <summary>
    /// Body-less POST: the null body makes SendJsonAsync send no content.
    /// </summary>
    public Task MarkFileSeenAsync(string fileId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/files/" + fileId + "/seen", null, ct);

    /// <summary>
    /// folderId, even when null, and recursive are both sent; the returned number is the reply's
    /// Count field.
    /// </summary>
    public async Task<int> MarkAllFilesSeenAsync(string? folderId = null, bool recursive = true,
        CancellationToken ct = default)
        => (await SendJsonAsync<SeenAllBody?>(HttpMethod.Post, "/api/files/seen-all",
            new { folderId, recursive }, ct))!.Count;

    public async Task<PreviewDto?> GetFilePreviewAsync(string fileId, CancellationToken ct = default)
        => await GetAsync<PreviewDto?>($"/api/files/{fileId}/preview", ct);

    public async Task<VersionCompareDto?> CompareVersionsAsync(string fileId, string versionA,
        string versionB, CancellationToken ct = default)
        => await GetAsync<VersionCompareDto?>($"/api/files/{fileId}/versions/{versionA}/compare/{versionB}", ct);

    public async Task<List<FileVersionDto>> GetVersionsAsync(string fileId, CancellationToken ct = default)
        => (await GetAsync<VersionsBody?>("/api/files/" + fileId + "/versions", ct))!.Versions;

    /// <summary>
    /// The reply is decoded as UploadResultDto, the same shape the upload methods return.
    /// </summary>
    public Task<UploadResultDto> RestoreVersionAsync(string fileId, string versionId, CancellationToken ct = default)
        => SendJsonAsync<UploadResultDto>(HttpMethod.Post,
            $"/api/files/{fileId}/versions/{versionId}/restore", null, ct);

    public Task RenameFileAsync(string id, string name, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Patch, "/api/files/" + id, new { name }, ct);

    public Task MoveFileAsync(string id, string folderId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Patch, "/api/files/" + id, new { folderId }, ct);

    public Task CopyFileAsync(string id, string targetFolderId, string? newName = null,
        CancellationToken ct = default)
        => SendJsonAsync<JsonElement>(HttpMethod.Post, "/api/files/" + id + "/copy",
            new { targetFolderId, newName }, ct);

    public Task DeleteFileAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/files/" + id, null, ct);

    // ─── Tags & favorites ───────────────────────────────────────────

    public async Task<List<TagDto>> GetTagsAsync(CancellationToken ct = default)
        => (await GetAsync<TagsBody?>("/api/tags", ct))!.Tags;

    /// <summary>
    /// The reply is decoded directly as the tag, without a wrapper object.
    /// </summary>
    public Task<TagDto?> CreateTagAsync(string name, string? color, CancellationToken ct = default)
        => SendJsonAsync<TagDto?>(HttpMethod.Post, "/api/tags", new { name, color }, ct);

    public Task UpdateTagAsync(string id, string? name = null, string? color = null,
        CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Patch, "/api/tags/" + id, new { name, color }, ct);

    public Task DeleteTagAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/tags/" + id, null, ct);

    /// <summary>
    /// ToArray materializes the ids when the body is built, so a retry after a refresh serializes
    /// the same snapshot again.
    /// </summary>
    public Task SetEntityTagsAsync(string entityType, string entityId, IEnumerable<string> tagIds,
        CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Put, "/api/tags/assign",
            new { entityType, entityId, tagIds = tagIds.ToArray() }, ct);

    /// <summary>
    /// favorite is sent as a boolean, so one call both sets and clears the flag.
    /// </summary>
    public Task SetFavoriteAsync(string entityType, string entityId, bool favorite,
        CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/tags/favorite",
            new { entityType, entityId, favorite }, ct);

    /// <summary>
    /// favoritesOnly is encoded as "1" or "0", and tagId is appended as given.
    /// </summary>
    public Task<FilteredEntitiesDto?> GetFilteredEntitiesAsync(string tagId, bool favoritesOnly,
        CancellationToken ct = default)
        => GetAsync<FilteredEntitiesDto?>("/api/files/filter?tagId=" + tagId +
            "&favorites=" + (favoritesOnly ? "1" : "0"), ct);

    // ─── Roles / permissions ───────────────────────────────────────

    public async Task<List<RoleDto>> GetRolesAsync(CancellationToken ct = default)
        => (await GetAsync<RolesBody?>("/api/roles", ct))!.Roles;

    /// <summary>
    /// Same shape as CreateTagAsync: the reply is decoded directly as the role.
    /// </summary>
    public Task<RoleDto?> CreateRoleAsync(string name, string? color, CancellationToken ct = default)
        => SendJsonAsync<RoleDto?>(HttpMethod.Post, "/api/roles", new { name, color }, ct);

    public Task UpdateRoleAsync(string id, string? name = null, string? color = null,
        CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Patch, "/api/roles/" + id, new { name, color }, ct);

    public Task DeleteRoleAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/roles/" + id, null, ct);

    public Task SetUserRolesAsync(string userId, IEnumerable<string> roleIds,
        CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Put, "/api/users/" + userId + "/roles",
            new { roleIds = roleIds.ToArray() }, ct);

    /// <summary>
    /// Each assignment is projected to an anonymous object, which spells out the JSON fields as
    /// roleId and access.
    /// </summary>
    public Task SetFolderRolesAsync(string folderId, IEnumerable<FolderRoleAssign> roles,
        CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Put, "/api/folders/" + folderId + "/roles",
            new { roles = roles.Select(r => new { roleId = r.RoleId, access = r.Access }).ToArray() }, ct);

    // ─── Document comments ─────────────────────────────────────────

    public async Task<List<DocCommentDto>> GetDocCommentsAsync(string fileId, CancellationToken ct = default)
        => (await GetAsync<CommentsBody?>("/api/files/" + fileId + "/comments", ct))!.Comments;

    /// <summary>
    /// anchor and parentId are optional and sent even when null; the reply is accepted as raw JSON
    /// and discarded.
    /// </summary>
    public Task AddDocCommentAsync(string fileId, string content, string? anchor = null,
        string? parentId = null, CancellationToken ct = default)
        => SendJsonAsync<JsonElement>(HttpMethod.Post, "/api/files/" + fileId + "/comments",
            new { content, anchor, parentId }, ct);

    public Task ResolveDocCommentAsync(string fileId, string commentId, CancellationToken ct = default)
        => SendJsonAsync<JsonElement>(HttpMethod.Post,
            $"/api/files/{fileId}/comments/{commentId}/resolve", null, ct);

    public Task DeleteDocCommentAsync(string fileId, string commentId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete,
            "/api/files/" + fileId + "/comments/" + commentId, null, ct);

    // ─── Jarvis (document rewrite) ─────────────────────────────────

    public Task<JarvisStatus?> JarvisStatusAsync(CancellationToken ct = default)
        => GetAsync<JarvisStatus?>("/api/jarvis/status", ct);

    /// <summary>
    /// Copies the request's members into an anonymous object, so the wire names are the ones
    /// written here.
    /// </summary>
    public Task<JarvisWriteResult?> JarvisWriteAsync(JarvisWriteRequest req, CancellationToken ct = default)
        => SendJsonAsync<JarvisWriteResult?>(HttpMethod.Post, "/api/jarvis/write",
            new { jobId = req.JobId, mode = req.Mode, instruction = req.Instruction,
                  text = req.Text, context = req.Context }, ct);

    /// <summary>Progress of an async Jarvis write job. Poll until done.</summary>
    public Task<JarvisJob?> JarvisJobAsync(string jobId, CancellationToken ct = default)
        => GetAsync<JarvisJob?>("/api/jarvis/jobs/" + Uri.EscapeDataString(jobId), ct);

    public Task<JarvisSearchResult?> JarvisSearchAsync(string q, CancellationToken ct = default)
        => SendJsonAsync<JarvisSearchResult?>(HttpMethod.Post, "/api/jarvis/search",
            new { q }, ct);

    /// <summary>Style/format sample of the document format (empty when none).</summary>
    public async Task<string> GetJarvisSampleAsync(CancellationToken ct = default)
        => (await GetAsync<JarvisSampleBody?>("/api/jarvis/sample", ct))?.Sample ?? "";

    public Task SetJarvisSampleAsync(string sample, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Put, "/api/jarvis/sample",
            new { sample }, ct);

    // ─── Global search ─────────────────────────────────────────────

    public Task<GlobalSearchResult?> GlobalSearchAsync(string query, string? type = null,
        string? author = null, CancellationToken ct = default)
    {
        // q is always sent, even when empty; type is left out when empty or "all", and author when
        // empty. For query "x", type "all" and author "bo", the path is
        // "/api/search?q=x&author=bo".
        var path = "/api/search?q=" + Uri.EscapeDataString(query);
        if (!string.IsNullOrEmpty(type) && type != "all") path += "&type=" + Uri.EscapeDataString(type);
        if (!string.IsNullOrEmpty(author)) path += "&author=" + Uri.EscapeDataString(author);
        return GetAsync<GlobalSearchResult?>(path, ct);
    }

    // ─── Admin activity / audit ────────────────────────────────────

    /// <summary>Query string shared by the JSON listing and the CSV export.</summary>
    private static string ActivityQuery(string? user, string? action, DateTimeOffset? from,
        DateTimeOffset? to, string? q, int limit)
    {
        // limit always comes first and is not escaped; each filter is appended only when set. For
        // limit 500, user "a b" and q " x ", the result is "limit=500&user=a%20b&q=x".
        var parts = new List<string> { "limit=" + limit };
        if (!string.IsNullOrEmpty(user)) parts.Add("user=" + Uri.EscapeDataString(user));
        if (!string.IsNullOrEmpty(action)) parts.Add("action=" + Uri.EscapeDataString(action));
        // Times are converted to UTC and written in round-trip ISO 8601 form ending in Z, then
        // escaped, which turns the colons into %3A.
        if (from.HasValue) parts.Add("from=" + Uri.EscapeDataString(from.Value.UtcDateTime.ToString("o")));
        if (to.HasValue) parts.Add("to=" + Uri.EscapeDataString(to.Value.UtcDateTime.ToString("o")));
        // q is trimmed and whitespace-only text is skipped, whereas user and action are skipped
        // only when null or empty.
        if (!string.IsNullOrWhiteSpace(q)) parts.Add("q=" + Uri.EscapeDataString(q.Trim()));
        return string.Join("&", parts);
    }

    /// <summary>
    /// The listing defaults to 500 rows; the CSV export below uses the same filters with a limit of
    /// 10,000.
    /// </summary>
    public Task<AdminActivityResult?> GetAdminActivityAsync(string? user = null, string? action = null,
        DateTimeOffset? from = null, DateTimeOffset? to = null, string? q = null,
        int limit = 500, CancellationToken ct = default)
        => GetAsync<AdminActivityResult?>("/api/admin/activity?" + ActivityQuery(user, action, from, to, q, limit), ct);

    /// <summary>CSV export of the same filtered view.</summary>
    public async Task<byte[]> DownloadAdminActivityCsvAsync(string? user = null, string? action = null,
        DateTimeOffset? from = null, DateTimeOffset? to = null, string? q = null,
        CancellationToken ct = default)
    {
        // Goes through SendAsync, so the export gets the same single refresh and retry as the
        // listing.
        using var resp = await SendAsync(
            () => NewRequest(HttpMethod.Get, "/api/admin/activity.csv?" + ActivityQuery(user, action, from, to, q, 10_000)), ct);
        if (!resp.IsSuccessStatusCode) throw await ToApiException(resp);
        // The whole CSV is read into memory rather than streamed to a caller stream.
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    // ─── Dashboard ─────────────────────────────────────────────────

    public Task<DashboardDto?> GetDashboardAsync(CancellationToken ct = default)
        => GetAsync<DashboardDto?>("/api/me/dashboard", ct);

    // ─── Share links ────────────────────────────────────────────────

    public async Task<List<ShareLinkDto>> GetShareLinksAsync(string fileId, CancellationToken ct = default)
        => (await GetAsync<ShareLinksBody?>("/api/files/" + fileId + "/shares", ct))!.Links;

    /// <summary>
    /// expiresAt, password and maxDownloads are all optional and sent as given, nulls included.
    /// </summary>
    public async Task<ShareLinkDto?> CreateShareLinkAsync(string fileId, string? expiresAt, string? password,
        int? maxDownloads, CancellationToken ct = default)
        => (await SendJsonAsync<ShareLinkBody?>(HttpMethod.Post, "/api/files/" + fileId + "/shares",
            new { expiresAt, password, maxDownloads }, ct))!.Link;

    public Task RevokeShareLinkAsync(string fileId, string linkId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/files/" + fileId + "/shares/" + linkId, null, ct);

    // ─── Activity & trash ──────────────────────────────────────────

    public async Task<List<ActivityEntryDto>> GetActivityAsync(string? entityType = null,
        string? entityId = null, int limit = 100, CancellationToken ct = default)
        => (await GetAsync<ActivityBody?>(
            $"/api/activity?entityType={entityType}&entityId={entityId}&limit={limit}", ct))!.Entries;

    /// <summary>
    /// Copies the wrapper's items and purge period into a TrashResultDto; PurgeDays is 0 when the
    /// reply lacked it.
    /// </summary>
    public async Task<TrashResultDto> GetTrashAsync(CancellationToken ct = default)
    {
        var body = await GetAsync<TrashBody?>("/api/trash", ct);
        return new TrashResultDto(body!.Items, body.PurgeDays);
    }

    /// <summary>
    /// type and id are interpolated into the path as given.
    /// </summary>
    public Task RestoreTrashItemAsync(string type, string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, $"/api/trash/{type}/{id}/restore", null, ct);

    public Task PurgeTrashItemAsync(string type, string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, $"/api/trash/{type}/{id}", null, ct);

    // ─── Locks ───────────────────────────────────────────────────────

    public async Task<LockDto?> GetLockAsync(string fileId, CancellationToken ct = default)
        => (await GetAsync<LockBody?>("/api/files/" + fileId + "/lock", ct))!.Lock;

    /// <summary>
    /// Returns the lock object from the reply, which may be null; a null minutes value is sent as a
    /// null field.
    /// </summary>
    public async Task<LockDto?> AcquireLockAsync(string fileId, int? minutes = null,
        CancellationToken ct = default)
        => (await SendJsonAsync<LockBody?>(HttpMethod.Post, "/api/files/" + fileId + "/lock",
            new { minutes }, ct))!.Lock;

    public Task ReleaseLockAsync(string fileId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/files/" + fileId + "/lock", null, ct);

    public Task RequestLockReleaseAsync(string fileId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/files/" + fileId + "/lock/request-release", null, ct);

    // ─── Download (streaming, with progress) ────────────────────────

    public async Task<(int VersionNumber, string Sha256)> DownloadFileAsync(
        string fileId, Stream destination, string? versionId = null,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // The versionId query is added only when versionId is given.
        var path = "/api/files/" + fileId + "/download" +
                   (versionId is null ? "" : "?versionId=" + versionId);
        // Built through SendAsync, so a 401 leads to one refresh and a rebuilt request before any
        // bytes are streamed.
        using var resp = await SendAsync(() => NewRequest(HttpMethod.Get, path), ct);
        if (!resp.IsSuccessStatusCode)
            throw await ToApiException(resp);

        await CopyWithProgressAsync(await resp.Content.ReadAsStreamAsync(ct), destination, progress, ct);

        // Metadata comes from response headers. A missing or non-numeric X-Version-Number gives 0,
        // and a missing X-Sha256 gives an empty string; the headers arrived before streaming, so
        // reading them after the copy is fine.
        return (int.TryParse(FirstHeader(resp, "X-Version-Number"), out var v) ? v : 0,
                FirstHeader(resp, "X-Sha256") ?? "");
    }

    /// <summary>
    /// Returns the first value of a response header, or null when it is absent; content headers are
    /// not searched.
    /// </summary>
    private static string? FirstHeader(HttpResponseMessage resp, string name)
        => resp.Headers.TryGetValues(name, out var vals) ? vals.FirstOrDefault() : null;

    // ─── Upload: simple (single request) ─────────────────────────

    /// <summary>Uploads a NEW file into a folder (single PUT, streamed).</summary>
    public async Task<UploadResultDto> UploadNewFileAsync(string folderId, string fileName,
        Stream content, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // The file name is escaped; folderId is appended as given.
        var path = "/api/files/upload?name=" + Uri.EscapeDataString(fileName) +
                   "&folderId=" + folderId;
        return await UploadStreamAsync(path, content, progress, ct);
    }

    /// <summary>Uploads a new VERSION (baseVersion = client's base for conflict check).</summary>
    public async Task<UploadResultDto> UploadNewVersionAsync(string fileId, int baseVersion,
        Stream content, string? comment = null, IProgress<long>? progress = null,
        CancellationToken ct = default)
    {
        // baseVersion is always sent; comment is added, escaped, only when it is non-null.
        var path = $"/api/files/upload?fileId={fileId}&baseVersion={baseVersion}" +
                   (comment is null ? "" : "&comment=" + Uri.EscapeDataString(comment));
        return await UploadStreamAsync(path, content, progress, ct);
    }

    /// <summary>Uploads a conflict copy next to the same file.</summary>
    public async Task<UploadResultDto> UploadConflictCopyAsync(string fileId,
        Stream content, IProgress<long>? progress = null, CancellationToken ct = default)
        => await UploadStreamAsync(
            "/api/files/upload?fileId=" + fileId + "&conflictCopy=true", content, progress, ct);

    /// <summary>
    /// Shared body of the three single-request uploads: one streamed PUT sent through SendAsync.
    /// </summary>
    private async Task<UploadResultDto> UploadStreamAsync(string path, Stream content,
        IProgress<long>? progress, CancellationToken ct)
    {
        using var resp = await SendAsync(() =>
        {
            var req = NewRequest(HttpMethod.Put, path);
            // Rewinds before each attempt so a retry after a token refresh resends the whole
            // stream; this requires a seekable stream, since setting Position on a non-seekable
            // one throws NotSupportedException.
            content.Position = 0;
            // Each attempt gets a new content object that wraps the same stream and progress
            // reporter.
            req.Content = new ProgressStreamContent(content, progress);
            return req;
        }, ct);
        return await ReadAsync<UploadResultDto>(resp, ct);
    }

    // ─── Upload: resumable chunks (chunk ≤ 32 MB) ───────────────────

    public Task<UploadSessionDto> CreateUploadSessionAsync(string fileName, long totalSize,
        string? folderId = null, string? fileId = null, int? baseVersionNumber = null,
        string? comment = null, CancellationToken ct = default)
        => SendJsonAsync<UploadSessionDto>(HttpMethod.Post, "/api/uploads",
            new { fileName, totalSize, folderId, fileId, baseVersionNumber, comment }, ct);

    public Task<UploadSessionDto> GetUploadSessionAsync(string uploadId, CancellationToken ct = default)
        => GetAsync<UploadSessionDto>("/api/uploads/" + uploadId, ct);

    /// <summary>Uploads one chunk at the given offset. Returns receivedBytes.</summary>
    public async Task<long> UploadChunkAsync(string uploadId, long offset, byte[] chunk,
        int count, CancellationToken ct = default)
    {
        // The chunk offset travels in the X-Upload-Offset header, and the factory form lets
        // SendAsync resend the same bytes after a refresh.
        using var resp = await SendAsync(() =>
        {
            var req = NewRequest(HttpMethod.Put, "/api/uploads/" + uploadId + "/chunk");
            req.Headers.Add("X-Upload-Offset", offset.ToString());
            // Only the first count bytes of chunk are sent, so a short final read reuses the
            // full-size buffer without copying.
            req.Content = new ByteArrayContent(chunk, 0, count);
            return req;
        }, ct);
        var body = await ReadAsync<UploadSessionChunkBody>(resp, ct);
        // Returns the server's receivedBytes rather than offset + count; callers use it as the
        // next offset.
        return body.ReceivedBytes;
    }

    /// <summary>
    /// conflictCopy stays false unless requested.
    /// </summary>
    public Task<UploadResultDto> CompleteUploadAsync(string uploadId, bool conflictCopy = false,
        CancellationToken ct = default)
        => SendJsonAsync<UploadResultDto>(HttpMethod.Post, "/api/uploads/" + uploadId + "/complete",
            new { conflictCopy }, ct);

    public Task AbortUploadAsync(string uploadId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/uploads/" + uploadId, null, ct);

    /// <summary>
    /// High-level resumable upload of a local file: picks the session target,
    /// streams 32 MB chunks sequentially, then completes. Reports
    /// (bytesSent, totalBytes).
    /// </summary>
    public async Task<UploadResultDto> UploadFileChunkedAsync(
        string localPath, string? folderId = null, string? fileId = null,
        int? baseVersionNumber = null, string? comment = null,
        IProgress<(long sent, long total)>? progress = null, CancellationToken ct = default)
    {
        // Name and length are read from the file system once at the start, and the loop runs until
        // the offset reaches this length.
        var info = new FileInfo(localPath);
        // The session reply supplies the upload id, the server's chunk size and the byte count it
        // already holds.
        var session = await CreateUploadSessionAsync(
            info.Name, info.Length, folderId, fileId, baseVersionNumber, comment, ct);

        // Chunk size is the smaller of the server's value and 32 MiB: a server value of 8 MiB
        // gives 8,388,608 bytes, and one of 64 MiB is capped at 33,554,432.
        int chunkSize = (int)Math.Min(session.ChunkSize, 32L * 1024 * 1024);
        var buffer = new byte[chunkSize];
        long offset = session.ReceivedBytes; // resume

        await using var stream = File.OpenRead(localPath);
        while (offset < info.Length)
        {
            ct.ThrowIfCancellationRequested();
            // Seeking to the server-confirmed offset each round keeps the file position aligned
            // after a probe has reset offset, or when the server's count differs from what was
            // read.
            stream.Position = offset;
            // A read may return fewer bytes than chunkSize; for example, a 20 MiB file with 8 MiB
            // chunks sends 8, 8 and 4 MiB.
            int read = await stream.ReadAsync(buffer.AsMemory(0, chunkSize), ct);
            // A zero-length read ends the loop early, and completion is then attempted with
            // whatever the server holds.
            if (read <= 0) break;

            try
            {
                // Only HttpRequestException is caught here; an ApiException from a rejected chunk,
                // or a cancellation, propagates without aborting the session.
                offset = await UploadChunkAsync(session.UploadId, offset, buffer, read, ct);
            }
            catch (HttpRequestException)
            {
                // Transient network failure: probe the real offset and resume.
                await Task.Delay(2000, ct);
                // After a two-second pause that honours cancellation, the server's count replaces
                // the local offset, so bytes that did arrive are not sent again.
                var probe = await GetUploadSessionAsync(session.UploadId, ct);
                offset = probe.ReceivedBytes;
                continue;
            }
            // Progress is reported only after a chunk is acknowledged, as the pair (server offset,
            // file length).
            progress?.Report((offset, info.Length));
        }

        // Runs after the loop even if offset stopped short on a zero-length read; conflictCopy
        // stays false.
        return await CompleteUploadAsync(session.UploadId, ct: ct);
    }

    // ─── Notifications / Tasks / Chat ───────────────────────────────

    private sealed record NotificationsBody(List<NotificationDto> Notifications);

    /// <summary>
    /// unreadOnly is sent as "true" or "false", unlike the "1"/"0" encoding of the file filter.
    /// </summary>
    public async Task<List<NotificationDto>> GetNotificationsAsync(bool unreadOnly = false,
        CancellationToken ct = default)
        => (await GetAsync<NotificationsBody?>(
            "/api/notifications?unread=" + (unreadOnly ? "true" : "false"), ct))!.Notifications;

    public Task MarkNotificationReadAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/notifications/" + id + "/read", null, ct);

    public Task MarkAllNotificationsReadAsync(CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/notifications/read-all", null, ct);

    private sealed record TasksBody(List<TaskDto> Tasks);
    private sealed record TaskBody(TaskDto? Task);
    private sealed record MessagesBody(List<MessageDto> Messages);
    private sealed record MessageBody(MessageDto? Message);
    private sealed record TaskItemBody(TaskItemDto? Item);

    /// <summary>
    /// The archived flag is sent only when true; otherwise the plain list route is used.
    /// </summary>
    public async Task<List<TaskDto>> GetTasksAsync(bool archived = false, CancellationToken ct = default)
        => (await GetAsync<TasksBody?>(archived ? "/api/tasks?archived=1" : "/api/tasks",
            ct))!.Tasks;

    public Task ArchiveTaskAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/tasks/" + id + "/archive", null, ct);

    public Task UnarchiveTaskAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/tasks/" + id + "/unarchive", null, ct);

    /// <summary>
    /// roleIds and items are materialized with ToList, or left null when not given.
    /// </summary>
    public async Task<TaskDto?> CreateTaskAsync(string title, string? description,
        string priority, string status, string assignedTo, string? dueAt = null,
        string? recurrence = null, IEnumerable<string>? roleIds = null,
        string? startAt = null, IEnumerable<string>? items = null,
        CancellationToken ct = default)
        => (await SendJsonAsync<TaskBody?>(HttpMethod.Post, "/api/tasks",
            new { title, description, priority, status, assignedTo, startAt, dueAt, recurrence,
                  roleIds = roleIds?.ToList(), items = items?.ToList() }, ct))!.Task;

    /// <summary>Add an item to a task.</summary>
    public async Task<TaskItemDto?> AddTaskItemAsync(string taskId, string title,
        CancellationToken ct = default)
        => (await SendJsonAsync<TaskItemBody?>(HttpMethod.Post,
            $"/api/tasks/{taskId}/items", new { title }, ct))!.Item;

    /// <summary>Edit / check an item.</summary>
    public async Task<TaskItemDto?> UpdateTaskItemAsync(string taskId, string itemId,
        string? title = null, bool? done = null, CancellationToken ct = default)
        => (await SendJsonAsync<TaskItemBody?>(HttpMethod.Patch,
            $"/api/tasks/{taskId}/items/{itemId}", new { title, done }, ct))!.Item;

    public Task DeleteTaskItemAsync(string taskId, string itemId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, $"/api/tasks/{taskId}/items/{itemId}", null, ct);

    /// <summary>
    /// Item ids are sent in the order they are enumerated.
    /// </summary>
    public Task ReorderTaskItemsAsync(string taskId, IEnumerable<string> itemIds,
        CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, $"/api/tasks/{taskId}/items/reorder",
            new { itemIds = itemIds.ToList() }, ct);

    /// <summary>
    /// patch is serialized as-is, like the patch in UpdateUserAsync.
    /// </summary>
    public async Task<TaskDto?> UpdateTaskAsync(string id, object patch, CancellationToken ct = default)
        => (await SendJsonAsync<TaskBody?>(HttpMethod.Patch, "/api/tasks/" + id, patch, ct))!.Task;

    public Task DeleteTaskAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/tasks/" + id, null, ct);

    public async Task<List<MessageDto>> GetMessagesAsync(string taskId, CancellationToken ct = default)
        => (await GetAsync<MessagesBody?>("/api/tasks/" + taskId + "/messages", ct))!.Messages;

    public async Task<MessageDto?> SendMessageAsync(string taskId, string content,
        CancellationToken ct = default)
        => (await SendJsonAsync<MessageBody?>(HttpMethod.Post,
            "/api/tasks/" + taskId + "/messages", new { content }, ct))!.Message;

    public async Task<MessageDto?> EditMessageAsync(string taskId, string messageId, string content,
        CancellationToken ct = default)
        => (await SendJsonAsync<MessageBody?>(HttpMethod.Patch,
            "/api/tasks/" + taskId + "/messages/" + messageId, new { content }, ct))!.Message;

    public Task DeleteMessageAsync(string taskId, string messageId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete,
            "/api/tasks/" + taskId + "/messages/" + messageId, null, ct);

    public Task AttachTaskFileAsync(string taskId, string fileId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/tasks/" + taskId + "/files",
            new { fileId }, ct);

    public Task DetachTaskFileAsync(string taskId, string fileId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete, "/api/tasks/" + taskId + "/files/" + fileId,
            null, ct);

    /// <summary>
    /// lastMessageId may be null and is still sent as a field.
    /// </summary>
    public Task MarkTaskReadAsync(string taskId, string? lastMessageId = null, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/tasks/" + taskId + "/read",
            new { lastMessageId }, ct);

    // ─── Channels ──────────────────────────────────────────────────

    private sealed record ChannelsBody(List<ChannelDto> Channels);
    /// <summary>
    /// Chat wrappers follow the same unwrapping pattern as the records above.
    /// </summary>
    private sealed record ChannelBody(ChannelDto? Channel);
    private sealed record ChatMessagesBody(List<ChatMessageDto> Messages);
    private sealed record ChatMessageBody(ChatMessageDto? Message);

    public async Task<List<ChannelDto>> GetChannelsAsync(CancellationToken ct = default)
        => (await GetAsync<ChannelsBody?>("/api/chat/channels", ct))!.Channels;

    public async Task<List<ChannelDto>> BrowseChannelsAsync(CancellationToken ct = default)
        => (await GetAsync<ChannelsBody?>("/api/chat/channels/browse", ct))!.Channels;

    /// <summary>
    /// A null memberIds becomes an empty list, so the field is always an array, whereas
    /// CreateTaskAsync sends null for missing lists.
    /// </summary>
    public async Task<ChannelDto?> CreateChannelAsync(string name, string? description,
        bool isPrivate, IEnumerable<string>? memberIds = null, CancellationToken ct = default)
        => (await SendJsonAsync<ChannelBody?>(HttpMethod.Post, "/api/chat/channels",
            new { name, description, isPrivate, memberIds = memberIds?.ToList() ?? new List<string>() },
            ct))!.Channel;

    public async Task<ChannelDto?> OpenDmAsync(IEnumerable<string> userIds, CancellationToken ct = default)
        => (await SendJsonAsync<ChannelBody?>(HttpMethod.Post, "/api/chat/dm",
            new { userIds = userIds.ToList() }, ct))!.Channel;

    public async Task<ChannelDto?> UpdateChannelAsync(string id, string? name,
        string? description, CancellationToken ct = default)
        => (await SendJsonAsync<ChannelBody?>(HttpMethod.Patch, "/api/chat/channels/" + id,
            new { name, description }, ct))!.Channel;

    public Task ArchiveChannelAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/chat/channels/" + id + "/archive", null, ct);

    /// <summary>
    /// Returns the channel as given in the join reply.
    /// </summary>
    public async Task<ChannelDto?> JoinChannelAsync(string id, CancellationToken ct = default)
        => (await SendJsonAsync<ChannelBody?>(HttpMethod.Post,
            "/api/chat/channels/" + id + "/join", null, ct))!.Channel;

    public Task LeaveChannelAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/chat/channels/" + id + "/leave", null, ct);

    public async Task<ChannelDto?> AddChannelMembersAsync(string id, IEnumerable<string> userIds,
        CancellationToken ct = default)
        => (await SendJsonAsync<ChannelBody?>(HttpMethod.Post,
            "/api/chat/channels/" + id + "/members",
            new { userIds = userIds.ToList() }, ct))!.Channel;

    public Task RemoveChannelMemberAsync(string id, string userId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete,
            "/api/chat/channels/" + id + "/members/" + userId, null, ct);

    public async Task<List<ChatMessageDto>> GetChannelMessagesAsync(string id,
        DateTimeOffset? before = null, int limit = 200, CancellationToken ct = default)
    {
        var path = $"/api/chat/channels/{id}/messages?limit={limit}";
        // The before cursor is sent as an escaped UTC round-trip timestamp, as in ActivityQuery;
        // without it only limit is sent.
        if (before.HasValue) path += "&before=" + Uri.EscapeDataString(before.Value.UtcDateTime.ToString("o"));
        return (await GetAsync<ChatMessagesBody?>(path, ct))!.Messages;
    }

    /// <summary>
    /// Attachments are projected to kind, id and url fields; when none are given, the field is null
    /// rather than an empty list.
    /// </summary>
    public async Task<ChatMessageDto?> SendChannelMessageAsync(string id, string content,
        string? replyToId = null, IEnumerable<ChatAttachmentInput>? attachments = null,
        CancellationToken ct = default)
        => (await SendJsonAsync<ChatMessageBody?>(HttpMethod.Post,
            "/api/chat/channels/" + id + "/messages",
            new
            {
                content,
                replyToId,
                attachments = attachments?.Select(a => new { kind = a.Kind, id = a.Id, url = a.Url }).ToList()
            }, ct))!.Message;

    /// <summary>GIF picker.</summary>
    public Task<ChatGifsResult?> GetChatGifsAsync(string? q = null, int limit = 24, CancellationToken ct = default)
        => GetAsync<ChatGifsResult?>($"/api/chat/gifs?limit={limit}" +
            (string.IsNullOrWhiteSpace(q) ? "" : "&q=" + Uri.EscapeDataString(q.Trim())), ct);

    public async Task<ChatMessageDto?> EditChannelMessageAsync(string id, string messageId,
        string content, CancellationToken ct = default)
        => (await SendJsonAsync<ChatMessageBody?>(HttpMethod.Patch,
            "/api/chat/channels/" + id + "/messages/" + messageId, new { content }, ct))!.Message;

    public Task DeleteChannelMessageAsync(string id, string messageId, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Delete,
            "/api/chat/channels/" + id + "/messages/" + messageId, null, ct);

    public Task MarkChannelReadAsync(string id, CancellationToken ct = default)
        => SendJsonAsync<OkBody?>(HttpMethod.Post, "/api/chat/channels/" + id + "/read", null, ct);

    // ─── Chat: search / pins / saved / polls ───────────────────────

    public async Task<List<ChatMessageDto>> SearchChatAsync(string query, CancellationToken ct = default)
        => (await GetAsync<ChatMessagesBody?>("/api/chat/search?q=" + Uri.EscapeDataString(query), ct))!.Messages;

    public async Task<List<ChatMessageDto>> GetPinnedMessagesAsync(string channelId, CancellationToken ct = default)
        => (await GetAsync<ChatMessagesBody?>($"/api/chat/channels/{channelId}/pins", ct))!.Messages;

    /// <summary>
    /// pin true sends POST and pin false sends DELETE to the same route; either way the reply's
    /// message is returned.
    /// </summary>
    public async Task<ChatMessageDto?> PinMessageAsync(string channelId, string messageId, bool pin,
        CancellationToken ct = default)
        => (await SendJsonAsync<ChatMessageBody?>(pin ? HttpMethod.Post : HttpMethod.Delete,
            $"/api/chat/channels/{channelId}/messages/{messageId}/pin", null, ct))!.Message;

    public async Task<List<ChatMessageDto>> GetSavedMessagesAsync(CancellationToken ct = default)
        => (await GetAsync<ChatMessagesBody?>("/api/chat/saved", ct))!.Messages;

    /// <summary>
    /// Saving uses the same POST/DELETE toggle as PinMessageAsync.
    /// </summary>
    public async Task<ChatMessageDto?> SaveMessageAsync(string channelId, string messageId, bool save,
        CancellationToken ct = default)
        => (await SendJsonAsync<ChatMessageBody?>(save ? HttpMethod.Post : HttpMethod.Delete,
            $"/api/chat/channels/{channelId}/messages/{messageId}/save", null, ct))!.Message;

    /// <summary>
    /// options are materialized with ToList; closesAt is passed as given.
    /// </summary>
    public async Task<ChatMessageDto?> CreatePollAsync(string channelId, string question,
        IEnumerable<string> options, bool multiple, string? closesAt,
        CancellationToken ct = default)
        => (await SendJsonAsync<ChatMessageBody?>(HttpMethod.Post,
            $"/api/chat/channels/{channelId}/polls",
            new { question, options = options.ToList(), multiple, closesAt }, ct))!.Message;

    public async Task<ChatMessageDto?> VotePollAsync(string channelId, string pollId,
        IEnumerable<string> optionIds, CancellationToken ct = default)
        => (await SendJsonAsync<ChatMessageBody?>(HttpMethod.Post,
            $"/api/chat/channels/{channelId}/polls/{pollId}/vote",
            new { optionIds = optionIds.ToList() }, ct))!.Message;

    public async Task<ChatMessageDto?> ClosePollAsync(string channelId, string pollId,
        CancellationToken ct = default)
        => (await SendJsonAsync<ChatMessageBody?>(HttpMethod.Post,
            $"/api/chat/channels/{channelId}/polls/{pollId}/close", null, ct))!.Message;

    // ─── Presence ────────────────────────────────────────────────

    public Task<PresenceHeartbeatDto?> HeartbeatAsync(string? status, string? viewingFileId,
        CancellationToken ct = default)
        => SendJsonAsync<PresenceHeartbeatDto?>(HttpMethod.Post, "/api/presence/heartbeat",
            new { status, viewingFileId }, ct);

    /// <summary>
    /// Every failure is swallowed, including a refresh triggered by a 401 that clears the session
    /// and raises SessionExpired.
    /// </summary>
    public async Task SetOfflineAsync(CancellationToken ct = default)
    {
        try { await SendJsonAsync<JsonElement>(HttpMethod.Post, "/api/presence/offline", null, ct); }
        catch { /* best effort */ }
    }

    public Task<AdminStatsDto?> GetAdminStatsAsync(CancellationToken ct = default)
        => GetAsync<AdminStatsDto?>("/api/admin/stats", ct);

    public Task<AppVersionDto?> GetAppVersionAsync(CancellationToken ct = default)
        => GetAsync<AppVersionDto?>("/api/app/version", ct);

    /// <summary>
    /// Downloads an installer with a bare (unauthenticated) request,
    /// reporting progress in percent when the length is known.
    /// </summary>
    public async Task DownloadInstallerAsync(string relativeUrl, Stream destination,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Uses _http.GetAsync directly, so no Authorization header is sent and no refresh or retry
        // happens; relativeUrl needs a leading slash to join BaseUrl.
        using var resp = await _http.GetAsync(BaseUrl + relativeUrl,
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw await ToApiException(resp);
        // -1 marks an unknown length when Content-Length is absent.
        long total = resp.Content.Headers.ContentLength ?? -1;
        await using var source = await resp.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[80 * 1024];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            // A percentage is reported only when the length is positive: 40 MiB of 80 MiB reports
            // 50.0, while an unknown or zero length reports nothing.
            if (total > 0)
                progress?.Report(done * 100.0 / total);
        }
    }

    // ─── Online editing ────────────────────────────────────────────

    public sealed record OfficeStatusDto(bool Enabled, string? ServerUrl);

    public Task<OfficeStatusDto?> GetOfficeStatusAsync(CancellationToken ct = default)
        => GetAsync<OfficeStatusDto?>("/api/office/status", ct);

    /// <summary>
    /// Returned as a raw JsonElement, leaving interpretation to the caller.
    /// </summary>
    public Task<JsonElement> GetOfficeConfigAsync(string fileId, CancellationToken ct = default)
        => GetAsync<JsonElement>("/api/office/config/" + fileId, ct);

    // ─── Streaming helpers ───────────────────────────────────────────

    private static async Task CopyWithProgressAsync(Stream source, Stream destination,
        IProgress<long>? progress, CancellationToken ct)
    {
        // The 80 KiB buffer (81,920 bytes) is reused across reads.
        var buffer = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
            // The running total is reported after every write: reads of 81,920, 81,920 and 1,000
            // bytes report 81,920, 163,840 and 164,840.
            progress?.Report(total);
        }
    }

    /// <summary>
    /// Disposes the HttpClient, and with it any injected handler; the instance cannot send anything
    /// afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
