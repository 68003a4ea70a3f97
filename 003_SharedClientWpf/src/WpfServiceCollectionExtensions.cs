using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Interfaces;
using Shared.Ui.Interfaces;
using Shared.Wpf.Managers;
using Shared.Wpf.Services;

namespace Shared.Client.Wpf;

/// <summary>
/// Registers what the WPF program resolves: the Shared.Wpf services as singletons, the view models as transients
/// and the dialog factories as Func&lt;TViewModel, TDialog&gt;.
/// </summary>
public static class WpfServiceCollectionExtensions
{
    public static IServiceCollection AddWpfTerminal(this IServiceCollection services)
    {
        services.AddSingleton<IMessageDialogService, MessageDialogService>();
        services.AddSingleton<IUIThreadHelper, UIThreadHelper>();
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<IToastManager, ToastManager>();
        services.AddSingleton<TerminalInterfaceManager>();
        // ---- issue 10 ----
        services.AddTransient<ViewModels.StockEntryViewModel>();
        services.AddSingleton<Func<Shared.Client.ViewModels.ReprintLabelsViewModel, Shared.Client.Dialogs.IReprintLabelsDialog>>(
            _ => viewModel => new TerminalDialogs.ReprintLabelsDialog(viewModel));

        // ---- issue 11 ----
        services.AddTransient<ViewModels.EggTransportViewModel>();
        services.AddTransient<ViewModels.InternalMovementViewModel>();
        services.AddSingleton<Func<Shared.Client.ViewModels.ReprintDocumentViewModel, IReprintDocumentDialog>>(
            _ => viewModel => new TerminalDialogs.ReprintDocumentDialog(viewModel));

        // ---- issue 12 ----
        services.AddTransient<ViewModels.SupplierReceiptViewModel>();
        services.AddTransient<ViewModels.EggReceiptViewModel>();

        // ---- issue 13 ----
        services.AddTransient<Shared.Client.Wpf.ViewModels.TransportReceiptViewModel>();

        // ---- issue 14 ----
        services.AddTransient<ViewModels.ShippingViewModel>();
        services.AddTransient<ViewModels.LogisticAdjustmentsViewModel>();

        // ---- issue 15 ----
        services.AddTransient<ViewModels.ProductionRunViewModel>();
        services.AddTransient<ViewModels.ProductionReplenishmentsViewModel>();

        // ---- issue 16 ----
        services.AddTransient<ViewModels.ProductionConfirmationViewModel>();
        services.AddTransient<ViewModels.ProductionByproductsViewModel>();

        // ---- issue 17 ----
        services.AddTransient<Shared.Client.Wpf.ViewModels.PackagingConversionViewModel>();

        // ---- issue 18 ----

        return services;
    }
}
