using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>Asks for one number, starting from <c>defaultValue</c>; Confirm is possible only from <c>minValue</c> up.</summary>
[ObservableObject]
public partial class NumericInputDialog : TerminalDialog
{
    public string LabelText { get; }

    public decimal MinValue { get; }

    /// <summary>The confirmed number; null when the dialog was cancelled.</summary>
    public decimal? Result { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private decimal value;

    public NumericInputDialog(string title, string labelText, decimal minValue, decimal defaultValue)
    {
        DataContext = this;
        Title = title;
        LabelText = labelText;
        MinValue = minValue;
        this.value = defaultValue;
        InitializeComponent();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        Result = Value;
        DialogResult = true;
    }

    private bool CanConfirm() => Value >= MinValue;

    [RelayCommand]
    private void Cancel()
    {
        DialogResult = false;
    }
}
