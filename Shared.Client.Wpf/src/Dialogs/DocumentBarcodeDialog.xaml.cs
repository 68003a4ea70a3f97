using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Util;

namespace Shared.Client.Wpf.Dialogs;

/// <summary>
/// Receives a GT in transit: its barcode (scanned or typed; Enter searches) finds the document, which is shown, and
/// Receive finishes it, so its stock counts at its destination. A barcode that finds nothing, or a document that is
/// not a GT in transit, is told to the user.
/// </summary>
public partial class DocumentBarcodeDialog : DocumentDialog
{
    [ObservableProperty]
    private string barcode = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReceiveCommand))]
    private Document? document;

    public DocumentBarcodeDialog() : base("Receção de Transporte") => InitializeComponent();

    [RelayCommand]
    private async Task Search()
    {
        Document = null;
        await RunAsync(async () =>
        {
            var found = await _documentService.FindByBarcodeAsync(Barcode);
            if (found == null)
            {
                Warn($"Documento não encontrado para o código de barras: {Barcode}");
                return;
            }
            if (found.DocumentType?.Code != "GT" || found.DocumentStatus?.Code != "in_transit")
            {
                Warn($"O documento {found.Barcode} não é uma guia de transporte em trânsito ({found.DocumentStatus?.Code})");
                return;
            }
            Document = await _documentService.FindByIdAsync(found.Id!.Value, DocumentUtil.DocumentGTIncludes);
        });
    }

    [RelayCommand(CanExecute = nameof(CanReceive))]
    private Task Receive() => RunAsync(async () =>
    {
        await _documentService.SetDocumentStatusAsync(Document!.Id!.Value, DocumentStatus.FinishedId);
        Done($"Documento {Document.Barcode} rececionado em {Document.DestinationLocation?.Name}");
    });

    private bool CanReceive() => Document != null;
}
