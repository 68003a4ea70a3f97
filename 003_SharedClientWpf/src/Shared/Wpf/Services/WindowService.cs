using System.Windows;
using Shared.Ui.Interfaces;

namespace Shared.Wpf.Services;

/// <summary>
/// Shows the window registered for a view-model type, with the view model as its DataContext.
/// The window type needs a parameterless constructor; a dialog's result is read from a public
/// Result property of the window when it has one, else from its DialogResult. ShowWindow has no
/// view model to hand over, so that window sets its own DataContext.
/// </summary>
public class WindowService : IWindowService
{
    private readonly Dictionary<Type, Type> _windowTypes = new();

    public void Register<TViewModel, TWindow>() where TWindow : Window, new()
    {
        _windowTypes[typeof(TViewModel)] = typeof(TWindow);
    }

    public Task<TResult> ShowDialogAsync<TViewModel, TResult>(TViewModel viewModel)
    {
        var window = CreateWindow(typeof(TViewModel));
        window.DataContext = viewModel;
        var dialogResult = window.ShowDialog();

        var resultProperty = window.GetType().GetProperty("Result");
        object? result = resultProperty != null ? resultProperty.GetValue(window) : dialogResult;

        return Task.FromResult(result is TResult typed ? typed : default!);
    }

    public void ShowWindow<TViewModel>()
    {
        var window = CreateWindow(typeof(TViewModel));
        window.Show();
    }

    private Window CreateWindow(Type viewModelType)
    {
        if (!_windowTypes.TryGetValue(viewModelType, out var windowType))
        {
            throw new InvalidOperationException($"Não há janela registada para {viewModelType.Name}.");
        }

        return (Window)Activator.CreateInstance(windowType)!;
    }
}
