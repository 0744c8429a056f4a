/*
 * Opens a stored file in a web-based office editor hosted in WebView2. On load it asks the API for
 * the editor server URL and an editor configuration. It then builds an inline page that loads the
 * editor script from that server and constructs the editor with the configuration embedded as
 * JSON. Any failure in these steps shows a warning and closes the window.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.Views;

public partial class OfficeEditorWindow : System.Windows.Window
{
    private readonly string _fileId;

    public OfficeEditorWindow(string fileId, string fileName)
    {
        InitializeComponent();
        _fileId = fileId;
        Title = fileName + " — WelnoVo (bureautique)";
        Loaded += async (_, _) => await InitAsync();
        Closed += (_, _) => Browser.Dispose(); // libère le runtime WebView2
    }

    private async Task InitAsync()
    {
        try
        {
            var json = await App.Api.GetOfficeConfigAsync(_fileId);
            // The trailing slash is trimmed so that appending "/web-apps/..." never yields a
            // double slash.
            var serverUrl = json.GetProperty("serverUrl").GetString()!.TrimEnd('/');
            // GetRawText keeps the configuration as JSON text, which the page embeds directly as a
            // JavaScript object literal.
            var configJson = json.GetProperty("config").GetRawText();

            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelnoVo", "WebView2");
            // Uses the same user-data folder under local application data as the preview pane.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await Browser.EnsureCoreWebView2Async(env);

            // Braces are doubled because the string is interpolated; single braces would be
            // treated as placeholders.
            var html = $@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><style>
  html,body,#placeholder{{margin:0;padding:0;height:100%;width:100%;overflow:hidden}}
</style></head>
<body>
  <div id=""placeholder""></div>
  <script src=""{serverUrl}/web-apps/apps/api/documents/api.js""></script>
  <script>new DocsAPI.DocEditor(""placeholder"", {configJson});</script>
</body></html>";

            Browser.NavigateToString(html);
            // The handler is attached after navigation starts. Every completed navigation
            // collapses the loading panel.
            Browser.NavigationCompleted += (_, _) => LoadingPanel.Visibility = System.Windows.Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show(this, "Suite bureautique indisponible : " + ex.Message +
                "\n\nLe fichier reste modifiable en mode protégé (verrouillage + versions).",
                "WelnoVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            // The window closes itself when the editor cannot be set up.
            Close();
        }
    }
}
