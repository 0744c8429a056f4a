/*
 * Shows a channel's members and lets the user add an active non-member or remove a member.
 * `_channel` is the dialog's working copy, and `Refresh` rebuilds both lists from it, so every
 * change replaces `_channel` and then calls `Refresh`. After an add, the copy is the channel the
 * server returns. After a removal, it is a locally edited copy. Leaving the channel yourself
 * closes the dialog instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelnoVo.Client.Core;
using WelnoVo.Desktop.Helpers;

namespace WelnoVo.Desktop.Views.Dialogs;

public partial class ChannelMembersDialog : Window
{
    /// <summary>
    /// Not readonly because each add or removal swaps in a new channel value.
    /// </summary>
    private ChannelDto _channel;
    private readonly List<PublicUser> _users;
    private readonly bool _canManage;

    public ChannelMembersDialog(ChannelDto channel, List<PublicUser> users, bool canManage)
    {
        InitializeComponent();
        _channel = channel;
        _users = users;
        _canManage = canManage;
        Refresh();
    }

    private void Refresh()
    {
        var me = App.Api.CurrentUser?.Id;
        HeaderText.Text = $"Membres de « {_channel.Name} »";

        var members = _channel.Members ?? new List<ChannelMemberDto>();
        // Owner rows sort first, then by display name. A non-manager gets a remove button only on
        // their own row, and the owner never gets one on their own row.
        MembersList.ItemsSource = members
            .OrderBy(m => m.Role == "owner" ? 0 : 1)
            .ThenBy(m => m.DisplayName)
            .Select(m => new MemberRow
            {
                Dto = m,
                // Le créateur retire n'importe qui ; un membre peut se retirer lui-même.
                // Le créateur ne peut pas se retirer (il gère le salon).
                CanRemove = (_canManage || m.UserId == me)
                    && !(m.Role == "owner" && m.UserId == me),
            })
            .ToList();

        // Candidates exclude inactive users and current members. With no candidates the add panel
        // is collapsed rather than shown empty.
        var memberIds = members.Select(m => m.UserId).ToHashSet();
        var addable = _users.Where(u => u.IsActive && !memberIds.Contains(u.Id))
            .OrderBy(u => u.DisplayName).ToList();
        AddBox.ItemsSource = addable;
        if (addable.Count > 0) AddBox.SelectedIndex = 0;
        AddPanel.Visibility = addable.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (AddBox.SelectedItem is not PublicUser u) return;
        try
        {
            // The returned channel replaces the local one whole, so `Refresh` shows the server's
            // member list.
            _channel = await App.Api.AddChannelMembersAsync(_channel.Id, new[] { u.Id });
            Refresh();
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(this, ex.Message, "Membres",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not MemberRow row) return;
        var me = App.Api.CurrentUser?.Id;
        var leaving = row.Dto.UserId == me;
        var msg = leaving ? "Quitter ce salon ?" : $"Retirer {row.DisplayName} du salon ?";
        if (ModernMessageBox.Show(this, msg, "Membres",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await App.Api.RemoveChannelMemberAsync(_channel.Id, row.Dto.UserId);
            if (leaving)
            {
                // The user is no longer a member, so the dialog closes and the `return` skips
                // `Refresh`.
                DialogResult = true; // plus accessible
                return;
            }
            // The removal result is not used, so the member list and count are updated locally.
            // `Math.Max` keeps a count of 0 at 0 instead of -1.
            _channel = _channel with
            {
                Members = (_channel.Members ?? new List<ChannelMemberDto>())
                    .Where(m => m.UserId != row.Dto.UserId).ToList(),
                MemberCount = Math.Max(0, _channel.MemberCount - 1),
            };
            Refresh();
        }
        catch (ApiException ex)
        {
            ModernMessageBox.Show(this, ex.Message, "Membres",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
