using System.Media;

namespace WelnoVo.Desktop.Services;

/// <summary>Signal sonore de notification lorsque les sons sont actives.</summary>
public static class NotificationSounds
{
    private static DateTime _lastPlayed = DateTime.MinValue;

    public static void PlayIfEnabled()
    {
        if (!App.Settings.SoundsEnabled) return;
        // anti-rafale : au plus un son toutes les 2 s
        if ((DateTime.UtcNow - _lastPlayed).TotalSeconds < 2) return;
        // The timestamp is set before playing, so a failed play still counts toward the two-second
        // window.
        _lastPlayed = DateTime.UtcNow;
        // Sound failures are ignored so a notification never throws.
        try { SystemSounds.Asterisk.Play(); } catch { }
    }
}
