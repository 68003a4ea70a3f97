using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Processors;
using Shared.Common.Entities;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Edits an allocation that enters stock: its quantity and the pallet of the document it goes on,
/// chosen from the list or by scanning the pallet label. Works on the given allocation and returns
/// it only on confirm.
/// </summary>
[ObservableObject]
public partial class DocumentLineAllocationReceiptDialog : TerminalDialog
{
    private readonly bool _isReadOnly;
    private readonly DocumentLineAllocation _allocation;
    private readonly BarcodeProcessor _barcodeProcessor;

    /// <summary>The edited allocation; null when the dialog was cancelled or closed.</summary>
    public DocumentLineAllocation? Result { get; private set; }

    public string ProductName { get; }

    public List<HandlingUnit> HandlingUnits { get; }

    [ObservableProperty]
    private decimal quantity;

    [ObservableProperty]
    private HandlingUnit? selectedHandlingUnit;

    [ObservableProperty]
    private string scanText = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    public DocumentLineAllocationReceiptDialog(bool isReadOnly, Document document, DocumentLine documentLine,
        DocumentLineAllocation allocation, List<HandlingUnit> handlingUnits, BarcodeProcessor barcodeProcessor)
    {
        DataContext = this;
        _isReadOnly = isReadOnly;
        _allocation = allocation;
        _barcodeProcessor = barcodeProcessor;
        ProductName = (allocation.Product ?? documentLine.Product)?.Name + " " + document.Barcode;
        HandlingUnits = handlingUnits;
        quantity = allocation.Quantity;
        selectedHandlingUnit = handlingUnits.FirstOrDefault(h => h.Id == allocation.DestinationHandlingUnitId);
        InitializeComponent();
    }

    /// <summary>A scanned pallet label selects that pallet of the document.</summary>
    [RelayCommand]
    private void Scan()
    {
        var reading = _barcodeProcessor.Read(ScanText);
        ScanText = string.Empty;
        var handlingUnit = HandlingUnits.FirstOrDefault(reading.Matches);
        Message = handlingUnit == null ? "Palete não encontrada: " + reading.Code : string.Empty;
        SelectedHandlingUnit = handlingUnit ?? SelectedHandlingUnit;
    }

    [RelayCommand]
    private void ClearHandlingUnit()
    {
        SelectedHandlingUnit = null;
    }

    [RelayCommand]
    private void Confirm()
    {
        if (_isReadOnly || Quantity <= 0)
        {
            Message = "Quantidade inválida";
            return;
        }

        _allocation.Quantity = Quantity;
        _allocation.DestinationHandlingUnit = SelectedHandlingUnit;
        _allocation.DestinationHandlingUnitId = SelectedHandlingUnit?.Id;
        Result = _allocation;
        DialogResult = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        Close();
    }
}
