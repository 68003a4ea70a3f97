using Shared.Common.Dtos.Print;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>The terminal a screen runs on: its series, location and print settings.</summary>
public class TerminalModel
{
    private readonly Terminal _terminal;

    public TerminalModel(Terminal terminal)
    {
        _terminal = terminal;
    }

    public Guid? Id => _terminal.Id;

    public Guid? SeriesId => _terminal.SeriesId;

    public Guid? LocationId => _terminal.LocationId;

    public string PalletLabelPrinter => _terminal.PalletLabelPrinter;

    public string PalletLabelReport => _terminal.PalletLabelReport;

    public int PalletLabelNumCopies => _terminal.PalletLabelNumCopies;

    /// <summary>
    /// How this terminal prints documents of the given type. Never null: with no setting for the type (or
    /// the terminal loaded without TerminalUtil.PdaIncludes) the options are empty and IsValid() is false.
    /// </summary>
    public PrintOptions GetDocumentPrintOptions(Guid documentTypeId)
    {
        var setting = _terminal.TerminalDocumentTypes?.FirstOrDefault(t => t.DocumentTypeId == documentTypeId);
        return new PrintOptions(PrinterType.System, setting?.Printer ?? string.Empty, null, setting?.ReportFileId ?? string.Empty, setting?.NumCopies ?? 0);
    }
}
