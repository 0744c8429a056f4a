/*
 * Shows a file in a WebView2-hosted window with its own title bar. PDFs and images are downloaded
 * to a temporary preview folder and shown from disk. Other files are fetched as server-rendered
 * HTML and wrapped in a themed page. The constructor builds the chrome and layout, and the Loaded
 * event starts LoadAsync, which sets up the browser once and then loads the current file. With a
 * gallery of more than one entry, Navigate cycles through it from the window's arrow keys or from
 * messages posted by the image page, deleting the previous temporary file first; a generation
 * counter lets only the newest load show its result or hide the loading text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using WelnoVo.Client.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Aperçu des fichiers (PDF, images, texte).</summary>
public sealed class PreviewWindow : Window
{
    /// <summary>
    /// Identity of the file now shown; Navigate reassigns it, so each later load and the Closed
    /// handler use the latest values.
    /// </summary>
    private string _fileId;
    private string _fileName;
    private readonly WebView2 _browser = new();
    /// <summary>
    /// Entries the window can cycle through; navigation is wired and allowed only when it holds
    /// more than one.
    /// </summary>
    private readonly List<(string Id, string Name)> _gallery;
    /// <summary>
    /// Position in _gallery of the file shown, kept in range by the modulo in Navigate.
    /// </summary>
    private int _galleryIndex;
    private readonly TextBlock _loading;
    /// <summary>
    /// Path of the downloaded PDF or image now displayed, or null for HTML previews; CleanupTemp
    /// deletes it and clears it.
    /// </summary>
    private string? _tempPath;
    /// <summary>
    /// Set once the WebView2 environment and handlers are in place; it prevents a second setup and
    /// blocks Navigate until then.
    /// </summary>
    private bool _browserReady;
    // Chaque chargement porte un numéro : un chargement dépassé par une navigation plus récente
    // n'affiche rien.
    private int _loadGeneration;

    /// <summary>Les PDF et les images s'affichent nativement (visionneuse rapide, légère).</summary>
    public static bool IsNativePreview(string fileName)
    {
        // Extension without its dot, lower-cased, so "Report.PDF" gives "pdf"; a name without an
        // extension gives an empty string and returns false.
        string ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        return ext == "pdf" || ImageExtensions.Contains(ext);
    }

    public static bool IsImage(string fileName)
        => ImageExtensions.Contains(Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant());

    /// <summary>
    /// Single-file preview: an empty gallery and index 0, so arrow-key navigation is never wired.
    /// </summary>
    public PreviewWindow(string fileId, string fileName)
        : this(fileId, fileName, new(), 0) { }

    public PreviewWindow(string fileId, string fileName,
        List<(string Id, string Name)> gallery, int galleryIndex)
    {
        _fileId = fileId;
        _fileName = fileName;
        _gallery = gallery;
        _galleryIndex = galleryIndex;
        Title = "Aperçu — " + fileName;
        Width = 900;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // La fenêtre d'aperçu reprend l'habillage unifié de l'application :
        // chrome nue et bordure dégradée animée (style AppWindow).
        Style appStyle = Application.Current.MainWindow?.TryFindResource("AppWindow") as Style;
        // Keeps the default window style when there is no main window or it has no AppWindow
        // resource.
        if (appStyle is not null) Style = appStyle;
        WindowStyle = WindowStyle.None;
        // With the standard frame removed, WindowChrome keeps the resize borders and makes the top
        // 36 pixels draggable, matching the 36-pixel title bar.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 36,
            ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(0),
            GlassFrameThickness = new Thickness(1),
            UseAeroCaptionButtons = false,
        });

        _loading = new TextBlock
        {
            Text = "Chargement de l'aperçu…",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.7,
        };
        // _loading is added after _browser, so it sits on top in the same cell until a load hides
        // it.
        var viewHost = new Grid();
        viewHost.Children.Add(_browser);
        viewHost.Children.Add(_loading);
        // Galerie : navigation clavier entre les images du dossier.
        if (_gallery.Count > 1)
        {
            // Handled in the tunnelling PreviewKeyDown at window level; arrow keys typed inside
            // the image page are also forwarded by its script as "prev"/"next" messages.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Left) { Navigate(-1); e.Handled = true; }
                else if (e.Key == Key.Right) { Navigate(1); e.Handled = true; }
            };
        }

        // The title bar goes in an auto-sized row and the viewer fills the star row;
        // OnStateChanged changes this grid's margin.
        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var titleBar = BuildTitleBar(fileName);
        Grid.SetRow(titleBar, 0);
        Grid.SetRow(viewHost, 1);
        _root.Children.Add(titleBar);
        _root.Children.Add(viewHost);
        Content = _root;
        // The first load starts only once the window has loaded; later loads come from Navigate.
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) =>
        {
            // Le fichier n'est plus « en consultation ».
            _ = App.Realtime.UnviewFileAsync(_fileId);
            // The unview call above is not awaited and uses the current _fileId, so after gallery
            // navigation it names the last file shown.
            _browser.Dispose();
            CleanupTemp();
        };
    }

    private readonly Grid _root;
    private TextBlock _titleText = null!;
    private TextBlock _maxGlyph = null!;
    private Button _maxButton = null!;

    /// <summary>
    /// Docks the caption buttons on the right and lets the trimmed title fill the rest. It also
    /// assigns _titleText, _maxButton and _maxGlyph, which Navigate and OnStateChanged use later.
    /// </summary>
    private Border BuildTitleBar(string fileName)
    {
        _titleText = new TextBlock
        {
            Text = fileName,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 12, 0),
        };

        var caption = new StackPanel { Orientation = Orientation.Horizontal };
        caption.Children.Add(CaptionButton("\uE921", "Réduire",
            (_, _) => WindowState = WindowState.Minimized, false, out _));
        // The glyph block is kept so OnStateChanged can swap the icon between its maximise and
        // restore forms.
        _maxButton = CaptionButton("\uE922", "Agrandir", ToggleMaximize, false, out _maxGlyph);
        caption.Children.Add(_maxButton);
        caption.Children.Add(CaptionButton("\uE8BB", "Fermer",
            (_, _) => Close(), true, out _));
        DockPanel.SetDock(caption, Dock.Right);

        var dock = new DockPanel { LastChildFill = true };
        dock.Children.Add(caption);
        dock.Children.Add(_titleText);

        // Only a bottom border line separates the bar from the viewer; the brushes are dynamic
        // resource references, so a theme change updates them.
        var bar = new Border { Height = 36, BorderThickness = new Thickness(0, 0, 0, 1), Child = dock };
        bar.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        bar.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return bar;
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        bool maximized = WindowState == WindowState.Maximized;
        // Runs on every state change, minimise included; only the maximised state adds the 7-pixel
        // margin and switches the glyph and tooltip.
        _root.Margin = maximized ? new Thickness(7) : new Thickness(0);
        _maxGlyph.Text = maximized ? "\uE923" : "\uE922";
        _maxButton.ToolTip = maximized ? "Restaurer" : "Agrandir";
    }

    /// <summary>
    /// The icon font comes from the Icons resource, else Segoe MDL2 Assets; close picks the
    /// CaptionCloseButton style, and glyphBlock is handed back so callers can change the icon
    /// later.
    /// </summary>
    internal static Button CaptionButton(string glyph, string tip, RoutedEventHandler onClick,
        bool close, out TextBlock glyphBlock)
    {
        glyphBlock = new TextBlock
        {
            Text = glyph,
            FontSize = 10,
            FontFamily = Application.Current.TryFindResource("Icons") as FontFamily
                         ?? new FontFamily("Segoe MDL2 Assets"),
        };
        var button = new Button { Content = glyphBlock, ToolTip = tip };
        button.SetResourceReference(FrameworkElement.StyleProperty,
            close ? "CaptionCloseButton" : "CaptionButton");
        // Without this, WindowChrome treats clicks in the caption area as title-bar drags and the
        // button never receives them.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += onClick;
        return button;
    }

    private void ToggleMaximize(object _, RoutedEventArgs __)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>Passe au fichier suivant (+1) ou précédent (-1) de la galerie.</summary>
    private void Navigate(int delta)
    {
        // Avant la fin de la première initialisation du navigateur, une seconde la relancerait.
        if (_gallery.Count <= 1 || !_browserReady) return;
        // Adding Count before the modulo keeps the index non-negative: with 5 entries at index 0,
        // delta -1 gives (0 - 1 + 5) % 5 = 4; at index 4, delta +1 gives 0.
        _galleryIndex = (_galleryIndex + delta + _gallery.Count) % _gallery.Count;
        (_fileId, _fileName) = _gallery[_galleryIndex];
        Title = "Aperçu — " + _fileName;
        _titleText.Text = _fileName;
        // The old temporary file is removed before the next load creates a new one.
        CleanupTemp();
        _loading.Visibility = Visibility.Visible;
        // Not awaited; LoadAsync catches its own errors, and the new generation number makes an
        // older load still in progress drop its result.
        _ = LoadAsync();
    }

    private void CleanupTemp()
    {
        if (_tempPath is null) return;
        // Deletion can fail while the viewer still holds the file; the path is cleared anyway and
        // the file stays on disk.
        try { File.Delete(_tempPath); } catch { /* affichage en cours */ }
        _tempPath = null;
    }

    private async Task LoadAsync()
    {
        // Each call takes a new number; after an await, a mismatch with _loadGeneration means a
        // newer Navigate has replaced this load.
        var generation = ++_loadGeneration;
        // Signale aux autres que ce fichier est consulté (remplace le précédent de la galerie).
        await App.Realtime.ViewFileAsync(_fileId);
        try
        {
            if (!_browserReady)
            {
                // Browser profile data lives under the user's local application data folder, apart
                // from the temporary preview folder.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WelnoVo", "WebView2");
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await _browser.EnsureCoreWebView2Async(env);
                // Developer tools and the default right-click menu are turned off in the preview.
                _browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // Navigation de galerie depuis le HTML (flèches du clavier).
                _browser.CoreWebView2.WebMessageReceived += (_, args) =>
                {
                    // TryGetWebMessageAsString throws when the message is not a string; the catch
                    // leaves message null, so such messages are ignored.
                    string? message = null;
                    try { message = args.TryGetWebMessageAsString(); } catch { }
                    if (message == "prev") Navigate(-1);
                    else if (message == "next") Navigate(1);
                    else if (message == "close") Close();
                };
                // Les images sont servies depuis le dossier d'aperçu local.
                Directory.CreateDirectory(PreviewDir);
                // Lets the image page, which is loaded from a string, reference the downloaded
                // file through an https URL on this virtual host.
                _browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "preview.dalvobex", PreviewDir, CoreWebView2HostResourceAccessKind.Allow);
                // Set only after every setup step succeeds; if one throws, the next load tries the
                // setup again.
                _browserReady = true;
            }

            string ext = Path.GetExtension(_fileName).TrimStart('.').ToLowerInvariant();
            // Same test as IsNativePreview.
            if (ext == "pdf" || ImageExtensions.Contains(ext))
            {
                // Fichier natif : visionneuses PDF et image rapides.
                Directory.CreateDirectory(PreviewDir);
                // A GUID prefix keeps repeated previews of one file from colliding, and SafeName
                // swaps characters that are invalid in file names, so "a:b.png" becomes
                // "<guid>-a_b.png".
                var path = _tempPath = Path.Combine(PreviewDir, $"{Guid.NewGuid():N}-{SafeName(_fileName)}");
                // The stream is closed before the browser opens the file.
                await using (var dest = File.Create(path))
                    await App.Api.DownloadFileAsync(_fileId, dest);
                // A newer load began during the download, so this copy is deleted and nothing is
                // shown.
                if (generation != _loadGeneration)
                {
                    try { File.Delete(path); } catch { }
                    return;
                }

                if (ext == "pdf")
                {
                    // PDFs open through a file URL in the browser's built-in PDF viewer.
                    _browser.CoreWebView2.Navigate(new Uri(_tempPath).AbsoluteUri);
                    return;
                }
                // The theme is compared with the literal "sombre"; any other value gives the light
                // background.
                bool dark = App.Settings.Theme == "sombre";
                // Only the file name is escaped and appended to the virtual host, which resolves
                // it inside PreviewDir.
                string url = "https://preview.dalvobex/" + Uri.EscapeDataString(Path.GetFileName(_tempPath));
                // The counter is 1-based, so index 2 of 5 shows "2 / 5" plus one, i.e. "3 / 5"; a
                // single image gets no counter and no arrows.
                string counter = _gallery.Count > 1 ? $"{_galleryIndex + 1} / {_gallery.Count}" : "";
                _browser.NavigateToString(BuildImageHtml(url, dark, counter, _gallery.Count > 1));
                return;
            }

            // Other types are rendered by the server as an HTML fragment; no temporary file is
            // made, so _tempPath stays null.
            var preview = await App.Api.GetFilePreviewAsync(_fileId);
            if (generation != _loadGeneration) return;
            bool isDark = App.Settings.Theme == "sombre";
            _browser.NavigateToString(BuildHtml(preview, isDark));
        }
        catch (ApiException ex)
        {
            // API errors show their own message, while other exceptions get a prefix; both are
            // HTML-encoded before being placed in the page.
            _browser.NavigateToString("<p style='font-family:Segoe UI;padding:20px;color:#c00'>" +
                WebUtility.HtmlEncode(ex.Message) + "</p>");
        }
        catch (Exception ex)
        {
            _browser.NavigateToString("<p style='font-family:Segoe UI;padding:20px;color:#c00'>" +
                "Aperçu indisponible : " + WebUtility.HtmlEncode(ex.Message) + "</p>");
        }
        finally { if (generation == _loadGeneration) _loading.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Recomputed from the user's temp folder on each access; both the downloads and the virtual
    /// host mapping use it.
    /// </summary>
    private static string PreviewDir =>
        Path.Combine(Path.GetTempPath(), "WelnoVo", "Previews");

    /// <summary>
    /// Entries are lower-case and have no dot, matching how every caller normalises extensions
    /// before looking them up.
    /// </summary>
    private static HashSet<string> ImageExtensions { get; } =
        new() { "png", "jpg", "jpeg", "gif", "webp", "bmp", "ico" };

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore and keeps all
    /// others.
    /// </summary>
    private static string SafeName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    /// <summary>
    /// Builds a self-contained page that centres the image and switches to a scrollable full-size
    /// view on click. When nav is true it adds arrow buttons, and the script posts "prev", "next"
    /// or "close", which the WebMessageReceived handler maps to Navigate or Close. The buttons stop
    /// click propagation so they do not also toggle zoom.
    /// </summary>
    private static string BuildImageHtml(string src, bool dark,
        string counter = "", bool nav = false)
    {
        string back = dark ? "#17191c" : "#f4f5f7";
        string arrows = nav
            ? """
              <button class='nav prev' title='Image précédente (←)'
                      onclick="event.stopPropagation();post('prev')">&#10094;</button>
              <button class='nav next' title='Image suivante (→)'
                      onclick="event.stopPropagation();post('next')">&#10095;</button>
              """
            : "";
        // An empty counter leaves out the pill element entirely.
        string pill = counter.Length > 0
            ? "<div class='counter'>" + counter + "</div>"
            : "";
        // In this $$ raw string, single CSS braces are literal and only the double-brace holes are
        // interpolated.
        return $$"""
        <!doctype html><html><head><meta charset='utf-8'><style>
          html,body { margin:0; height:100%; background:{{back}}; }
          body { display:flex; align-items:center; justify-content:center; }
          img { max-width:96%; max-height:96%; object-fit:contain; cursor:zoom-in;
                border-radius:3px; }
          body.zoomed { display:block; overflow:auto; }
          body.zoomed img { max-width:none; max-height:none; cursor:zoom-out; margin:16px; }
          .nav { position:fixed; top:50%; transform:translateY(-50%); width:32px; height:52px;
                  border:none; border-radius:3px; background:rgba(0,0,0,.35); color:#fff;
                  font-size:15px; cursor:pointer; z-index:5;
                  opacity:0; pointer-events:none; transition:opacity .25s; }
          .nav:hover { background:rgba(0,0,0,.62); }
          .prev { left:10px; } .next { right:10px; }
          .counter { position:fixed; right:14px; bottom:10px; background:rgba(0,0,0,.45);
                      color:#fff; font:11px 'IBM Plex Mono','Consolas',monospace; padding:2px 9px;
                      border-radius:3px; z-index:5;
                      opacity:0; transition:opacity .25s; }
          body.active .nav, body.active .counter { opacity:1; }
          body.active .nav { pointer-events:auto; }
        </style></head><body onclick="document.body.classList.toggle('zoomed')">
        {{arrows}}{{pill}}
        <img src='{{src}}' />
        <script>
          function post(m) { window.chrome && window.chrome.webview && window.chrome.webview.postMessage(m); }
          document.addEventListener('keydown', function (e) {
            if (e.key === 'ArrowLeft') post('prev');
            else if (e.key === 'ArrowRight') post('next');
            else if (e.key === 'Escape') post('close');
          });
          // Flèches et compteur discrets : visibles quand la souris bouge,
          // estompés après une courte inactivité (comme la visionneuse Windows).
          var hideTimer;
          function wake() {
            document.body.classList.add('active');
            clearTimeout(hideTimer);
            hideTimer = setTimeout(function () { document.body.classList.remove('active'); }, 1400);
          }
          document.addEventListener('mousemove', wake);
          document.querySelectorAll('.nav').forEach(function (b) {
            b.addEventListener('mouseenter', function () {
              clearTimeout(hideTimer);
              document.body.classList.add('active');
            });
            b.addEventListener('mouseleave', wake);
          });
          wake(); // bref aperçu au chargement pour signaler leur présence
        </script></body></html>
        """;
    }

    // Couleurs de l'aperçu alignées sur les tokens de l'application.
    private static string Res(string key, string fallback) =>
        Application.Current.TryFindResource(key) as string ?? fallback;

    /// <summary>
    /// Wraps the server's HTML fragment in a page whose colours come from the Html* application
    /// resources when they are strings, else from the light or dark defaults. The styles cover
    /// plain text, spreadsheet tables and images.
    /// </summary>
    private static string BuildHtml(PreviewDto preview, bool dark)
    {
        string bg = Res("HtmlBg", dark ? "#1e2124" : "#ffffff");
        string ink = Res("HtmlInk", dark ? "#e9ebee" : "#181b1f");
        string border = Res("HtmlBorder", dark ? "#2e3338" : "#dce0e5");
        string head = Res("HtmlHead", dark ? "#282c31" : "#eaedf0");
        return $$"""
        <!doctype html><html><head><meta charset='utf-8'><style>
          body { font-family:'IBM Plex Sans','Segoe UI',system-ui,sans-serif; color:{{ink}}; background:{{bg}}; margin:0; padding:20px; font-size:13px; }
          pre { white-space:pre-wrap; word-wrap:break-word; font-family:'IBM Plex Mono',Consolas,monospace; font-size:12.5px; }
          table.xlsx-preview { border-collapse:collapse; width:100%; font-size:13px; }
          table.xlsx-preview td { border:1px solid {{border}}; padding:3px 7px; }
          table.xlsx-preview tr:first-child td { background:{{head}}; font-weight:600; }
          h4 { margin:0 0 8px; }
          img { max-width:100%; }
          table { border-collapse:collapse; } td, th { border:1px solid {{border}}; padding:4px 8px; }
        </style></head><body>{{preview.Html}}</body></html>
        """;
    }
}
