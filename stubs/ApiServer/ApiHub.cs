// Stand-in for the backend server: the hub the client runtime calls.
using ApiServer.Services;
using Microsoft.AspNetCore.SignalR;
using Shared.Common.Dtos;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Models;

namespace ApiServer;

/// <summary>
/// The hub at /hub: one method per call the client makes, named "{Area}_{Method}" as the client's HubServiceProxy
/// derives it (IDocumentService.GetAllAsync -> Document_GetAllAsync), with the interface method's parameters in
/// order; PrintServer_* are the calls of DocumentPrintingService. Each hands on to a service.
/// </summary>
public class ApiHub(
    CatalogService catalog,
    DocumentService documents,
    InventoryService inventory,
    LocationService locations,
    ProductService products,
    SupplierService suppliers,
    ProductionRunService productionRuns,
    EntityWriter writer,
    DocumentLeaseService leases,
    SequenceCounterService counters,
    PrintServer printServer,
    InternalMovementService internalMovements,
    TransportReceiptService transportReceipts,
    ShipmentService shipments,
    ProductionRunProductService productionRunProducts,
    ProductionConfirmationService productionConfirmation) : Hub
{
    public Task<Company> Company_GetAsync() => catalog.FirstAsync<Company>();

    public Task<List<DocumentStatus>> DocumentStatus_GetAllAsync() => catalog.GetAllAsync<DocumentStatus>();

    public Task<List<DocumentType>> DocumentType_GetAllAsync(string? searchQuery, object? filter, string[]? includes, bool track) =>
        catalog.GetAllAsync<DocumentType>(includes);

    public Task<List<DocumentTypeDocumentStatusMapping>> DocumentTypeDocumentStatusMapping_GetAllAsync(string[]? includes, bool track) =>
        catalog.GetAllAsync<DocumentTypeDocumentStatusMapping>(includes);

    public async Task<List<DocumentTypeDocumentStatusMapping>> DocumentTypeDocumentStatusMapping_GetByDocumentTypeIdAsync(Guid documentTypeId, string[]? includes) =>
        (await catalog.GetAllAsync<DocumentTypeDocumentStatusMapping>(includes)).Where(m => m.DocumentTypeId == documentTypeId).OrderBy(m => m.SortOrder).ToList();

    public Task<List<Driver>> Driver_GetAllAsync() => catalog.GetAllAsync<Driver>();

    public Task<List<EggProductionSystem>> EggProductionSystem_GetAllAsync() => catalog.GetAllAsync<EggProductionSystem>();

    public Task<List<Employee>> Employee_GetAllAsync() => catalog.GetAllAsync<Employee>();

    public Task<List<HandlingUnitType>> HandlingUnitType_GetAllAsync(string[]? includes, bool track) => catalog.GetAllAsync<HandlingUnitType>(includes);

    public Task<List<LotType>> LotType_GetAllAsync(string[]? includes, bool track) => catalog.GetAllAsync<LotType>(includes);

    public Task<List<ProductType>> ProductType_GetAllAsync(string[]? includes, bool track) => catalog.GetAllAsync<ProductType>(includes);

    public Task<List<ProductionRunStatus>> ProductionRunStatus_GetAllAsync() => catalog.GetAllAsync<ProductionRunStatus>();

    public Task<List<ProductionRunSupplyStatus>> ProductionRunSupplyStatus_GetAllAsync() => catalog.GetAllAsync<ProductionRunSupplyStatus>();

    public Task<List<ProductionState>> ProductionState_GetAllAsync() => catalog.GetAllAsync<ProductionState>();

    public Task<List<Series>> Series_GetAllAsync(string[]? includes, bool track) => catalog.GetAllAsync<Series>(includes);

    public Task<Series?> Series_FindByIdAsync(Guid id) => catalog.FindByIdAsync<Series>(id);

    public Task<List<Supplier>> Supplier_GetAllAsync(SupplierFilter? filter, string[]? includes) => suppliers.GetAllAsync(filter, includes);

    public Task<List<TerminalScreen>> TerminalScreen_GetAllAsync() => catalog.GetAllAsync<TerminalScreen>();

    public Task<List<TerminalState>> TerminalState_GetAllAsync() => catalog.GetAllAsync<TerminalState>();

    /// <summary>A state without id replaces the stored one of the same terminal and screen (the client never learns the id).</summary>
    public async Task TerminalState_SaveAsync(TerminalState terminalState)
    {
        terminalState.Id ??= (await catalog.GetAllAsync<TerminalState>())
            .FirstOrDefault(s => s.TerminalId == terminalState.TerminalId && s.TerminalScreenId == terminalState.TerminalScreenId)?.Id;
        await writer.SaveAsync(terminalState);
    }

    public Task<List<UOM>> UOM_GetAllAsync() => catalog.GetAllAsync<UOM>();

    public Task<List<User>> User_GetAllAsync() => catalog.GetAllAsync<User>();

    public Task<User?> User_FindByIdAsync(Guid id) => catalog.FindByIdAsync<User>(id);

    public Task<List<Vehicle>> Vehicle_GetAllAsync() => catalog.GetAllAsync<Vehicle>();

    public Task<Location?> Location_FindByIdAsync(Guid id) => catalog.FindByIdAsync<Location>(id);

    public Task<List<Location>> Location_GetAllAsync(string? searchQuery, LocationFilter? filter, string[]? includes) =>
        locations.GetAllAsync(searchQuery, filter, includes);

    public Task<List<Location>> Location_GetVirtualForEggGraderAsync(Guid eggGraderId) => locations.GetVirtualForEggGraderAsync(eggGraderId);

    public Task<EggGrader?> EggGrader_FindByIdAsync(Guid id, string[]? includes) => catalog.FindByIdAsync<EggGrader>(id, includes);

    public Task<HandlingUnit?> HandlingUnit_FindByIdAsync(Guid id, string[]? includes) => catalog.FindByIdAsync<HandlingUnit>(id, includes);

    public Task<List<HandlingUnit>> HandlingUnit_GetByIdsAsync(List<Guid> ids) => catalog.GetByIdsAsync<HandlingUnit>(ids);

    public Task<Guid> HandlingUnit_SaveAsync(HandlingUnit handlingUnit) => writer.SaveAsync(handlingUnit);

    public Task<Product?> Product_FindByIdAsync(Guid id, string[]? includes) => catalog.FindByIdAsync<Product>(id, includes);

    public Task<List<Product>> Product_GetAllAsync(string? searchQuery, ProductFilter? filter, string[]? includes) =>
        products.GetAllAsync(searchQuery, filter, includes);

    public Task<PaginatedResult<Product>> Product_GetPaginatedAsync(int page, int pageSize, string? searchQuery, ProductFilter? filter, string[]? includes) =>
        products.GetPaginatedAsync(page, pageSize, searchQuery, filter, includes);

    public Task<List<Product>> Product_GetRawEggProductsWithDefectAsync(Guid eggProductionSystemId, string[]? includes) =>
        products.GetRawEggProductsWithDefectAsync(eggProductionSystemId, includes);

    public Task<ProductionRun?> ProductionRun_FindByIdAsync(Guid id, string[]? includes) => catalog.FindByIdAsync<ProductionRun>(id, includes);

    public Task<ProductionRun?> ProductionRun_FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes) =>
        productionRuns.FindUnfinishedByEggGraderIdAsync(eggGraderId, includes);

    public Task<Terminal?> Terminal_FindByIdAsync(Guid id, string[]? includes) => catalog.FindByIdAsync<Terminal>(id, includes);

    public Task<List<Terminal>> Terminal_GetAllAsync(string? searchQuery, object? filter, string[]? includes, bool track) =>
        catalog.GetAllAsync<Terminal>(includes);

    public Task Terminal_SaveAsync(Terminal terminal) => writer.SaveAsync(terminal);

    public Task<TerminalTemplate?> TerminalTemplate_FindByIdAsync(Guid id, string[]? includes) => catalog.FindByIdAsync<TerminalTemplate>(id, includes);

    public Task<List<Document>> Document_GetAllAsync(string? searchQuery, DocumentFilter? filter, string[]? includes, bool track) =>
        documents.GetAllAsync(searchQuery, filter, includes);

    public Task<int> Document_GetCountAsync(DocumentFilter filter) => documents.GetCountAsync(filter);

    public Task<DateTime?> Document_GetLastDateAsync(Guid? documentTypeId, Guid? seriesId) => documents.GetLastDateAsync(documentTypeId, seriesId);

    public Task<Document?> Document_FindByIdAsync(Guid id, string[]? includes) => catalog.FindByIdAsync<Document>(id, includes);

    public Task<Document?> Document_FindByBarcodeAsync(string barcode) => documents.FindByBarcodeAsync(barcode);

    public async Task<Guid> Document_SaveDocumentAsync(Document document)
    {
        await shipments.AllocateAsync(document);
        return await documents.SaveDocumentAsync(document);
    }

    public Task<Dictionary<Guid, decimal>> Document_GetFulfilledQuantitiesAsync(List<Guid> documentIds) => documents.GetFulfilledQuantitiesAsync(documentIds);

    public Task<List<OutstandingOrderDemandEntry>> Document_GetOutstandingOrderDemandAsync(DateTime referenceDate) =>
        documents.GetOutstandingOrderDemandAsync(referenceDate);

    public Task<List<StockLevel>> Inventory_GetStockLevelsAsync(InventoryFilter filter, bool loadProducts, bool loadLots) =>
        inventory.GetStockLevelsAsync(filter, loadProducts, loadLots);

    public Task<List<HandlingUnit>> Inventory_GetHandlingUnitsInLocationAsync(Guid locationId, Guid? productTypeId) =>
        inventory.GetHandlingUnitsInLocationAsync(locationId, productTypeId);

    public Task<Dictionary<Guid, decimal>> Inventory_GetCurrentStockForProductsAsync(InventoryFilter filter) =>
        inventory.GetCurrentStockForProductsAsync(filter);

    public Task<List<PackagingMaterialStockModel>> PackagingMaterial_GetPackagingMaterialStockAsync(PackSpecProduct packSpecProduct, decimal quantity, Guid locationId) =>
        inventory.GetPackagingMaterialStockAsync(packSpecProduct, quantity, locationId);

    public Task<List<DocumentLease>> DocumentLease_GetActiveAsync() => leases.GetActiveAsync();

    public Task<DocumentLease?> DocumentLease_FindByDocumentIdAsync(Guid documentId) => leases.FindByDocumentIdAsync(documentId);

    public Task<DocumentLease?> DocumentLease_AcquireAsync(Guid documentId, Guid terminalId, TimeSpan duration) =>
        leases.AcquireAsync(documentId, terminalId, duration);

    public Task<DocumentLease?> DocumentLease_RenewAsync(DocumentLease lease, TimeSpan duration) => leases.RenewAsync(lease, duration);

    public Task DocumentLease_ReleaseAsync(DocumentLease lease) => leases.ReleaseAsync(lease);

    public Task<long> SequenceCounter_AllocateNextSsccNumberAsync(string gs1Prefix, int extensionDigit) =>
        counters.AllocateNextSsccNumberAsync(gs1Prefix, extensionDigit);

    public Task<long> SequenceCounter_AllocateNextLpnNumberAsync(Series series, Location location, DateTime date) =>
        counters.AllocateNextLpnNumberAsync(series, location, date);

    public Task PrintServer_PrintPalletLabelsAsync(Guid documentId, string printer, string reportFileId, int numCopies, List<string>? handlingUnitIdentifiers) =>
        printServer.PrintAsync(nameof(PrintServer_PrintPalletLabelsAsync), documentId, printer, reportFileId, numCopies, handlingUnitIdentifiers);

    public Task PrintServer_PrintDocumentAsync(Guid documentId, string printer, string reportFileId, int numCopies, bool unsynced) =>
        printServer.PrintAsync(nameof(PrintServer_PrintDocumentAsync), documentId, printer, reportFileId, numCopies, unsynced);

    public Task PrintServer_PrintPackagingLabelAsync(PackagingLabelDto packagingLabel, string printer, string reportFileId, int numCopies) =>
        printServer.PrintAsync(nameof(PrintServer_PrintPackagingLabelAsync), packagingLabel, printer, reportFileId, numCopies);

    public Task<List<DocumentLine>> DocumentLine_GetAvailableInLocationAsync(Guid locationId) => internalMovements.GetAvailableInLocationAsync(locationId);

    public Task Document_SetDocumentStatusAsync(Guid documentId, Guid documentStatusId) => transportReceipts.SetDocumentStatusAsync(documentId, documentStatusId);
    public Task Document_SyncManyAsync(List<Document> documents) => transportReceipts.SyncManyAsync(documents);

    public async Task<List<Customer>> Customer_GetAllAsync(CustomerFilter? filter) =>
        (await catalog.GetAllAsync<Customer>()).Where(c => filter?.IsActive == null || c.IsActive == filter.IsActive).OrderBy(c => c.Name).ToList();

    public Task ProductionRun_UpdateProductAsync(Guid productionRunProductId, Guid? productPackagingId, Guid? nextProductPackagingId) =>
        productionRunProducts.UpdateProductAsync(productionRunProductId, productPackagingId, nextProductPackagingId);

    public Task EggGrader_UpdateAsync(EggGrader eggGrader) => writer.SaveAsync(eggGrader);

    public async Task<string> ProductionRun_ReportBoxLabeledSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin) =>
        (await productionConfirmation.AddBoxesAsync(productionRunId, productionBatchId, gtin, 1, false))[0];

    public Task ProductionRun_ConfirmBoxAsync(Guid eggGraderId, string batchCode, string gtin, string boxCode) =>
        productionConfirmation.ConfirmBoxAsync(eggGraderId, batchCode, gtin, boxCode);

    public async Task<string> ProductionRun_ConfirmBoxSimulatedAsync(Guid productionRunId, Guid productionBatchId, string gtin) =>
        (await productionConfirmation.AddBoxesAsync(productionRunId, productionBatchId, gtin, 1, true))[0];

    public async Task<string> ProductionRun_ConfirmBoxManualAsync(Guid productionRunId, Guid productionBatchId, string gtin) =>
        (await productionConfirmation.AddBoxesAsync(productionRunId, productionBatchId, gtin, 1, true))[0];

    public Task<List<string>> ProductionRun_PreprintBoxesAsync(Guid productionRunId, Guid productionBatchId, string gtin, int quantity) =>
        productionConfirmation.AddBoxesAsync(productionRunId, productionBatchId, gtin, quantity, false);

    public Task ProductionRun_ConfirmBatchFinishedProductsAsync(Guid productionRunId, Guid productionBatchId) =>
        productionConfirmation.ConfirmBatchFinishedProductsAsync(productionRunId, productionBatchId);

    public Task ProductionRun_ConfirmBatchByproductsAsync(Guid productionRunId, Guid productionBatchId) =>
        productionConfirmation.ConfirmBatchByproductsAsync(productionRunId, productionBatchId);

    public Task ProductionRun_ConfirmSupplyBatchAsync(Guid productionRunSupplyBatchId, decimal dirtyQuantity, decimal crackedQuantity, bool confirm) =>
        productionConfirmation.ConfirmSupplyBatchAsync(productionRunSupplyBatchId, dirtyQuantity, crackedQuantity, confirm);

    public Task<List<TerminalTemplate>> TerminalTemplate_GetAllAsync() => catalog.GetAllAsync<TerminalTemplate>();

    public Task<List<EggGrader>> EggGrader_GetAllAsync() => catalog.GetAllAsync<EggGrader>();
}
