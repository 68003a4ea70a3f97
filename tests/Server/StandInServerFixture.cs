using ApiServer;
using ApiServer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Shared.Client;
using Shared.Client.Services;

namespace Tests.Server;

/// <summary>One stand-in server on a free local port for a test class; clients connect through the real client runtime.</summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    public static readonly Guid TerminalId = new("00000000-0000-0000-0018-000000000001");
    public static readonly Guid StockEntryTypeId = new("00000000-0000-0000-0001-000000000005");
    public static readonly Guid InternalMovementTypeId = new("00000000-0000-0000-0001-000000000007");
    public static readonly Guid SeriesAId = new("00000000-0000-0000-0008-000000000001");
    public static readonly Guid RawEggProductId = new("00000000-0000-0000-0010-000000000001");
    public static readonly Guid PavilionId = new("00000000-0000-0000-0009-000000000002");
    public static readonly Guid RawEggWarehouseId = new("00000000-0000-0000-0009-000000000004");
    public static readonly Guid FinishedGoodsWarehouseId = new("00000000-0000-0000-0009-000000000005");
    public static readonly Guid NorthWarehouseId = new("00000000-0000-0000-0009-00000000000b");
    public static readonly Guid PalletTypeId = new("00000000-0000-0000-0005-000000000001");

    private WebApplication _app = null!;

    public IServiceProvider Client { get; private set; } = null!;

    /// <summary>The stand-in's print server, whose recorded jobs the tests read.</summary>
    public PrintServer Printer => _app.Services.GetRequiredService<PrintServer>();

    public async Task InitializeAsync()
    {
        _app = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Client = await ConnectAsync();
    }

    /// <summary>A new client (its own connection and event store) with its ApiClient started.</summary>
    public async Task<IServiceProvider> ConnectAsync()
    {
        var provider = new ServiceCollection().AddLogging().AddClientRuntime(_app.Urls.First()).BuildServiceProvider();
        await provider.GetRequiredService<ApiClient>().StartAsync();
        return provider;
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
    }
}
