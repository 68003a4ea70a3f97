/*
 * Wraps an egg grader entity for the production screens, building one equipment model per
 * equipment at construction. Id reads straight through to the wrapped entity.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>An egg grader with its equipments and their consumables.</summary>
public class EggGraderModel : ObservableObject
{
    private readonly EggGrader _eggGrader;

    public EggGraderModel(EggGrader eggGrader)
    {
        _eggGrader = eggGrader;
        // The collection is filled once here, so equipments added to the entity later do not
        // appear in it.
        EggGraderEquipments = new(eggGrader.EggGraderEquipments.Select(e => new EggGraderEquipmentModel(e)));
    }

    public Guid? Id => _eggGrader.Id;

    public ObservableCollection<EggGraderEquipmentModel> EggGraderEquipments { get; }
}
