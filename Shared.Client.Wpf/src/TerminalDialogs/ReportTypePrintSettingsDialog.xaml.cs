using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Dtos.Print;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// Asks where a report of one type (for example "palletlabels") is printed: the printer, the report file and the
/// number of copies, filled in with the current values. Confirm is possible only for valid options, which become
/// Result.
/// </summary>
[ObservableObject]
public partial class ReportTypePrintSettingsDialog : TerminalDialog
{
    public string ReportTypeCode { get; }

    /// <summary>The chosen options; null when the dialog was cancelled or closed.</summary>
    public PrintOptions? Result { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string printer;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string reportFileId;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private int numCopies = 1;

    public ReportTypePrintSettingsDialog(string reportTypeCode, string printer, string reportFileId)
    {
        DataContext = this;
        ReportTypeCode = reportTypeCode;
        this.printer = printer;
        this.reportFileId = reportFileId;
        InitializeComponent();
    }

    private PrintOptions Options => new(PrinterType.System, Printer, null, ReportFileId, NumCopies);

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        Result = Options;
        DialogResult = true;
    }

    private bool CanConfirm() => Options.IsValid();

    [RelayCommand]
    private void Cancel()
    {
        Close();
    }
}
