/*
 * Wraps a DocumentLineAllocation for binding. Each setter goes through SetProperty against the
 * entity, so PropertyChanged fires only when the new value differs from the stored one. Product is
 * held as a ProductModel wrapper, and its setter copies the entity and id back. Choosing a unit
 * option sets UOM and stores the product's main unit and the option's factor as a whole-number
 * ratio through DocumentLineModel.ToRatio.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;
using Shared.Common.ValueObjects;

namespace Shared.Common.Models;

/// <summary>
/// One allocation of a document line (where a quantity comes from and goes to, on which lot and pallet).
/// Setting a navigation also sets its id on the wrapped DocumentLineAllocation.
/// </summary>
public class DocumentLineAllocationModel : ObservableObject
{
    /// <summary>
    /// Every property reads and writes this entity directly, so edits land in it at once.
    /// </summary>
    private readonly DocumentLineAllocation _allocation;
    private ProductModel? _product;
    private UomOption? _selectedUomOption;

    public DocumentLineAllocationModel() : this(new DocumentLineAllocation())
    {
    }

    public DocumentLineAllocationModel(DocumentLineAllocation allocation)
    {
        _allocation = allocation;
        // Product returns this cached wrapper, not _allocation.Product, so the wrapper is built
        // only here and in the Product setter.
        _product = allocation.Product == null ? null : new ProductModel(allocation.Product);
    }

    public Location? OriginLocation
    {
        get => _allocation.OriginLocation;
        // SetProperty compares with the default equality comparer, and only on a difference does
        // the lambda run and PropertyChanged fire.
        set => SetProperty(_allocation.OriginLocation, value, _allocation, (a, v) => (a.OriginLocation, a.OriginLocationId) = (v, v?.Id));
    }

    public Guid? OriginLocationId => _allocation.OriginLocationId;

    public Location? DestinationLocation
    {
        get => _allocation.DestinationLocation;
        set => SetProperty(_allocation.DestinationLocation, value, _allocation, (a, v) => (a.DestinationLocation, a.DestinationLocationId) = (v, v?.Id));
    }

    public ProductModel? Product
    {
        get => _product;
        set
        {
            // Compares wrapper instances; only when the wrapper changed are the entity and id
            // copied back, and a null value clears both.
            if (SetProperty(ref _product, value))
            {
                (_allocation.Product, _allocation.ProductId) = (value?.GetEntity(), value?.Id);
            }
        }
    }

    public Guid? ProductId => _allocation.ProductId;

    public Lot? Lot
    {
        get => _allocation.Lot;
        set => SetProperty(_allocation.Lot, value, _allocation, (a, v) => (a.Lot, a.LotId) = (v, v?.Id));
    }

    public HandlingUnit? OriginHandlingUnit
    {
        get => _allocation.OriginHandlingUnit;
        set => SetProperty(_allocation.OriginHandlingUnit, value, _allocation, (a, v) => (a.OriginHandlingUnit, a.OriginHandlingUnitId) = (v, v?.Id));
    }

    public HandlingUnit? DestinationHandlingUnit
    {
        get => _allocation.DestinationHandlingUnit;
        set => SetProperty(_allocation.DestinationHandlingUnit, value, _allocation, (a, v) => (a.DestinationHandlingUnit, a.DestinationHandlingUnitId) = (v, v?.Id));
    }

    public ProductPackaging? ProductPackaging
    {
        get => _allocation.ProductPackaging;
        set => SetProperty(_allocation.ProductPackaging, value, _allocation, (a, v) => (a.ProductPackaging, a.ProductPackagingId) = (v, v?.Id));
    }

    /// <summary>Quantity in the allocation's unit.</summary>
    public decimal Quantity
    {
        get => _allocation.Quantity;
        set => SetProperty(_allocation.Quantity, value, _allocation, (a, v) => a.Quantity = v);
    }

    public UOM? UOM
    {
        get => _allocation.UOM;
        set => SetProperty(_allocation.UOM, value, _allocation, (a, v) => (a.UOM, a.UOMId) = (v, v?.Id));
    }

    public Guid? UOMId => _allocation.UOMId;

    /// <summary>The allocation's unit with its factor to the product's base unit; sets UOM and the unit-to-base ratio.</summary>
    public UomOption? SelectedUomOption
    {
        get => _selectedUomOption;
        set
        {
            // Choosing the same option again returns here, leaving UOM and the stored ratio as
            // they were.
            if (!SetProperty(ref _selectedUomOption, value))
            {
                return;
            }

            // Going through the UOM setter raises its own PropertyChanged and also sets UOMId.
            UOM = value?.Uom;
            // MainUOMId prefers the loaded product unit's id over the product's UOMId and is null
            // without a Product. The ratio is then stored: a factor of 12 gives 12/1, 0.25 gives
            // 25/100, and a cleared option counts as 1, giving 1/1. These two writes raise no
            // PropertyChanged.
            _allocation.MainUOMId = _allocation.Product?.UOM?.Id ?? _allocation.Product?.UOMId;
            (_allocation.UOMToMainNumerator, _allocation.UOMToMainDenominator) = DocumentLineModel.ToRatio(value?.ToBaseFactor ?? 1);
        }
    }

    /// <summary>
    /// Returns the live entity rather than a copy, so later edits through this model keep changing
    /// it.
    /// </summary>
    public DocumentLineAllocation GetEntity() => _allocation;
}
