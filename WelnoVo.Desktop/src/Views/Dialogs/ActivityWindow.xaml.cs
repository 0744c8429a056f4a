/*
 * Shows a change log, either global or for one entity, by fetching entries from the API when the
 * window loads and wrapping each in ActivityRow for binding. The refresh button runs the same load
 * again, with a loading bar during the call and a warning box on failure.
 */
using System.Collections.Generic;
using System.Windows;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

/// <summary>Ligne d'activité formatée pour l'affichage.</summary>
public sealed class ActivityRow
{
    public required ActivityEntryDto Dto { get; init; }
    /// <summary>
    /// Entries with no user name are shown as "Quelqu'un".
    /// </summary>
    public string UserLabel => Dto.UserName ?? "Quelqu'un";
    public string ActionLabel => Dto.Label;
    /// <summary>
    /// A null or empty name gives an empty string, so the list shows no empty quotes.
    /// </summary>
    public string EntityLabel => Dto.EntityName is { Length: > 0 } n ? $"« {n} »" : "";
    public string DateLabel => Format.Date(Dto.CreatedAt);
}

/// <summary>Journal de modifications : global, ou filtré sur un élément.</summary>
public partial class ActivityWindow : Window
{
    private readonly string? _entityType;
    private readonly string? _entityId;

    public ActivityWindow(string? entityType = null, string? entityId = null, string? entityName = null)
    {
        InitializeComponent();
        _entityType = entityType;
        _entityId = entityId;
        HeaderText.Text = entityName is null ? "Journal d'activité" : $"Activité de « {entityName} »";
        // The fetch waits for Loaded, so it starts only once the window is shown; null type and id
        // ask for the global log.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        LoadingBar.Visibility = Visibility.Visible;
        try
        {
            var entries = await App.Api.GetActivityAsync(_entityType, _entityId);
            List.ItemsSource = entries.Select(e => new ActivityRow { Dto = e }).ToList();
            EmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Only ApiException messages reach the user; any other error gets a generic text.
            ModernMessageBox.Show(this, ex is WelnoVo.Client.Core.ApiException ? ex.Message : "Chargement impossible.", "Journal d'activité", icon: MessageBoxImage.Warning);
        }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
}
