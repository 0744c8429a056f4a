using System.Diagnostics;
using System.IO;
using System.Windows;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Services;

/// <summary>
/// Documents verrouillés pour édition dans l'application associée sur le poste (modèle
/// SharePoint « Extraire ») : copie locale surveillée,
/// téléversement automatique à la sauvegarde (nouvelle version),
/// conflit détecté si le fichier a changé côté serveur entre-temps.
/// </summary>
public sealed class WorkingCopyService
{
    public static WorkingCopyService Instance { get; } = new();
    private readonly Dictionary<string, WorkingCopy> _copies = new();

    private static string WorkingDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelnoVo", "CopiesDeTravail");

    public bool IsOpen(string fileId) => _copies.ContainsKey(fileId);

    public async Task OpenLockedAsync(FileDto file)
    {
        // A file that is already checked out is reopened with no new lock and no fresh download,
        // so unsaved local edits are kept.
        if (_copies.ContainsKey(file.Id))
        {
            // déjà extrait : réouvre la copie locale existante
            OpenWithShell(_copies[file.Id].LocalPath);
            return;
        }

        // ChildPath throws if the id or name would escape the parent folder, for example "..\x".
        var dir = ChildPath(WorkingDir, file.Id);
        var localPath = ChildPath(dir, file.Name);

        // 1) verrou exclusif
        await App.Api.AcquireLockAsync(file.Id, 60);

        // 2) téléchargement de la version courante dans un dossier dédié
        try
        {
            Directory.CreateDirectory(dir);
            // The stream is closed before the watcher starts, so writing the download does not
            // trigger an upload.
            await using (var dest = File.Create(localPath))
                await App.Api.DownloadFileAsync(file.Id, dest);
        }
        catch
        {
            // sans copie de travail, rien d'autre ne libérerait le verrou
            try { await App.Api.ReleaseLockAsync(file.Id); } catch { }
            throw;
        }

        // 3) surveillance des enregistrements -> téléversements automatiques
        var watcher = new FileSystemWatcher(dir, file.Name)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size,
            EnableRaisingEvents = true,
        };
        var copy = new WorkingCopy
        {
            FileId = file.Id,
            LocalPath = localPath,
            Watcher = watcher,
            BaseVersion = file.VersionNumber ?? 0,
            LockRenewTimer = new Timer(async _ =>
            {
                // renouvellement périodique du verrou (toutes les 30 min)
                try { await App.Api.AcquireLockAsync(file.Id, 60); } catch { }
            }, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30)),
        };
        // The copy is captured here, so each change event uploads against the copy's current
        // BaseVersion.
        watcher.Changed += async (_, _) => await OnLocalChangeAsync(copy);
        _copies[file.Id] = copy;

        // 4) ouverture dans l'application associée du poste
        OpenWithShell(localPath);
    }

    private async Task OnLocalChangeAsync(WorkingCopy copy)
    {
        // A change is skipped while an upload is running or within 3 s of the last one, because a
        // single save raises several Changed events.
        if (copy.Uploading || (DateTime.UtcNow - copy.LastUpload).TotalSeconds < 3)
            return;
        copy.Uploading = true;
        try
        {
            await Task.Delay(1500); // laisse l'application finir son écriture
            var v = await TransferService.Instance.UploadFileAsync(copy.LocalPath, null, copy.FileId, copy.BaseVersion);
            // Moving the base version forward makes the next upload target the version just
            // created rather than raising a false conflict.
            if (v?.VersionNumber is int n) copy.BaseVersion = n;
            copy.LastUpload = DateTime.UtcNow;
        }
        catch (ApiException ex) when (ex.IsVersionConflict)
        {
            // le fichier a changé côté serveur pendant l'édition : on signale
            Application.Current.Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show(
                    "Le fichier a été modifié sur le serveur pendant votre édition. " +
                    "Votre copie locale est conservée ; résolvez le conflit depuis l'application.",
                    "Conflit détecté", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning));
        }
        catch (IOException)
        {
            // l'application écrit encore / fichier verrouillé : on retentera au prochain changement
        }
        catch (Exception ex)
        {
            // réseau ou serveur indisponible : on signale, la copie locale est renvoyée au prochain
            // enregistrement (une exception ici arrêterait l'application)
            Application.Current.Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show(
                    $"Le téléversement a échoué : {ex.Message}\nVotre copie locale est conservée.",
                    "Téléversement", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning));
        }
        finally { copy.Uploading = false; }
    }

    /// <summary>Ferme proprement une copie de travail : dernier téléversement, libération du verrou.</summary>
    public async Task CloseAsync(string fileId, bool deleteLocal)
    {
        if (!_copies.TryGetValue(fileId, out var copy)) return;
        // Events are stopped before the final upload so that it cannot race with a
        // watcher-triggered upload.
        copy.Watcher.EnableRaisingEvents = false;
        copy.Watcher.Dispose();
        await copy.LockRenewTimer.DisposeAsync();
        var uploaded = false;
        try
        {
            var v = await TransferService.Instance.UploadFileAsync(copy.LocalPath, null, fileId, copy.BaseVersion);
            if (v?.VersionNumber is int n) copy.BaseVersion = n;
            uploaded = true;
        }
        catch
        {
            // best effort à la fermeture : la copie locale, seule à porter les modifications, est gardée
            System.Windows.MessageBox.Show(
                $"Le dernier téléversement a échoué. Votre copie locale est conservée :\n{copy.LocalPath}",
                "Téléversement", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        try { await App.Api.ReleaseLockAsync(fileId); } catch { }
        // The entry is removed even if the upload or the unlock failed, so the file can be checked
        // out again.
        _copies.Remove(fileId);
        if (deleteLocal && uploaded)
        {
            try
            {
                var dir = Path.GetDirectoryName(copy.LocalPath)!;
                File.Delete(copy.LocalPath);
                // The folder is deleted only when empty, so any extra files there (such as editor
                // temp files) are left in place.
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
            catch { }
        }
    }

    /// <summary>Ouvre en lecture seule (consultation sans verrou).</summary>
    public async Task OpenReadOnlyAsync(FileDto file)
    {
        var dir = Path.Combine(Path.GetTempPath(), "WelnoVo", "LectureSeule");
        Directory.CreateDirectory(dir);
        // The version prefix keeps read-only copies of different versions apart; an existing file
        // with the same name is reused without downloading again.
        var localPath = ChildPath(dir, $"{file.VersionNumber}_{file.Name}");
        if (!File.Exists(localPath))
        {
            try
            {
                await using var dest = File.Create(localPath);
                await App.Api.DownloadFileAsync(file.Id, dest);
            }
            catch
            {
                // une copie partielle serait reprise telle quelle à la prochaine ouverture
                try { File.Delete(localPath); } catch { }
                throw;
            }
        }
        try { File.SetAttributes(localPath, FileAttributes.ReadOnly); } catch { }
        OpenWithShell(localPath);
    }

    private static void OpenWithShell(string path) => Process.Start(
        new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>Chemin complet de <paramref name="name"/> placé directement dans <paramref name="baseDir"/>.</summary>
    private static string ChildPath(string baseDir, string name)
    {
        var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, name));
        // The resolved parent must equal the root, ignoring case, which rejects names that contain
        // separators or "..".
        if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"Nom de fichier invalide : {name}");
        return full;
    }

    private sealed class WorkingCopy
    {
        public required string FileId { get; init; }
        public required string LocalPath { get; init; }
        public required FileSystemWatcher Watcher { get; init; }
        public int BaseVersion { get; set; }
        public DateTime LastUpload { get; set; }
        public bool Uploading { get; set; }
        public required Timer LockRenewTimer { get; init; }
    }
}
