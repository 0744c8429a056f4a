using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.Services;

/// <summary>Transfert en cours, affiché dans l'écran Fichiers.</summary>
public sealed partial class TransferItem : ObservableObject
{
    public string Name { get; init; } = "";
    public bool IsUpload { get; init; }
    [ObservableProperty] private double _percent;
    public string Label => (IsUpload ? "Envoi de " : "Téléchargement de ") + Name;
}

/// <summary>
/// Téléversements (par morceaux, reprise possible) et téléchargements de fichiers, avec leur
/// progression.
/// </summary>
public sealed class TransferService
{
    public static TransferService Instance { get; } = new();

    /// <summary>Transferts en cours ; modifiée sur le thread UI.</summary>
    public ObservableCollection<TransferItem> Active { get; } = new();

    private static void OnUi(Action action) => Application.Current.Dispatcher.Invoke(action);

    /// <summary>
    /// Envoie un fichier local : nouveau fichier dans <paramref name="folderId"/>, ou nouvelle
    /// version de <paramref name="fileId"/> sur <paramref name="baseVersion"/>. Les erreurs du
    /// serveur (dont le conflit de version) remontent à l'appelant.
    /// </summary>
    public async Task<UploadResultDto?> UploadFileAsync(string localPath, string? folderId, string? fileId, int? baseVersion)
    {
        var item = new TransferItem { Name = Path.GetFileName(localPath), IsUpload = true };
        OnUi(() => Active.Add(item));
        try
        {
            var progress = new Progress<(long sent, long total)>(p =>
                item.Percent = p.total > 0 ? p.sent * 100.0 / p.total : 100);
            return await App.Api.UploadFileChunkedAsync(localPath, folderId, fileId, baseVersion, progress: progress);
        }
        finally
        {
            OnUi(() => Active.Remove(item));
        }
    }

    /// <summary>Télécharge un fichier (ou une version) vers <paramref name="destPath"/> ; signale lui-même ses échecs.</summary>
    public async Task DownloadFileAsync(string fileId, string fileName, string destPath, string? versionId)
    {
        var item = new TransferItem { Name = fileName };
        OnUi(() => Active.Add(item));
        try
        {
            await using (var dest = File.Create(destPath))
                await App.Api.DownloadFileAsync(fileId, dest, versionId);
            item.Percent = 100;
        }
        catch (Exception ex)
        {
            try { File.Delete(destPath); } catch { }
            var message = ex is ApiException api ? api.Message : "Téléchargement impossible : " + ex.Message;
            OnUi(() => ModernMessageBox.Show(message, "Téléchargement", icon: MessageBoxImage.Warning));
        }
        finally
        {
            OnUi(() => Active.Remove(item));
        }
    }
}
