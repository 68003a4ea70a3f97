/*
 * An entity that holds only its optional Guid id.
 */
namespace Shared.Common.Entities;

public class TradeLot
{
    public Guid? Id { get; set; }
}
