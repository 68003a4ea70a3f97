/*
 * Checks terminal configuration through the client services. One test reads a terminal's template
 * and checks that its active screens come back in sort order with the expected codes. Another
 * edits a terminal's location, grader, label printer and print settings per document type, then
 * saves, reloads and reads the settings back, partly through TerminalModel.
 */
using Microsoft.Extensions.DependencyInjection;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Tests.Server;

namespace Tests.Screens;

/// <summary>The terminal window's loading of its screens and the terminal settings dialog's save (issue 18).</summary>
public class TerminalTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    private static readonly Guid TerminalId = new("00000000-0000-0000-0018-000000000001");
    private static readonly Guid NorthWarehouseId = new("00000000-0000-0000-0009-00000000000b");
    private static readonly Guid GTTypeId = new("00000000-0000-0000-0001-000000000006");
    private static readonly Guid MSTypeId = new("00000000-0000-0000-0001-000000000007");

    private T Get<T>() where T : notnull => server.Client.GetRequiredService<T>();

    [Fact]
    public async Task Template_screens_load_in_order_as_TerminalViewModel_loads_them()
    {
        var terminal = await Get<ITerminalService>().FindByIdAsync(TerminalId);
        // The two include paths load the template's screen links and each link's screen, which the
        // ordering below reads.
        var template = await Get<ITerminalTemplateService>().FindByIdAsync(terminal!.TerminalTemplateId!.Value, ["TerminalTemplateScreens", "TerminalTemplateScreens.TerminalScreen"]);

        // Drops links with no screen, orders by SortOrder, then drops inactive screens; the
        // expected list is exactly these codes in this order.
        var codes = template!.TerminalTemplateScreens.Where(ts => ts.TerminalScreen != null).OrderBy(ts => ts.SortOrder)
            .Select(ts => ts.TerminalScreen!).Where(ts => ts.IsActive).Select(ts => ts.Code).ToList();
        Assert.Equal(["eggEntry", "eggTransport", "transportReceipt", "supplierReceipt", "eggsReceipt", "internalMovement", "shipping",
            "production", "productionConfirmation", "packingMaterialTransport", "productionReplenishments", "productionByproducts",
            "logisticsAdjustment", "packagingConversion"], codes);
        Assert.Contains(await Get<ITerminalTemplateService>().GetAllAsync(), t => t.Id == template.Id);
    }

    [Fact]
    public async Task Terminal_saved_with_changed_settings_reads_back_changed()
    {
        var terminals = Get<ITerminalService>();
        var terminal = (await terminals.FindByIdAsync(TerminalId, TerminalUtil.EditIncludes))!;
        // The first grader returned; any existing id will do for the round trip.
        var eggGrader = (await Get<IEggGraderService>().GetAllAsync()).First();
        terminal.LocationId = NorthWarehouseId;
        terminal.EggGraderId = eggGrader.Id;
        terminal.PalletLabelPrinter = "Etiquetas Norte";
        // Changes the printer on the existing GT row and adds a new MS row, so the save has to
        // both update and insert child rows.
        terminal.TerminalDocumentTypes.First(t => t.DocumentTypeId == GTTypeId).Printer = "Documentos Norte";
        terminal.TerminalDocumentTypes.Add(new TerminalDocumentType { TerminalId = TerminalId, DocumentTypeId = MSTypeId, Printer = "Documentos", ReportFileId = "ms-document", NumCopies = 1 });

        await terminals.SaveAsync(terminal);

        var saved = (await terminals.FindByIdAsync(TerminalId, TerminalUtil.EditIncludes))!;
        Assert.Equal(NorthWarehouseId, saved.LocationId);
        Assert.Equal(eggGrader.Id, saved.EggGraderId);
        Assert.Equal("Etiquetas Norte", saved.PalletLabelPrinter);
        // The model resolves print options per document type from the reloaded rows, so both the
        // changed and the added row are checked through it.
        var model = new Shared.Common.Models.TerminalModel(saved);
        Assert.Equal("Documentos Norte", model.GetDocumentPrintOptions(GTTypeId).Printer);
        Assert.Equal("ms-document", model.GetDocumentPrintOptions(MSTypeId).ReportFileId);
    }
}
