using System.ComponentModel;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.Views;

public partial class EggReceiptView : UserControl
{
    public EggReceiptView()
    {
        InitializeComponent();

        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        // The view model starts loading in its constructor and holds nothing to dispose.
        DataContext = ServiceLocator.GetRequiredService<EggReceiptViewModel>();
    }
}
