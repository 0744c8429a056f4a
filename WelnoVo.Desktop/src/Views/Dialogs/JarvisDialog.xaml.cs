/*
 * Shows a modal dialog that sends a writing request to Jarvis through `App.Api` and shows the text
 * it returns. The checked mode radio button's Tag goes into `_mode`, which decides which input
 * boxes are shown and whether the request carries the start text or the reply context. `RunAsync`
 * makes one job id per run and sends it with the write request. At the same time `PollAsync` reads
 * partial text for that same id until the request ends and cancels it. The final text in `_out`
 * can then be applied as `Result`, copied, or loaded back as the start text for another rewrite,
 * and `Ask` wraps the whole exchange.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs;

/// Comment donner un ordre à Jarvis : liberté totale sur l'intention (corriger, reformuler, raccourcir, rédiger d'après les notes,
/// répondre) — à la demande, jamais sur frappe. Modal, réglé comme WelnoVo. Résultat = texte produit par Jarvis (<see cref="Result"/>).
public partial class JarvisDialog : Window
{
    /// <summary>
    /// Used only in reply mode, and when it is empty the reply option stays hidden.
    /// </summary>
    private readonly string _context;
    private readonly string? _applyLabel;
    /// <summary>
    /// Holds the Tag of the checked mode radio button: "write", "reply", "rewrite", "fix" or
    /// "shorten".
    /// </summary>
    private string _mode = "write";
    /// <summary>
    /// Emptied when a run starts and filled only when a request succeeds, so Apply, Copy and Retry
    /// work on the last finished output.
    /// </summary>
    private string _out = "";
    /// <summary>
    /// Stops a second run from starting, whether by button or Ctrl+Enter, while a request is still
    /// pending.
    /// </summary>
    private bool _busy;

    /// Le texte produit par Jarvis quand l'utilisateur choisit « Utiliser ».
    public string? Result { get; private set; }

    public JarvisDialog(string? mode = null, string? text = null, string? context = null, string? title = null,
        string? applyLabel = null, bool allowReply = false)
    {
        InitializeComponent();
        _context = context ?? "";
        _applyLabel = applyLabel;
        if (title != null) { Title = title; TitleText.Text = title; }
        if (applyLabel != null) ApplyButton.Content = applyLabel;
        TextBox.Text = text ?? "";
        // This must be set before the switch below, whose reply case reads it. If no mode is
        // given, blank text picks write and other text picks rewrite. A reply request with no
        // context, or any unknown mode, falls back to write; for example, mode "reply" with an
        // empty context checks the write button.
        ModeReply.Visibility = allowReply && _context.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ((mode ?? (string.IsNullOrWhiteSpace(text) ? "write" : "rewrite")) switch
        {
            "rewrite" => ModeRewrite,
            "shorten" => ModeShorten,
            "fix" => ModeFix,
            "reply" when ModeReply.Visibility == Visibility.Visible => ModeReply,
            _ => ModeWrite,
        }).IsChecked = true;
        // Runs after the checked radio has already set the box visibilities. Write, reply and
        // rewrite focus the instruction box; fix and shorten focus the text box.
        Loaded += (_, _) => (InstructionBox.Visibility == Visibility.Visible ? InstructionBox : TextBox).Focus();
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string mode }) return;
        _mode = mode;
        if (InstructionBox == null) return; // InitializeComponent peut déclencher l'événement avant que InstructionBox n'existe
        // Only fix and shorten hide the instruction, because they need nothing beyond the text.
        var instructionUsed = _mode is "write" or "reply" or "rewrite";
        InstructionLabel.Visibility = InstructionBox.Visibility = instructionUsed ? Visibility.Visible : Visibility.Collapsed;
        InstructionLabel.Text = _mode switch
        {
            "reply" => "Ce que vous voulez répondre, en deux mots (facultatif)",
            "write" => "Consigne : à qui, quoi, quel ton, quelle longueur…",
            _ => "Précision (facultatif) : ton, longueur, destinataire…",
        };
        // Reply hides the start text because the request then sends the context in its place.
        var textUsed = _mode != "reply";
        TextLabel.Visibility = TextBox.Visibility = textUsed ? Visibility.Visible : Visibility.Collapsed;
        TextLabel.Text = _mode == "write" ? "Matière de départ (facultatif) : notes, brouillon, points à dire…" : "Texte de départ";
        ReplyHint.Visibility = _mode == "reply" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        // The task is discarded because `RunAsync` catches request errors itself. Escape closes
        // without setting DialogResult, so `Ask` returns null.
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            _ = RunAsync();
        }
        else if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private async void Run_Click(object sender, RoutedEventArgs e) => await RunAsync();

    private async Task RunAsync()
    {
        if (_busy) return;
        var instruction = InstructionBox.Text.Trim();
        var text = TextBox.Text;
        // Reply may run with every box empty. Fix and shorten need start text. Write and rewrite
        // need either an instruction or start text; if both are blank, focus moves to the
        // instruction and nothing is sent.
        if (_mode != "reply")
        {
            if (_mode is "fix" or "shorten" && string.IsNullOrWhiteSpace(text)) { TextBox.Focus(); return; }
            if (string.IsNullOrWhiteSpace(instruction) && string.IsNullOrWhiteSpace(text)) { InstructionBox.Focus(); return; }
        }
        _busy = true;
        _out = "";
        RunButton.IsEnabled = false;
        RunButton.Content = "En cours…";
        ApplyButton.Visibility = RetryButton.Visibility = CopyButton.Visibility = Visibility.Collapsed;
        OutBorder.Visibility = Visibility.Visible;
        OutText.Text = "Jarvis rédige…";
        // The same id goes to the write request and to the poller, so the poller reads this run's
        // progress. It is "win-" followed by the first 12 of the GUID's 32 hex digits.
        var jobId = "win-" + Guid.NewGuid().ToString("N")[..12];
        using var cts = new CancellationTokenSource();
        // Started before the write request is awaited so that partial text appears while the
        // request is pending. It is awaited only in finally.
        var poll = PollAsync(jobId, cts.Token);
        try
        {
            var req = new JarvisWriteRequest(
                jobId,
                Mode: _mode,
                Instruction: instruction,
                Text: _mode == "reply" ? "" : text,
                Context: _mode == "reply" ? _context : "");
            var r = await App.Api.JarvisWriteAsync(req);
            _out = r.Text;
            OutText.Text = _out;
            ApplyButton.Visibility = RetryButton.Visibility = CopyButton.Visibility = Visibility.Visible;
            ApplyButton.Focus();
        }
        catch (Exception ex)
        {
            // An ApiException shows its own message; any other error shows a generic one. The
            // action buttons stay hidden.
            OutText.Text = "Erreur : " + (ex is ApiException a ? a.Message : "Jarvis est indisponible.");
        }
        finally
        {
            // The poller is stopped and awaited before `_busy` clears, so the next run cannot
            // overlap an old poller. The token source is disposed only after that.
            cts.Cancel();
            try { await poll; } catch { /* annulation attendue */ }
            _busy = false;
            RunButton.IsEnabled = true;
            RunButton.Content = "Lancer Jarvis";
        }
    }

    // Affichage en direct du résultat partiel, relu toutes les 600 ms jusqu'à la fin du travail.
    private async Task PollAsync(string jobId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(600, ct); } catch { break; }
            try
            {
                var d = await App.Api.JarvisJobAsync(jobId, ct);
                // With no answer yet, the loop waits another 600 ms and asks again.
                if (d == null) continue;
                // An empty partial text leaves the current display, such as the "rédige…"
                // placeholder, in place.
                if (!string.IsNullOrEmpty(d.Text))
                {
                    OutText.Text = d.Text;
                }
                // A job reported as done ends polling, even while the write request itself is
                // still being awaited.
                if (d.Done) break;
            }
            catch (OperationCanceledException) { break; }
            catch { /* erreur passagère → on retente */ }
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to true is what makes `Ask` return `Result`.
        Result = _out;
        DialogResult = true;
        Close();
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Loads the last output as the new start text and switches to rewrite. Checking that
        // button runs `Mode_Checked`, which shows the instruction box that then gets focus.
        TextBox.Text = _out;
        OutBorder.Visibility = Visibility.Collapsed;
        ApplyButton.Visibility = RetryButton.Visibility = CopyButton.Visibility = Visibility.Collapsed;
        ModeRewrite.IsChecked = true;
        InstructionBox.Focus();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_out)) Clipboard.SetText(_out);
    }

    /// Lance le dialogue. Retourne le texte à substituer, ou null si annulé.
    public static string? Ask(Window? owner, string? mode = null, string? text = null, string? context = null,
        string? title = null, string? applyLabel = null, bool allowReply = false)
    {
        // `Result` is read only when ShowDialog returns true, and only `Apply_Click` sets that.
        var dlg = new JarvisDialog(mode, text, context, title, applyLabel, allowReply) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }
}
