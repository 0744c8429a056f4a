using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Helpers;

/// <summary>
/// Images des messages conservées sur disque : un GIF par son URL, un fichier par son id. Un
/// échec lève une exception (AnimatedImage affiche alors sa marque d'erreur).
/// </summary>
public static class ChatImageCache
{
    private static readonly HttpClient Http = new();
    private static readonly ConcurrentDictionary<string, Task<string>> Pending = new();

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelnoVo", "ImagesMessagerie");

    public static Task<string> GetAsync(ChatAttachmentDto attachment)
    {
        var key = attachment.Kind == "gif" && !string.IsNullOrEmpty(attachment.Url) ? attachment.Url : "file:" + attachment.Id;
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32] + Path.GetExtension(attachment.Name);
        var path = Path.Combine(Dir, name);
        if (File.Exists(path)) return Task.FromResult(path);
        // Un seul téléchargement par image, même demandée par plusieurs messages à la fois.
        return Pending.GetOrAdd(path, _ => DownloadAsync(attachment, path));
    }

    private static async Task<string> DownloadAsync(ChatAttachmentDto attachment, string path)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var temp = path + ".part";
            await using (var dest = File.Create(temp))
            {
                if (attachment.Kind == "gif" && !string.IsNullOrEmpty(attachment.Url))
                {
                    await using var source = await Http.GetStreamAsync(attachment.Url);
                    await source.CopyToAsync(dest);
                }
                else
                {
                    await App.Api.DownloadFileAsync(attachment.Id, dest);
                }
            }
            File.Move(temp, path, overwrite: true);
            return path;
        }
        finally
        {
            Pending.TryRemove(path, out _);
        }
    }
}
