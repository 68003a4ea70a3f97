namespace Shared.Common.Interfaces;

/// <summary>Resolved by callers; no member is called yet.</summary>
public interface IProductionBatchService
{
}
