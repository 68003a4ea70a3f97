/*
 * Gives the control a newly resolved InternalMovementViewModel as its DataContext as soon as it is
 * constructed.
 */
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class InternalMovementView : UserControl
{
    public InternalMovementView()
    {
        InitializeComponent();
        DataContext = ServiceLocator.GetRequiredService<InternalMovementViewModel>();
    }
}
