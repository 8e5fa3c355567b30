/*
 * Holds one sale's input; only PaymentMethod is required, Quantity defaults to 1 and every other
 * field may stay null.
 */
namespace Daldatra.Core;

public sealed class PurchaseRequest
{
    public int Quantity { get; init; } = 1;
    public required string PaymentMethod { get; init; }
    public string? VehicleTypeId { get; init; }
    public string? PlateNumber { get; init; }
    public string? CustomerName { get; init; }

    /// <summary>
    /// Optional key identifying this sale, so the same sale sent twice can be recognised.
    /// </summary>
    public string? IdempotencyKey { get; init; }
}
