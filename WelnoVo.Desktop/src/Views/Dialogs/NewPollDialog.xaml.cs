/*
 * Collects a poll question, two to ten answer drafts, a multiple-choice flag and an optional
 * closing date and hour, and validates them before closing with a true result. The Question,
 * Options and ClosesAt properties read the controls on each access. New rows set FocusOnLoad so
 * that their text box takes focus once it loads, and Enter in the last row appends another row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelnoVo.Desktop.Views.Dialogs;

public sealed partial class PollOptionDraft : ObservableObject
{
    [ObservableProperty]
    private string _text = "";

    public bool FocusOnLoad { get; set; }
}

public partial class NewPollDialog : Window
{
    private readonly ObservableCollection<PollOptionDraft> _options = new();

    /// <summary>Trimmed question.</summary>
    public string Question => QuestionBox.Text.Trim();

    /// <summary>Non-empty options, trimmed, in display order.</summary>
    public List<string> Options =>
        _options.Select(o => o.Text.Trim()).Where(t => t.Length > 0).ToList();

    public bool Multiple => MultipleBox.IsChecked == true;

    /// <summary>ISO-8601 closing date with the local offset (o format for JSON), or null for an open poll.</summary>
    public string? ClosesAt
    {
        get
        {
            if (CloseDatePicker.SelectedDate is not { } date)
            {
                return null;
            }
            // The hour comes from the selected item's int Tag; with no selection, it falls back to
            // 18.
            int hour = CloseHourBox.SelectedItem is ComboBoxItem { Tag: int h } ? h : 18;
            // The DateTimeOffset constructor gives a non-UTC DateTime the local offset, so a
            // chosen day at 18 h in a UTC+2 zone gives that day at 18:00:00+02:00.
            return new DateTimeOffset(date.Date.AddHours(hour)).ToString("o");
        }
    }

    public NewPollDialog()
    {
        InitializeComponent();

        _options.Add(new PollOptionDraft());
        _options.Add(new PollOptionDraft());
        OptionsList.ItemsSource = _options;

        for (int h = 0; h < 24; h++)
        {
            CloseHourBox.Items.Add(new ComboBoxItem { Tag = h, Content = $"{h:00} h", IsSelected = h == 18 });
        }

        Loaded += (_, _) => QuestionBox.Focus();
    }

    private void AddOption_Click(object sender, RoutedEventArgs e) => AddOption();

    private void AddOption()
    {
        if (_options.Count >= 10)
        {
            return;
        }
        _options.Add(new PollOptionDraft { FocusOnLoad = true });
        // Reaching ten rows disables the button, and RemoveOption_Click turns it back on.
        AddOptionButton.IsEnabled = _options.Count < 10;
    }

    private void RemoveOption_Click(object sender, RoutedEventArgs e)
    {
        // Removal is ignored at two rows or fewer, so at least two drafts always remain.
        if (((FrameworkElement)sender).Tag is not PollOptionDraft draft || _options.Count <= 2)
        {
            return;
        }
        _options.Remove(draft);
        AddOptionButton.IsEnabled = true;
    }

    private void OptionBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box && box.Tag is PollOptionDraft draft && draft.FocusOnLoad)
        {
            // Clearing the flag stops a later Loaded event on the same row from taking focus
            // again.
            draft.FocusOnLoad = false;
            box.Focus();
        }
    }

    private void OptionBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box || box.Tag is not PollOptionDraft draft)
        {
            return;
        }
        // Enter is marked handled in every row; only the last row adds an option, and AddOption
        // still stops at ten.
        e.Handled = true;
        if (_options.IndexOf(draft) == _options.Count - 1)
        {
            AddOption();
        }
    }

    private void ClearClose_Click(object sender, RoutedEventArgs e) => CloseDatePicker.SelectedDate = null;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Question.Length == 0)
        {
            ModernMessageBox.Show(this, "La question est obligatoire.", "Sondage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Options.Count < 2)
        {
            ModernMessageBox.Show(this, "Indiquez au moins deux options.", "Sondage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // ClosesAt is non-null whenever a date is picked, so parsing it compares the chosen close
        // time with now; an hour already past today is refused.
        if (CloseDatePicker.SelectedDate is { } date
            && DateTimeOffset.Parse(ClosesAt!) <= DateTimeOffset.Now)
        {
            ModernMessageBox.Show(this, "La clôture doit être dans le futur.", "Sondage", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
