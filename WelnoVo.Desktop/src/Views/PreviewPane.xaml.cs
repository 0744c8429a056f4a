/*
 * Shows a preview of the selected file item inside a lazily created WebView2. Each ShowAsync call
 * bumps a generation counter, and after every await the code compares against it, so results for
 * an item that is no longer selected are dropped. The pane also tells the realtime service which
 * file is being viewed. Images and PDFs are downloaded to a temp folder that the browser can
 * reach. Text-like and office types are rendered from server-supplied HTML. The temp file is
 * deleted on the next selection or when the control unloads.
 */
using System.IO;
using System.Text.Json;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace WelnoVo.Desktop.Views;

public partial class PreviewPane : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set only after a successful initialization, so later calls return immediately.
    /// </summary>
    private bool _browserReady;
    /// <summary>
    /// Shared pending initialization. It is cleared on failure so that the next selection retries.
    /// </summary>
    private Task<bool>? _browserInit;
    private int _generation; // anti-course : ignore les réponses d'un fichier déjà désélectionné
    /// <summary>
    /// The single downloaded file currently on display; it is removed before the next preview
    /// starts.
    /// </summary>
    private string? _tempPath;
    /// <summary>Fichier affiché, signalé « en consultation » tant qu'il reste dans le panneau.</summary>
    private string? _viewedFileId;

    /// <summary>
    /// Matched case-insensitively; the extension is also lower-cased before lookup.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "png", "jpg", "jpeg", "gif", "webp", "bmp", "ico" };
    /// <summary>
    /// These types are rendered from HTML returned by the server, including docx and xlsx.
    /// </summary>
    private static readonly HashSet<string> HtmlPreviewExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "txt", "md", "markdown", "json", "xml", "csv", "html", "htm", "css", "js", "ts",
          "cs", "php", "py", "sql", "yml", "yaml", "ini", "log", "docx", "xlsx" };

    public PreviewPane()
    {
        InitializeComponent();
        // On unload the temp file is removed and the view mark is cleared without awaiting the
        // realtime call.
        Unloaded += (_, _) =>
        {
            CleanupTemp();
            if (_viewedFileId != null) _ = App.Realtime.UnviewFileAsync(_viewedFileId);
            _viewedFileId = null;
        };
    }

    private void CleanupTemp()
    {
        if (_tempPath == null) return;
        // Delete failures are ignored, and the path is forgotten either way.
        try { File.Delete(_tempPath); } catch { }
        _tempPath = null;
    }

    /// <summary>
    /// Reports failure as false rather than throwing, so the caller can show a message.
    /// </summary>
    private async Task<bool> EnsureBrowserAsync()
    {
        if (_browserReady) return true;
        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelnoVo", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await Browser.EnsureCoreWebView2Async(env);
            Browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            // Dossier servi en domaine virtuel (images de l'aperçu)
            var serveDir = Path.Combine(Path.GetTempPath(), "WelnoVo", "Previews");
            Directory.CreateDirectory(serveDir);
            // Maps the preview folder to a virtual host, so the image page can load a downloaded
            // file by https URL. Downloads are written to this same folder.
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "preview.dalvobex", serveDir, CoreWebView2HostResourceAccessKind.Allow);

            _browserReady = true;
            return true;
        }
        catch { return false; }
    }

    public async Task ShowAsync(FileSystemItem? item)
    {
        // The generation is captured before any await; every later check compares against this
        // value.
        var gen = ++_generation;
        CleanupTemp();
        // The previous file is unviewed before the new one is viewed, so at most one file is
        // marked as viewed at a time.
        if (_viewedFileId != null) await App.Realtime.UnviewFileAsync(_viewedFileId);
        // Only files are reported; a folder or null clears the view mark.
        _viewedFileId = item is { IsFolder: false } ? item.Id : null;
        if (_viewedFileId != null) await App.Realtime.ViewFileAsync(_viewedFileId);

        // Null shows a selection prompt, while a folder shows its name labelled as a folder; no
        // browser is needed.
        if (item == null || item.IsFolder)
        {
            Browser.Visibility = System.Windows.Visibility.Collapsed;
            LoadingText.Visibility = System.Windows.Visibility.Collapsed;
            InfoPanel.Visibility = System.Windows.Visibility.Visible;
            InfoIcon.Text = item == null ? "\uE8A0" : "\uE8B7";
            InfoText.Text = item == null ? "Sélectionnez un fichier pour l'aperçu" : item.Name;
            TitleText.Text = "Aperçu";
            MetaName.Text = item?.Name ?? "";
            MetaDetails.Text = item == null ? "" : "Dossier";
            return;
        }

        TitleText.Text = item.Name;
        MetaName.Text = item.Name;
        MetaDetails.Text = $"{item.TypeLabel} · {item.SizeLabel} · modifié {item.UpdatedLabel}" +
            (string.IsNullOrEmpty(item.OwnerName) ? "" : " · " + item.OwnerName);

        // For example, "Report.PDF" becomes "pdf"; a name without an extension gives "" and falls
        // through to the no-preview message.
        var ext = Path.GetExtension(item.Name).TrimStart('.').ToLowerInvariant();
        bool isImage = ImageExtensions.Contains(ext);
        bool isPdf = ext == "pdf";
        bool isHtmlPreview = HtmlPreviewExtensions.Contains(ext);

        if (!isImage && !isPdf && !isHtmlPreview)
        {
            Browser.Visibility = System.Windows.Visibility.Collapsed;
            LoadingText.Visibility = System.Windows.Visibility.Collapsed;
            InfoPanel.Visibility = System.Windows.Visibility.Visible;
            InfoIcon.Text = item.Icon;
            InfoText.Text = "Pas d'aperçu pour ce format.";
            return;
        }

        InfoPanel.Visibility = System.Windows.Visibility.Collapsed;
        LoadingText.Visibility = System.Windows.Visibility.Visible;

        try
        {
            // A selection made during the first initialization awaits it instead of starting a
            // second one, which would fail.
            if (!await (_browserInit ??= EnsureBrowserAsync()))
            {
                // The failed task is dropped so that the next call starts a fresh initialization.
                // A stale selection returns without touching the UI.
                _browserInit = null;
                if (gen != _generation) return;
                LoadingText.Visibility = System.Windows.Visibility.Collapsed;
                InfoPanel.Visibility = System.Windows.Visibility.Visible;
                InfoIcon.Text = item.Icon;
                InfoText.Text = "Aperçu indisponible.";
                return;
            }

            if (isImage || isPdf)
            {
                // Limits are 60 MiB for PDFs (62,914,560 bytes) and 40 MiB for images
                // (41,943,040). Exceeding them throws, which the outer catch shows as "Aperçu
                // indisponible.".
                var maxBytes = isPdf ? 60L * 1024 * 1024 : 40L * 1024 * 1024;
                if ((isPdf && item.Size > maxBytes) || (isImage && item.Size > maxBytes))
                    throw new InvalidOperationException("Fichier trop volumineux pour l'aperçu.");

                var serveDir = Path.Combine(Path.GetTempPath(), "WelnoVo", "Previews");
                Directory.CreateDirectory(serveDir);
                // The name is "pane-" plus 32 hex digits plus the original extension, so
                // concurrent downloads never collide.
                var temp = Path.Combine(serveDir, $"pane-{Guid.NewGuid():N}{Path.GetExtension(item.Name)}");
                try
                {
                    await using (var fs = File.Create(temp))
                        await App.Api.DownloadFileAsync(item.Id, fs);
                }
                catch
                {
                    // A partial download is not recorded anywhere, so it is removed here.
                    try { File.Delete(temp); } catch { }
                    // Rethrown so the outer catch shows the error for the current selection.
                    throw;
                }
                // If the selection changed during the download, the file is discarded and the UI
                // is left to the newer call.
                if (gen != _generation) { try { File.Delete(temp); } catch { } return; }
                // Recorded only now, so the next CleanupTemp removes exactly the file on display.
                _tempPath = temp;

                if (isPdf)
                {
                    // A PDF is opened directly through its file URI.
                    Browser.CoreWebView2.Navigate(new Uri(temp).AbsoluteUri);
                }
                else
                {
                    // The page background follows the app's dark or light theme.
                    var bg = App.Settings.Theme == "sombre" ? "#1c1c1c" : "#f2f3f7";
                    // The image is referenced through the virtual host with its escaped file name.
                    Browser.NavigateToString($@"<!doctype html><html><head><meta charset='utf-8'><style>
                        html,body{{margin:0;height:100%;background:{bg};display:flex;align-items:center;justify-content:center;}}
                        img{{max-width:96%;max-height:96%;object-fit:contain;box-shadow:0 3px 16px rgba(0,0,0,.25);border-radius:3px;}}
                        </style></head><body><img src='https://preview.dalvobex/{Uri.EscapeDataString(Path.GetFileName(temp))}'/></body></html>");
                }
            }
            else
            {
                // The server returns an HTML fragment that is embedded in the page body.
                var doc = await App.Api.GetFilePreviewAsync(item.Id);
                if (gen != _generation) return;
                var dark = App.Settings.Theme == "sombre";
                var bg = dark ? "#232735" : "#ffffff";
                var fg = dark ? "#ecedf2" : "#1c2333";
                var border = dark ? "#3a4055" : "#d8dcec";
                // The Content-Security-Policy stops scripts, plugins, base-URL changes and form
                // submissions within the embedded fragment.
                Browser.NavigateToString($@"<!doctype html><html><head><meta charset='utf-8'>
                    <meta http-equiv='Content-Security-Policy' content=""script-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'""><style>
                    body{{font-family:'Segoe UI',sans-serif;color:{fg};background:{bg};margin:0;padding:12px;font-size:12px;}}
                    pre{{white-space:pre-wrap;word-wrap:break-word;font-family:Consolas,monospace;font-size:11px;}}
                    table{{border-collapse:collapse;font-size:11px;}} td,th{{border:1px solid {border};padding:2px 5px;}}
                    img{{max-width:100%;}} h4{{margin:0 0 6px;}}
                    </style></head><body>{doc.Html}</body></html>");
            }

            // A final staleness check before the browser is revealed.
            if (gen != _generation) return;
            Browser.Visibility = System.Windows.Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Errors that belong to a superseded selection are discarded.
            if (gen != _generation) return;
            Browser.Visibility = System.Windows.Visibility.Collapsed;
            InfoPanel.Visibility = System.Windows.Visibility.Visible;
            InfoIcon.Text = item.Icon;
            InfoText.Text = ex is ApiException api ? api.Message : "Aperçu indisponible.";
        }
        finally
        {
            // Only the current call hides the loading text; if a newer call is running, that call
            // controls it.
            if (gen == _generation) LoadingText.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
