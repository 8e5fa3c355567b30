/*
 * Builds an ESC/POS byte stream in memory for one printed document. Formatting calls append fixed
 * command bytes. Text calls pass through PrinterText, so every line is ASCII, wrapped to 32
 * columns and ended by a line feed. Bytes are kept in call order, so an alignment or style stays
 * in force on the printer until a later call changes it. Initialize is expected first, Cut ends
 * each piece of paper, and ToArray hands the finished bytes to the caller.
 */
using System.Text;

namespace Daldatra.Printing;

/// <summary>
/// Assembles ESC/POS bytes for a thermal printer: <c>ESC @</c> resets, <c>GS V</c> cuts.
/// All text goes out as ASCII.
/// </summary>
internal sealed class EscPosWriter
{
    /// <summary>
    /// Line width in characters used by Text, Row and Divider; Row pads a label and value to
    /// exactly this many.
    /// </summary>
    public const int PaperWidth = 32; // characters per line

    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;

    private static readonly byte[] InitCommand = [Esc, 0x40];
    private static readonly byte[] AlignCenterCommand = [Esc, 0x61, 0x01];
    private static readonly byte[] AlignLeftCommand = [Esc, 0x61, 0x00];
    private static readonly byte[] BoldOn = [Esc, 0x45, 0x01];
    private static readonly byte[] BoldOff = [Esc, 0x45, 0x00];
    private static readonly byte[] DoubleOn = [Esc, 0x21, 0x38];
    private static readonly byte[] DoubleOff = [Esc, 0x21, 0x00];
    private static readonly byte[] PartialCut = [Gs, 0x56, 0x42, 0x00];

    /// <summary>
    /// Grows with every call and is never cleared, so one instance builds one document.
    /// </summary>
    private readonly List<byte> _output = new(2048);

    public void Initialize() => _output.AddRange(InitCommand);

    public void AlignCenter() => _output.AddRange(AlignCenterCommand);

    public void AlignLeft() => _output.AddRange(AlignLeftCommand);

    public void Bold(bool on) => _output.AddRange(on ? BoldOn : BoldOff);

    public void DoubleSize(bool on) => _output.AddRange(on ? DoubleOn : DoubleOff);

    /// <summary>Multi-line text, wrapped at word boundaries to the paper width.</summary>
    public void Text(string text)
    {
        // Sanitize turns any newlines in the input into spaces, so printed line breaks come only
        // from Wrap.
        foreach (var line in PrinterText.Wrap(PrinterText.Sanitize(text), PaperWidth))
        {
            WriteLine(line);
        }
    }

    /// <summary>Label on the left, value on the right; when they do not fit, each wraps on its own.</summary>
    public void Row(string label, string value)
    {
        var left = PrinterText.Sanitize(label);
        var right = PrinterText.Sanitize(value);
        // "KODE TIKET" (10 chars) with a 20-char code gives a gap of 2 and a row of exactly 32
        // columns; a 25-char code gives -3 and falls to the wrapped layout below.
        var gap = PaperWidth - left.Length - right.Length;

        if (gap >= 1)
        {
            WriteLine(left + new string(' ', gap) + right);
            return;
        }

        // Not even one space is left, so the label wraps and the value stands on its own.
        Text(left);
        // Value lines are wrapped to 30 and indented two spaces so they read as belonging to the
        // label above.
        foreach (var line in PrinterText.Wrap(right, PaperWidth - 2))
        {
            WriteLine("  " + line);
        }
    }

    /// <summary>
    /// 32 dashes equal the width, so Wrap returns them as one line.
    /// </summary>
    public void Divider() => Text(new string('-', PaperWidth));

    /// <summary>
    /// Prints a QR code through the printer's <c>GS ( k</c> command. <paramref name="moduleSize"/> is in dots per module.
    /// </summary>
    public void Qr(string content, int moduleSize = 6)
    {
        var bytes = Encoding.ASCII.GetBytes(PrinterText.Sanitize(content));
        // Empty content, including text that sanitizes to nothing, prints no QR at all.
        if (bytes.Length == 0)
        {
            return;
        }

        ReadOnlySpan<byte> model = [Gs, (byte)'(', (byte)'k', 4, 0, 0x31, 0x41, 0x32, 0x00];
        ReadOnlySpan<byte> size = [Gs, (byte)'(', (byte)'k', 3, 0, 0x31, 0x43, (byte)moduleSize];
        ReadOnlySpan<byte> error = [Gs, (byte)'(', (byte)'k', 3, 0, 0x31, 0x45, 0x30];
        // The length counts the data plus the three bytes that follow the two length bytes in the
        // store command, written low byte then high byte: 20 bytes of content give 23, sent as
        // 0x17, 0x00.
        var length = bytes.Length + 3;
        ReadOnlySpan<byte> store = [Gs, (byte)'(', (byte)'k', (byte)(length & 0xFF), (byte)((length >> 8) & 0xFF), 0x31, 0x50, 0x30];
        ReadOnlySpan<byte> print = [Gs, (byte)'(', (byte)'k', 3, 0, 0x31, 0x51, 0x30];

        _output.AddRange(model);
        _output.AddRange(size);
        _output.AddRange(error);
        _output.AddRange(store);
        _output.AddRange(bytes);
        _output.AddRange(print);

        // Line feed after the print command so later text starts below the symbol.
        _output.Add(0x0A);
    }

    public void Cut()
    {
        // A few blank lines, so the cutter does not cut through the last line.
        for (var i = 0; i < 6; i++)
        {
            _output.Add(0x0A);
        }

        _output.AddRange(PartialCut);
    }

    /// <summary>
    /// Returns a new array, so the writer can still be appended to afterwards without changing it.
    /// </summary>
    public byte[] ToArray() => _output.ToArray();

    private void WriteLine(string line)
    {
        // Lines arrive already sanitized to ASCII, so the ASCII encoding loses nothing.
        _output.AddRange(Encoding.ASCII.GetBytes(line));
        _output.Add(0x0A);
    }
}
