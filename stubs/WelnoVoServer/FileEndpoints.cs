// Stand-in for the WelnoVo server: folders, files and versions, uploads, downloads, locks, tags,
// favourites, comments, share links, activity and trash.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using WelnoVo.Client.Core;
using static WelnoVo.Server.AuthEndpoints;

namespace WelnoVo.Server;

public static class FileEndpoints
{
    private static IResult ReadOnly() => Store.Error(403, "read_only", "Dossier en lecture seule.");
    private static IResult Locked(Store s, FileRec f)
        => Store.Error(423, "locked", "Fichier verrouillé par " + s.NameOf(f.Lock!.Value.UserId) + ".");
    private static bool LockedByOther(FileRec f, User u)
        => f.Lock is { } l && l.UserId != u.Id && l.ExpiresAt > DateTimeOffset.UtcNow;
    private static IResult Conflict() => Store.Error(409, "version_conflict",
        "Le fichier a été modifié entre-temps : une version plus récente existe.");

    public static void Map(RouteGroupBuilder open, RouteGroupBuilder api, Store s)
    {
        // ─── Folders ────────────────────────────────────────────────
        api.MapGet("/folders/tree", (HttpContext ctx) => Results.Json(new
        {
            tree = s.Folders.Where(f => f.ParentId is null && f.DeletedAt is null && s.CanSee(ctx.Me(), f.Id))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => s.Node(f, ctx.Me())),
        }));
        api.MapPost("/folders", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var b = await Body(ctx);
            var parentId = Store.Str(b, "parentId") is { Length: > 0 } p ? p : null;
            var name = Store.Str(b, "name")?.Trim() ?? "";
            if (name.Length == 0) return Store.Error(400, "invalid", "Nom requis.");
            if (parentId is not null && s.VisibleFolder(me, parentId) is null) return NotFound();
            if (!s.CanWrite(me, parentId)) return ReadOnly();
            if (s.Folders.Any(f => f.ParentId == parentId && f.DeletedAt is null && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Store.Error(409, "exists", "Un dossier de ce nom existe déjà.");
            var folder = new Folder { ParentId = parentId, Name = name, CreatedBy = me.Id };
            s.Folders.Add(folder);
            s.FilesRev++;
            s.Record(me, "folder.create", "Dossier créé", "folder", folder.Id, name);
            return Results.Json(new { folder = new ApiClient.FolderCreated(folder.Id, parentId!, name) });
        });
        api.MapPatch("/folders/{id}", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFolder(me, id);
            if (f is null) return NotFound();
            if (!s.CanWrite(me, id)) return ReadOnly();
            var b = await Body(ctx);
            if (Store.Str(b, "name") is { Length: > 0 } name)
            {
                f.Name = name.Trim();
                s.Record(me, "folder.rename", "Dossier renommé", "folder", f.Id, f.Name);
            }
            if (Store.Has(b, "parentId"))
            {
                var target = Store.Str(b, "parentId") is { Length: > 0 } p ? p : null;
                for (var t = s.FolderById(target); t is not null; t = s.FolderById(t.ParentId))
                    if (t.Id == f.Id) return Store.Error(400, "invalid", "Un dossier ne peut pas être déplacé dans lui-même.");
                if (!s.CanWrite(me, target)) return ReadOnly();
                f.ParentId = target;
                s.Record(me, "folder.move", "Dossier déplacé", "folder", f.Id, f.Name);
            }
            f.UpdatedAt = DateTimeOffset.UtcNow;
            s.FilesRev++;
            return Store.Ok();
        });
        api.MapPost("/folders/{id}/copy", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFolder(me, id);
            if (f is null) return NotFound();
            var b = await Body(ctx);
            var target = Store.Str(b, "targetParentId") is { Length: > 0 } p ? p : null;
            if (!s.CanWrite(me, target)) return ReadOnly();
            var copy = CopyFolder(s, me, f, target, Store.Str(b, "newName") ?? f.Name);
            s.FilesRev++;
            return Results.Json(new { folder = new { id = copy.Id, parentId = copy.ParentId, name = copy.Name } });
        });
        api.MapDelete("/folders/{id}", (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFolder(me, id);
            if (f is null) return NotFound();
            if (!s.CanWrite(me, id)) return ReadOnly();
            f.DeletedAt = DateTimeOffset.UtcNow;
            f.DeletedBy = me.Id;
            s.FilesRev++;
            s.Record(me, "folder.delete", "Dossier mis à la corbeille", "folder", f.Id, f.Name);
            return Store.Ok();
        });
        api.MapGet("/folders/{id}/download", (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFolder(me, id);
            if (f is null) return NotFound();
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                AddToZip(s, me, zip, f, "");
            return Results.File(ms.ToArray(), "application/zip", f.Name + ".zip");
        });
        api.MapPut("/folders/{id}/roles", async (string id, HttpContext ctx) =>
        {
            if (ctx.Me().Role != "admin") return Forbidden();
            var f = s.FolderById(id);
            if (f is null) return NotFound();
            var b = await Body(ctx);
            f.Roles = b.TryGetProperty("roles", out var roles)
                ? roles.EnumerateArray().Select(r => new FolderRoleAssign(Store.Str(r, "roleId") ?? "",
                    Store.Str(r, "access") == "read" ? "read" : "write")).Where(r => s.Roles.ContainsKey(r.RoleId)).ToList()
                : new();
            s.FilesRev++;
            return Store.Ok();
        });

        // ─── Listing, search, seen ──────────────────────────────────
        api.MapGet("/files", (string? folderId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            folderId ??= "";
            if (folderId != "" && s.VisibleFolder(me, folderId) is null) return NotFound();
            return Results.Json(new { files = s.VisibleFiles(me).Where(f => f.FolderId == folderId)
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => s.ToDto(f, me)) });
        });
        api.MapGet("/files/recent", (HttpContext ctx) => Results.Json(new
        {
            files = s.VisibleFiles(ctx.Me()).OrderByDescending(f => f.UpdatedAt).Take(30).Select(f => s.ToDto(f, ctx.Me())),
        }));
        api.MapGet("/files/search", (string? q, HttpContext ctx) => Results.Json(new { results = s.SearchNames(ctx.Me(), q ?? "") }));
        api.MapGet("/files/unseen", (HttpContext ctx) =>
        {
            var ids = s.VisibleFiles(ctx.Me()).Where(f => s.IsUnseen(ctx.Me(), f)).Select(f => f.Id).ToList();
            return Results.Json(new UnseenFilesDto(ids.Count, ids));
        });
        api.MapPost("/files/{id}/seen", (string id, HttpContext ctx) =>
        {
            if (s.VisibleFile(ctx.Me(), id) is null) return NotFound();
            if (s.Seen.Add((ctx.Me().Id, id))) s.FilesRev++;
            return Store.Ok();
        });
        api.MapPost("/files/seen-all", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var b = await Body(ctx);
            var folderId = Store.Str(b, "folderId");
            var recursive = !Store.Has(b, "recursive") || b.GetProperty("recursive").GetBoolean();
            bool Under(string fid)
            {
                if (folderId is null || fid == folderId) return true;
                if (!recursive) return false;
                for (var f = s.FolderById(fid); f is not null; f = s.FolderById(f.ParentId))
                    if (f.ParentId == folderId) return true;
                return false;
            }
            var count = 0;
            foreach (var f in s.VisibleFiles(me).Where(f => Under(f.FolderId) && s.IsUnseen(me, f)).ToList())
                if (s.Seen.Add((me.Id, f.Id))) count++;
            if (count > 0) s.FilesRev++;
            return Results.Json(new { ok = true, count });
        });
        api.MapGet("/files/filter", (string? tagId, string? favorites, HttpContext ctx) =>
        {
            var me = ctx.Me();
            bool Match(string type, string id)
                => (string.IsNullOrEmpty(tagId) || (s.EntityTags.TryGetValue((type, id), out var t) && t.Contains(tagId)))
                   && (favorites != "1" || s.Favorites.Contains((me.Id, type, id)));
            return Results.Json(new FilteredEntitiesDto(
                s.VisibleFiles(me).Where(f => Match("file", f.Id)).Select(f => s.ToDto(f, me)).ToList(),
                s.Folders.Where(f => s.Alive(f.Id) && s.CanSee(me, f.Id) && Match("folder", f.Id))
                    .Select(f => new FilteredFolderDto(f.Id, f.ParentId, f.Name, f.UpdatedAt, s.TagsOf("folder", f.Id),
                        s.Favorites.Contains((me.Id, "folder", f.Id)))).ToList()));
        });

        // ─── Preview, versions ──────────────────────────────────────
        api.MapGet("/files/{id}/preview", (string id, HttpContext ctx) =>
        {
            var f = s.VisibleFile(ctx.Me(), id);
            if (f is null) return NotFound();
            var text = ExtractText(f.Name, f.Current.Data);
            return Results.Json(text is null
                ? new PreviewDto("none", "<p>Aperçu indisponible pour ce type de fichier.</p>")
                : new PreviewDto("text", "<pre>" + WebUtility.HtmlEncode(text) + "</pre>"));
        });
        api.MapGet("/files/{id}/versions", (string id, HttpContext ctx) =>
        {
            var f = s.VisibleFile(ctx.Me(), id);
            if (f is null) return NotFound();
            return Results.Json(new
            {
                versions = f.Versions.AsEnumerable().Reverse().Select(v => new FileVersionDto(v.Id, v.Number, v.Data.Length,
                    v.Sha256, v.Comment, v.ChangeType, v.CreatedBy, s.NameOf(v.CreatedBy), v.CreatedAt, v == f.Current)),
            });
        });
        api.MapGet("/files/{id}/versions/{a}/compare/{b}", (string id, string a, string b, HttpContext ctx) =>
        {
            var f = s.VisibleFile(ctx.Me(), id);
            var va = f?.Versions.FirstOrDefault(v => v.Id == a);
            var vb = f?.Versions.FirstOrDefault(v => v.Id == b);
            if (f is null || va is null || vb is null) return NotFound();
            VersionCompareSide Side(Version v) => new(v.Number,
                (ExtractText(f.Name, v.Data) ?? "").Replace("\r\n", "\n").Split('\n').ToList());
            return Results.Json(new VersionCompareDto("text", Side(va), Side(vb)));
        });
        api.MapPost("/files/{id}/versions/{versionId}/restore", (string id, string versionId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            var v = f?.Versions.FirstOrDefault(x => x.Id == versionId);
            if (f is null || v is null) return NotFound();
            if (!s.CanWrite(me, f.FolderId)) return ReadOnly();
            if (LockedByOther(f, me)) return Locked(s, f);
            var nv = s.AddVersion(f, v.Data, me, "restore", "Restauration de la version " + v.Number);
            s.Record(me, "file.restore_version", "Version restaurée", "file", f.Id, f.Name);
            return Results.Json(new UploadResultDto(f.Id, nv.Number, f.Name, false));
        });

        // ─── Rename, move, copy, delete ─────────────────────────────
        api.MapPatch("/files/{id}", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            if (!s.CanWrite(me, f.FolderId)) return ReadOnly();
            if (LockedByOther(f, me)) return Locked(s, f);
            var b = await Body(ctx);
            if (Store.Str(b, "name") is { Length: > 0 } name)
            {
                f.Name = s.UniqueName(f.FolderId, name.Trim(), f.Id);
                s.Record(me, "file.rename", "Fichier renommé", "file", f.Id, f.Name);
            }
            if (Store.Has(b, "folderId"))
            {
                var target = Store.Str(b, "folderId") ?? "";
                if (target != "" && s.VisibleFolder(me, target) is null) return NotFound();
                if (!s.CanWrite(me, target)) return ReadOnly();
                f.FolderId = target;
                f.Name = s.UniqueName(target, f.Name, f.Id);
                s.Record(me, "file.move", "Fichier déplacé", "file", f.Id, f.Name);
            }
            f.UpdatedAt = DateTimeOffset.UtcNow;
            s.FilesRev++;
            return Store.Ok();
        });
        api.MapPost("/files/{id}/copy", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            var b = await Body(ctx);
            var target = Store.Str(b, "targetFolderId") ?? "";
            if (target != "" && s.VisibleFolder(me, target) is null) return NotFound();
            if (!s.CanWrite(me, target)) return ReadOnly();
            var copy = s.NewFile(target, Store.Str(b, "newName") is { Length: > 0 } n ? n : f.Name, f.Current.Data, me);
            return Results.Json(new { file = s.ToDto(copy, me) });
        });
        api.MapDelete("/files/{id}", (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            if (!s.CanWrite(me, f.FolderId)) return ReadOnly();
            if (LockedByOther(f, me)) return Locked(s, f);
            f.DeletedAt = DateTimeOffset.UtcNow;
            f.DeletedBy = me.Id;
            s.FilesRev++;
            s.Record(me, "file.delete", "Fichier mis à la corbeille", "file", f.Id, f.Name);
            return Store.Ok();
        });

        // ─── Download, upload ───────────────────────────────────────
        api.MapGet("/files/{id}/download", (string id, string? versionId, HttpContext ctx) =>
        {
            var f = s.VisibleFile(ctx.Me(), id);
            var v = versionId is null ? f?.Current : f?.Versions.FirstOrDefault(x => x.Id == versionId);
            if (f is null || v is null) return NotFound();
            ctx.Response.Headers["X-Version-Number"] = v.Number.ToString();
            ctx.Response.Headers["X-Sha256"] = v.Sha256;
            return Results.File(v.Data, Store.MimeType(f.Name));
        });
        api.MapPut("/files/upload", async (string? name, string? folderId, string? fileId, int? baseVersion,
            string? comment, bool? conflictCopy, HttpContext ctx) =>
        {
            var me = ctx.Me();
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            return Save(s, me, ms.ToArray(), name, folderId, fileId, baseVersion, comment, conflictCopy == true);
        });
        api.MapPost("/uploads", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var b = await Body(ctx);
            var up = new Upload
            {
                UserId = me.Id, FileName = Store.Str(b, "fileName") ?? "fichier",
                TotalSize = b.TryGetProperty("totalSize", out var t) ? t.GetInt64() : 0,
                FolderId = Store.Str(b, "folderId"), FileId = Store.Str(b, "fileId"), Comment = Store.Str(b, "comment"),
                BaseVersion = b.TryGetProperty("baseVersionNumber", out var bv) && bv.ValueKind == System.Text.Json.JsonValueKind.Number ? bv.GetInt32() : null,
            };
            if (up.FileId is not null)
            {
                var f = s.VisibleFile(me, up.FileId);
                if (f is null) return NotFound();
                if (up.BaseVersion is { } v && v != f.Current.Number) return Conflict();
            }
            else if (!s.CanWrite(me, up.FolderId)) return ReadOnly();
            s.Uploads[up.Id] = up;
            return Results.Json(new UploadSessionDto(up.Id, Store.ChunkSize, 0));
        });
        api.MapGet("/uploads/{id}", (string id, HttpContext ctx) =>
            s.Uploads.TryGetValue(id, out var up) && up.UserId == ctx.Me().Id
                ? Results.Json(new UploadSessionDto(up.Id, Store.ChunkSize, up.Data.Length)) : NotFound());
        api.MapPut("/uploads/{id}/chunk", async (string id, HttpContext ctx) =>
        {
            if (!s.Uploads.TryGetValue(id, out var up) || up.UserId != ctx.Me().Id) return NotFound();
            if (!long.TryParse(ctx.Request.Headers["X-Upload-Offset"], out var offset))
                return Store.Error(400, "invalid_offset", "En-tête X-Upload-Offset manquant.");
            if (offset > up.Data.Length)
                return Store.Error(409, "offset_mismatch", "Décalage au-delà des octets reçus.");
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            if (ms.Length > Store.ChunkSize) return Store.Error(413, "too_large", "Morceau trop grand.");
            // Bytes already held are skipped, so a re-sent chunk only appends its new tail.
            var skip = up.Data.Length - offset;
            if (ms.Length > skip)
            {
                up.Data.Position = up.Data.Length;
                up.Data.Write(ms.GetBuffer(), (int)skip, (int)(ms.Length - skip));
            }
            return Results.Json(new { receivedBytes = up.Data.Length });
        });
        api.MapPost("/uploads/{id}/complete", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            if (!s.Uploads.TryGetValue(id, out var up) || up.UserId != me.Id) return NotFound();
            var b = await Body(ctx);
            if (up.Data.Length != up.TotalSize)
                return Store.Error(400, "incomplete", $"Envoi incomplet : {up.Data.Length} octets sur {up.TotalSize}.");
            var copy = Store.Has(b, "conflictCopy") && b.GetProperty("conflictCopy").GetBoolean();
            var result = Save(s, me, up.Data.ToArray(), up.FileName, up.FolderId, up.FileId, up.BaseVersion, up.Comment, copy);
            s.Uploads.Remove(id);
            return result;
        });
        api.MapDelete("/uploads/{id}", (string id, HttpContext ctx) =>
            s.Uploads.Remove(id) ? Store.Ok() : NotFound());

        // ─── Locks ──────────────────────────────────────────────────
        api.MapGet("/files/{id}/lock", (string id, HttpContext ctx) =>
            s.VisibleFile(ctx.Me(), id) is { } f ? Results.Json(new { @lock = s.ToDto(f, ctx.Me()).Lock }) : NotFound());
        api.MapPost("/files/{id}/lock", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            if (!s.CanWrite(me, f.FolderId)) return ReadOnly();
            if (LockedByOther(f, me)) return Locked(s, f);
            var b = await Body(ctx);
            var minutes = b.ValueKind == System.Text.Json.JsonValueKind.Object && b.TryGetProperty("minutes", out var m)
                          && m.ValueKind == System.Text.Json.JsonValueKind.Number ? m.GetInt32() : 60;
            f.Lock = (me.Id, DateTimeOffset.UtcNow.AddMinutes(minutes));
            s.FilesRev++;
            return Results.Json(new { @lock = s.ToDto(f, me).Lock });
        });
        api.MapDelete("/files/{id}/lock", (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            if (LockedByOther(f, me) && me.Role != "admin") return Locked(s, f);
            f.Lock = null;
            s.FilesRev++;
            return Store.Ok();
        });
        api.MapPost("/files/{id}/lock/request-release", (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            if (f.Lock is { } l && l.UserId != me.Id)
                s.Notify(l.UserId, "file.lock_request", $"{me.DisplayName} demande la libération de « {f.Name} »", null,
                    new() { ["fileId"] = f.Id });
            return Store.Ok();
        });

        // ─── Tags, favourites ───────────────────────────────────────
        api.MapGet("/tags", () => Results.Json(new { tags = s.Tags.Values.OrderBy(t => t.Name) }));
        api.MapPost("/tags", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var name = Store.Str(b, "name")?.Trim() ?? "";
            if (name.Length == 0) return Store.Error(400, "invalid", "Nom requis.");
            var tag = s.Tags.Values.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                      ?? new TagDto(Store.NewId(), name, Store.Str(b, "color") ?? "#3B82F6");
            s.Tags[tag.Id] = tag;
            return Results.Json(tag);
        });
        api.MapPatch("/tags/{id}", async (string id, HttpContext ctx) =>
        {
            if (!s.Tags.TryGetValue(id, out var tag)) return NotFound();
            var b = await Body(ctx);
            s.Tags[id] = tag with { Name = Store.Str(b, "name") ?? tag.Name, Color = Store.Str(b, "color") ?? tag.Color };
            s.FilesRev++;
            return Store.Ok();
        });
        api.MapDelete("/tags/{id}", (string id) =>
        {
            if (!s.Tags.Remove(id)) return NotFound();
            foreach (var set in s.EntityTags.Values) set.Remove(id);
            s.FilesRev++;
            return Store.Ok();
        });
        api.MapPut("/tags/assign", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var key = (Store.Str(b, "entityType") ?? "", Store.Str(b, "entityId") ?? "");
            s.EntityTags[key] = Store.Strings(b, "tagIds").Where(s.Tags.ContainsKey).ToHashSet();
            s.FilesRev++;
            return Store.Ok();
        });
        api.MapPost("/tags/favorite", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var key = (ctx.Me().Id, Store.Str(b, "entityType") ?? "", Store.Str(b, "entityId") ?? "");
            if (b.GetProperty("favorite").GetBoolean()) s.Favorites.Add(key); else s.Favorites.Remove(key);
            s.FilesRev++;
            return Store.Ok();
        });

        // ─── Comments ───────────────────────────────────────────────
        api.MapGet("/files/{id}/comments", (string id, HttpContext ctx) =>
        {
            if (s.VisibleFile(ctx.Me(), id) is null) return NotFound();
            return Results.Json(new
            {
                comments = s.Comments.Where(c => c.FileId == id && c.ParentId is null).Select(c => new DocCommentDto(
                    c.Id, c.Anchor!, c.AuthorId, s.NameOf(c.AuthorId), c.Content, c.CreatedAt, c.ResolvedAt,
                    s.Comments.Where(r => r.ParentId == c.Id).Select(r => new DocCommentReply(r.Id, r.AuthorId,
                        s.NameOf(r.AuthorId), r.Content, r.CreatedAt)).ToList())),
            });
        });
        api.MapPost("/files/{id}/comments", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            var b = await Body(ctx);
            var content = Store.Str(b, "content")?.Trim() ?? "";
            if (content.Length == 0) return Store.Error(400, "invalid", "Commentaire vide.");
            var parentId = Store.Str(b, "parentId");
            if (parentId is not null && !s.Comments.Any(c => c.Id == parentId && c.FileId == id)) return NotFound();
            var c = new Comment(Store.NewId(), id, parentId, parentId is null ? Store.Str(b, "anchor") : null, me.Id, content, DateTimeOffset.UtcNow);
            s.Comments.Add(c);
            s.FilesRev++;
            s.Record(me, "comment.add", "Commentaire ajouté", "file", f.Id, f.Name);
            s.NotifyMentions(me, content, "file.mention", $"{me.DisplayName} vous a mentionné dans « {f.Name} »",
                new() { ["fileId"] = f.Id });
            return Results.Json(new { comment = new { id = c.Id } });
        });
        api.MapPost("/files/{id}/comments/{commentId}/resolve", (string id, string commentId, HttpContext ctx) =>
        {
            var c = s.VisibleFile(ctx.Me(), id) is null ? null : s.Comments.FirstOrDefault(x => x.Id == commentId && x.FileId == id);
            if (c is null) return NotFound();
            c.ResolvedAt = c.ResolvedAt is null ? DateTimeOffset.UtcNow : null;
            s.FilesRev++;
            return Results.Json(new { ok = true, resolvedAt = c.ResolvedAt });
        });
        api.MapDelete("/files/{id}/comments/{commentId}", (string id, string commentId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var c = s.VisibleFile(me, id) is null ? null : s.Comments.FirstOrDefault(x => x.Id == commentId && x.FileId == id);
            if (c is null) return NotFound();
            if (c.AuthorId != me.Id && me.Role != "admin") return Store.Error(403, "forbidden", "Seul l'auteur peut supprimer ce commentaire.");
            s.Comments.RemoveAll(x => x.Id == commentId || x.ParentId == commentId);
            s.FilesRev++;
            return Store.Ok();
        });

        // ─── Share links ────────────────────────────────────────────
        ShareLinkDto Link(ShareRec r, HttpContext ctx) => new(r.Id,
            $"{ctx.Request.Scheme}://{ctx.Request.Host}/s/{r.Token}", r.ExpiresAt, r.PasswordHash is not null,
            r.MaxDownloads, r.Downloads, r.CreatedAt, r.CreatedBy, s.NameOf(r.CreatedBy), r.RevokedAt, r.IsActive);
        api.MapGet("/files/{id}/shares", (string id, HttpContext ctx) =>
            s.VisibleFile(ctx.Me(), id) is null ? NotFound()
                : Results.Json(new { links = s.Shares.Where(r => r.FileId == id).OrderByDescending(r => r.CreatedAt).Select(r => Link(r, ctx)) }));
        api.MapPost("/files/{id}/shares", async (string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var f = s.VisibleFile(me, id);
            if (f is null) return NotFound();
            var b = await Body(ctx);
            var r = new ShareRec
            {
                FileId = id, CreatedBy = me.Id, ExpiresAt = Store.Date(b, "expiresAt"),
                PasswordHash = Store.Str(b, "password") is { Length: > 0 } p ? Store.Hash(p) : null,
                MaxDownloads = b.TryGetProperty("maxDownloads", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number ? m.GetInt32() : null,
            };
            s.Shares.Add(r);
            s.Record(me, "share.create", "Lien de partage créé", "file", f.Id, f.Name);
            return Results.Json(new { link = Link(r, ctx) });
        });
        api.MapDelete("/files/{id}/shares/{linkId}", (string id, string linkId, HttpContext ctx) =>
        {
            var r = s.VisibleFile(ctx.Me(), id) is null ? null : s.Shares.FirstOrDefault(x => x.Id == linkId && x.FileId == id);
            if (r is null) return NotFound();
            r.RevokedAt ??= DateTimeOffset.UtcNow;
            s.Record(ctx.Me(), "share.revoke", "Lien de partage révoqué", "file", id, s.Files.First(f => f.Id == id).Name);
            return Store.Ok();
        });
        open.MapGet("/s/{token}", (string token, string? password) =>
        {
            var r = s.Shares.FirstOrDefault(x => x.Token == token);
            var f = r is null ? null : s.Files.FirstOrDefault(x => x.Id == r.FileId && x.DeletedAt is null);
            if (r is null || f is null || !r.IsActive) return Store.Error(404, "not_found", "Lien invalide ou expiré.");
            if (r.PasswordHash is not null && r.PasswordHash != Store.Hash(password ?? ""))
                return Store.Error(403, "password_required", "Mot de passe requis.");
            r.Downloads++;
            return Results.File(f.Current.Data, Store.MimeType(f.Name), f.Name);
        });

        // ─── Activity, trash ────────────────────────────────────────
        api.MapGet("/activity", (string? entityType, string? entityId, int? limit) => Results.Json(new
        {
            entries = s.Log.Where(a => (string.IsNullOrEmpty(entityType) || a.EntityType == entityType)
                                       && (string.IsNullOrEmpty(entityId) || a.EntityId == entityId))
                .OrderByDescending(a => a.CreatedAt).Take(limit ?? 100)
                .Select(a => new ActivityEntryDto(a.Id, a.Action, a.Label, s.NameOf(a.UserId), a.EntityType, a.EntityId, a.EntityName, a.CreatedAt)),
        }));
        api.MapGet("/trash", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            bool Mine(string? by) => me.Role == "admin" || by == me.Id;
            var items = s.Folders.Where(f => f.DeletedAt is not null && Mine(f.DeletedBy))
                .Select(f => new TrashItemDto(f.Id, "folder", f.Name, null, f.DeletedAt!.Value, f.DeletedBy!, s.NameOf(f.DeletedBy)))
                .Concat(s.Files.Where(f => f.DeletedAt is not null && Mine(f.DeletedBy))
                    .Select(f => new TrashItemDto(f.Id, "file", f.Name, f.Current.Data.Length, f.DeletedAt!.Value, f.DeletedBy!, s.NameOf(f.DeletedBy))))
                .OrderByDescending(i => i.DeletedAt).ToList();
            return Results.Json(new { items, purgeDays = Store.TrashPurgeDays });
        });
        api.MapPost("/trash/{type}/{id}/restore", (string type, string id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            if (type == "folder" && s.Folders.FirstOrDefault(f => f.Id == id && f.DeletedAt is not null) is { } folder)
            {
                folder.DeletedAt = null;
                s.Record(me, "folder.restore", "Dossier restauré", "folder", id, folder.Name);
            }
            else if (type == "file" && s.Files.FirstOrDefault(f => f.Id == id && f.DeletedAt is not null) is { } file)
            {
                file.DeletedAt = null;
                file.Name = s.UniqueName(file.FolderId, file.Name, file.Id);
                s.Record(me, "file.restore", "Fichier restauré", "file", id, file.Name);
            }
            else return NotFound();
            s.FilesRev++;
            return Store.Ok();
        });
        api.MapDelete("/trash/{type}/{id}", (string type, string id, HttpContext ctx) =>
        {
            var removed = type == "folder"
                ? s.Folders.Any(f => f.Id == id && f.DeletedAt is not null) ? PurgeFolder(s, id) : 0
                : s.Files.RemoveAll(f => f.Id == id && f.DeletedAt is not null);
            if (removed == 0) return NotFound();
            s.FilesRev++;
            s.Record(ctx.Me(), type + ".purge", "Supprimé définitivement", type, id, "");
            return Store.Ok();
        });
    }

    /// <summary>Stores uploaded bytes as a new file, a new version, or a conflict copy beside it.</summary>
    private static IResult Save(Store s, User me, byte[] data, string? name, string? folderId, string? fileId,
        int? baseVersion, string? comment, bool conflictCopy)
    {
        if (fileId is null)
        {
            folderId ??= "";
            if (folderId != "" && s.VisibleFolder(me, folderId) is null) return NotFound();
            if (!s.CanWrite(me, folderId)) return ReadOnly();
            var created = s.NewFile(folderId, string.IsNullOrWhiteSpace(name) ? "fichier" : name, data, me);
            return Results.Json(new UploadResultDto(created.Id, 1, created.Name, false));
        }
        var f = s.VisibleFile(me, fileId);
        if (f is null) return NotFound();
        if (!s.CanWrite(me, f.FolderId)) return ReadOnly();
        if (conflictCopy)
        {
            var copyName = $"{Path.GetFileNameWithoutExtension(f.Name)} (conflit {me.DisplayName}){Path.GetExtension(f.Name)}";
            var copy = s.NewFile(f.FolderId, copyName, data, me);
            return Results.Json(new UploadResultDto(copy.Id, 1, copy.Name, true));
        }
        if (baseVersion is { } b && b != 0 && b != f.Current.Number) return Conflict();
        if (LockedByOther(f, me)) return Locked(s, f);
        var v = s.AddVersion(f, data, me, "upload", comment);
        s.Record(me, "file.version", "Nouvelle version", "file", f.Id, f.Name, new { version = v.Number });
        return Results.Json(new UploadResultDto(f.Id, v.Number, f.Name, false));
    }

    private static Folder CopyFolder(Store s, User me, Folder src, string? parentId, string name)
    {
        var copy = new Folder { ParentId = parentId, Name = name, CreatedBy = me.Id, Roles = src.Roles.ToList() };
        s.Folders.Add(copy);
        foreach (var f in s.Files.Where(f => f.FolderId == src.Id && f.DeletedAt is null).ToList())
            s.NewFile(copy.Id, f.Name, f.Current.Data, me);
        foreach (var child in s.Folders.Where(f => f.ParentId == src.Id && f.DeletedAt is null).ToList())
            CopyFolder(s, me, child, copy.Id, child.Name);
        return copy;
    }

    private static int PurgeFolder(Store s, string id)
    {
        var n = s.Files.RemoveAll(f => f.FolderId == id);
        foreach (var child in s.Folders.Where(f => f.ParentId == id).Select(f => f.Id).ToList())
            n += PurgeFolder(s, child);
        return n + s.Folders.RemoveAll(f => f.Id == id);
    }

    private static void AddToZip(Store s, User me, ZipArchive zip, Folder folder, string prefix)
    {
        foreach (var f in s.Files.Where(f => f.FolderId == folder.Id && f.DeletedAt is null))
        {
            using var entry = zip.CreateEntry(prefix + f.Name).Open();
            entry.Write(f.Current.Data);
        }
        foreach (var child in s.Folders.Where(c => c.ParentId == folder.Id && c.DeletedAt is null && s.CanSee(me, c.Id)))
            AddToZip(s, me, zip, child, prefix + child.Name + "/");
    }

    /// <summary>The readable text of a file: plain text types as is, docx and xlsx from their XML parts.</summary>
    public static string? ExtractText(string name, byte[] data)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        if (ext is ".docx" or ".xlsx")
        {
            try
            {
                using var zip = new ZipArchive(new MemoryStream(data));
                var parts = zip.Entries.Where(e => e.FullName is "word/document.xml" or "xl/sharedStrings.xml"
                                                   || e.FullName.StartsWith("xl/worksheets/"));
                var sb = new StringBuilder();
                foreach (var part in parts)
                {
                    using var reader = new StreamReader(part.Open());
                    var xml = Regex.Replace(reader.ReadToEnd(), "</(w:p|row|si)>", "\n");
                    sb.Append(WebUtility.HtmlDecode(Regex.Replace(xml, "<[^>]+>", "")));
                }
                return sb.ToString().Trim();
            }
            catch (InvalidDataException) { return null; }
        }
        return ext is ".txt" or ".md" or ".markdown" or ".json" or ".xml" or ".csv" or ".html" or ".htm" or ".css"
            or ".js" or ".ts" or ".cs" or ".php" or ".py" or ".sql" or ".yml" or ".yaml" or ".ini" or ".log"
            ? Encoding.UTF8.GetString(data) : null;
    }
}
