namespace Shared.Ui.Enums
{
    /// <summary>
    /// Specifies which buttons to display on the MessageBox.
    /// </summary>
    public enum MessageDialogButton
    {
        /// <summary>
        /// The message box displays an OK button.
        /// </summary>
        OK = 0,

        /// <summary>
        /// The message box displays OK and Cancel buttons.
        /// </summary>
        OKCancel = 1,

        /// <summary>
        /// The message box displays Yes and No buttons.
        /// </summary>
        YesNo = 2,

        /// <summary>
        /// The message box displays Yes, No, and Cancel buttons.
        /// </summary>
        YesNoCancel = 3,
    }
}
