using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>A box of a production run; LabeledAt is when its label was reported, IsConfirmed whether it was confirmed.</summary>
public class ProductionRunBoxModel : ObservableObject
{
    private readonly ProductionRunBox _productionRunBox;

    public ProductionRunBoxModel(ProductionRunBox productionRunBox)
    {
        _productionRunBox = productionRunBox;
    }

    public Guid? Id => _productionRunBox.Id;

    public string BoxCode => _productionRunBox.BoxCode;

    public bool IsConfirmed => _productionRunBox.IsConfirmed;

    public DateTime? LabeledAt => _productionRunBox.LabeledAt;
}
