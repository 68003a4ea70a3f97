/*
 * Tests the document helpers on plain in-memory entities and models, with no services involved. It
 * covers the fulfilment state from shipped quantities per line, date adjustment, and creation or
 * reuse of component and finished-product lines. It also checks the unit options and quantity
 * conversion on a line model, change tracking on a loaded DocumentModel, and the GS1 check digit.
 * Products come from NewProduct, whose base unit is Unit and which also offers Box at 12 base
 * units, so every conversion here is between factors 1 and 12.
 */
using Shared.Common.Common;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Models;
using Shared.Common.Util;

namespace Tests.Common;

public class DocumentUtilTests
{
    /// <summary>
    /// Both units are static and shared by every test, so assertions can compare them by reference
    /// with Assert.Same.
    /// </summary>
    private static readonly UOM Unit = new() { Id = Guid.NewGuid(), Name = "UN" };
    private static readonly UOM Box = new() { Id = Guid.NewGuid(), Name = "CX" };

    // Base unit UN; a box holds 12.
    private static Product NewProduct() => new()
    {
        Id = Guid.NewGuid(),
        UOM = Unit,
        UOMId = Unit.Id,
        ProductUoms = [new ProductUom { UOMId = Box.Id, UOM = Box, ToBaseFactor = 12 }],
    };

    [Fact]
    public void CalculateFulfillmentState_compares_shipped_with_ordered_per_line()
    {
        var a = new DocumentLine { Id = Guid.NewGuid(), OrderedQuantity = 10 };
        var b = new DocumentLine { Id = Guid.NewGuid(), OrderedQuantity = 5 };
        List<DocumentLine> lines = [a, b];

        // The shipped map is keyed by line id; an empty map leaves every line unshipped.
        Assert.Equal(FulfillmentState.NotShipped, DocumentUtil.CalculateFulfillmentState(lines, []));
        // b has no entry, so it counts as not shipped.
        Assert.Equal(FulfillmentState.Partial, DocumentUtil.CalculateFulfillmentState(lines, new() { [a.Id!.Value] = 10 }));
        // Over-shipping a counts as full.
        Assert.Equal(FulfillmentState.Complete, DocumentUtil.CalculateFulfillmentState(lines, new() { [a.Id!.Value] = 12, [b.Id!.Value] = 5 }));
    }

    [Fact]
    public void AdjustTime_gives_now_for_today_end_of_day_for_the_past_and_start_of_day_for_the_future()
    {
        var before = DateTime.Now;
        // For today the result is the current time, so it must fall between the clock readings
        // taken before and after the call.
        var today = DocumentUtil.AdjustTime(DateTime.Today);
        Assert.InRange(today, before, DateTime.Now);

        var past = DateTime.Today.AddDays(-3);
        // A date three days back at 08:00 becomes 23:59:59 on that day, and a date two days ahead
        // at 15:00 becomes that day's midnight.
        Assert.Equal(past.AddHours(23).AddMinutes(59).AddSeconds(59), DocumentUtil.AdjustTime(past.AddHours(8)));

        var future = DateTime.Today.AddDays(2);
        Assert.Equal(future, DocumentUtil.AdjustTime(future.AddHours(15)));
    }

    [Fact]
    public void GetOrCreateComponentLine_appends_one_line_in_the_base_unit_and_then_reuses_it()
    {
        var document = new DocumentModel();
        var product = NewProduct();

        var line = DocumentUtil.GetOrCreateComponentLine(document, product, 5);

        Assert.Same(line, Assert.Single(document.DocumentLines));
        Assert.Equal(DocumentLineType.Component, line.DocumentLineType);
        Assert.Equal(Unit.Id, line.UOMId);
        Assert.Equal(5, line.OrderedQuantity);

        // The second call, with 8, returns the existing line and leaves its quantity at 5, so the
        // quantity passed in applies only when a line is created.
        Assert.Same(line, DocumentUtil.GetOrCreateComponentLine(document, product, 8));
        Assert.Single(document.DocumentLines);
        Assert.Equal(5, line.OrderedQuantity);
    }

    [Fact]
    public void GetOrCreateFinishedProductLine_selects_the_packaging_unit_reuses_a_match_and_rejects_a_unit_not_offered()
    {
        var document = new DocumentModel();
        var product = NewProduct();
        var bom = new BOM { Id = Guid.NewGuid() };
        var boxPackaging = new ProductPackaging { Id = Guid.NewGuid(), UOMId = Box.Id };

        var boxed = DocumentUtil.GetOrCreateFinishedProductLine(document, product, bom, boxPackaging);
        Assert.Equal(DocumentLineType.FinishedProduct, boxed.DocumentLineType);
        Assert.Same(Box, boxed.SelectedUomOption!.Uom);
        // Calling again with the same product, BOM and packaging finds the boxed line instead of
        // appending another.
        Assert.Same(boxed, DocumentUtil.GetOrCreateFinishedProductLine(document, product, bom, boxPackaging));

        // Without a packaging the product's base unit is used, on a line of its own.
        var loose = DocumentUtil.GetOrCreateFinishedProductLine(document, product, bom, null);
        Assert.Same(Unit, loose.SelectedUomOption!.Uom);
        Assert.Equal(2, document.DocumentLines.Count);

        // This packaging names a unit the product does not offer, so the call throws, and the list
        // afterwards shows that no line was added.
        var palletPackaging = new ProductPackaging { Id = Guid.NewGuid(), UOMId = Guid.NewGuid() };
        Assert.ThrowsAny<Exception>(() => DocumentUtil.GetOrCreateFinishedProductLine(document, product, bom, palletPackaging));
        Assert.Equal([boxed, loose], document.DocumentLines);
    }

    [Fact]
    public void A_line_offers_the_product_units_and_converts_allocations_into_its_unit()
    {
        var line = new DocumentLineModel { Product = new ProductModel(NewProduct()) };

        // The base unit comes first with factor 1, followed by each ProductUom with its
        // ToBaseFactor.
        Assert.Equal([(Unit, 1m), (Box, 12m)], line.UomOptions.Select(o => (o.Uom, o.ToBaseFactor)));

        var box = line.UomOptions[1];
        line.SelectedUomOption = box;
        var entity = line.GetEntity();
        // With Box selected, the entity stores the box unit, numerator 12 and denominator 1 for
        // converting to the main unit, and the product's base unit as MainUOMId.
        Assert.Equal((Box.Id, 12L, 1L, Unit.Id), (entity.UOMId, entity.UOMToMainNumerator, entity.UOMToMainDenominator, entity.MainUOMId));

        // 1 box plus 6 units is 1.5 boxes; an allocation without a unit counts in the line's unit.
        line.DocumentLineAllocations.Add(new DocumentLineAllocationModel { Quantity = 1, SelectedUomOption = box });
        line.DocumentLineAllocations.Add(new DocumentLineAllocationModel { Quantity = 6, SelectedUomOption = line.UomOptions[0] });
        // Trace: 1 box is 12 units, and adding 6 units gives 18 units; 18 divided by 12 is 1.5
        // boxes.
        line.RecalculateQuantity();
        Assert.Equal(1.5m, line.Quantity);
        line.DocumentLineAllocations.Add(new DocumentLineAllocationModel { Quantity = 2 });
        line.RecalculateQuantity();
        // The allocation without a unit is taken as 2 boxes, which raises the total from 1.5 to
        // 3.5.
        Assert.Equal(3.5m, line.Quantity);

        // The converter takes the target factor first: 30 boxes are 360 units.
        Assert.Equal(360m, UOMConverter.Convert(30, 1, 12));
        // 4 units into a factor of 12 is 4 × 1 / 12 = 0.333…, which comes back as 0.33, two
        // decimals, matching the fourth argument.
        Assert.Equal(0.33m, UOMConverter.Convert(4, 12, 1, 2));
    }

    [Fact]
    public void A_loaded_document_is_unchanged_until_its_header_lines_or_allocations_are_edited()
    {
        var status = new DocumentStatus { Id = Guid.NewGuid() };
        var allocation = new DocumentLineAllocation();
        var document = new Document { DocumentStatus = status, DocumentStatusId = status.Id, DocumentLines = [new DocumentLine { DocumentLineAllocations = [allocation] }] };

        var model = new DocumentModel(document);
        model.DocumentStatus = new DocumentStatus { Id = status.Id }; // same status from a reloaded list
        model.DocumentLines[0].FulfilledQuantity = 3;                  // shown only
        Assert.False(model.IsChanged);

        // Editing a handling unit on an allocation two levels down does mark the model, so change
        // tracking reaches through lines into their allocations.
        model.DocumentLines[0].DocumentLineAllocations[0].DestinationHandlingUnit = new HandlingUnit();
        Assert.True(model.IsChanged);
        // GetEntity returns the very Document instance the model was built from.
        Assert.Same(document, model.GetEntity());
    }

    [Theory]
    [InlineData("400638133393", "1")]       // EAN-13 4006381333931
    [InlineData("03600029145", "2")]        // UPC-A 036000291452
    [InlineData("10614141123456789", "7")]  // SSCC 106141411234567897
    public void CalculateCheckDigit_gives_the_GS1_mod10_digit(string digits, string checkDigit)
    {
        // Each case passes the code without its last digit and expects that digit back; the full
        // code is in the comment beside the case.
        Assert.Equal(checkDigit, GtinUtil.CalculateCheckDigit(digits));
    }
}
