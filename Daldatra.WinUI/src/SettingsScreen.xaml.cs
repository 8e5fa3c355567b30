/*
 * Shows the API server address and app version, lets staff pick the receipt printer stored per
 * venue in PrinterSettings, send a test receipt and sign out. LoadPrinters fills the picker from
 * the installed queues plus any stored choice that is not installed. OnPrinterChanged saves each
 * user selection at once under the venue code. Sign-out is handed to the callback the host
 * supplies.
 */
using System;
using System.Linq;
using Daldatra.Core;
using Daldatra.Printing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Daldatra.WinUI;

public sealed partial class SettingsScreen : UserControl
  {
      private readonly PrinterSettings _printers;
      private readonly string _venueCode;
      private readonly Action _signOut;

      public SettingsScreen(PrinterSettings printers, DaldatraApiClient client, string venueCode, Action signOut)
      {
          _printers = printers;
          _venueCode = venueCode;
          _signOut = signOut;
          InitializeComponent();

          ServerText.Text = client.BaseAddress.ToString();
          VersionText.Text = "DALDATRA POS " + AppVersion.Value;

          LoadPrinters();
      }

      private void LoadPrinters()
      {
          // Detached while the list is rebuilt and a default is selected, so these programmatic
          // changes are not saved as the venue's choice; it is reattached once selection is done.
          PrinterBox.SelectionChanged -= OnPrinterChanged;
          PrinterBox.Items.Clear();

          var installed = SystemReceiptPrinter.InstalledQueues();
          foreach (var name in installed)
          {
              PrinterBox.Items.Add(name);
          }

          var chosen = _printers.Get(_venueCode);
          if (chosen is not null &&
              !installed.Contains(chosen, StringComparer.OrdinalIgnoreCase))
          {
              // Keep the stored choice selectable even when that printer is offline right now.
              PrinterBox.Items.Add(chosen);
          }

          // The stored choice wins, as the installed queue of that name in any letter case,
          // else the first installed printer. For example, stored Q offline with installed [A]
          // gives items [A, Q] and selects Q; with nothing stored and installed [A, B], A is
          // shown but not saved.
          var toShow = installed.FirstOrDefault(name => string.Equals(name, chosen, StringComparison.OrdinalIgnoreCase))
              ?? chosen ?? (installed.Count > 0 ? installed[0] : string.Empty);
          if (toShow.Length > 0 && PrinterBox.Items.Contains(toShow))
          {
              PrinterBox.SelectedItem = toShow;
          }
          else if (PrinterBox.Items.Count > 0)
          {
              // Fallback when toShow is empty or not found among the items.
              PrinterBox.SelectedIndex = 0;
          }

          PrinterBox.SelectionChanged += OnPrinterChanged;
          // The note reflects the stored state, not the current selection: no installed printers,
          // no stored choice, or a saved choice.
          PrinterNote.Text = installed.Count == 0
              ? "Tidak ada printer terpasang di perangkat ini. Struk tidak dapat dicetak."
              : chosen is null ? "Belum ada pilihan untuk venue ini. Printer bawaan Windows dipakai."
                  : "Pilihan printer disimpan untuk venue ini.";
      }

      private void OnTestPrintClick(object sender, RoutedEventArgs e)
      {
          // Uses the picker's current item even if it was never saved, and prints straight to it,
          // bypassing ResolveQueue.
          var queue = PrinterBox.SelectedItem as string;
          if (string.IsNullOrEmpty(queue))
          {
              PrinterNote.Text = "Pilih printer terlebih dahulu.";
              return;
          }

          // A one-ticket, zero-amount cash receipt, built by the same ReceiptBuilder a real sale
          // uses.
          var request = new ReceiptRequest
          {
              Brand = new ReceiptBrand { Name = "DALDATRA · Cetak percobaan", Address = "Uji printer" },
              TransactionCode = "TES",
              SoldAt = DateTimeOffset.Now,
              Quantity = 1,
              UnitPrice = 0m,
              TicketTotal = 0m,
              ParkingAmount = 0m,
              TotalAmount = 0m,
              PaymentMethod = "cash",
          };

          // Unlike SalePrinter, every exception is caught here and replaced by a generic hint; the
          // exception message is discarded.
          try
          {
              new SystemReceiptPrinter(_printers).Print(queue, new ReceiptBuilder().Build(request));
              PrinterNote.Text = "Cetak percobaan dikirim ke " + queue + ".";
          }
          catch (Exception)
          {
              PrinterNote.Text = "Cetak percobaan gagal. Periksa printer, kabel, dan kertasnya.";
          }
      }

      private void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
      {
          // Ignores an empty or non-string selection, so nothing is stored for it.
          if (PrinterBox.SelectedItem is not string queue || queue.Length == 0)
          {
              return;
          }

          // An ArgumentException from Set returns quietly, leaving the note as it was; an
          // IOException reports that saving failed; other exceptions are not caught.
          try
          {
              _printers.Set(_venueCode, queue);
          }
          catch (ArgumentException)
          {
              return;
          }
          catch (System.IO.IOException)
          {
              PrinterNote.Text = "Pilihan printer tidak dapat disimpan di perangkat ini.";
              return;
          }

          PrinterNote.Text = "Pilihan printer disimpan untuk venue ini.";
      }

      /// <summary>
      /// Rebuilds the list, picking up printers added or removed since the screen opened, and
      /// reselects the stored choice.
      /// </summary>
      private void OnReloadPrintersClick(object sender, RoutedEventArgs e) => LoadPrinters();

      private void OnSignOutClick(object sender, RoutedEventArgs e) => _signOut();
  }
