// Stand-in for the backend server: how it is put together.
using System.Text.Json.Serialization;
using ApiServer.Data;
using ApiServer.Services;
using Microsoft.EntityFrameworkCore;

namespace ApiServer;

/// <summary>Builds the stand-in: the hub at /hub (JSON, cycles cut) over an InMemory store filled from seed.json.</summary>
public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR(options =>
            {
                options.EnableDetailedErrors = true;
                options.MaximumReceiveMessageSize = null;
            })
            .AddJsonProtocol(options => options.PayloadSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
        var databaseName = Guid.NewGuid().ToString();
        builder.Services.AddDbContext<StandInDbContext>(options => options.UseInMemoryDatabase(databaseName));
        builder.Services.AddScoped<CatalogService>();
        builder.Services.AddScoped<DocumentService>();
        builder.Services.AddScoped<InventoryService>();
        builder.Services.AddScoped<LocationService>();
        builder.Services.AddScoped<ProductService>();
        builder.Services.AddScoped<SupplierService>();
        builder.Services.AddScoped<ProductionRunService>();
        builder.Services.AddScoped<EntityWriter>();
        builder.Services.AddScoped<DocumentLeaseService>();
        builder.Services.AddScoped<SequenceCounterService>();
        builder.Services.AddSingleton<EntityEvents>();
        builder.Services.AddSingleton<PrintServer>();
        builder.Services.AddScoped<InternalMovementService>();
        builder.Services.AddScoped<TransportReceiptService>();
        builder.Services.AddScoped<ShipmentService>();
        builder.Services.AddScoped<ProductionRunProductService>();
        builder.Services.AddScoped<ProductionConfirmationService>();

        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
        {
            SeedLoader.Load(scope.ServiceProvider.GetRequiredService<StandInDbContext>(), Path.Combine(AppContext.BaseDirectory, "seed.json"));
        }
        app.MapHub<ApiHub>("/hub");
        return app;
    }
}
