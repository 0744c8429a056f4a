/*
 * Lets the user pick a GIF from a search grid and passes it to the caller through SelectedGif.
 * SearchAsync queries App.Api with the search text when the window loads, after 400 ms without
 * typing, or at once on Enter. A request counter lets only the latest call update the grid, the
 * status text and the busy indicator. Clicking a GIF button stores that row's GIF and closes the
 * window with a true result, while Escape or Cancel close it with false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Une case de la grille de GIFzy : un GIF que l'on peut joindre au message.</summary>
public sealed class GifPickRow
{
    /// <summary>
    /// Preview wraps this GIF's preview in a new attachment record on every read, so the grid can
    /// display it as an attachment.
    /// </summary>
    public required ChatGifDto Dto { get; init; }

    /// <summary>Miniature affichée dans la grille.</summary>
    public ChatAttachmentDto Preview => new("gif", Dto.Id, "GIF", null, true, Dto.Preview);
}

/// <summary>
/// GIFzy, PC : choisir un GIF renvoie le <see cref="ChatGifDto"/> que la fenêtre parente joint au message.
/// </summary>
public partial class GifPickerDialog : Window
{
    /// <summary>Le GIF choisi, ou <c>null</c> si la fenêtre a été refermée.</summary>
    public ChatGifDto SelectedGif { get; private set; }

    private int _requestId;
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public GifPickerDialog()
    {
        InitializeComponent();
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            _ = SearchAsync(SearchBox.Text);
        };
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            // The empty query asks for GIFs before anything is typed. If none come back, the
            // status text reports it.
            _ = SearchAsync("");
        };
    }

    private async Task SearchAsync(string query)
    {
        var id = ++_requestId;
        Busy.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Collapsed;
        try
        {
            var result = await App.Api.GetChatGifsAsync(query, 30);
            // A search started during the await now owns the grid, so this reply is dropped.
            if (id != _requestId) return;

            var gifs = result.Gifs;
            // The intro text changes only when a provider name comes back; otherwise the previous
            // text stays.
            if (!string.IsNullOrWhiteSpace(result.Provider))
                IntroText.Text = $"Recherche fournie par {result.Provider}. Cliquez sur un GIF pour le joindre au message.";
            GifList.ItemsSource = gifs.Select(g => new GifPickRow { Dto = g }).ToList();

            if (gifs.Count == 0)
            {
                StatusText.Text = query.Trim().Length == 0
                    ? "Aucun GIF proposé pour l'instant."
                    : $"Aucun GIF pour « {query.Trim()} ».";
                StatusText.Visibility = Visibility.Visible;
            }
        }
        catch (ApiException ex)
        {
            if (id != _requestId) return;
            GifList.ItemsSource = null;
            // Status 503 gets a not-configured message, and other API errors show their own
            // message.
            StatusText.Text = ex.StatusCode == 503
                ? "La recherche de GIF n'est pas configurée sur ce serveur (aucune clé KLIPY ou GIPHY)."
                : ex.Message;
            StatusText.Visibility = Visibility.Visible;
        }
        catch
        {
            if (id != _requestId) return;
            GifList.ItemsSource = null;
            StatusText.Text = "Recherche impossible pour le moment.";
            StatusText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Only the latest request hides the busy indicator. An older request that ends early
            // therefore cannot hide it while a newer search is still running.
            if (id == _requestId) Busy.Visibility = Visibility.Collapsed;
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Entrée relance tout de suite ; Échap referme la fenêtre.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _debounce.Stop();
            _ = SearchAsync(SearchBox.Text);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
        }
    }

    private void Gif_Click(object sender, RoutedEventArgs e)
    {
        // Each GIF button carries its row in Tag, and a click from any other sender is ignored.
        if ((sender as Button)?.Tag is not GifPickRow row) return;
        SelectedGif = row.Dto;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
