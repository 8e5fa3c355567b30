/*
 * The printer a sale's bytes go to: which queue serves a venue, and sending a finished document to
 * that queue. The app implements it on the Windows spooler; tests hand in their own.
 */
namespace Daldatra.Printing;

public interface IReceiptPrinter
{
    /// <summary>The queue that prints for this venue, or null when there is none.</summary>
    string? ResolveQueue(string venueCode);

    /// <summary>Sends one finished document; a failure throws PrinterException.</summary>
    void Print(string queue, byte[] document);
}
