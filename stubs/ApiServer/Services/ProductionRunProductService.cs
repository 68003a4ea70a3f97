// Stand-in for the backend server: changes to the products of a production run.
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Shared.Common.Entities;

namespace ApiServer.Services;

/// <summary>Stores a run product's packagings and tells the clients that the product and its run changed.</summary>
public class ProductionRunProductService(StandInDbContext db, EntityEvents events)
{
    public async Task UpdateProductAsync(Guid productionRunProductId, Guid? productPackagingId, Guid? nextProductPackagingId)
    {
        var product = await db.Set<ProductionRunProduct>().FirstAsync(p => p.Id == productionRunProductId);
        product.ProductPackagingId = productPackagingId;
        product.NextProductPackagingId = nextProductPackagingId;
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        await events.SavedAsync(product, productionRunProductId, true);
        await events.SavedAsync(new ProductionRun { Id = product.ProductionRunId }, product.ProductionRunId!.Value, true);
    }
}
