namespace Shared.Common.Entities;

public class EggSize
{
    public Guid? Id { get; set; }
}
