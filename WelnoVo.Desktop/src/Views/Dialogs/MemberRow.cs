/*
 * Wraps a channel member for display, showing its name, an owner label and a remove button whose
 * visibility is fixed at creation.
 */
using System.Windows;
using WelnoVo.Client.Core;

namespace WelnoVo.Desktop.Views.Dialogs
{
    public sealed class MemberRow
    {
        public required ChannelMemberDto Dto { get; init; }
        public required bool CanRemove { get; init; }
        public string DisplayName => Dto.DisplayName;
        /// <summary>
        /// Only the "owner" role gets a label. Every other role shows empty text.
        /// </summary>
        public string RoleLabel => Dto.Role == "owner" ? "responsable" : "";
        /// <summary>
        /// Collapsed hides the button without keeping its space in the layout.
        /// </summary>
        public System.Windows.Visibility RemoveVisibility => CanRemove ? Visibility.Visible : Visibility.Collapsed;
    }
}
