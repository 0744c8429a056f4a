using System.Windows.Forms;

namespace WelnoVo.Desktop.Services;

/// <summary>
/// Notifications Windows (toast via NotifyIcon.BalloonTip), complémentaires des notifications in-app.
/// Une NotifyIcon dédiée, créée à la première notification ; disposée à la fermeture de l'app.
/// </summary>
public static class WindowsToasts
{
    private static NotifyIcon? _icon;
    private static Action? _onClick;

    /// <summary>
    /// Created lazily on the first notification and made visible at once, because a balloon tip
    /// only shows from a visible tray icon.
    /// </summary>
    private static NotifyIcon GetIcon()
    {
        if (_icon != null) return _icon;
        _icon = new NotifyIcon
        {
            Text = "WelnoVo",
            Visible = true,
        };
        try
        {
            // Icône de l'exécutable courant
            var exePath = Environment.ProcessPath;
            if (exePath != null) _icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
        }
        catch { }
        // A single handler reads _onClick when the balloon is clicked, so that click runs the
        // callback of the most recent Show call.
        _icon.BalloonTipClicked += (_, _) => _onClick?.Invoke();
        return _icon;
    }

    public static void Show(string title, string message, Action? onClick = null)
    {
        try
        {
            _onClick = onClick;
            // An empty message falls back to the title so the balloon is never blank.
            GetIcon().ShowBalloonTip(5000, title, string.IsNullOrWhiteSpace(message) ? title : message, ToolTipIcon.Info);
        }
        catch { /* jamais bloquer l'app pour une notif */ }
    }

    // Dispose explicite pour garantir la suppression de l'icône au tray.
    public static void Dispose()
    {
        // Setting the field to null lets a later Show create a new icon.
        _icon?.Dispose();
        _icon = null;
    }
}
