namespace Shared.Ui.Enums
{
    /// <summary>
    /// Specifies which icon to display on the MessageBox.
    /// </summary>
    public enum MessageDialogIcon
    {
        /// <summary>
        /// The message box doesn't contain any symbols.
        /// </summary>
        None,

        /// <summary>
        /// The message box contains an information symbol.
        /// </summary>
        Information,

        /// <summary>
        /// The message box contains a question mark in a balloon symbol.
        /// </summary>
        Question,

        /// <summary>
        /// The message box contains an exclamation mark (in a triangle shape) symbol.
        /// </summary>
        Warning,

        /// <summary>
        /// The message box contains a lowercase letter 'x' symbol.
        /// </summary>
        Error,

        /// <summary>
        /// The message box contains a success symbol.
        /// </summary>
        Success,
    }
}
