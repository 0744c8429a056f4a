/*
 * Hosts a web-based document editor in a WebView2 control, injecting a configuration object into
 * the page before it loads and reacting to JSON messages the page posts back. InitAsync registers
 * the file view with the realtime service, maps the local Editor folder to a virtual host, injects
 * the config and only then navigates. OnWebMessage routes each message by its "type" field on the
 * UI thread, updating status text, the current comment anchor and the PDF page settings, or
 * starting comment loading and PDF export. Each comment-panel action calls the API and then
 * reloads the whole list through LoadCommentsAsync.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Views.Dialogs;

namespace WelnoVo.Desktop.Views
{
    /// <summary>
    /// Éditeur collaboratif de documents hébergé dans un WebView2, avec panneau de commentaires
    /// et export PDF.
    /// </summary>
    public partial class EditorWindow : Window
    {
        readonly string _fileId;
        readonly bool _readOnly;
        string? _currentAnchor;   // ancre de la sélection courante (null = document entier)
        /// <summary>
        /// Set to true only after a successful load. The comments button and the "open-comments"
        /// message use it to load lazily, while the refresh button always reloads.
        /// </summary>
        bool _commentsLoaded;
        /// <summary>
        /// These stay false (portrait, no page numbers) until a "page-setup" message arrives, and
        /// ExportPdfAsync reads them at export time.
        /// </summary>
        bool _pdfLandscape, _pdfPageNumbers;
        string _pdfHeaderText = "";

        public EditorWindow(string fileId, string fileName, bool readOnly)
        {
            InitializeComponent();
            _fileId = fileId;
            _readOnly = readOnly;
            Title = fileName + " — WelnoVo";
            FileNameText.Text = fileName;
            if (readOnly)
            {
                ModeText.Text = "Lecture seule";
                ModeDot.Fill = (System.Windows.Media.Brush)FindResource("TextTertiaryBrush");
            }
            // Initialization waits for Loaded, so the Browser control exists in the visual tree
            // before WebView2 is created.
            Loaded += async (_, _) => await InitAsync(fileName);
            Closed += async (_, _) =>
            {
                // The unview task is discarded so that closing is not held up by the network call.
                _ = App.Realtime.UnviewFileAsync(_fileId);
                // The && guard makes this a no-op when the page never defined dalvobexLeave, and
                // any script failure is ignored so that disposal still runs.
                try { if (Browser.CoreWebView2 != null) await Browser.CoreWebView2.ExecuteScriptAsync("window.dalvobexLeave && window.dalvobexLeave()"); } catch { }
                // Disposal comes after the leave script because ExecuteScriptAsync needs a live
                // CoreWebView2.
                Browser.Dispose();
            };
        }

        async Task InitAsync(string fileName)
        {
            await App.Realtime.ViewFileAsync(_fileId);
            var dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelnoVo", "WebView2");
            // Passing null as the browser folder selects the installed WebView2 runtime, and the
            // user data (cache, storage) goes under LocalApplicationData.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await Browser.EnsureCoreWebView2Async(env);

            var editorDir = System.IO.Path.Combine(AppContext.BaseDirectory, "Editor");
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping("dalvobex.editor", editorDir, CoreWebView2HostResourceAccessKind.Allow);

            // Configuration injectée avant le chargement du script de l'éditeur :
            // adresse de l'API, jeton, fichier, mode, utilisateur et thème.
            var payload = new
            {
                apiBase = App.Api.BaseUrl,
                token = App.Api.AccessToken,
                fileId = _fileId,
                fileName,
                readOnly = _readOnly,
                user = App.Api.CurrentUser?.DisplayName ?? "?",
                uid = App.Api.CurrentUser?.Id ?? "",
                theme = App.Settings.Theme
            };
            // The serialized object is a valid JavaScript object literal, so it is embedded
            // directly in the assignment script.
            var json = JsonSerializer.Serialize(payload);
            // The config script is registered before Source is set, so window.DALVOBEX_CONFIG
            // exists before any editor script runs; setting Source first could let the page load
            // without it.
            await Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.DALVOBEX_CONFIG = {json};");
            // The handler is attached before navigation so that an early "ready" or "error"
            // message from the page is not missed.
            Browser.CoreWebView2.WebMessageReceived += OnWebMessage;
            Browser.Source = new Uri("https://dalvobex.editor/editor.html");
        }

        void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Mode test : journaliser chaque message brut AVANT tout travail (même s'il est malformé)
                // pour diagnostiquer ce que l'éditeur envoie.
                if (App.EditorTestLogPath != null) System.IO.File.AppendAllText(App.EditorTestLogPath, e.WebMessageAsJson + "\n");

                // Each message must be a JSON object with a "type" property. GetProperty throws
                // when it is absent, and the outer catch then drops the message silently.
                JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
                string? type = doc.RootElement.GetProperty("type").GetString();

                // Invoke runs the switch synchronously on the UI thread, so exceptions from
                // reading fields (for example a "count" that is not a number) propagate back here
                // and are swallowed by the outer catch.
                Dispatcher.Invoke(() =>
                {
                    switch (type)
                    {
                        case "ready":
                            LoadingPanel.Visibility = Visibility.Collapsed;
                            break;
                        case "peers":
                            int count = doc.RootElement.GetProperty("count").GetInt32();
                            // A count of 1 or 0 shows the solo message, and 3 shows "3 personnes
                            // sur ce document".
                            PeersText.Text = count <= 1 ? "Vous êtes seul sur ce document" : $"{count} personnes sur ce document";
                            break;
                        case "selection":
                            // A selection message without "anchor" resets the target to the whole
                            // document, and AddComment_Click attaches new comments to whatever
                            // anchor is current.
                            _currentAnchor = doc.RootElement.TryGetProperty("anchor", out var a) ? a.GetString() : null;
                            AnchorText.Text = _currentAnchor == null ? "Commentaire général sur le document" : "Ancre : " + _currentAnchor;
                            break;
                        case "open-comments":       // l'éditeur demande l'ouverture du panneau
                            CommentsPanel.Visibility = Visibility.Visible;
                            if (!_commentsLoaded) _ = LoadCommentsAsync();
                            break;
                        case "page-setup":          // paramètres de page PDF envoyés par l'éditeur
                            // Landscape is chosen only for the exact value "paysage". A missing or
                            // different orientation falls back to portrait.
                            _pdfLandscape = doc.RootElement.TryGetProperty("orientation", out var oEl) && oEl.GetString() == "paysage";
                            _pdfHeaderText = doc.RootElement.TryGetProperty("headerText", out var hEl) ? hEl.GetString() ?? "" : "";
                            _pdfPageNumbers = doc.RootElement.TryGetProperty("pageNumbers", out var pEl) && pEl.GetBoolean();
                            break;
                        case "export-pdf":          // export demandé depuis l'éditeur
                            // The task is discarded because the message handler is synchronous,
                            // and ExportPdfAsync reports its own errors.
                            _ = ExportPdfAsync();
                            break;
                        case "error":
                            LoadingPanel.Visibility = Visibility.Collapsed;
                            // Mode test : pas de popup bloquante ; le message figure déjà dans le journal.
                            if (App.EditorTestLogPath == null)
                            {
                                // Falls back to a generic text when the page sends no "message" or
                                // a null one.
                                ModernMessageBox.Show(this, doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "Erreur de l'éditeur." : "Erreur de l'éditeur.", "WelnoVo", icon: MessageBoxImage.Warning);
                            }
                            break;
                    }
                });
            }
            catch { }
        }

        async void Comments_Click(object sender, RoutedEventArgs e)
        {
            // The same button both shows and hides the panel, and loading happens only when it is
            // being shown.
            bool show = CommentsPanel.Visibility != Visibility.Visible;
            CommentsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show && !_commentsLoaded) await LoadCommentsAsync();
        }

        async void RefreshComments_Click(object sender, RoutedEventArgs e) => await LoadCommentsAsync();

        async Task LoadCommentsAsync()
        {
            try
            {
                var list = await App.Api.GetDocCommentsAsync(_fileId);
                // Ordering by the boolean puts unresolved threads (false) before resolved ones
                // (true), newest first within each group. Open threads from Monday and Tuesday,
                // plus a resolved one from Wednesday, display as Tuesday, Monday, Wednesday.
                CommentsList.ItemsSource = list.OrderBy(c => c.ResolvedAt != null).ThenByDescending(c => c.CreatedAt)
                    .Select(c => new CommentThreadVM
                    {
                        Dto = c,
                        Replies = c.Replies.Select(r => new CommentReplyVM { Dto = r }).ToList()
                    }).ToList();
                // The empty-state text depends on the raw API list, so it shows only when the
                // server returns no threads at all.
                NoCommentsText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // It is set only on success, so a failed load is retried the next time the panel
                // is opened.
                _commentsLoaded = true;
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, ex is ApiException ae ? ae.Message : "Chargement des commentaires impossible.", "Commentaires", icon: MessageBoxImage.Warning);
            }
        }

        async void AddComment_Click(object sender, RoutedEventArgs e)
        {
            var text = NewCommentBox.Text.Trim();
            // Whitespace-only input is ignored after trimming.
            if (text.Length == 0) return;
            try
            {
                await App.Api.AddDocCommentAsync(_fileId, text, _currentAnchor);
                // The box is cleared only after the API call succeeds, so the typed text survives
                // a failed send.
                NewCommentBox.Text = "";
                await LoadCommentsAsync();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, ex is ApiException ae ? ae.Message : "Envoi impossible.", "Commentaires", icon: MessageBoxImage.Warning);
            }
        }

        async void ReplyComment_Click(object sender, RoutedEventArgs e)
        {
            // Each row's buttons carry their thread view model in Tag, and a click from any other
            // source is ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not CommentThreadVM vm) return;
            var reply = InputDialog.Ask(this, "Répondre", $"Réponse à {vm.Dto.AuthorName ?? "?"} :", "");
            if (string.IsNullOrWhiteSpace(reply)) return;
            try
            {
                // Replies are posted with no anchor and are linked to the thread through parentId.
                await App.Api.AddDocCommentAsync(_fileId, reply.Trim(), null, parentId: vm.Dto.Id);
                await LoadCommentsAsync();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, ex is ApiException ae ? ae.Message : "Envoi impossible.", "Commentaires", icon: MessageBoxImage.Warning);
            }
        }

        async void ResolveComment_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not CommentThreadVM vm) return;
            try { await App.Api.ResolveDocCommentAsync(_fileId, vm.Dto.Id); await LoadCommentsAsync(); }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, ex is ApiException ae ? ae.Message : "Résolution impossible.", "Commentaires", icon: MessageBoxImage.Warning);
            }
        }

        async void DeleteComment_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not CommentThreadVM vm) return;
            // Deletion needs an explicit Yes, and closing or answering No leaves the thread
            // untouched.
            if (ModernMessageBox.Show(this, "Supprimer ce fil de commentaires ?", "Commentaires", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try { await App.Api.DeleteDocCommentAsync(_fileId, vm.Dto.Id); await LoadCommentsAsync(); }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, ex is ApiException ae ? ae.Message : "Suppression impossible.", "Commentaires", icon: MessageBoxImage.Warning);
            }
        }

        async void GotoAnchor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not CommentThreadVM vm) return;
            var anchor = vm.Dto.Anchor;
            if (string.IsNullOrEmpty(anchor) || Browser.CoreWebView2 == null) return;
            // Serializing the anchor produces a quoted, escaped JSON string literal that is
            // spliced into the script as the call argument.
            var arg = JsonSerializer.Serialize(anchor);
            await Browser.CoreWebView2.ExecuteScriptAsync($"window.dalvobexHighlightCell && window.dalvobexHighlightCell({arg})");
        }

        /// <summary>Exécute du JS dans l'éditeur et retourne le résultat brut (JSON),
        /// ou une chaîne vide si le WebView2 n'est pas prêt.</summary>
        public async Task<string> RunScriptAsync(string js)
        {
            // Callers receive an empty string before initialization, rather than an exception.
            if (Browser.CoreWebView2 == null) return "";
            return await Browser.CoreWebView2.ExecuteScriptAsync(js);
        }

        async void ExportPdf_Click(object sender, RoutedEventArgs e) => await ExportPdfAsync();

        /// <summary>Export PDF via WebView2, fonds de page conservés.
        /// Les réglages de page (orientation, en-tête, numéros) sont ceux reçus de l'éditeur
        /// (message « page-setup »).</summary>
        async Task ExportPdfAsync()
        {
            if (Browser.CoreWebView2 == null) return;
            // The regex strips only the last extension: "Rapport.docx" gives "Rapport.pdf",
            // "a.tar.gz" gives "a.tar.pdf", and a name without a dot just gains ".pdf".
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = System.Text.RegularExpressions.Regex.Replace(FileNameText.Text, @"\.[^.]+$", "") + ".pdf",
                Filter = "Document PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf"
            };
            // ShowDialog returns a nullable bool, and both a cancel and a null result abort the
            // export.
            if (dialog.ShowDialog(this) != true) return;

            // Disabling the button blocks a second export from the toolbar while this one runs,
            // and the finally block re-enables it even on failure.
            ExportPdfButton.IsEnabled = false;
            try
            {
                var settings = Browser.CoreWebView2.Environment.CreatePrintSettings();
                settings.ShouldPrintBackgrounds = true;
                settings.Orientation = _pdfLandscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
                // Header and footer printing is turned on only when page numbers or a header text
                // were requested. Otherwise the PDF has none.
                if (_pdfPageNumbers || _pdfHeaderText.Length > 0)
                {
                    // En-tête : texte choisi dans l'éditeur ; l'adresse de la page n'est pas imprimée en pied.
                    settings.ShouldPrintHeaderAndFooter = true;
                    settings.HeaderTitle = _pdfHeaderText;
                    settings.FooterUri = "";
                }
                // A false result means WebView2 reported failure without throwing, while thrown
                // errors reach the catch below.
                bool ok = await Browser.CoreWebView2.PrintToPdfAsync(dialog.FileName, settings);
                ModernMessageBox.Show(this,
                    ok ? "PDF enregistré :\n" + dialog.FileName : "L'export PDF a échoué.",
                    "Export PDF", icon: ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, "Erreur lors de l'export PDF :\n" + ex.Message, "Export PDF", icon: MessageBoxImage.Warning);
            }
            finally
            {
                ExportPdfButton.IsEnabled = true;
            }
        }

        // ---------------- Fenêtre : barre de titre maison ----------------
        void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        void MaxRestore_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Because this runs on every state change, including maximizing through the system,
            // the margin, glyph and tooltip stay in step with the actual window state.
            bool max = WindowState == WindowState.Maximized;
            RootGrid.Margin = max ? new Thickness(7) : new Thickness(0);
            MaxGlyph.Text = max ? "\uE923" : "\uE922";
            MaxButton.ToolTip = max ? "Restaurer" : "Agrandir";
        }
    }
}
