// Stand-in for the backend server: its in-memory store.
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;

namespace ApiServer.Data;

/// <summary>
/// EF Core InMemory store over every Shared.Common entity (each class of Shared.Common.Entities with an Id),
/// plus the stand-in's own <see cref="SequenceCounter"/> rows. Facts the entities do not carry are shadow
/// properties, filled from seed.json and read with EF.Property.
/// </summary>
public class StandInDbContext(DbContextOptions<StandInDbContext> options) : DbContext(options)
{
    public static IEnumerable<Type> EntityTypes => typeof(Document).Assembly.GetTypes()
        .Where(t => t.Namespace == typeof(Document).Namespace && t.IsClass && t.IsPublic && t.GetProperty("Id") != null);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        foreach (var type in EntityTypes)
        {
            modelBuilder.Entity(type).HasKey("Id");
        }
        modelBuilder.Entity<SequenceCounter>().HasKey(c => c.Key);

        modelBuilder.Entity<Location>(b =>
        {
            b.Property<bool>("HasStock");
            b.Property<bool>("CanReceiveEggs");
            b.Property<bool>("ProducesEggs");
            b.Property<bool>("IsVirtual");
            b.Property<bool>("IsTransit");
            b.Property<Guid?>("EggGraderId");
        });
        modelBuilder.Entity<Supplier>().Property<bool>("IsActive");
        modelBuilder.Entity<SupplierProductType>().Property<Guid?>("ProductTypeId");
        modelBuilder.Entity<DocumentLease>().Property<DateTime>("ExpiresAt");
        modelBuilder.Entity<ProductionRun>(b =>
        {
            b.Property<Guid?>("EggGraderId");
            b.Property<Guid?>("ProductionRunStatusId");
        });
    }
}
