/*
 * Opens modal dialogs for the transport receipt screen: one command reads a document barcode, the
 * other handles document integration.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Wpf.Dialogs;
using System.Threading.Tasks;
using System.Windows;

namespace Shared.Client.Wpf.ViewModels;

public partial class TransportReceiptViewModel : ObservableObject
{
    public TransportReceiptViewModel()
    {
    }

    [RelayCommand]
    public static async Task ReadBarcode()
    {
        // ShowDialog blocks until the dialog closes; its result is not used.
        new DocumentBarcodeDialog().ShowDialog();
    }

    [RelayCommand]
    public static async Task ReadQR()
    {
        new DocumentIntegrationDialog().ShowDialog();
    }
}
