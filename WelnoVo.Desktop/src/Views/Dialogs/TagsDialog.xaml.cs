/*
 * Lets the user choose which tags apply to a file, and create or delete tags on the server. The
 * constructor builds one checkable row per known tag, sorted by name, and checks those the file
 * already has. Create and delete go through App.Api and then change the same bound collection, so
 * the list updates in place. The caller reads SelectedTagIds after closing, and OK and Cancel only
 * set DialogResult.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

public sealed partial class TagRowVM : ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "#64748b";
    [ObservableProperty] private bool _isChecked;

    public Brush Brush => TagsDialog.BrushFrom(Color);
}

public sealed class ColorChoice
{
    public string Hex { get; init; } = "";
    public Brush Brush => TagsDialog.BrushFrom(Hex);
}

public partial class TagsDialog : Window
{
    /// <summary>
    /// These are the colors offered for new tags, and the first one is the default.
    /// </summary>
    private static readonly string[] Palette =
        ["#ef4444", "#f97316", "#ca8a04", "#22c55e", "#0ea5e9", "#6366f1", "#a855f7", "#64748b"];

    /// <summary>
    /// This observable collection is bound to TagsList, so adding or removing rows updates the list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<TagRowVM> _rows = new();

    /// <summary>Étiquettes cochées (valeur sûre après un clic sur Valider).</summary>
    public List<string> SelectedTagIds =>
        _rows.Where(r => r.IsChecked).Select(r => r.Id).ToList();

    public TagsDialog(string fileName, IEnumerable<TagDto> allTags, IEnumerable<string> currentTagIds)
    {
        InitializeComponent();
        PromptText.Text = $"Étiquettes de « {fileName} »";

        // A set gives fast membership checks, and duplicate current ids do no harm.
        var current = new HashSet<string>(currentTagIds);
        foreach (var t in allTags.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
            _rows.Add(new TagRowVM { Id = t.Id, Name = t.Name, Color = t.Color, IsChecked = current.Contains(t.Id) });
        TagsList.ItemsSource = _rows;

        ColorList.ItemsSource = Palette.Select(h => new ColorChoice { Hex = h }).ToList();
        ColorList.SelectedIndex = 0;
    }

    /// <summary>
    /// This is shared by the row and color types. Text that cannot be parsed, such as "#zzz",
    /// yields gray instead of throwing.
    /// </summary>
    internal static Brush BrushFrom(string hex)
    {
        try
        {
            return (Brush)new BrushConverter().ConvertFromString(hex)!;
        }
        catch
        {
            return Brushes.Gray;
        }
    }

    private void NewTagName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Pressing Enter in the name box runs the same creation path as the button.
        if (e.Key == System.Windows.Input.Key.Enter) Create_Click(sender, e);
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = NewTagName.Text.Trim();
        // Empty or whitespace-only names are ignored without any message.
        if (name.Length == 0) return;
        var color = (ColorList.SelectedItem as ColorChoice)?.Hex ?? Palette[0];
        try
        {
            var tag = await App.Api.CreateTagAsync(name, color);
            // If the returned id already has a row, that row is checked instead of being added a
            // second time.
            var existing = _rows.FirstOrDefault(r => r.Id == tag.Id);
            if (existing == null)
                _rows.Add(new TagRowVM { Id = tag.Id, Name = tag.Name, Color = tag.Color, IsChecked = true });
            else
                existing.IsChecked = true; // déjà présente : on la coche
            NewTagName.Text = "";
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show(this, ex.Message, "Étiquettes", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void DeleteTag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not TagRowVM row) return;
        if (ModernMessageBox.Show(this, $"Supprimer l'étiquette « {row.Name} » ? Elle sera retirée de tous les fichiers.",
                "Étiquettes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await App.Api.DeleteTagAsync(row.Id);
            // The row is removed only after the server delete succeeds. On failure it stays and
            // the error is shown.
            _rows.Remove(row);
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show(this, ex.Message, "Étiquettes", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Setting DialogResult closes the dialog, and true tells the caller to read SelectedTagIds.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
