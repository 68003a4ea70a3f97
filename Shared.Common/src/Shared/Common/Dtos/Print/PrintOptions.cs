namespace Shared.Common.Dtos.Print;

/// <summary>Where and how a report is printed.</summary>
public class PrintOptions
{
    public PrintOptions(PrinterType printerType, string printer, string? printerAddress, string reportFileId, int numCopies)
    {
        PrinterType = printerType;
        Printer = printer;
        PrinterAddress = printerAddress;
        ReportFileId = reportFileId;
        NumCopies = numCopies;
    }

    public PrinterType PrinterType { get; }

    public string Printer { get; }

    public string? PrinterAddress { get; }

    public string ReportFileId { get; }

    public int NumCopies { get; }

    /// <summary>True when a printer and a report are set and at least one copy is asked for.</summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(Printer) && !string.IsNullOrWhiteSpace(ReportFileId) && NumCopies > 0;
}
