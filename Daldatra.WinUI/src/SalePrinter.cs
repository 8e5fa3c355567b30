  /*
   * Turns a recorded sale or a shift report into printer bytes and sends them to the queue chosen
   * for the venue. Printer faults come back as a result rather than interrupting the sale flow.
   * Prepare composes a PreparedReceipt first; Print or PrintResult then copies its fields into a
   * ReceiptRequest, builds the bytes and hands them to the injected IReceiptPrinter. PrintOutcome
   * carries the queue, any error message and a success flag back to callers.
   */
  using System;
  using Daldatra.Core;
  using Daldatra.Printing;

  namespace Daldatra.WinUI;

  public sealed class SalePrinter
  {
      /// <summary>
      /// Supplies both the venue-to-queue lookup and the send; every print path asks it for the
      /// queue before building anything.
      /// </summary>
      private readonly IReceiptPrinter _printer;

      public SalePrinter(IReceiptPrinter printer)
      {
          _printer = printer;
      }

      /// Compose the receipt from a recorded sale.
      public PreparedReceipt Prepare(
          PurchaseResult sale,
          string venueCode,
          string brandName,
          DateTimeOffset soldAt,
          string paymentMethod,
          string? parkingLabel,
          string? plateNumber,
          string? customerName,
          decimal? cashReceived = null) =>
          ReceiptComposer.Compose(sale, brandName, soldAt, paymentMethod, parkingLabel, plateNumber, customerName, cashReceived).Receipt;

      /// Returns the printer queue used on success and null when printing could not complete.
      public string? Print(PreparedReceipt receipt, string venueCode, string brandName, string? address = null)
      {
          var result = PrintResult(receipt, venueCode, brandName, address);
          // Collapses the outcome to the queue name or null, dropping the error message; callers
          // that need the message use PrintResult.
          return result.Succeeded ? result.Queue : null;
      }

      public PrintOutcome PrintResult(PreparedReceipt receipt, string venueCode, string brandName, string? address = null)
      {
          // Resolved outside the try, so a failure in the lookup is not caught here and reaches
          // the caller; the queue is also put into a failed outcome so the UI can name the
          // printer.
          var queue = _printer.ResolveQueue(venueCode);
          // A field-by-field copy of the prepared receipt plus the brand; a receipt field not
          // copied here does not reach the printed output.
          var request = new ReceiptRequest
          {
              Brand = new ReceiptBrand { Name = brandName, Address = address },
              TransactionCode = receipt.TransactionCode,
              SoldAt = receipt.SoldAt,
              Quantity = receipt.Quantity,
              UnitPrice = receipt.UnitPrice,
              TicketTotal = receipt.TicketTotal,
              ParkingAmount = receipt.ParkingAmount,
              TotalAmount = receipt.TotalAmount,
              TicketDiscount = receipt.TicketDiscount,
              FreeTickets = receipt.FreeTickets,
              ParkingDiscount = receipt.ParkingDiscount,
              PromotionName = receipt.PromotionName,
              ParkingPromotionName = receipt.ParkingPromotionName,
              ParkingLabel = receipt.ParkingLabel,
              PlateNumber = receipt.PlateNumber,
              ParkingCode = receipt.ParkingCode,
              PaymentMethod = receipt.PaymentMethod,
              TicketCodes = receipt.TicketCodes,
              CustomerName = receipt.CustomerName,
              PaidAmount = receipt.PaidAmount,
              ChangeAmount = receipt.ChangeAmount,
          };

          // Only PrinterException and ArgumentException become a failed outcome; any other
          // exception thrown while building or sending still propagates to the caller.
          try
          {
              _printer.Print(queue, new ReceiptBuilder().Build(request));
              return new PrintOutcome(queue, null, true);
          }
          catch (Exception ex) when (ex is PrinterException || ex is ArgumentException)
          {
              // Never block a sale on the printer: the sale is already recorded upstream.
              return new PrintOutcome(queue, ex.Message, false);
          }
      }

      public PrintOutcome PrintShiftReport(ShiftReportRequest report, string venueCode)
      {
          // Same pattern as PrintResult, but with the shift report builder and the same venue
          // queue.
          var queue = _printer.ResolveQueue(venueCode);
          try
          {
              _printer.Print(queue, new ShiftReportBuilder().Build(report));
              return new PrintOutcome(queue, null, true);
          }
          catch (Exception ex) when (ex is PrinterException || ex is ArgumentException)
          {
              return new PrintOutcome(queue, ex.Message, false);
          }
      }
  }

  /// <summary>
  /// Ok defaults to false, so an outcome built without the flag reads as failed; Succeeded is only
  /// an alias for Ok.
  /// </summary>
  public sealed record PrintOutcome(string Queue, string? Error, bool Ok = false)
  {
      public bool Succeeded => Ok;
  }
