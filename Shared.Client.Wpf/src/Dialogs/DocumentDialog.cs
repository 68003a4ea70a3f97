using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.Dialogs;

/// <summary>
/// Base of the dialogs that find one document, show it and act on it: each message is told to the user under the
/// dialog's caption, and an error of a step is shown instead of thrown.
/// </summary>
[ObservableObject]
public abstract partial class DocumentDialog : TerminalDialog
{
    private readonly string _caption;
    protected readonly IDocumentService _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
    private readonly IMessageDialogService _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();

    protected DocumentDialog(string caption)
    {
        _caption = caption;
        DataContext = this;
    }

    protected async Task RunAsync(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError(ex.Message, _caption);
        }
    }

    protected void Warn(string message) => _messageDialogService.Show(message, _caption, MessageDialogButton.OK, MessageDialogIcon.Warning);

    /// <summary>The step is done: told to the user, and the dialog closes with true.</summary>
    protected void Done(string message)
    {
        _messageDialogService.Show(message, _caption, MessageDialogButton.OK, MessageDialogIcon.Success);
        DialogResult = true;
    }

    [RelayCommand]
    private void Cancel() => Close();
}
