/*
 * Lets the user pick a document template, either a built-in one or a file from the server folder
 * named "Modèles" (matched case-insensitively), and returns the choice through Result when the
 * dialog closes with true. Built-in cards are filled at once, while custom cards load
 * asynchronously after the window is shown. Any failure during that load leaves only the
 * built-ins. The two lists are kept mutually exclusive so Ok_Click can read whichever one holds a
 * selection.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WelnoVo.Desktop.Services;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Galerie de modèles : modèles intégrés et modèles personnalisés du dossier « Modèles ».</summary>
public partial class TemplateGalleryDialog : Window
{
    private const string TemplatesFolderName = "Modèles";

    /// <summary>
    /// Null until OK or a double-click sets it. A built-in choice carries built content and no file
    /// id, while a custom choice carries the file id and no content.
    /// </summary>
    public TemplateChoice? Result { get; private set; }

    public TemplateGalleryDialog()
    {
        InitializeComponent();
        BuiltInList.ItemsSource = BuiltInTemplates.All.Select(t => new BuiltInCard { Template = t }).ToList();
        BuiltInList.SelectedIndex = 0;
        // Custom templates are fetched only once the window has loaded, so opening the dialog does
        // not wait on the API.
        Loaded += async (_, _) => await LoadCustomAsync();
    }

    private async Task LoadCustomAsync()
    {
        try
        {
            var folders = await App.Api.GetFolderTreeAsync();
            // Only the first folder in the returned sequence with a matching name is used.
            var modeles = folders.FirstOrDefault(f => string.Equals(f.Name, TemplatesFolderName, StringComparison.OrdinalIgnoreCase));
            if (modeles is null) return;
            var files = await App.Api.GetFilesAsync(modeles.Id);
            // An empty or missing folder also leaves CustomHeader hidden.
            if (files.Count == 0) return;
            CustomList.ItemsSource = files.Select(f => new CustomCard { Dto = f }).ToList();
            CustomHeader.Visibility = Visibility.Visible;
        }
        catch { /* en cas d'échec, on n'affiche que les modèles intégrés */ }
    }

    private void BuiltInList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the other list raises its SelectionChanged with no selected item, which that
        // handler ignores, so the two handlers do not loop.
        if (BuiltInList.SelectedItem is not null) CustomList.SelectedItem = null;
    }

    private void CustomList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomList.SelectedItem is not null) BuiltInList.SelectedItem = null;
    }

    private void List_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (BuiltInList.SelectedItem is BuiltInCard bc)
            Result = new TemplateChoice(bc.Template.DisplayName, bc.Template.SuggestedName, bc.Template.Extension, bc.Template.Build(), null);
        else if (CustomList.SelectedItem is CustomCard cc)
            Result = new TemplateChoice(cc.Dto.Name, Path.GetFileNameWithoutExtension(cc.Dto.Name),
                Path.GetExtension(cc.Dto.Name).TrimStart('.'), null, cc.Dto.Id);
        else return;

        // Reached only when one list has a selection. Setting DialogResult closes the modal
        // dialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
