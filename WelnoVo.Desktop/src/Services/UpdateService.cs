using System.IO;
using System.Reflection;
using Velopack;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.Services;

/// <summary>
/// Mises à jour automatiques via Velopack (téléchargement, application + redémarrage).
/// Feed servi par le serveur : /download/velopack/ (releases.win.json + *.nupkg).
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Appended to the server base URL after its trailing '/' is trimmed, so the feed URL has
    /// exactly one slash at the join.
    /// </summary>
    public const string FeedPath = "/download/velopack/";

    private const string LegacyInnoAppId = "{7A3F1C64-9E2B-4B7D-A1C5-WELNOVO}_is1";

    /// <summary>
    /// Set before the check runs, so a second call in the same session returns at once even if the
    /// first one failed.
    /// </summary>
    private static bool _startupCheckDone;

    /// <summary>
    /// When true, the legacy cleanup offer is shown again even though its done flag already exists;
    /// OfferLegacyCleanup resets it to false.
    /// </summary>
    public static bool PendingFirstRun { get; set; }

    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

    public static string CurrentVersionText
    {
        // Build is -1 when the version has only two parts, so it is clamped to 0; version 2.1
        // displays as "2.1.0".
        get { var v = CurrentVersion; return $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}"; }
    }

    /// <summary>
    /// False when the string does not parse, so a malformed server version never counts as an
    /// update.
    /// </summary>
    public static bool IsNewer(string remoteVersion)
    {
        if (!Version.TryParse(remoteVersion, out var remote)) return false;
        var cur = CurrentVersion;
        // Ignore le revision 4e nombre pour comparer x.y.z (serveur publie 3 composants)
        var r = new Version(remote.Major, remote.Minor, Math.Max(remote.Build, 0));
        var c = new Version(cur.Major, cur.Minor, Math.Max(cur.Build, 0));
        return r > c;
    }

    private static UpdateManager? CreateManager()
    {
        // With no base URL, or an invalid feed URL that makes the constructor throw, this returns
        // null instead of failing, and callers treat null as "no update".
        var baseUrl = App.Api.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) return null;
        try
        {
            return new UpdateManager(baseUrl + FeedPath);
        }
        catch { return null; }
    }

    /// <summary>Vrai si l'app est installée via l'installateur Velopack (Setup.exe).</summary>
    public static bool IsInstalled
    {
        // A null manager gives false, so a build with no server configured counts as not
        // installed.
        get { try { return CreateManager()?.IsInstalled == true; } catch { return false; } }
    }

    /// <summary>
    /// Vérification au démarrage (une seule fois par session).
    /// Propose le redémarrage pour appliquer. Aucune action si hors ligne ou feed indisponible.
    /// </summary>
    public static async Task CheckOnStartupAsync()
    {
        if (_startupCheckDone) return;
        _startupCheckDone = true;
        try
        {
            var mgr = CreateManager();
            // Without an installed Velopack build there is nothing to apply the update to, so the
            // check stops here.
            if (mgr == null || !mgr.IsInstalled) return; // version de dev : pas de mise à jour

            var info = await mgr.CheckForUpdatesAsync();
            if (info == null) return;
            // The download finishes before the prompt appears, so "Yes" can restart straight away;
            // "No" keeps the package, and the prompt returns at the next startup.
            await mgr.DownloadUpdatesAsync(info);

            // This code may resume off the UI thread after the awaits, so the dialog is marshalled
            // onto the WPF dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var asset = info.TargetFullRelease;
                var r = ModernMessageBox.Show(
                    $"La version {asset.Version} de WelnoVo est prête à être installée " +
                    $"(vous avez la {CurrentVersionText}).{FormatNotes(asset.NotesMarkdown)}\n\n" +
                    "Installer maintenant ? L'application redémarrera automatiquement.\n" +
                    "(« Non » : la mise à jour sera proposée au prochain démarrage.)",
                    "Mise à jour disponible",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information);
                if (r != System.Windows.MessageBoxResult.Yes) return;
                mgr.ApplyUpdatesAndRestart(asset);
            });
        }
        catch { /* toute erreur : aucune mise à jour proposée, l'app démarre normalement */ }
    }

    /// <summary>Vérification à la demande (bouton Paramètres) : télécharge et installe en redémarrant.</summary>
    public static async Task<string?> CheckInteractiveAsync(
        System.Windows.Window? owner, Action<string> setStatus, Action<double?> setProgress)
    {
        var mgr = CreateManager();
        if (mgr == null) return "Aucun serveur configuré.";

        // An uninstalled build is told about the latest published version only; the hint is left
        // out if the API call fails or reports nothing available.
        if (!mgr.IsInstalled)
        {
            // Version de dev : on indique la dernière version publiée sur le serveur.
            try
            {
                var info = await App.Api.GetAppVersionAsync();
                var hint = info.Available && info.Version != null
                    ? $" Dernière version publiée : {info.Version}."
                    : "";
                return $"Version de développement ({CurrentVersionText}) : mises à jour désactivées.{hint}";
            }
            catch
            {
                return $"Version de développement ({CurrentVersionText}) : mises à jour désactivées.";
            }
        }

        setStatus("Vérification en cours…");
        var u = await mgr.CheckForUpdatesAsync();
        // A null result from the feed means no newer release exists.
        if (u == null) return $"Votre application est à jour (version {CurrentVersionText}).";

        var target = u.TargetFullRelease;
        var r = ModernMessageBox.Show(owner,
            $"La version {target.Version} est disponible (vous avez la {CurrentVersionText})." +
            $"{FormatNotes(target.NotesMarkdown)}" +
            "\n\nTélécharger et installer maintenant ? L'application redémarrera automatiquement.",
            "Mise à jour disponible",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Information);
        if (r != System.Windows.MessageBoxResult.Yes) return $"Version {target.Version} disponible.";

        setStatus("Téléchargement de la mise à jour…");
        setProgress(0);
        // Progress callbacks can arrive off the UI thread, so each value is forwarded through the
        // dispatcher.
        await mgr.DownloadUpdatesAsync(u, p => System.Windows.Application.Current.Dispatcher.Invoke(() => setProgress(p)));
        setStatus("Installation et redémarrage…");
        mgr.ApplyUpdatesAndRestart(target);
        return "Installation en cours…";
    }

    /// <summary>
    /// Note de version à afficher dans les dialogues de mise à jour : le CHANGELOG des notes Velopack,
    /// dépollué (retrait des marqueurs de titre et enjolivements en tête de ligne), tel quel côté serveur.
    /// </summary>
    private static string FormatNotes(string? notesMarkdown)
    {
        // Empty notes give an empty string, so the dialog text simply has no "Nouveautés" section.
        if (string.IsNullOrWhiteSpace(notesMarkdown)) return "";
        var lines = notesMarkdown
            .Replace("\r", "")
            .Split('\n')
            .Select(l => l.TrimStart('#', ' ', '-', '*').TrimEnd())
            .Where(l => l.Length > 0);
        return "\n\nNouveautés :\n" + string.Join("\n", lines);
    }

    /// <summary>
    /// Installations Inno Setup d'avant la migration Velopack : propose une fois (ou à la
    /// première ouverture suivant la mise à jour) de désinstaller l'ancienne version.
    /// Préférences (%APPDATA%), session et copies de travail sont conservées : seul le
    /// désinstalleur Inno est lancé (/VERYSILENT, pas de suppression de données utilisateur).
    /// </summary>
    public static void OfferLegacyCleanup(System.Windows.Window? owner)
    {
        var doneFlag = Path.Combine(WelnoVo.Client.Core.SessionStore.DataDir, "legacy-cleanup.done");
        if (File.Exists(doneFlag) && !PendingFirstRun) return;
        // The pending flag is consumed here, so the forced re-offer happens at most once per first
        // run.
        PendingFirstRun = false;

        // The flag is not written for a dev build, so the offer can still appear once the app is
        // installed through Velopack.
        if (!IsInstalled) return; // version de dev : rien à faire
        var inno = FindLegacyUninstaller();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(doneFlag)!);
            // The flag is written before the prompt and whether or not a legacy install exists, so
            // refusing the offer does not bring it back at the next launch.
            File.WriteAllText(doneFlag, DateTime.Now.ToString("o"));
        }
        catch { }
        if (inno == null) return; // pas d'ancienne installation détectée

        var r = ModernMessageBox.Show(owner,
            "WelnoVo utilise désormais un nouvel installateur (mises à jour plus légères et plus rapides). " +
            "L'ancienne installation est encore présente sur cet ordinateur.\n\n" +
            "La désinstaller maintenant ? Vos préférences et votre session sont conservées. " +
            "Si l'ancien désinstalleur demande s'il faut supprimer vos préférences, répondez « Non ».",
            "Ancienne installation détectée",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (r != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            // UseShellExecute is set so the uninstaller can start through the shell, which allows
            // it to elevate if it needs to.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(inno)
            {
                Arguments = "/VERYSILENT /NORESTART",
                UseShellExecute = true,
            });
        }
        catch
        {
            ModernMessageBox.Show(owner,
                "Impossible de lancer l'ancien désinstalleur. Vous pouvez le faire depuis " +
                "Paramètres Windows → Applications → WelnoVo.",
                "WelnoVo", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    private static string? FindLegacyUninstaller()
    {
        // The per-user hive is checked first, then both registry views of the machine hive,
        // because a 32-bit or 64-bit install may have written its key under either view.
        foreach (var (hive, view) in new[]
        {
            (Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default),
            (Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64),
            (Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32),
        })
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + LegacyInnoAppId);
                var s = key?.GetValue("UninstallString") as string;
                if (s is { Length: > 0 })
                {
                    // UninstallString may be quoted; the quotes are stripped, and the path is
                    // returned only if the file exists.
                    var path = s.Trim().Trim('"');
                    if (File.Exists(path)) return path;
                }
            }
            catch { }
        }
        return null;
    }
}
