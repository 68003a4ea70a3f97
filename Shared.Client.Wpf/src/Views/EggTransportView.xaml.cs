/*
 * Gives the control a newly resolved EggTransportViewModel as its DataContext as soon as it is
 * constructed.
 */
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class EggTransportView : UserControl
{
    public EggTransportView()
    {
        InitializeComponent();
        DataContext = ServiceLocator.GetRequiredService<EggTransportViewModel>();
    }
}
