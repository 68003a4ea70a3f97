using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The byproducts of one supply batch: its dirty and cracked eggs, in DirtyUOM and CrackedUOM. Save stores the quantities,
/// Confirm stores them and confirms the supply batch; either closes with true once the service has taken it, so the dialog
/// returns true only when something was saved.
/// </summary>
public partial class ProductionSupplyBatchConfirmationViewModel : ObservableObject
{
    private readonly IMessageDialogService _messageDialogService;
    private readonly IProductionRunService _productionRunService;

    public ProductionRunSupplyBatchModel Item { get; }

    /// <summary>True after a save or confirmation, false on cancel.</summary>
    public event Action<bool>? RequestClose;

    [ObservableProperty]
    private decimal dirtyQuantity;

    [ObservableProperty]
    private decimal crackedQuantity;

    [ObservableProperty]
    private bool isBusy;

    public ProductionSupplyBatchConfirmationViewModel(ProductionRunSupplyBatchModel item)
    {
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _productionRunService = ServiceLocator.GetRequiredService<IProductionRunService>();
        Item = item;
        dirtyQuantity = item.DirtyQuantity;
        crackedQuantity = item.CrackedQuantity;
    }

    [RelayCommand]
    private Task Save() => SaveAsync(false);

    [RelayCommand]
    private Task Confirm() => SaveAsync(true);

    private async Task SaveAsync(bool confirm)
    {
        IsBusy = true;
        try
        {
            await _productionRunService.ConfirmSupplyBatchAsync(Item.Id!.Value, DirtyQuantity, CrackedQuantity, confirm);
            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError($"Erro ao guardar o lote de fornecimento: {ex.Message}", "Erro interno");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }
}
