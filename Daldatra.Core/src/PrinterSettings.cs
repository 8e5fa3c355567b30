/*
 * Stores one printer name per venue as a small text file under Root, with one file per normalized
 * code. Set writes the trimmed name. Get reads it back, treating blank or unreadable files as
 * unset. Clear deletes the file, and Resolve puts the caller's fallback behind Get.
 */
namespace Daldatra.Core;

/// <summary>
/// Which printer this machine writes its tickets to — a machine setting, kept per venue in the
/// local application data folder rather than shared across machines.
///
/// An unset value means the caller's fallback printer is used, so a brand-new machine prints
/// somewhere sensible straight away.
/// </summary>
public sealed class PrinterSettings
{
    private const string Folder = "printers";

    public PrinterSettings() : this(DefaultRoot) { }
    /// <summary>
    /// Resolving the full path once fixes Root, even if the working directory changes later.
    /// </summary>
    public PrinterSettings(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALDATRA", Folder);

    /// <summary>The saved printer, or null when this venue prints to the OS default.</summary>
    public string? Get(string code)
    {
        string path = PathFor(code);
        if (!File.Exists(path)) return null;
        try
        {
            string value = File.ReadAllText(path).Trim();
            // A file holding only whitespace counts as unset.
            return value.Length == 0 ? null : value;
        }
        catch (IOException) { return null; }
    }

    public void Set(string code, string printerName)
    {
        // A blank name is refused because Get would read it back as unset anyway.
        if (string.IsNullOrWhiteSpace(printerName)) throw new ArgumentException("Nama printer tidak boleh kosong.", nameof(printerName));
        Directory.CreateDirectory(Root);
        File.WriteAllText(PathFor(code), printerName.Trim());
    }

    public void Clear(string code)
    {
        string path = PathFor(code);
        // Clearing a venue with no saved printer does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>The printer to print to right now: this venue's saved choice, or, failing
    /// that, the caller's fallback.
    ///
    /// The fallback stays with the caller. Core reads the file and should not call back into
    /// the UI for a value the caller can supply in one line.</summary>
    public string? Resolve(string code, Func<string?> defaultQueue) =>
        Get(code) ?? defaultQueue();

    /// <summary>
    /// Every venue's file sits directly under Root, named by the normalized code plus ".txt".
    /// </summary>
    private string PathFor(string code) => Path.Combine(Root, VenueCode.Normalize(code) + ".txt");
}
