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

        // ---- issue 12 ----

        // ---- issue 13 ----

        // ---- issue 14 ----

        // ---- issue 15 ----

        // ---- issue 16 ----

        // ---- issue 17 ----

        // ---- issue 18 ----

        return services;
    }
}
