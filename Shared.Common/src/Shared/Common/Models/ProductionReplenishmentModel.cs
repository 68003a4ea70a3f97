using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A material the run's packagings need at the grader, with one line per packaging that uses it. Stock is what the
/// grader's virtual locations hold. Required: a product in production needs it.
/// </summary>
public class ProductionReplenishmentModel
{
    public Product Product { get; set; }

    public bool IsRequired { get; set; }

    public decimal Stock { get; set; }

    public List<ProductionReplenishmentLineModel> Lines { get; } = [];

    /// <summary>Less than two bowls' worth in stock, a bowl's worth being one unit of every packaging that uses the material.</summary>
    public bool IsRunningLow => Stock < 2 * Lines.Sum(l => l.Quantity);

    public override string ToString() => Product.Name;
}
