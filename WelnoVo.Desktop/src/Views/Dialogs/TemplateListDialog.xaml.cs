/*
 * Shows custom template files sorted by name (current culture, case-insensitive) and preselects
 * the first one. The dialog closes with true only while a template is selected. The caller reads
 * SelectedTemplate afterwards.
 */
using System.Windows;
using System.Windows.Input;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Sélecteur de modèle personnalisé trié par ordre alphabétique.
/// </summary>
public partial class TemplateListDialog : Window
{
    /// <summary>
    /// Reads the list's live selection rather than a stored copy. It is null when the list is empty
    /// or nothing is selected.
    /// </summary>
    public FileDto? SelectedTemplate => TemplatesList.SelectedItem as FileDto;

    public TemplateListDialog(IEnumerable<FileDto> templates)
    {
        InitializeComponent();
        TemplatesList.ItemsSource = templates.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (TemplatesList.Items.Count > 0)
            TemplatesList.SelectedIndex = 0;
    }

    private void TemplatesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with nothing selected leaves the dialog open.
        if (SelectedTemplate is not null) DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTemplate is not null) DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
