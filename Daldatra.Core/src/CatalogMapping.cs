/*
 * Reshapes a downloaded catalogue into the client's snapshot and tenant identity, each extension
 * reading straight from it.
 */
namespace Daldatra.Core;

/// <summary>Maps API DTOs to Core's view-models.</summary>
public static class CatalogMapping
{
    /// <summary>
    /// Vehicle types become a new list in catalogue order; fetchedAt comes from the caller, not
    /// from the catalogue.
    /// </summary>
    public static CatalogSnapshot ToSnapshot(this CatalogResponse catalog, DateTimeOffset fetchedAt) =>
        new(
            VehicleTypes: catalog.VehicleTypes
                .Select(type => new VehicleType(type.Id, type.Code, type.Name))
                .ToList(),
            Prices: new CatalogPrices(catalog.Prices.Ticket, catalog.Prices.ParkingByVehicleType),
            FetchedAt: fetchedAt);

    public static TenantIdentity ToIdentity(this CatalogResponse catalog) =>
        new(catalog.Tenant.Code, catalog.Tenant.Name);
}
