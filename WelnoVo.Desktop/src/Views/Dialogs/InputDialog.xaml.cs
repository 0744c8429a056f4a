/*
 * Shows a modal prompt for a single line or, on request, several lines of text; Ask wraps it and
 * returns the trimmed text, or null when the dialog is cancelled or left blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelnoVo.Desktop.Views.Dialogs;

public partial class InputDialog : Window
{
    private readonly bool _multiline;
    /// <summary>
    /// Trimmed on every read, so whitespace-only input counts as empty everywhere below.
    /// </summary>
    public string Value => ValueBox.Text.Trim();

    public InputDialog(string title, string prompt, string initialValue = "", string okLabel = "Valider", bool multiline = false)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = initialValue;
        OkButton.Content = okLabel;
        _multiline = multiline;
        if (multiline)
        {
            // Champ multi-lignes : Entrée = nouvelle ligne, Ctrl+Entrée = valider.
            ValueBox.AcceptsReturn = true;
            ValueBox.TextWrapping = TextWrapping.Wrap;
            ValueBox.Height = 120;
            ValueBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        // Selecting everything lets typing replace the initial value at once.
        Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    public static string? Ask(Window owner, string title, string prompt, string initialValue = "", bool multiline = false)
    {
        // okLabel is not passed, so dialogs opened through Ask keep the default button label.
        var dlg = new InputDialog(title, prompt, initialValue, multiline: multiline) { Owner = owner };
        return dlg.ShowDialog() == true && dlg.Value.Length > 0 ? dlg.Value : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An empty value keeps the dialog open instead of confirming.
        if (Value.Length == 0) return;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ValueBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter on an empty value does nothing, whatever the mode.
        if (e.Key == Key.Enter && Value.Length > 0)
        {
            // Multi-lignes : Entrée ajoute une ligne, seul Ctrl+Entrée valide. Sinon, Entrée valide.
            if (!_multiline || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                DialogResult = true;
        }
        if (e.Key == Key.Escape) DialogResult = false;
    }
}
