/*
 * Shows the packing material transport screen backed by the supplier receipt view model,
 * initialized on every Loaded. Typed text is collected and handed to the view model when a
 * carriage return arrives, and pasted clipboard text goes to it in one piece. Both routes pass
 * through ParseText, which forwards only when the DataContext implements ITextInputHandler.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Shared.Client.Wpf.ViewModels;
using Shared.DI.Infrastructure;
using Shared.Wpf.Interfaces;

namespace Shared.Client.Wpf.Views;

public partial class PackingMaterialTransportView
{
    /// <summary>
    /// Characters received since the last carriage return.
    /// </summary>
    private string _buffer = string.Empty;

    public PackingMaterialTransportView()
    {
        InitializeComponent();

        if(DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            return;
        
        var vm = ServiceLocator.GetRequiredService<SupplierReceiptViewModel>();
        DataContext = vm;
        Loaded += async (_, _) => await vm.EnsureInitializedAsync();
        PreviewTextInput += OnPreviewTextInput;
    }
    
    private async void OnPreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        // Input "A", "B", "\r" sends "AB" and clears the buffer. Characters that arrive in the
        // same chunk as the "\r" are not added.
        if (e.Text.EndsWith('\r'))
        {
            await ParseText(_buffer);
            _buffer = string.Empty;
        }
        else
        {
            _buffer += e.Text;
        }

        // Marking every input handled keeps typed characters from reaching child controls.
        e.Handled = true;
    }

    public async void OnPaste(object? sender, ExecutedRoutedEventArgs e)
    {
        // Clipboard text is passed whole and bypasses the buffer, which keeps any partial input.
        if (Clipboard.ContainsText())
            await ParseText(Clipboard.GetText());

        e.Handled = true;
    }

    /// <summary>
    /// Hands the text to the view model as the terminal hands scanned text to the other screens.
    /// </summary>
    private async Task ParseText(string text)
    {
        if (DataContext is ITextInputHandler handler)
            await handler.HandleTextInputAsync(text);
    }
}
