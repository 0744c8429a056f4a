using System.Windows;
using Velopack;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Services;
using WelnoVo.Desktop.Views;

namespace WelnoVo.Desktop;

/// <summary>
/// Point d'entrée : client API, client temps réel et réglages partagés par toutes les fenêtres.
/// </summary>
public partial class App : Application
{
    public static ApiClient Api { get; } = new();

    /// <summary>Remplacé à chaque retour à la connexion, l'ancien étant arrêté.</summary>
    public static RealtimeClient Realtime { get; private set; } = new();

    public static AppSettings Settings { get; private set; } = new();

    /// <summary>Journal des échanges de l'éditeur pour les essais ; null en usage normal.</summary>
    public static string? EditorTestLogPath { get; set; }

    private static string _sessionServerUrl = "";
    private static bool _sessionWired;

    [STAThread]
    public static void Main()
    {
        // Velopack doit passer en premier : il traite les arguments d'installation et de mise à
        // jour, puis rend la main.
        VelopackApp.Build().OnFirstRun(_ => UpdateService.PendingFirstRun = true).Run();
        Settings = SessionStore.LoadSettings();
        var app = new App();
        app.InitializeComponent();
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(Settings.Theme == "sombre"
                ? "/WelnoVo;component/src/Themes/Dark.xaml"
                : "/WelnoVo;component/src/Themes/Light.xaml", UriKind.Relative),
        });
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Session enregistrée : le rafraîchissement la valide et renseigne l'utilisateur courant.
        var session = SessionStore.LoadSession();
        if (session is not null)
        {
            Api.Configure(session.ServerUrl);
            Api.RestoreSession(session.RefreshToken);
            WireSessionPersistence(session.ServerUrl);
            try
            {
                await Api.RefreshAsync();
                ShowMain();
                return;
            }
            catch
            {
                // Session refusée ou serveur injoignable : retour à la connexion.
            }
        }
        // Sans effet si une session refusée y a déjà ramené.
        RestartToLogin();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        WindowsToasts.Dispose();
        // Hors du thread UI : les appels du client ne reviennent pas sur le Dispatcher.
        var realtime = Realtime;
        Task.Run(() => realtime.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(3));
        base.OnExit(e);
    }

    public static async Task<bool> JarvisEnabledAsync()
    {
        try { return (await Api.JarvisStatusAsync())?.Enabled == true; }
        catch { return false; }
    }

    public static void ShowMain()
    {
        var main = new MainWindow();
        Current.MainWindow = main;
        main.Show();
        // La fenêtre a maintenant un handle : les clics injectés sur sa barre de titre sont filtrés.
        InjectedCaptionGuard.Attach(main);
    }

    /// <summary>
    /// Revient à une fenêtre de connexion neuve : elle devient la fenêtre principale avant la
    /// fermeture des autres, ce qui empêche MainWindow d'arrêter l'application.
    /// </summary>
    public static void RestartToLogin()
    {
        if (Current.MainWindow is LoginWindow { IsVisible: true }) return;
        var realtime = Realtime;
        Realtime = new RealtimeClient();
        _ = Task.Run(() => realtime.DisposeAsync().AsTask());
        var login = new LoginWindow();
        Current.MainWindow = login;
        login.Show();
        foreach (var window in Current.Windows.OfType<Window>().Where(w => w != login).ToList())
            window.Close();
    }

    /// <summary>
    /// Enregistre le jeton de rafraîchissement à chaque rotation, et ramène à la connexion quand
    /// le serveur refuse la session. Abonné une seule fois au client.
    /// </summary>
    public static void WireSessionPersistence(string serverUrl)
    {
        _sessionServerUrl = serverUrl;
        if (_sessionWired) return;
        _sessionWired = true;
        Api.TokensRefreshed += tokens => SessionStore.SaveSession(
            new StoredSession(_sessionServerUrl, Api.CurrentUser?.Username ?? "", tokens.RefreshToken));
        Api.SessionExpired += () =>
        {
            SessionStore.ClearSession();
            Current.Dispatcher.BeginInvoke(RestartToLogin);
        };
    }
}
