namespace Shared.Ui.Interfaces
{
    /// <summary>
    /// Service to show windows or dialogs by their ViewModel type.
    /// </summary>
    public interface IWindowService
    {
        /// <summary>
        /// Shows a modal dialog for the given ViewModel and returns the result.
        /// </summary>
        /// <typeparam name="TViewModel">The ViewModel type.</typeparam>
        /// <typeparam name="TResult">The expected result type.</typeparam>
        /// <param name="viewModel">The ViewModel instance.</param>
        /// <returns>The result of the modal dialog.</returns>
        Task<TResult> ShowDialogAsync<TViewModel, TResult>(TViewModel viewModel);

        /// <summary>
        /// Shows a non-modal window for the given ViewModel.
        /// </summary>
        /// <typeparam name="TViewModel">The ViewModel type.</typeparam>
        void ShowWindow<TViewModel>();
    }
}
