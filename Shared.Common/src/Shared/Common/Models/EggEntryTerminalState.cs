using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>What the egg-entry screen remembers per terminal (stored as JSON in TerminalState).</summary>
public class EggEntryTerminalState
{
    /// <summary>The packaging-material stock levels the operator chose, at most one per material product.</summary>
    public List<StockLevel> SelectedStockLevels { get; set; } = [];
}
