using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;

namespace Shared.Client.Wpf.Dialogs;

/// <summary>
/// Integrates a document made by another system: its QR code carries the document as JSON, loaded with
/// DocumentUtil.QRCodeIncludes (lines, allocations, lots, pallets). Enter reads it and shows it; Integrate stores it
/// here as it is (number, barcode, status), so a GT in transit can then be received by its barcode. A code that is no
/// document, or a document that is here already, is told to the user.
/// </summary>
public partial class DocumentIntegrationDialog : DocumentDialog
{
    [ObservableProperty]
    private string qrCode = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(IntegrateCommand))]
    private Document? document;

    public DocumentIntegrationDialog() : base("Integração de Documento") => InitializeComponent();

    [RelayCommand]
    private async Task Read()
    {
        Document = null;
        await RunAsync(async () =>
        {
            Document? read;
            try
            {
                read = JsonSerializer.Deserialize<Document>(QrCode, JsonSerializerOptions.Web);
            }
            catch (JsonException)
            {
                read = null;
            }
            if (read?.Id == null)
            {
                Warn("Código QR inválido: não contém um documento");
                return;
            }
            if (await _documentService.FindByIdAsync(read.Id.Value) != null)
            {
                Warn($"O documento {read.Barcode} já está integrado");
                return;
            }
            Document = read;
        });
    }

    [RelayCommand(CanExecute = nameof(CanIntegrate))]
    private Task Integrate() => RunAsync(async () =>
    {
        await _documentService.SyncManyAsync([Document!]);
        Done($"Documento {Document!.Barcode} integrado");
    });

    private bool CanIntegrate() => Document != null;
}
