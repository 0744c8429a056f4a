/*
 * Persists the user's login session and local preferences in a per-user data directory. The
 * session record is serialized to JSON, encrypted with Windows DPAPI in current-user scope and
 * written as raw bytes; loading reverses these steps and returns null on any failure. Settings are
 * stored as indented JSON without encryption, and loading falls back to defaults when the file is
 * missing or unreadable. All paths come from DataDir, which is evaluated on every access.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelnoVo.Client.Core;

/// <summary>Session persistée (refresh token jamais en clair).</summary>
public sealed record StoredSession(string ServerUrl, string Username, string RefreshToken);

/// <summary>Réglages locaux (JSON en clair dans le dossier de données).</summary>
public sealed class AppSettings
{
    /// <summary>
    /// An empty string is the value kept when no settings file exists or it cannot be read.
    /// </summary>
    public string ServerUrl { get; set; } = "";
    public string Theme { get; set; } = "clair";
    public bool SoundsEnabled { get; set; } = true;
    public bool ToastsEnabled { get; set; } = true;
    /// <summary>"liste" ou "grille".</summary>
    public string FilesViewMode { get; set; } = "liste";
    /// <summary>Dossiers épinglés (IDs).</summary>
    public List<string> PinnedFolderIds { get; set; } = new();
    public string FilesSortMember { get; set; } = "";
    public bool FilesSortDescending { get; set; }
    /// <summary>"colonnes" ou "liste" pour l'onglet Tâches.</summary>
    public string TasksLayout { get; set; } = "colonnes";
    /// <summary>Panneau d'aperçu du navigateur de fichiers.</summary>
    public bool PreviewPaneVisible { get; set; }
}

/// <summary>Chiffrement en DPAPI (CurrentUser) — Windows uniquement.</summary>
[SupportedOSPlatform("windows")]
public static class SessionStore
{
    /// <summary>Dossier de données interne : %AppData%\WelnoVo. Surcharge
    /// possible via la variable d'environnement DALVOBEX_DATA_DIR (tests,
    /// instances parallèles).</summary>
    public static string DataDir =>
        Environment.GetEnvironmentVariable("DALVOBEX_DATA_DIR") is { Length: > 0 } overrideDir
            ? overrideDir
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelnoVo");

    /// <summary>
    /// These paths are recomputed on each access, so changing the environment variable while
    /// running redirects later reads and writes.
    /// </summary>
    private static string Dir => DataDir;
    private static string SessionPath => Path.Combine(Dir, "session.dat");
    private static string SettingsPath => Path.Combine(Dir, "settings.json");

    // ---------- Session ----------

    public static void SaveSession(StoredSession session)
    {
        // The folder must exist before the first write; CreateDirectory does nothing if it is
        // already there.
        Directory.CreateDirectory(Dir);
        var json = JsonSerializer.Serialize(session, Json.Options);
        var plain = Encoding.UTF8.GetBytes(json);
        // With no extra entropy, decryption depends only on the Windows user account, so the file
        // copied to another account makes LoadSession return null.
        var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(SessionPath, cipher);
    }

    /// <summary>Charge la session ; null si absente ou impossible à déchiffrer.</summary>
    public static StoredSession? LoadSession()
    {
        try
        {
            if (!File.Exists(SessionPath))
                return null;
            var cipher = File.ReadAllBytes(SessionPath);
            var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredSession>(Encoding.UTF8.GetString(plain), Json.Options);
        }
        catch
        {
            // Any I/O, decryption or JSON exception lands here, so a corrupted file behaves
            // exactly like no saved session.
            return null;
        }
    }

    public static void ClearSession()
    {
        try
        {
            // Errors while deleting are swallowed, so a locked file can remain on disk.
            if (File.Exists(SessionPath))
                File.Delete(SessionPath);
        }
        catch
        {
        }
    }

    // ---------- Réglages ----------

    public static AppSettings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json.Options)
                       ?? new AppSettings();
        }
        catch
        {
        }
        // Reached when the file is absent or an exception was caught above.
        return new AppSettings();
    }

    public static void SaveSettings(AppSettings settings)
    {
        Directory.CreateDirectory(Dir);
        // Property names are written in camelCase and indented so the file stays readable by hand.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, options));
    }
}
