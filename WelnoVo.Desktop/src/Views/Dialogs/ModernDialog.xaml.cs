using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelnoVo.Desktop.Views.Dialogs;

public partial class ModernDialog : Window
{
    /// <summary>
    /// Stays None if the window is closed without a button or Escape, for example from the title
    /// bar.
    /// </summary>
    private MessageBoxResult _result = MessageBoxResult.None;

    public ModernDialog(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        InitializeComponent();
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "WelnoVo" : title;
        MessageText.Text = message;
        ConfigureIcon(icon);
        BuildButtons(buttons);
    }

    /// <summary>
    /// Any image not listed, including None, gets the Information glyph and accent color. The color
    /// is a resource reference, so it follows the brush if the resource changes.
    /// </summary>
    private void ConfigureIcon(MessageBoxImage icon)
    {
        (string Glyph, string ColorKey) visual = icon switch
        {
            MessageBoxImage.Warning => ("\uE7BA", "WarningBrush"),
            MessageBoxImage.Error => ("\uEA39", "DangerBrush"),
            MessageBoxImage.Question => ("\uE9CE", "AccentBrush"),
            MessageBoxImage.Information => ("\uE946", "AccentBrush"),
            _ => ("\uE946", "AccentBrush")
        };
        IconGlyph.Text = visual.Glyph;
        IconGlyph.SetResourceReference(Control.ForegroundProperty, visual.ColorKey);
    }

    private void BuildButtons(MessageBoxButton buttons)
    {
        // Buttons are added in order into the row, so the primary, default button ends up last.
        // The first button added carries IsCancel. Any other value adds no buttons.
        switch (buttons)
        {
            case MessageBoxButton.OK:
                AddButton("OK", MessageBoxResult.OK, true, true, true);
                break;
            case MessageBoxButton.OKCancel:
                AddButton("Annuler", MessageBoxResult.Cancel, false, false, true);
                AddButton("OK", MessageBoxResult.OK, true, true, false);
                break;
            case MessageBoxButton.YesNo:
                AddButton("Non", MessageBoxResult.No, false, false, true);
                AddButton("Oui", MessageBoxResult.Yes, true, true, false);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton("Annuler", MessageBoxResult.Cancel, false, false, true);
                AddButton("Non", MessageBoxResult.No, false, false, false);
                AddButton("Oui", MessageBoxResult.Yes, true, true, false);
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult result, bool primary, bool isDefault, bool isCancel)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource(primary ? "PrimaryButton" : "GhostButton"),
            MinWidth = 88,
            Margin = new Thickness(6, 0, 0, 0),
            IsDefault = isDefault,
            IsCancel = isCancel
        };
        button.Click += (_, _) =>
        {
            _result = result;
            // DialogResult only closes the modal window; the caller reads the answer from
            // `_result`.
            DialogResult = true;
        };
        ButtonRow.Children.Add(button);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape records Cancel even in OK or Yes/No dialogs that have no Cancel button.
            _result = MessageBoxResult.Cancel;
            DialogResult = true;
        }
    }

    public MessageBoxResult ShowDialogResult()
    {
        ShowDialog();
        return _result;
    }
}

public static class ModernMessageBox
{
    public static MessageBoxResult Show(string message)
    {
        return Show(null, message, "WelnoVo", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        return Show(null, message, title, buttons, icon);
    }

    public static MessageBoxResult Show(Window? owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        var dialog = new ModernDialog(message, title, buttons, icon);
        // Without an explicit owner, the app's active window is used, or none if there is no
        // current Application.
        var effectiveOwner = owner ?? System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // An owner that is not yet loaded, or is the dialog itself, is skipped, and the dialog
        // centers on the screen instead.
        if (effectiveOwner != null && effectiveOwner != dialog && effectiveOwner.IsLoaded)
        {
            dialog.Owner = effectiveOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return dialog.ShowDialogResult();
    }
}
