/*
 * Prices a ticket purchase without a server call, using the catalog's ticket price and the parking
 * price for the chosen vehicle type.
 */
namespace Daldatra.Core;

/// <summary>
/// Builds an offline purchase quote from the ticket price.
/// </summary>
public static class OfflineQuote
{
    public static PurchaseQuote? FromCatalog(CatalogResponse catalog, int quantity, string? vehicleTypeId)
    {
        if (quantity < 1) return null;
        var unit = catalog.Prices.Ticket;
        if (unit <= 0) return null;
        decimal unitParking = 0;
        // With no vehicle type, parking stays 0. An unknown vehicle type gives no quote at all.
        if (vehicleTypeId is not null && !catalog.Prices.ParkingByVehicleType.TryGetValue(vehicleTypeId, out unitParking))
            return null;
        var ticket = unit * quantity;
        // Parking is charged once whatever the quantity: a unit of 10, quantity 3 and parking 5
        // gives 30 + 5 = 35.
        var parking = unitParking;
        return new PurchaseQuote(unit, quantity, quantity, ticket, 0, ticket, unitParking, 0, parking, ticket + parking, 0, null, null);
    }
}
