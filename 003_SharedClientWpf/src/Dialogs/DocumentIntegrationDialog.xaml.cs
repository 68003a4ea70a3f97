using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.DI.Infrastructure;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.Dialogs;

/// <summary>
/// Integrates a document made by another system: its QR code carries the document as JSON, loaded with
/// DocumentUtil.QRCodeIncludes (lines, allocations, lots, pallets). Enter reads it and shows it; Integrate stores it
/// here as it is (number, barcode, status), so a GT in transit can then be received by its barcode. A code that is no
/// document, or a document that is here already, is told to the user.
/// </summary>
[ObservableObject]
public partial class DocumentIntegrationDialog : TerminalDialog
{
    private const string Caption = "Integração de Documento";
    private readonly IDocumentService _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
    private readonly IMessageDialogService _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();

    [ObservableProperty]
    private string qrCode = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(IntegrateCommand))]
    private Document? document;

    public DocumentIntegrationDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    [RelayCommand]
    private async Task Read()
    {
        Document = null;
        try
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
                _messageDialogService.Show("Código QR inválido: não contém um documento", Caption, MessageDialogButton.OK, MessageDialogIcon.Warning);
                return;
            }
            if (await _documentService.FindByIdAsync(read.Id.Value) != null)
            {
                _messageDialogService.Show($"O documento {read.Barcode} já está integrado", Caption, MessageDialogButton.OK, MessageDialogIcon.Warning);
                return;
            }
            Document = read;
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError(ex.Message, Caption);
        }
    }

    [RelayCommand(CanExecute = nameof(CanIntegrate))]
    private async Task Integrate()
    {
        try
        {
            await _documentService.SyncManyAsync([Document!]);
            _messageDialogService.Show($"Documento {Document!.Barcode} integrado", Caption, MessageDialogButton.OK, MessageDialogIcon.Success);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError(ex.Message, Caption);
        }
    }

    private bool CanIntegrate() => Document != null;

    [RelayCommand]
    private void Cancel() => Close();
}
