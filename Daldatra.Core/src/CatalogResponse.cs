/*
 * Describes the venue catalog JSON that System.Text.Json reads, with tenant details, vehicle types
 * and prices. Collections and nested objects start as empty instances, so a field missing from the
 * JSON gives empties instead of null.
 */
using System.Text.Json.Serialization;

namespace Daldatra.Core;

public sealed class CatalogResponse
{
    [JsonPropertyName("tenant")] public CatalogTenant Tenant { get; init; } = new();
    [JsonPropertyName("vehicleTypes")] public List<VehicleType> VehicleTypes { get; init; } = new();
    [JsonPropertyName("prices")] public CatalogResponsePrices Prices { get; init; } = new();
}

public sealed class CatalogTenant
{
    [JsonPropertyName("code")] public string Code { get; init; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("plan")] public string? Plan { get; init; }
}

public sealed class CatalogResponsePrices
{
    [JsonPropertyName("ticket")] public decimal Ticket { get; init; }

    /// <summary>
    /// Holds a parking price for each vehicle type key, and stays empty when the JSON omits it.
    /// </summary>
    [JsonPropertyName("parkingByVehicleType")]
    public Dictionary<string, decimal> ParkingByVehicleType { get; init; } = new();
}
