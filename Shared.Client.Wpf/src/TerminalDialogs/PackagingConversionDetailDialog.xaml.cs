using System.Windows.Controls;
using System.Windows.Input;
using Shared.Client.Wpf.ViewModels;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Hosts the packaging-conversion (CE) document editor: initialises it when shown, closes when it
/// asks to, and disposes it when closed, which releases the document lease.
/// </summary>
public partial class PackagingConversionDetailDialog : TerminalDialog
{
    public PackagingConversionDetailDialog(Guid? documentId)
    {
        var viewModel = new PackagingConversionDetailViewModel(documentId) { Window = this };
        viewModel.RequestClose += Close;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await viewModel.EnsureInitializedAsync();
        Closed += async (_, _) => await viewModel.DisposeAsync();
    }

    /// <summary>A scan (or typed code) ends with Enter and goes to the editor as the terminal's scans go to a screen.</summary>
    private async void Scan_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box || string.IsNullOrWhiteSpace(box.Text))
        {
            return;
        }

        var text = box.Text;
        box.Clear();
        await ((PackagingConversionDetailViewModel)DataContext).HandleTextInputAsync(text);
    }
}
