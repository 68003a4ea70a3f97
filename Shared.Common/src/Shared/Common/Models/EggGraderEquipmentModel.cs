using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>An equipment of an egg grader, on one grader track, with the consumable products it uses.</summary>
public class EggGraderEquipmentModel : ObservableObject
{
    private readonly EggGraderEquipment _eggGraderEquipment;

    public EggGraderEquipmentModel(EggGraderEquipment eggGraderEquipment)
    {
        _eggGraderEquipment = eggGraderEquipment;
        EggGraderEquipmentConsumables = new(eggGraderEquipment.EggGraderEquipmentConsumables.Select(c => new EggGraderEquipmentConsumableModel(c)));
    }

    /// <summary>The grader track the equipment sits on; matches Location.EggGraderTrackNum of the grader's virtual locations.</summary>
    public int? EggGraderTrack => _eggGraderEquipment.EggGraderTrack;

    public ObservableCollection<EggGraderEquipmentConsumableModel> EggGraderEquipmentConsumables { get; }

    public EggGraderEquipment GetEntity() => _eggGraderEquipment;
}
