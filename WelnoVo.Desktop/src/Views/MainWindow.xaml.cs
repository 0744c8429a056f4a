/*
 * Hosts the app's section screens in one content area, building each screen on first display and
 * caching it by tag, and keeps the side navigation buttons and the bottom dock tabs in agreement.
 * Navigation runs through NavigateToSection, which checks a side button; its Checked handler calls
 * ShowSection and then SyncDock, and SyncDock raises _syncingNav so the tab Checked events it
 * causes do not navigate again. The screen-share screen is mounted in a hidden host on load and
 * moved between hosts rather than torn down, so its capture session outlives page changes. The
 * rest drives a time-based greeting, a typewriter animation of sample search prompts, the popups
 * and quick actions that route to section screens, and a TeamMember model whose label and brush
 * follow its status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using WelnoVo.Desktop.Services;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelnoVo.Desktop.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm = new();
        /// <summary>
        /// Screen cache keyed by section tag, filled by ShowSection and PreloadScreenShare; entries
        /// are never removed, so each screen keeps its state across visits.
        /// </summary>
        private readonly Dictionary<string, UserControl> _views = new();
        /// <summary>
        /// True only while SyncDock sets the tabs' IsChecked, so Tab_Checked ignores those changes
        /// instead of calling NavigateToSection again.
        /// </summary>
        private bool _syncingNav;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _vm;
            UpdateGreeting();
            StartTypewriter();

            Loaded += async (_, _) =>
            {
                // Mounted before polling starts, so the sharers of the first heartbeat reach it.
                PreloadScreenShare();
                await _vm.InitializeAsync();
                // Called again after initialization so a display name that becomes available only
                // then replaces the bare greeting set in the constructor.
                UpdateGreeting();
                WelnoVo.Desktop.Services.UpdateService.OfferLegacyCleanup(this);
                WelnoVo.Desktop.Services.UpdateService.CheckOnStartupAsync();
            };
            Closed += (_, _) =>
            {
                // Lets the screen-share screen end its session before the window goes away.
                if (_views.TryGetValue("screenshare", out var v) && v is ScreenShareView sv) sv.Shutdown();
                // The application is shut down only when this is its main window and at most one
                // window is still listed.
                if (Application.Current.MainWindow == this && Application.Current.Windows.Count <= 1)
                    Application.Current.Shutdown();
            };
            // Runs after InitializeComponent, so ContentHost exists and the home screen is shown
            // from the start.
            ShowSection("home");
        }

        // Recherche globale partagée (bouton + Ctrl+K)
        private void Search_Click(object sender, RoutedEventArgs e) => OpenGlobalSearch();

        public void OpenGlobalSearch(string? initial = null)
        {
            // Only one search window at a time: an open one is brought forward and the initial
            // text is not passed to it.
            var existing = Application.Current.Windows.OfType<Views.Dialogs.GlobalSearchWindow>().FirstOrDefault();
            if (existing != null) { existing.Activate(); return; }
            new Views.Dialogs.GlobalSearchWindow(initial) { Owner = this }.Show();
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+K does not match; handling it in
            // the preview phase stops the focused control from also receiving the key.
            if (e.Key == System.Windows.Input.Key.K &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                OpenGlobalSearch();
            }
        }

        // La navigation latérale affiche la section puis resynchronise les onglets du bas.
        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire during InitializeComponent before ContentHost exists; the null
            // check skips those early events.
            if (sender is RadioButton { Tag: string tag } && ContentHost != null)
            {
                ShowSection(tag);
                SyncDock(tag);
            }
        }

        // Onglet du bas → la section respective.
        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            if (_syncingNav || sender is not RadioButton { Tag: string tag }) return;
            NavigateToSection(tag);
        }

        private void SyncDock(string tag)
        {
            // Tab controls may still be null while InitializeComponent raises the first Checked
            // events: TabHome's IsChecked fires before the tabs after it exist.
            if (TabSettings == null) return;
            _syncingNav = true;
            try
            {
                // Exactly the tab whose Tag matches is checked; if no tab carries the tag (a
                // section with no dock tab), every tab ends up unchecked.
                foreach (var t in new[] { TabHome, TabFiles, TabTasks, TabChat, TabScreen, TabSettings })
                    t.IsChecked = (string)t.Tag == tag;
            }
            finally { _syncingNav = false; }
        }

        private static string GreetingWord()
        {
            var h = DateTime.Now.Hour;
            // Examples: 4 h gives "Bonne nuit", 11 h "Bonjour", 17 h "Bon après-midi", 18 h and
            // later "Bonsoir".
            return h < 5 ? "Bonne nuit" : h < 12 ? "Bonjour" : h < 18 ? "Bon après-midi" : "Bonsoir";
        }

        // Salutation selon l'heure, suivie du prénom de l'utilisateur
        private void UpdateGreeting()
        {
            // Keeps only the first word of the name, so "Marie Durand" yields "Marie"; a null,
            // empty or all-space name leaves the greeting alone.
            var first = (App.Api.CurrentUser?.DisplayName ?? _vm.DisplayName ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            GreetingText.Text = string.IsNullOrEmpty(first) ? GreetingWord() : $"{GreetingWord()}, {first}";
        }

        private static readonly string[] Prompts =
        {
            "Retrouver le compte-rendu de la dernière réunion…",
            "Ouvrir le devis du salon Habitat…",
            "Chercher un message de Camille…",
            "Voir mes tâches en retard…",
            "Trouver la facture de septembre…",
        };

        private readonly DispatcherTimer _typeTimer = new();       // écrit le prompt
        private readonly DispatcherTimer _caretTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// _typeDir is +1 while typing and -1 while erasing; _typedCount is how many characters of
        /// the current prompt are shown.
        /// </summary>
        private int _promptIndex, _typedCount, _typeDir = 1;
        private readonly Random _rng = new();

        // Cycle machine à écrire sur les prompts, caret clignotant.
        private void StartTypewriter()
        {
            _typeTimer.Tick += (_, _) =>
            {
                var text = Prompts[_promptIndex];
                _typedCount += _typeDir;
                // TypedRun holds the first _typedCount characters and RestRun the remainder; the
                // clamp keeps both slices inside the prompt's bounds.
                TypedRun.Text = text[..Math.Clamp(_typedCount, 0, text.Length)];
                RestRun.Text = text[Math.Clamp(_typedCount, 0, text.Length)..];

                // Typing waits a random 55 to 115 ms per character; erasing runs at a steady 22
                // ms.
                double delay = _typeDir > 0 ? 55 + _rng.NextDouble() * 60 : 22;
                if (_typeDir > 0 && _typedCount >= text.Length)
                {
                    // For a 30-character prompt, the tick that reaches 30 flips to erasing and
                    // holds the full text for 2.2 s; the next tick drops to 29.
                    _typeDir = -1; delay = 2200;                       // maintien du prompt complet
                }
                else if (_typeDir < 0 && _typedCount <= 0)
                {
                    // Once erased to zero, the cycle moves to the next prompt, wrapping to the
                    // first after the last, and waits 450 ms before typing.
                    _typeDir = 1; _promptIndex = (_promptIndex + 1) % Prompts.Length; delay = 450;
                }
                _typeTimer.Interval = TimeSpan.FromMilliseconds(delay);
            };
            // Delay before the very first character; each tick then sets its own interval.
            _typeTimer.Interval = TimeSpan.FromMilliseconds(1400);
            _typeTimer.Start();

            var ink = (Brush)FindResource("ChromeInkBrush");
            _caretTimer.Tick += (_, _) =>
                CaretRun.Foreground = CaretRun.Foreground == Brushes.Transparent ? ink : Brushes.Transparent;
            _caretTimer.Start();
            Closed += (_, _) => { _typeTimer.Stop(); _caretTimer.Stop(); };

            // Fenêtre étroite (< 1180) : la barre d'équipe se masque ;
            // fenêtre basse (< 780) : la rail remonte.
            SizeChanged += (_, _) =>
            {
                TeamStrip.Visibility = ActualWidth < 1180 ? Visibility.Collapsed : Visibility.Visible;
                RailHost.Margin = new Thickness(0, ActualHeight < 780 ? 22 : 42, 0, 0);
            };

            // The quick Jarvis menu item is shown only when App.JarvisEnabledAsync reports the
            // feature as enabled.
            Loaded += async (_, _) => QuickJarvisItem.Visibility =
                await App.JarvisEnabledAsync() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Bell_Click(object sender, RoutedEventArgs e) => NavigateToSection("notifications");

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            UserPopup.IsOpen = false;
            NavigateToSection("settings");
        }

        private DateTime _moreClosedAt;

        // Ouvre/ferme le menu « Plus ».
        private void More_Click(object sender, RoutedEventArgs e)
        {
            // MorePopup_Closed stamps _moreClosedAt; a Click arriving within 250 ms of a close is
            // ignored so the click that just closed the popup does not reopen it.
            if ((DateTime.UtcNow - _moreClosedAt).TotalMilliseconds < 250) return; // anti re-ouverture post-clic
            MorePopup.IsOpen = !MorePopup.IsOpen;
        }

        private void MorePopup_Opened(object sender, EventArgs e)
        {
            // The arrow turns upside down while the menu is open and back to 0 in
            // MorePopup_Closed.
            MoreRotate.Angle = 180;
            MoreButton.ToolTip = "Moins";
        }

        private void MorePopup_Closed(object sender, EventArgs e)
        {
            _moreClosedAt = DateTime.UtcNow;
            MoreRotate.Angle = 0;
            MoreButton.ToolTip = "Plus";
        }

        private void MoreNotifications_Click(object sender, RoutedEventArgs e)
        {
            MorePopup.IsOpen = false;
            NavigateToSection("notifications");
        }

        // Le « + » ouvre un menu d'actions rapides
        private void Plus_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu above it on a normal click; nothing happens if no
            // ContextMenu is attached.
            var menu = PlusButton.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = PlusButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
        }

        // Crée/mémorise l'écran d'un onglet à la demande, le navigue, et le renvoie
        private T Section<T>(string tag) where T : System.Windows.Controls.UserControl
        {
            // NavigateToSection always reaches ShowSection, which creates and caches the screen,
            // so the lookup below finds it; the cast throws if the tag's cached screen is not a T.
            NavigateToSection(tag);
            return (T)_views[tag];
        }

        private void QuickNewFolder_Click(object sender, RoutedEventArgs e) => Section<FilesView>("files").QuickNewFolder();
        private void QuickImport_Click(object sender, RoutedEventArgs e) => Section<FilesView>("files").QuickImport();
        private void QuickNewTask_Click(object sender, RoutedEventArgs e) => Section<TasksView>("tasks").QuickNewTask();
        private void QuickNewChannel_Click(object sender, RoutedEventArgs e) => Section<ChatView>("chat").QuickNewChannel();
        private void QuickNewDm_Click(object sender, RoutedEventArgs e) => Section<ChatView>("chat").QuickNewDm();
        private void QuickScreen_Click(object sender, RoutedEventArgs e) => NavigateToSection("screenshare");

        private void QuickJarvis_Click(object sender, RoutedEventArgs e)
        {
            // Only a non-empty answer is copied to the clipboard; a cancelled or empty result
            // changes nothing.
            var result = JarvisDialog.Ask(this, null, null, null, "Rédiger avec Jarvis", "Copier le texte", false);
            if (!string.IsNullOrEmpty(result)) Clipboard.SetText(result);
        }

        // Caches d'écrans par section : les écrans sont construits au premier affichage seulement.
        private void ShowSection(string tag)
        {
            // Checked events raised inside InitializeComponent can arrive before ContentHost
            // exists.
            if (ContentHost == null) return;

            // Partage d'écran : monté une fois, JAMAIS démonté (déplacé entre
            // ContentHost/HiddenHost suivant la page, mais son contrôle reste monté)
            // — la session de capture survit aux allers-retours.
            if (!_views.TryGetValue(tag, out var view))
            {
                // Any unknown tag gets a FilesView, cached under that same tag.
                view = tag switch
                {
                    "home" => new HomeView(),
                    "tasks" => new TasksView(),
                    "chat" => new ChatView(),
                    "screenshare" => new ScreenShareView(),
                    "notifications" => new NotificationsView(),
                    "settings" => new SettingsView(),
                    _ => new FilesView(),
                };
                _views[tag] = view;
            }

            var ss = ScreenShareViewOrNull;

            // A WPF element can have only one parent, so the screen-share view is removed from
            // HiddenHost before it can become ContentHost's content.
            if (ss != null && HiddenHost.Content == ss) HiddenHost.Content = null; // détache pour le réattacher dans ContentHost
            ContentHost.Content = view;

            if (ss != null)
            {
                // Leaving screen share for chat: ContentHost's new content detaches the view, then
                // it is parked in HiddenHost so it stays alive.
                if (view != ss) HiddenHost.Content = ss; // parqué dans le host caché mais toujours actif
                // The screen-share view is told on every section change whether its page is the
                // one on display.
                ss.SetPageVisible(ReferenceEquals(view, ss)); // page visible ou non
            }
        }

        /// <summary>Pré-monte la page Partage d'écran dans le host caché dès le
        /// chargement de la fenêtre, si l'utilisateur ne l'a pas encore ouverte.</summary>
        private void PreloadScreenShare()
        {
            // Nothing to do if the screen was already opened by navigation before load.
            if (_views.ContainsKey("screenshare")) return; // l'utilisateur est déjà allé dessus
            var ss = new ScreenShareView();
            _views["screenshare"] = ss;
            HiddenHost.Content = ss;
        }

        public void NavigateToSection(string tag)
        {
            // Unknown tags fall back to the files button.
            var target = tag switch
            {
                "home" => NavHome,
                "tasks" => NavTasks,
                "chat" => NavChat,
                "screenshare" => NavScreenShare,
                "notifications" => NavNotifications,
                "settings" => NavSettings,
                _ => NavFiles
            };

            // Bouton déjà coché : le Checked ne se redéclenche pas. On force
            // l'affichage du contenu puis on resynchronise les onglets du bas.
            if (target.IsChecked == true)
            {
                ShowSection((string)target.Tag);
                SyncDock((string)target.Tag);
                return;
            }
            // Setting IsChecked raises Checked on this button, and Nav_Checked then shows the
            // section and syncs the dock.
            target.IsChecked = true;
        }

        public void NavigateToScreenShare() => NavScreenShare.IsChecked = true;

        public async void NavigateToChannel(string channelId)
        {
            // Checked is raised during this assignment, so Nav_Checked builds and caches the chat
            // screen before the lookup below.
            NavChat.IsChecked = true;
            if (_views.TryGetValue("chat", out var cv) && cv is ChatView chat)
                await chat.OpenChannelAsync(channelId);
        }

        /// <summary>
        /// Null until the screen-share view is created, either by PreloadScreenShare on load or by
        /// a first visit.
        /// </summary>
        public WelnoVo.Desktop.Views.ScreenShareView? ScreenShareViewOrNull
            => _views.TryGetValue("screenshare", out var v) ? v as ScreenShareView : null;

        public async void NavigateToTask(string taskId)
        {
            // As in NavigateToChannel, checking the button first ensures the tasks screen exists
            // before the task is opened.
            NavTasks.IsChecked = true;
            if (_views.TryGetValue("tasks", out var tv) && tv is TasksView tasks)
                await tasks.OpenTaskByIdAsync(taskId);
        }

        private void UserMenu_Click(object? sender, RoutedEventArgs e)
        {
            UserPopup.IsOpen = !UserPopup.IsOpen;
        }

        private async void Logout_Click(object? sender, RoutedEventArgs e)
        {
            UserPopup.IsOpen = false;
            MorePopup.IsOpen = false;
            var r = ModernMessageBox.Show("Voulez-vous vraiment vous déconnecter ?",
                                   "WelnoVo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Anything but Yes leaves the session untouched; otherwise logout, local session
            // clearing and restart run in that order.
            if (r != MessageBoxResult.Yes) return;
            await App.Api.LogoutAsync();
            SessionStore.ClearSession();
            App.RestartToLogin();
        }
    }

    /// <summary>Membre de l'équipe sur la topbar, avec son statut.</summary>
    public sealed partial class TeamMember : ObservableObject
    {
        public string Id { get; init; } = "";
        public string DisplayName { get; init; } = "";

        /// <summary>
        /// The generated Status property also raises change notifications for StatusLabel and
        /// StatusBrush, so bindings to both refresh when the status changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLabel), nameof(StatusBrush))]
        private string _status = "offline"; // online | away | offline

        /// <summary>
        /// Any value other than "online" or "away", including unexpected ones, reads as "hors
        /// ligne".
        /// </summary>
        public string StatusLabel => Status switch
        {
            "online" => "connecté",
            "away" => "absent",
            _ => "hors ligne",
        };

        /// <summary>
        /// Uses the application's theme brushes, falling back to fixed colours when a resource is
        /// missing; looked up again on every read.
        /// </summary>
        public System.Windows.Media.Brush StatusBrush => Status switch
        {
            "online" => (System.Windows.Media.Brush?)Application.Current.TryFindResource("SuccessBrush") ?? System.Windows.Media.Brushes.Green,
            "away" => (System.Windows.Media.Brush?)Application.Current.TryFindResource("WarningBrush") ?? System.Windows.Media.Brushes.Orange,
            _ => (System.Windows.Media.Brush?)Application.Current.TryFindResource("TextSecondaryBrush") ?? System.Windows.Media.Brushes.Gray,
        };
    }
}
