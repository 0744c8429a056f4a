using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using WelnoVo.Desktop.Views.Dialogs;

using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Services;

/// <summary>Images dans la messagerie : coller des images (et les editer avant l'envoi), et obtenir un lien
/// d'image (dossier "Messagerie", lien public) pour les inserer inline (Markdown) dans les messages.</summary>
public static class MessagingImages
{
    private static string? _messagingFolderId;

    /// <summary>Enregistre l'image du presse-papiers en PNG dans un dossier temp et retourne son chemin
    /// (null s'il n'y en a pas). Utilise par "Coller une image".</summary>
    public static string? SaveClipboardImage()
    {
        if (!Clipboard.ContainsImage()) return null;
        var img = Clipboard.GetImage();
        if (img is null) return null;
        var dir = Path.Combine(Path.GetTempPath(), "WelnoVo", "ChatPaste");
        Directory.CreateDirectory(dir);
        // Names carry milliseconds, so two pastes in the same second write to different files.
        var path = Path.Combine(dir, $"capture-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(img));
        // The stream is disposed at method exit, after Save has written the PNG.
        using var fs = File.Create(path);
        enc.Save(fs);
        return path;
    }

    /// <summary>Ouvre l'annotateur sur une image ; retourne le chemin de l'image annotee, ou null si annulation.</summary>
    public static string? Annotate(Window owner, string imagePath)
    {
        var dlg = new AnnotateImageDialog(imagePath) { Owner = owner };
        // Confirming without a result path keeps the original image.
        return dlg.ShowDialog() == true ? dlg.ResultPath ?? imagePath : null;
    }

    /// <summary>Retrouve (ou cree) le dossier racine "Messagerie" ou sont deposees les images du chat.</summary>
    public static async Task<string> EnsureMessagingFolderAsync()
    {
        // The folder id is cached for the process lifetime; later calls make no API request.
        if (_messagingFolderId is not null) return _messagingFolderId;
        var tree = await App.Api.GetFolderTreeAsync();
        // A root-level "Messagerie" is preferred; otherwise any folder with that name,
        // case-insensitive, is reused.
        var existing = tree.FirstOrDefault(f => f.ParentId is null && string.Equals(f.Name, "Messagerie", StringComparison.OrdinalIgnoreCase))
                       ?? tree.FirstOrDefault(f => string.Equals(f.Name, "Messagerie", StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return _messagingFolderId = existing.Id;
        try
        {
            return _messagingFolderId = (await App.Api.CreateFolderAsync(null, "Messagerie")).Id;
        }
        catch (ApiException ex) when (ex.StatusCode == 409)
        {
            tree = await App.Api.GetFolderTreeAsync();
            var race = tree.FirstOrDefault(f => string.Equals(f.Name, "Messagerie", StringComparison.OrdinalIgnoreCase));
            // Rethrows the conflict when the folder still cannot be found.
            if (race is null) throw;
            return _messagingFolderId = race.Id;
        }
    }

    /// <summary>Televerse une image dans "Messagerie" (chunke) et retourne l'upload avec son lien public.</summary>
    public static async Task<UploadResultDto> UploadAsync(string path, IProgress<(long sent, long total)>? progress = null)
    {
        var folderId = await EnsureMessagingFolderAsync();
        return await App.Api.UploadFileChunkedAsync(path, folderId, progress: progress);
    }
}
