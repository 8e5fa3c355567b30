/*
 * Validates sale inputs and sums tickets and parking.
 */
namespace Daldatra.Core;

/// <summary>
/// Computes the total of a ticket sale.
/// </summary>
public static class SaleTotal
{
    /// <summary>
    /// (quantity × ticketPrice) + parkingPrice. parkingPrice null = 0.
    /// Quantity must be at least 1 and prices must not be negative.
    /// </summary>
    public static decimal Compute(int quantity, decimal ticketPrice, decimal? parkingPrice)
    {
        if (quantity < 1) throw new ArgumentOutOfRangeException(nameof(quantity), "Jumlah tiket minimal 1.");
        // A null parkingPrice compares false against zero, so it passes this check.
        if (ticketPrice < 0 || parkingPrice < 0) throw new ArgumentOutOfRangeException(nameof(ticketPrice), "Harga tidak boleh negatif.");
        // Example: 3 tickets at 50000 plus 10000 parking gives 160000, and null parking adds 0.
        return (quantity * ticketPrice) + (parkingPrice ?? 0m);
    }
}
