/*
 * Adds the WPF terminal's registrations to an IServiceCollection and returns the same collection
 * so further calls can chain.
 */
using Microsoft.Extensions.DependencyInjection;
using Shared.Client.Dialogs;
using Shared.Client.Interfaces;
using Shared.Client.ViewModels;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Client.Wpf.ViewModels;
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
        // These use AddSingleton, not TryAdd, so calling AddWpfTerminal twice adds second
        // registrations, and resolving a single service returns the last one.
        services.AddSingleton<IMessageDialogService, MessageDialogService>();
        services.AddSingleton<IUIThreadHelper, UIThreadHelper>();
        services.AddSingleton<IToastManager, ToastManager>();
        services.AddSingleton<TerminalInterfaceManager>();
        // Transient lifetime hands every view that resolves its view model a separate instance, so
        // two open screens share no state.
        services.AddTransient<StockEntryViewModel>();
        services.AddTransient<EggTransportViewModel>();
        services.AddTransient<InternalMovementViewModel>();
        services.AddTransient<SupplierReceiptViewModel>();
        services.AddTransient<EggReceiptViewModel>();
        services.AddTransient<TransportReceiptViewModel>();
        services.AddTransient<ShippingViewModel>();
        services.AddTransient<LogisticAdjustmentsViewModel>();
        services.AddTransient<ProductionRunViewModel>();
        services.AddTransient<ProductionReplenishmentsViewModel>();
        services.AddTransient<ProductionConfirmationViewModel>();
        services.AddTransient<ProductionByproductsViewModel>();
        services.AddTransient<PackagingConversionViewModel>();
        // The dialogs take a view model built by the caller with its own document type, printer
        // and locations. The container therefore holds only a delegate that wraps a given view
        // model in a new dialog each call.
        services.AddSingleton<Func<ReprintLabelsViewModel, IReprintLabelsDialog>>(_ => viewModel => new ReprintLabelsDialog(viewModel));
        services.AddSingleton<Func<ReprintDocumentViewModel, IReprintDocumentDialog>>(_ => viewModel => new ReprintDocumentDialog(viewModel));
        return services;
    }
}
