using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views;

/// <summary>
/// Page « Partage d'écran » : la session de capture (share.html dans WebView2) et la liste des
/// personnes qui partagent. MainWindow la monte une seule fois et la déplace entre ses hôtes :
/// Unloaded n'arrête donc rien, seul <see cref="Shutdown"/> met fin à la session.
/// </summary>
public partial class ScreenShareView : UserControl
{
    private bool _pageVisible;
    private bool _browserStarted;
    private bool _shutdown;

    public ScreenShareView()
    {
        InitializeComponent();
        // Levé sur le thread d'interrogation, seulement quand l'ensemble change.
        App.Realtime.ScreenSharesChanged += sharers => Dispatcher.BeginInvoke(() => ShowSharers(sharers));
    }

    private void ShowSharers(List<PresenceSharingDto> sharers)
    {
        SharersList.ItemsSource = sharers;
        NoSharersText.Visibility = sharers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Affiche ou masque la page. Le WebView2 est une fenêtre native : l'opacité nulle de l'hôte
    /// caché ne le masque pas, il est donc masqué lui-même.
    /// </summary>
    public async void SetPageVisible(bool visible)
    {
        _pageVisible = visible;
        if (_shutdown) return;
        Browser.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible && !_browserStarted)
        {
            _browserStarted = true;
            await StartBrowserAsync();
        }
    }

    private async Task StartBrowserAsync()
    {
        try
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelnoVo", "WebView2-share");
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await Browser.EnsureCoreWebView2Async(env);
            if (_shutdown) return;
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping("dalvobex.editor",
                Path.Combine(AppContext.BaseDirectory, "Editor"), CoreWebView2HostResourceAccessKind.Allow);
            // Capture d'écran autorisée dans cette page.
            Browser.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Allow;
            var cfg = JsonSerializer.Serialize(new
            {
                apiBase = App.Api.BaseUrl,
                token = App.Api.AccessToken,
                displayName = App.Api.CurrentUser?.DisplayName ?? "?",
                selfId = App.Api.CurrentUser?.Id ?? "",
                theme = App.Settings.Theme,
            });
            await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.DALVOBEX_CONFIG = {cfg};");
            Browser.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                try
                {
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var type = doc.RootElement.GetProperty("type").GetString();
                    var message = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
                    Dispatcher.Invoke(() => StatusText.Text = type switch
                    {
                        "ready" => "Prêt : lancez le partage depuis la page.",
                        "left" => "Partage arrêté.",
                        "error" => "Erreur du partage : " + (message ?? "inconnue"),
                        _ => StatusText.Text,
                    });
                }
                catch { }
            };
            Browser.Source = new Uri("https://dalvobex.editor/share.html");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Impossible de charger le composant WebView2 : " + ex.Message;
        }
    }

    /// <summary>Met fin à la session de capture (fermeture de la fenêtre) ; sans effet la deuxième fois.</summary>
    public void Shutdown()
    {
        if (_shutdown) return;
        _shutdown = true;
        try { Browser.CoreWebView2?.ExecuteScriptAsync("window.dalvobexLeave && window.dalvobexLeave()"); }
        catch { }
        Browser.Dispose();
    }
}
