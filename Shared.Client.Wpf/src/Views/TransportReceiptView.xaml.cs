/*
 * Gives the control a newly resolved TransportReceiptViewModel as its DataContext as soon as it is
 * constructed.
 */
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class TransportReceiptView : UserControl
{
    public TransportReceiptView()
    {
        InitializeComponent();
        DataContext = ServiceLocator.GetRequiredService<TransportReceiptViewModel>();
    }
}
