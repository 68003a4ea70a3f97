using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.ValueObjects;

namespace Shared.Common.Models;

/// <summary>
/// A document line as the screens show and edit it. UomOptions are the units the line's product offers: its
/// base unit (factor 1) and its ProductUoms with their factors to the base unit. Selecting one sets the line's
/// unit and the unit-to-base ratio saved with the line. Any change of the line or of its allocations is
/// raised as PropertyChanged, which DocumentModel counts as an edit.
/// </summary>
public class DocumentLineModel : ObservableObject
{
    private readonly DocumentLine _documentLine;
    private ProductModel? _product;
    private UomOption? _selectedUomOption;
    private decimal _fulfilledQuantity;

    public DocumentLineModel() : this(new DocumentLine())
    {
    }

    public DocumentLineModel(DocumentLine documentLine)
    {
        _documentLine = documentLine;

        // Lines built from navigations alone get their ids here, so lines can be matched by id.
        _documentLine.ProductId = documentLine.Product?.Id ?? documentLine.ProductId;
        _documentLine.BOMId = documentLine.BOM?.Id ?? documentLine.BOMId;
        _documentLine.ProductPackagingId = documentLine.ProductPackaging?.Id ?? documentLine.ProductPackagingId;
        _documentLine.UOMId = documentLine.UOM?.Id ?? documentLine.UOMId;

        _product = documentLine.Product == null ? null : new ProductModel(documentLine.Product);
        UomOptions = CreateUomOptions(documentLine.Product);
        _selectedUomOption = UomOptions.FirstOrDefault(o => o.Uom.Id == documentLine.UOMId);

        DocumentLineAllocations = new ObservableCollection<DocumentLineAllocationModel>((documentLine.DocumentLineAllocations ?? []).Select(dla => new DocumentLineAllocationModel(dla)));
        foreach (var allocation in DocumentLineAllocations)
        {
            allocation.PropertyChanged += DocumentLineAllocation_PropertyChanged;
        }

        DocumentLineAllocations.CollectionChanged += DocumentLineAllocations_CollectionChanged;
    }

    public Guid? Id => _documentLine.Id;

    public int LineNumber
    {
        get => _documentLine.LineNumber;
        set => SetProperty(_documentLine.LineNumber, value, _documentLine, (dl, v) => dl.LineNumber = v);
    }

    public DocumentLineType DocumentLineType => _documentLine.DocumentLineType;

    public ProductModel? Product
    {
        get => _product;
        set
        {
            if (!SetProperty(ref _product, value))
            {
                return;
            }

            _documentLine.Product = value?.GetEntity();
            _documentLine.ProductId = value?.Id;
            UomOptions = CreateUomOptions(_documentLine.Product);
            OnPropertyChanged(nameof(UomOptions));
        }
    }

    public Guid? ProductId => _documentLine.ProductId;

    public Guid? BOMId => _documentLine.BOMId;

    public Guid? ProductPackagingId => _documentLine.ProductPackagingId;

    public ProductPackaging? ProductPackaging => _documentLine.ProductPackaging;

    public Guid? OriginDocumentId => _documentLine.OriginDocumentId;

    public UOM? UOM => _documentLine.UOM;

    public Guid? UOMId => _documentLine.UOMId;

    public IReadOnlyList<UomOption> UomOptions { get; private set; }

    public UomOption? SelectedUomOption
    {
        get => _selectedUomOption;
        set
        {
            if (!SetProperty(ref _selectedUomOption, value))
            {
                return;
            }

            _documentLine.UOM = value?.Uom;
            _documentLine.UOMId = value?.Uom.Id;
            _documentLine.MainUOMId = _documentLine.Product?.UOM?.Id ?? _documentLine.Product?.UOMId;
            (_documentLine.UOMToMainNumerator, _documentLine.UOMToMainDenominator) = ToRatio(value?.ToBaseFactor ?? 1);
            OnPropertyChanged(nameof(UOM));
        }
    }

    /// <summary>Quantity in the line's unit.</summary>
    public decimal Quantity
    {
        get => _documentLine.Quantity;
        set => SetProperty(_documentLine.Quantity, value, _documentLine, (dl, v) => dl.Quantity = v);
    }

    public decimal OrderedQuantity => _documentLine.OrderedQuantity;

    /// <summary>Quantity already delivered against this line by later documents; shown only, not saved.</summary>
    public decimal FulfilledQuantity
    {
        get => _fulfilledQuantity;
        set => SetProperty(ref _fulfilledQuantity, value);
    }

    public ObservableCollection<DocumentLineAllocationModel> DocumentLineAllocations { get; }

    /// <summary>
    /// Sets Quantity to the sum of the allocations, converted into the line's unit through the base unit. An
    /// allocation without a unit of its own counts in the line's unit. Example: a line in boxes of 12 with
    /// allocations of 1 box and 6 units (factor 1) gives 1.5.
    /// </summary>
    public void RecalculateQuantity()
    {
        decimal lineFactor = SelectedUomOption?.ToBaseFactor ?? 1;
        decimal baseQuantity = DocumentLineAllocations.Sum(dla => dla.Quantity * (dla.SelectedUomOption?.ToBaseFactor
            ?? UomOptions.FirstOrDefault(o => o.Uom.Id == dla.UOMId)?.ToBaseFactor
            ?? lineFactor));
        Quantity = baseQuantity / lineFactor;
    }

    public DocumentLine GetEntity()
    {
        _documentLine.DocumentLineAllocations = DocumentLineAllocations.Select(dla => dla.GetEntity()).ToList();
        return _documentLine;
    }

    /// <summary>The product's base unit with factor 1, then each further unit it lists with its factor.</summary>
    internal static List<UomOption> CreateUomOptions(Product? product)
    {
        List<UomOption> options = [];
        if (product == null)
        {
            return options;
        }

        if (product.UOM != null)
        {
            options.Add(new UomOption { Uom = product.UOM, ToBaseFactor = 1 });
        }

        foreach (var productUom in product.ProductUoms ?? [])
        {
            if (productUom.UOM != null && options.All(o => o.Uom.Id != productUom.UOM.Id))
            {
                options.Add(new UomOption { Uom = productUom.UOM, ToBaseFactor = productUom.ToBaseFactor });
            }
        }

        return options;
    }

    /// <summary>A factor as a whole-number ratio, e.g. 12 gives 12/1 and 0.25 gives 25/100.</summary>
    internal static (long Numerator, long Denominator) ToRatio(decimal factor)
    {
        long denominator = 1;
        while (factor != decimal.Truncate(factor))
        {
            factor *= 10;
            denominator *= 10;
        }

        return ((long)factor, denominator);
    }

    private void DocumentLineAllocations_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (DocumentLineAllocationModel allocation in e.OldItems ?? Array.Empty<DocumentLineAllocationModel>())
        {
            allocation.PropertyChanged -= DocumentLineAllocation_PropertyChanged;
        }

        foreach (DocumentLineAllocationModel allocation in e.NewItems ?? Array.Empty<DocumentLineAllocationModel>())
        {
            allocation.PropertyChanged += DocumentLineAllocation_PropertyChanged;
        }

        OnPropertyChanged(nameof(DocumentLineAllocations));
    }

    private void DocumentLineAllocation_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(DocumentLineAllocations));
    }
}
