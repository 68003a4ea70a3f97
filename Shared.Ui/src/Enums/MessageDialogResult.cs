namespace Shared.Ui.Enums
{
    /// <summary>
    /// Indicates the user's choice.
    /// </summary>
    public enum MessageDialogResult
    {
        /// <summary>
        /// Either a message box without a Cancel button is displayed, or the message box is displayed without an explicit choice.
        /// </summary>
        None,

        /// <summary>
        /// The message box return value is OK.
        /// </summary>
        OK,

        /// <summary>
        /// The message box return value is Cancel.
        /// </summary>
        Cancel,

        /// <summary>
        /// The message box return value is Yes.
        /// </summary>
        Yes,

        /// <summary>
        /// The message box return value is No.
        /// </summary>
        No,
    }
}
