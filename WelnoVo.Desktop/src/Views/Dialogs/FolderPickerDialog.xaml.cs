using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WelnoVo.Desktop.ViewModels;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>
/// Arborescence de dossiers (les profondeurs déjà chargées, comme l'arbre latéral), avec l'option
/// « Racine » ; OK renvoie l'id du dossier choisi.
/// </summary>
public partial class FolderPickerDialog : Window
{
    /// <summary><c>null</c> = la racine du drive.</summary>
    public string SelectedFolderId { get; private set; }

    /// <summary>
    /// Starts true so OK before any click is accepted and returns the root (null id).
    /// </summary>
    private bool _rootSelected = true;

    public FolderPickerDialog(string title, IEnumerable<FolderTreeItem> tree, string excludeFolderId = null)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = title;

        // The root node carries Id "" so it can be told apart from real folders, whose ids are
        // passed through as given.
        var root = new FolderTreeItem { Id = "", Name = "Racine" };
        foreach (var item in tree)
        {
            // Skipping the excluded folder drops its whole subtree, so a folder cannot be moved
            // into itself or a descendant.
            if (item.Id == excludeFolderId) continue;
            root.Children.Add(Clone(item, excludeFolderId));
        }
        TreeControl.ItemsSource = new[] { root };
    }

    /// <summary>
    /// Copies the tree so the picker never adds to or changes the caller's items; only already
    /// loaded children are copied.
    /// </summary>
    private static FolderTreeItem Clone(FolderTreeItem source, string exclude)
    {
        var copy = new FolderTreeItem { Id = source.Id, Name = source.Name };
        foreach (var child in source.Children)
        {
            if (child.Id == exclude) continue;   // interdire de déplacer un dossier dans lui-même
            copy.Children.Add(Clone(child, exclude));
        }
        return copy;
    }

    private void TreeControl_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is FolderTreeItem item)
        {
            _rootSelected = item.Id == "";
            // The root maps to null, the value callers read as the drive root.
            SelectedFolderId = item.Id == "" ? null : item.Id;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // "" = racine (SelectedFolderId reste null) ; null = aucune sélection.
        if (SelectedFolderId is null && !_rootSelected) return;
        // Reached when a real folder or the root was selected.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
