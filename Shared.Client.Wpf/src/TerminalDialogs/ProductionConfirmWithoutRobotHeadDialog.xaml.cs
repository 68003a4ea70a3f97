using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Asks the operator to confirm a box without a robot-head read and whether its label is printed again; Result is that
/// answer once confirmed.
/// </summary>
[ObservableObject]
public partial class ProductionConfirmWithoutRobotHeadDialog : TerminalDialog
{
    /// <summary>Whether the label is printed again; null when the dialog was cancelled.</summary>
    public bool? Result { get; private set; }

    [ObservableProperty]
    private bool printLabel = true;

    public ProductionConfirmWithoutRobotHeadDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    [RelayCommand]
    private void Confirm()
    {
        Result = PrintLabel;
        DialogResult = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
    }
}
