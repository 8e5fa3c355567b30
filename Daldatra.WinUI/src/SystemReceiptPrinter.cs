/*
 * Implements IReceiptPrinter on top of RawPrinter. The shared PrinterSettings turns a venue code
 * into a printer queue, and the document bytes are sent raw to that queue. InstalledQueues lists
 * the local printers for the settings picker.
 */
using System.Collections.Generic;
using System.Linq;
using Daldatra.Core;
using Daldatra.Printing;

namespace Daldatra.WinUI;

public sealed class SystemReceiptPrinter : IReceiptPrinter
  {
      private readonly PrinterSettings _settings;

      public SystemReceiptPrinter(PrinterSettings settings)
      {
          _settings = settings;
      }

      public string ResolveQueue(string venueCode) =>
          _settings.Resolve(venueCode, RawPrinter.DefaultPrinter);

      public void Print(string queue, byte[] document) => RawPrinter.Send(queue, document);

      /// <summary>
      /// Drops blank names and names that differ only by case, then sorts case-insensitively, so
      /// the picker gets one entry per printer.
      /// </summary>
      public static IReadOnlyList<string> InstalledQueues() =>
          RawPrinter.InstalledPrinters().Where(name => !string.IsNullOrWhiteSpace(name))
              .Distinct(System.StringComparer.OrdinalIgnoreCase)
              .OrderBy(name => name, System.StringComparer.OrdinalIgnoreCase)
              .ToList();
  }
