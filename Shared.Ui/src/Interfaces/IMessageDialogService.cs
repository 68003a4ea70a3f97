/*
 * Declares a dialog call that returns the user's choice, and a default error helper that strips a
 * server prefix and shows the text with an OK button and the error icon.
 */
using System.Text.RegularExpressions;

using Shared.Ui.Enums;

namespace Shared.Ui.Interfaces
{
    public interface IMessageDialogService
    {
        MessageDialogResult Show(
            string messageBoxText,
            string caption = "",
            MessageDialogButton button = MessageDialogButton.OK,
            MessageDialogIcon icon = MessageDialogIcon.None);

        public void ShowError(
            string messageBoxText,
            string caption = "")
        {
            // The lazy matches remove only text up to the first following "Exception:", and text
            // without that pattern passes through unchanged.
            messageBoxText = Regex.Replace(messageBoxText, "An unexpected error occurred invoking .*? on the server. .*?Exception:", string.Empty);

            Show(
                messageBoxText,
                caption,
                MessageDialogButton.OK,
                MessageDialogIcon.Error);
        }
    }
}
