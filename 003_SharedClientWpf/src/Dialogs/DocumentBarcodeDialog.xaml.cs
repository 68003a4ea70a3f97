using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Shared.DI.Infrastructure;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.Dialogs;

/// <summary>
/// Receives a GT in transit: its barcode (scanned or typed; Enter searches) finds the document, which is shown, and
/// Receive finishes it, so its stock counts at its destination. A barcode that finds nothing, or a document that is
/// not a GT in transit, is told to the user.
/// </summary>
[ObservableObject]
public partial class DocumentBarcodeDialog : TerminalDialog
{
    private const string Caption = "Receção de Transporte";
    private readonly IDocumentService _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
    private readonly IMessageDialogService _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();

    [ObservableProperty]
    private string barcode = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReceiveCommand))]
    private Document? document;

    public DocumentBarcodeDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    [RelayCommand]
    private async Task Search()
    {
        Document = null;
        try
        {
            var found = await _documentService.FindByBarcodeAsync(Barcode);
            if (found == null)
            {
                _messageDialogService.Show($"Documento não encontrado para o código de barras: {Barcode}", Caption, MessageDialogButton.OK, MessageDialogIcon.Warning);
                return;
            }
            if (found.DocumentType?.Code != "GT" || found.DocumentStatus?.Code != "in_transit")
            {
                _messageDialogService.Show($"O documento {found.Barcode} não é uma guia de transporte em trânsito ({found.DocumentStatus?.Code})", Caption, MessageDialogButton.OK, MessageDialogIcon.Warning);
                return;
            }
            Document = await _documentService.FindByIdAsync(found.Id!.Value, DocumentUtil.DocumentGTIncludes);
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError(ex.Message, Caption);
        }
    }

    [RelayCommand(CanExecute = nameof(CanReceive))]
    private async Task Receive()
    {
        try
        {
            await _documentService.SetDocumentStatusAsync(Document!.Id!.Value, DocumentStatus.FinishedId);
            _messageDialogService.Show($"Documento {Document.Barcode} rececionado em {Document.DestinationLocation?.Name}", Caption, MessageDialogButton.OK, MessageDialogIcon.Success);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError(ex.Message, Caption);
        }
    }

    private bool CanReceive() => Document != null;

    [RelayCommand]
    private void Cancel() => Close();
}
