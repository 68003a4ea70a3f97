/*
 * Wraps an egg-grader equipment consumable entity so observable views can bind to it, exposing
 * only the consumable's product, which is read straight from the wrapped entity on each access.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>A consumable product an egg grader equipment uses.</summary>
public class EggGraderEquipmentConsumableModel : ObservableObject
{
    private readonly EggGraderEquipmentConsumable _eggGraderEquipmentConsumable;

    public EggGraderEquipmentConsumableModel(EggGraderEquipmentConsumable eggGraderEquipmentConsumable)
    {
        _eggGraderEquipmentConsumable = eggGraderEquipmentConsumable;
    }

    public Product? Product => _eggGraderEquipmentConsumable.Product;
}
