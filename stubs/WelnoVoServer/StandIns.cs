// Plain stand-ins for hosts this replacement server cannot rebuild. Each still computes from what it
// is given:
// - Jarvis (the AI assistant): "write" transforms the given text by mode with plain text rules,
//   "search" answers from the global search hits; its status reports it enabled.
// - GIF search: answers from the .gif files held in the file store and serves them itself;
//   503 when it holds none.
// - The office document server: status, per-file config, and a plain api.js whose DocsAPI.DocEditor
//   shows the document's name and text.
using System.Text;
using System.Text.RegularExpressions;
using WelnoVo.Client.Core;
using static WelnoVo.Server.AuthEndpoints;

namespace WelnoVo.Server;

public static class StandIns
{
    /// <summary>The stand-in's "writing": rules over the text, one per mode.</summary>
    public static string Transform(string mode, string? instruction, string? text, string? context)
    {
        text = (text ?? "").Trim();
        var sentences = Regex.Split(text, @"(?<=[.!?])\s+").Where(x => x.Length > 0).ToList();
        static string Capitalize(string x) => x.Length == 0 ? x : char.ToUpperInvariant(x[0]) + x[1..];
        return mode switch
        {
            "shorten" => string.Join(" ", sentences.Take(Math.Max(1, (sentences.Count + 1) / 2))),
            "fix" => string.Join(" ", sentences.Select(x => Capitalize(Regex.Replace(x, @"\s+", " ")))
                .Select(x => Regex.IsMatch(x, @"[.!?…]$") ? x : x + ".")),
            "rewrite" => string.Join(" ", sentences.Select(x => Capitalize(Regex.Replace(x.Trim(), @"\s+", " ")))),
            "reply" => "Merci pour votre message" + (string.IsNullOrWhiteSpace(context) ? "." :
                " : « " + context.Trim().Split('\n')[^1].Trim() + " ». ") + (string.IsNullOrWhiteSpace(instruction) ? "" : " " + instruction.Trim()),
            _ => Capitalize((instruction ?? "").Trim()) + (text.Length > 0 ? "\n\n" + text : ""),
        };
    }

    public static void Map(RouteGroupBuilder open, RouteGroupBuilder api, Store s)
    {
        // Jarvis state belongs to this server instance.
        var sample = "";
        var calls = 0;
        var jobs = new Dictionary<string, JarvisJob>();

        // ─── Jarvis ─────────────────────────────────────────────────
        api.MapGet("/jarvis/status", () => Results.Json(new JarvisStatus(true, "regles-texte", "recherche-globale", 0, calls, 0, sample.Length > 0)));
        api.MapPost("/jarvis/write", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var text = Transform(Store.Str(b, "mode") ?? "write", Store.Str(b, "instruction"), Store.Str(b, "text"), Store.Str(b, "context"));
            if (Store.Str(b, "jobId") is { } jobId) jobs[jobId] = new JarvisJob(text, true, null);
            calls++;
            return Results.Json(new JarvisWriteResult(text, new JarvisUsage(0, 0, 0), 0));
        });
        api.MapGet("/jarvis/jobs/{id}", (string id) => Results.Json(jobs.GetValueOrDefault(id) ?? new JarvisJob("", false, null)));
        api.MapPost("/jarvis/search", async (HttpContext ctx) =>
        {
            var q = Store.Str(await Body(ctx), "q") ?? "";
            var hits = s.GlobalSearch(ctx.Me(), q, null, null);
            var refs = hits.Names.Select(n => new JarvisRef(n.Type, n.Id, n.Name))
                .Concat(hits.Contents.Select(c => new JarvisRef("file", c.FileId, c.Name)))
                .Concat(hits.Tasks.Select(t => new JarvisRef("task", t.TaskId, t.Title)))
                .Concat(hits.Messages.Select(m => new JarvisRef("message", m.MessageId, m.Snippet, m.ChannelId)))
                .DistinctBy(r => (r.Kind, r.Id)).ToList();
            calls++;
            var answer = refs.Count == 0 ? $"Rien trouvé pour « {q} »."
                : $"{refs.Count} élément(s) correspondent à « {q} » : " + string.Join(", ", refs.Take(5).Select(r => r.Title)) + ".";
            return Results.Json(new JarvisSearchResult(answer, refs, null, 0));
        });
        api.MapGet("/jarvis/sample", () => Results.Json(new { sample }));
        api.MapPut("/jarvis/sample", async (HttpContext ctx) =>
        {
            sample = Store.Str(await Body(ctx), "sample")?.Trim() ?? "";
            return Store.Ok();
        });

        // ─── GIF search ─────────────────────────────────────────────
        api.MapGet("/chat/gifs", (string? q, int? limit, HttpContext ctx) =>
        {
            var gifs = s.VisibleFiles(ctx.Me()).Where(f => f.Name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)).ToList();
            if (gifs.Count == 0) return Store.Error(503, "gifs_unavailable", "Aucun GIF disponible.");
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            return Results.Json(new ChatGifsResult("fichiers", gifs
                .Where(f => string.IsNullOrWhiteSpace(q) || f.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
                .Take(limit ?? 24).Select(f =>
                {
                    var d = f.Current.Data;
                    int w = d.Length >= 10 ? d[6] | d[7] << 8 : 0, h = d.Length >= 10 ? d[8] | d[9] << 8 : 0;
                    var url = baseUrl + "/gifs/" + f.Id;
                    return new ChatGifDto(f.Id, url, url, w, h);
                }).ToList()));
        });
        open.MapGet("/gifs/{id}", (string id) => s.Files.FirstOrDefault(f => f.Id == id && f.DeletedAt is null
            && f.Name.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) is { } f
            ? Results.File(f.Current.Data, "image/gif") : NotFound());

        // ─── Office document server ─────────────────────────────────
        api.MapGet("/office/status", (HttpContext ctx) => Results.Json(new ApiClient.OfficeStatusDto(true, $"{ctx.Request.Scheme}://{ctx.Request.Host}")));
        api.MapGet("/office/config/{id}", (string id, HttpContext ctx) =>
        {
            var f = s.VisibleFile(ctx.Me(), id);
            if (f is null) return NotFound();
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            return Results.Json(new
            {
                serverUrl = baseUrl,
                config = new
                {
                    document = new
                    {
                        title = f.Name, key = f.Current.Id, fileType = Path.GetExtension(f.Name).TrimStart('.'),
                        url = $"{baseUrl}/office/doc/{f.Current.Id}", textUrl = $"{baseUrl}/office/text/{f.Current.Id}",
                    },
                    editorConfig = new { mode = s.CanWrite(ctx.Me(), f.FolderId) ? "edit" : "view",
                        user = new { id = ctx.Me().Id, name = ctx.Me().DisplayName } },
                },
            });
        });
        Version? ByVersion(string versionId) => s.Files.Where(f => f.DeletedAt is null)
            .SelectMany(f => f.Versions).FirstOrDefault(v => v.Id == versionId);
        open.MapGet("/office/doc/{versionId}", (string versionId) =>
            ByVersion(versionId) is { } v ? Results.File(v.Data, "application/octet-stream") : NotFound());
        open.MapGet("/office/text/{versionId}", (string versionId) =>
        {
            var f = s.Files.FirstOrDefault(x => x.Versions.Any(v => v.Id == versionId));
            var v = ByVersion(versionId);
            return f is null || v is null ? NotFound()
                : Results.Text(FileEndpoints.ExtractText(f.Name, v.Data) ?? "(aperçu indisponible)", "text/plain", Encoding.UTF8);
        }).RequireCors("office");
        open.MapGet("/web-apps/apps/api/documents/api.js", () => Results.Text("""
            // Stand-in for the office document server's editor API: shows the document's name and text.
            window.DocsAPI = {
              DocEditor: function (placeholderId, config) {
                var host = document.getElementById(placeholderId) || document.body;
                var doc = (config && config.document) || {};
                host.innerHTML = '<h2 style="font-family:sans-serif"></h2><pre style="white-space:pre-wrap"></pre>';
                host.querySelector('h2').textContent = doc.title || '';
                fetch(doc.textUrl).then(function (r) { return r.text(); })
                  .then(function (t) { host.querySelector('pre').textContent = t; })
                  .catch(function (e) { host.querySelector('pre').textContent = String(e); });
                this.destroyEditor = function () { host.innerHTML = ''; };
              }
            };
            """, "application/javascript"));
    }
}
