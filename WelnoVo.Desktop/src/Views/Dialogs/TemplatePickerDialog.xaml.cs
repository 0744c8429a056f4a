/*
 * Lets the user pick a built-in template or a file from a server folder named "Modèles", then name
 * the new document. Each pick stores a TemplateChoice in Result. Built-in content is built on the
 * spot, while a server template keeps only its file id. The suggested name fills the name box
 * until the user types their own. Server templates load after the window appears; if loading
 * fails, only the built-ins remain. The search box filters both lists, and OK validates the name
 * before closing.
 */
using System.IO;
using System.Windows;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;
using WelnoVo.Desktop.Services;
using WelnoVo.Desktop.ViewModels;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// In every call made by this dialog, exactly one of BuiltInBytes and SourceFileId is set: built-in
/// cards pass a builder and no id, custom cards a file id and no builder.
/// </summary>
public sealed record TemplateChoice(string DisplayName, string SuggestedName, string Extension, byte[]? BuiltInBytes, string? SourceFileId);

public sealed class BuiltInCard
{
    public required BuiltInTemplate Template { get; init; }
    public string DisplayName => Template.DisplayName;
    public string Description => Template.Description;
    public string Extension => Template.Extension.ToUpperInvariant();
    /// <summary>
    /// "x." is a placeholder file name, so the icon is looked up by the template's extension alone.
    /// </summary>
    public string IconSource => FileSystemItem.FileIconImage("x." + Template.Extension);
}

public sealed class CustomCard
{
    public required FileDto Dto { get; init; }
    public string Name => Dto.Name;
    public string SizeLabel => Format.Size(Dto.Size);

    /// <summary>
    /// The glyph depends on the lowercased extension; any extension not listed gets the last,
    /// default glyph.
    /// </summary>
    public string Icon => Path.GetExtension(Dto.Name).TrimStart('.').ToLowerInvariant() switch
    {
        "docx" or "doc" or "odt" => "\uE8A5",
        "xlsx" or "ods" or "xls" or "csv" => "\uE9D5",
        "pdf" => "\uE8A5",
        _ => "\uE7C3"
    };
}

/// <summary>
/// « Nouveau document » : un modèle intégré ou un modèle du dossier « Modèles », puis un nom.
/// <see cref="Result"/> porte le modèle choisi, <see cref="FileName"/> le nom complet à créer.
/// </summary>
public partial class TemplatePickerDialog : System.Windows.Window
{
    private const string TemplatesFolderName = "Modèles";
    /// <summary>
    /// The constructor reads element 0, so BuiltInTemplates.All must not be empty.
    /// </summary>
    private readonly List<BuiltInCard> _builtIn = BuiltInTemplates.All.Select(t => new BuiltInCard { Template = t }).ToList();
    private List<CustomCard> _custom = new();
    private System.Windows.Controls.Border? _selectedCard;
    /// <summary>
    /// _nameEdited stops template picks from overwriting a user-typed name; _settingName marks
    /// programmatic writes so Name_Changed does not count them.
    /// </summary>
    private bool _nameEdited, _settingName;

    public TemplateChoice? Result { get; private set; }
    /// <summary>
    /// A name box holding " Rapport " with extension "docx" gives "Rapport.docx"; with Result null
    /// it would end in a bare ".".
    /// </summary>
    public string FileName => NameBox.Text.Trim() + "." + Result?.Extension;

    public TemplatePickerDialog()
    {
        InitializeComponent();
        BuiltInList.ItemsSource = _builtIn;
        // Preselects the first built-in so Result is set from the start, though no card is
        // highlighted yet.
        Choose(_builtIn[0].Template.DisplayName, _builtIn[0].Template.SuggestedName, _builtIn[0].Template.Extension,
            _builtIn[0].Template.Build, null);
        // Les modèles personnalisés arrivent après l'affichage : les intégrés sont utilisables tout de suite.
        Loaded += async (_, _) => await LoadCustomAsync();
    }

    private async Task LoadCustomAsync()
    {
        try
        {
            var folders = await App.Api.GetFolderTreeAsync();
            // Only the first folder in the returned list whose name matches, ignoring case, is
            // used.
            var modeles = folders.FirstOrDefault(f => string.Equals(f.Name, TemplatesFolderName, StringComparison.OrdinalIgnoreCase));
            if (modeles is not null)
                _custom = (await App.Api.GetFilesAsync(modeles.Id)).Select(f => new CustomCard { Dto = f }).ToList();
        }
        catch { /* seuls les modèles intégrés restent proposés */ }
        // Runs even after a failure or a missing folder, so the empty-state text appears.
        ApplySearch();
    }

    private void ApplySearch()
    {
        var q = SearchBox.Text.Trim();
        // Case-insensitive substring match in the current culture; an empty query matches
        // everything.
        bool Match(params string[] texts) => q.Length == 0 || texts.Any(t => t.Contains(q, StringComparison.CurrentCultureIgnoreCase));
        BuiltInList.ItemsSource = _builtIn.Where(c => Match(c.DisplayName, c.Description)).ToList();
        var custom = _custom.Where(c => Match(c.Name)).ToList();
        CustomList.ItemsSource = custom;
        // The empty text shows only when no custom templates exist at all. The header hides only
        // when some exist but none match: with 3 templates and an unmatched query, both are
        // collapsed.
        CustomEmpty.Visibility = _custom.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CustomHeader.Visibility = _custom.Count == 0 || custom.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplySearch();

    private void Name_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The XAML's "nouveau" raises this during InitializeComponent, before Loaded: not a name the user typed.
        if (!_settingName && IsLoaded) _nameEdited = true;
        // Any edit to the name clears a previous validation error.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Retient le modèle ; le nom proposé remplace le nom tant que l'utilisateur ne l'a pas saisi.</summary>
    private void Choose(string displayName, string suggestedName, string extension, Func<byte[]>? build, string? sourceFileId)
    {
        // Built-in bytes are produced on every pick, not when OK is pressed.
        Result = new TemplateChoice(displayName, suggestedName, extension, build?.Invoke(), sourceFileId);
        // The extension box offers only the chosen template's extension.
        ExtensionBox.ItemsSource = new[] { "." + extension };
        ExtensionBox.SelectedIndex = 0;
        if (_nameEdited) return;
        _settingName = true;
        NameBox.Text = suggestedName;
        _settingName = false;
    }

    private void Highlight(object sender)
    {
        // The previous card's border goes back to a resource reference rather than a fixed brush,
        // so theme changes still reach it.
        if (_selectedCard != null) _selectedCard.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "StrokeBrush");
        _selectedCard = sender as System.Windows.Controls.Border;
        _selectedCard?.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "AccentBrush");
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Card_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each card element's Tag holds its card object; other senders are ignored.
        if ((sender as FrameworkElement)?.Tag is not BuiltInCard card) return;
        Highlight(sender);
        Choose(card.DisplayName, card.Template.SuggestedName, card.Template.Extension, card.Template.Build, null);
    }

    private void CustomCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CustomCard card) return;
        Highlight(sender);
        // "Rapport.docx" gives suggested name "Rapport" and extension "docx"; a file without an
        // extension gives an empty extension.
        Choose(card.Name, Path.GetFileNameWithoutExtension(card.Name), Path.GetExtension(card.Name).TrimStart('.'), null, card.Dto.Id);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Checks run in order, and only the first failing message is shown in the inline error
        // text.
        string? error = Result is null ? "Choisissez un modèle."
            : name.Length == 0 ? "Donnez un nom au document."
            : name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? "Le nom contient des caractères non autorisés."
            : null;
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
