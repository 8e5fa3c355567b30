/*
 * Talks to the Windows print spooler through winspool.drv to list printers, find the default one
 * and send a finished byte array as a single RAW job. Send walks the spooler's nested sequence:
 * open the printer, start a document, start a page, then write. Finally blocks close each stage in
 * reverse, so a failure at any step still releases what was opened. Send reports failures as
 * PrinterException, while the listing methods return an empty result.
 */
using System.Runtime.InteropServices;

namespace Daldatra.Printing;

/// <summary>
/// Sends raw bytes to a printer through the Windows spooler with the RAW data type,
/// so the ESC/POS bytes pass through whole, without the driver reinterpreting them.
/// </summary>
public static class RawPrinter
{
    private const string RawDataType = "RAW";
    private const uint PrinterEnumLocal = 0x2;
    private const uint PrinterEnumConnections = 0x4;

    /// <summary>
    /// Laid out for StartDocPrinter level 1; OutputFile left null sends the job to the printer
    /// rather than to a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DocumentName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string OutputFile;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DataType;
    }

    /// <summary>
    /// Matches the level-4 record that EnumPrinters writes: name, server and attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string PrinterName;
        public string ServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "EnumPrintersW")]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr buffer, int bufferSize, ref int needed, ref int returned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetDefaultPrinterW")]
    private static extern bool GetDefaultPrinter(char[]? buffer, ref int size);

    public static IReadOnlyList<string> InstalledPrinters()
    {
        var names = new List<string>();
        var needed = 0;
        var returned = 0;

        // This first call passes no buffer and only reports the byte count needed; its return
        // value is ignored.
        EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, IntPtr.Zero, 0, ref needed, ref returned);
        if (needed == 0)
        {
            return names;
        }

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 4, buffer, needed, ref needed, ref returned))
            {
                return names;
            }

            // Records sit back to back from the start of the buffer, so each is read at i times
            // the record size. PtrToStructure copies the strings into managed ones, so the names
            // stay valid after the buffer is freed.
            var record = Marshal.SizeOf<PrinterInfo4>();
            for (var i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + (i * record));
                if (!string.IsNullOrWhiteSpace(info.PrinterName))
                {
                    names.Add(info.PrinterName);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return names;
    }

    public static string DefaultPrinter()
    {
        var size = 0;
        // Size query: with a null buffer the call reports the needed length in characters,
        // including the terminating null.
        GetDefaultPrinter(null, ref size);
        if (size == 0)
        {
            return string.Empty;
        }

        var buffer = new char[size];
        if (!GetDefaultPrinter(buffer, ref size))
        {
            return string.Empty;
        }

        // size - 1 drops the terminating null counted in size.
        return new string(buffer, 0, size - 1);
    }

    public static void Send(string printerName, byte[] document)
    {
        // Checked before any spooler call, so a missing selection gets its own message rather than
        // an OpenPrinter failure.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new PrinterException("Belum ada printer yang dipilih.");
        }

        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
        {
            throw new PrinterException($"Printer '{printerName}' tidak dapat dibuka. Periksa kabel dan dayanya.");
        }

        try
        {
            var doc = new DocInfo
            {
                DocumentName = "DALDATRA struk",
                DataType = RawDataType,
            };

            // A return of 0 means no job was created.
            if (StartDocPrinter(handle, 1, ref doc) == 0)
            {
                throw new PrinterException($"Printer '{printerName}' menolak pekerjaan cetak.");
            }

            try
            {
                if (!StartPagePrinter(handle))
                {
                    throw new PrinterException($"Printer '{printerName}' tidak siap.");
                }

                try
                {
                    // A short write is treated like a false return, so a partly sent receipt is
                    // reported as an error.
                    if (!WritePrinter(handle, document, document.Length, out var written) || written != document.Length)
                    {
                        throw new PrinterException($"Struk hanya terkirim sebagian ke '{printerName}'.");
                    }
                }
                finally
                {
                    // EndPagePrinter and EndDocPrinter run even after a failed write, and their
                    // own results are not checked.
                    EndPagePrinter(handle);
                }
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            // Runs last on every path that opened the handle.
            ClosePrinter(handle);
        }
    }
}

/// <summary>
/// Carries the printer-selection and spooler failures raised by Send; inner is optional.
/// </summary>
public sealed class PrinterException(string message, Exception? inner = null) : Exception(message, inner);
