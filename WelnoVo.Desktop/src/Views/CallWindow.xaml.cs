/*
 * Hosts one meeting window at a time by loading a local call page into WebView2 and handing it the
 * session settings. Open decides whether to reuse, replace or create the window, and the
 * constructor starts initialization once the window has loaded. Initialization sets up a private
 * browser profile, maps a virtual host to the app's Editor folder, injects the settings as a
 * global, then navigates. The page reports "ready", "left" or "error" through web messages, and
 * closing the window asks the page to leave.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using WelnoVo.Desktop;
using Microsoft.Web.WebView2.Core;

namespace WelnoVo.Desktop.Views;

/// <summary>
/// Fenêtre de visioconférence (appels de salon). Charge la page de réunion locale
/// (call.html) dans WebView2 en lui transmettant la configuration de la session.
/// </summary>
public partial class CallWindow : Window
{
    /// <summary>
    /// Single-instance slot shared by all calls to Open.
    /// </summary>
    private static CallWindow? _current;
    private readonly string _channelId;
    private readonly string _channelName;

    /// <summary>Ouvre (ou ramène) la fenêtre d'appel du salon.</summary>
    public static CallWindow Open(Window owner, string channelId, string channelName)
    {
        if (_current != null)
        {
            // Same channel brings the existing window forward; a different channel closes it
            // before a new one opens.
            if (_current._channelId == channelId)
            {
                _current.Activate();
                return _current;
            }
            _current.Close();
        }
        var win = new CallWindow(channelId, channelName) { Owner = owner };
        _current = win;
        // The identity check stops a superseded window's Closed event from clearing the newer
        // window's reference.
        win.Closed += (_, _) => { if (_current == win) _current = null; };
        win.Show();
        return win;
    }

    private CallWindow(string channelId, string channelName)
    {
        InitializeComponent();
        _channelId = channelId;
        _channelName = channelName;
        Title = $"Réunion · {channelName} — WelnoVo";
        Loaded += async (_, _) => await InitAsync();
        Closing += (_, _) =>
        {
            // CoreWebView2 is null if initialization never finished, so nothing runs; the script
            // calls the leave hook only if the page defined it.
            try { Browser.CoreWebView2?.ExecuteScriptAsync("window.dalvobexLeave && window.dalvobexLeave()"); }
            catch { }
        };
    }

    private async System.Threading.Tasks.Task InitAsync()
    {
        try
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelnoVo", "WebView2-call");
            // A dedicated data folder keeps this window's browser profile separate.
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await Browser.EnsureCoreWebView2Async(env);

            var editorFolder = Path.Combine(AppContext.BaseDirectory, "Editor");
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping("dalvobex.editor", editorFolder, CoreWebView2HostResourceAccessKind.Allow);
            // Caméra + micro autorisés dans la fenêtre de réunion.
            Browser.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Allow;

            var cfg = JsonSerializer.Serialize(new
            {
                apiBase = App.Api.BaseUrl,
                token = App.Api.AccessToken,
                displayName = App.Api.CurrentUser?.DisplayName ?? "?",
                selfId = App.Api.CurrentUser?.Id ?? "",
                theme = App.Settings.Theme,
                userId = _channelId,   // réutilise le canal de messages pour le salon
                userName = _channelName
            });
            // Registered before navigation so the configuration exists before call.html's scripts
            // run.
            await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.DALVOBEX_CONFIG = {cfg};");

            Browser.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                try
                {
                    // A message that isn't JSON or lacks a "type" property throws and is ignored;
                    // unknown types fall through the switch.
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var type = doc.RootElement.GetProperty("type").GetString();
                    // WebView2 events are handled on the UI thread, so controls are updated
                    // through the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        switch (type)
                        {
                            case "ready":
                                LoadingPanel.Visibility = Visibility.Collapsed;
                                break;
                            case "left":
                                Close();
                                break;
                            case "error":
                                LoadingText.Text = "La réunion a rencontré une erreur. Fermez la fenêtre et réessayez.";
                                break;
                        }
                    });
                }
                catch { }
            };

            Browser.Source = new Uri("https://dalvobex.editor/call.html");
        }
        catch (Exception ex)
        {
            LoadingText.Text = $"Impossible de charger le composant WebView2 :\n{ex.Message}";
        }
    }
}
