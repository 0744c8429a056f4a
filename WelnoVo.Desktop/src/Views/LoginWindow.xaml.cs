using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm = new();

    public LoginWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        // Pré-remplissage : dernier serveur, sinon un éventuel "default-server.txt" déposé près de l'exe,
        // sinon le serveur par défaut.
        _vm.ServerUrl = App.Settings.ServerUrl;
        // A blank saved server falls back to the text file next to the executable, then to the
        // built-in address.
        if (string.IsNullOrWhiteSpace(_vm.ServerUrl))
        {
            string defaultServerFile = Path.Combine(AppContext.BaseDirectory, "default-server.txt");
            if (File.Exists(defaultServerFile))
                _vm.ServerUrl = File.ReadAllText(defaultServerFile).Trim();
        }
        if (string.IsNullOrWhiteSpace(_vm.ServerUrl))
            _vm.ServerUrl = "https://cloud.example";

        // Seul le nom d'utilisateur de la session enregistrée est repris pour confort de ressaisie.
        var session = SessionStore.LoadSession();
        // Only the user name is restored; the password field always starts empty.
        if (session is not null) _vm.Username = session.Username;

        var version = typeof(App).Assembly.GetName().Version;
        // The version is shown as three parts, for example 2.4.1.
        VersionText.Text = version is null ? "WelnoVo" : $"WelnoVo {version.ToString(3)}";
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await TryLoginAsync();

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await TryLoginAsync();
    }

    private async Task TryLoginAsync()
    {
        // Enter in the password box and the button can both fire, so a login that is already
        // running blocks a second one.
        if (_vm.IsBusy) return; // pas de double envoi pendant une connexion en cours
        if (await _vm.LoginAsync(PasswordBox.Password))
        {
            App.ShowMain();
            // The main window is shown before this one closes.
            Close();
        }
    }
}

/// <summary>ViewModel de la fenêtre de connexion : saisie, validation, soumission.</summary>
public sealed partial class LoginViewModel : ObservableObject
{
    [ObservableProperty] private string _serverUrl = "";
    [ObservableProperty] private string _username = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;

    /// <inheritdoc cref="IsBusy"/>
    public bool IsNotBusy => !IsBusy;

    /// <returns><c>true</c> si la connexion a abouti (session ouverte).</returns>
    public async Task<bool> LoginAsync(string password)
    {
        ErrorMessage = null;
        string url = ServerUrl.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url))
        {
            ErrorMessage = "Veuillez saisir l'adresse du serveur.";
            return false;
        }
        // A URL without a scheme is assumed to use HTTPS.
        if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "https://" + url;
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(password))
        {
            ErrorMessage = "Identifiant et mot de passe requis.";
            return false;
        }

        IsBusy = true;
        try
        {
            // The API must point at the new server before the login call.
            App.Api.Configure(url);
            var response = await App.Api.LoginAsync(Username.Trim(), password);

            // Mémorisation du serveur (le mot de passe n'est jamais conservé).
            App.Settings.ServerUrl = url;
            SessionStore.SaveSettings(App.Settings);

            // Persiste la session (jeton de rafraîchissement).
            SessionStore.SaveSession(new StoredSession(url, response.User.Username,
                response.Tokens.RefreshToken));
            App.WireSessionPersistence(url);
            return true;
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        catch (Exception)
        {
            ErrorMessage = "Impossible de joindre le serveur. Vérifiez l'adresse et votre connexion.";
            return false;
        }
        finally
        {
            // Reset on every path so the form is re-enabled after errors.
            IsBusy = false;
        }
    }
}
