/*
 * Reduces arbitrary text to printable ASCII and splits it into lines of a fixed width. Sanitize
 * runs every character through Fold and turns whitespace controls into spaces. It then drops other
 * control characters, collapses runs of spaces and trims the result. Wrap breaks the result at
 * spaces where it can and cuts words where it cannot.
 */
using System.Globalization;
using System.Text;

namespace Daldatra.Printing;

/// <summary>
/// Reduces text to ASCII for a thermal printer: typographic punctuation and accented
/// letters are folded, spaces collapsed and control characters dropped.
/// </summary>
internal static class PrinterText
{
    public static string Sanitize(string value)
    {
        // Null and empty both give an empty string, which Wrap turns into a single blank line.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var output = new StringBuilder(value.Length);
        var previousSpace = false;

        foreach (var raw in value)
        {
            var ch = Fold(raw);

            // Checked after Fold, so tabs and line breaks become ordinary spaces and join the
            // collapsing below: "A\t\n B" becomes "A B".
            if (ch is '\t' or '\n' or '\r' or '\f' or '\v')
            {
                ch = ' ';
            }

            if (char.IsControl(ch))
            {
                continue;
            }

            if (ch == ' ')
            {
                if (previousSpace)
                {
                    continue;
                }

                previousSpace = true;
            }
            else
            {
                previousSpace = false;
            }

            output.Append(ch);
        }

        return output.ToString().Trim();
    }

    private static char Fold(char value)
    {
        var folded = value switch
        {
            '–' or '—' or '−' => '-',
            '‘' or '’' or '′' => '\'',
            '“' or '”' or '″' => '"',
            '…' => '.',
            '\u00A0' or '\u2007' or '\u202F' => ' ',
            '×' => 'x',
            'ß' => 's',
            'Æ' => 'A',
            'æ' => 'a',
            'Ø' => 'O',
            'ø' => 'o',
            'Ð' => 'D',
            'ð' => 'd',
            'Þ' => 'P',
            'þ' => 'p',
            'Ł' => 'L',
            'ł' => 'l',
            _ => value,
        };

        // Table hits and plain ASCII return here; everything else is decomposed to strip accents.
        if (folded <= '~')
        {
            return folded;
        }

        // Decomposition splits an accented letter into its base letter and a combining mark, so
        // 'é' yields 'e'; characters with no ASCII base, such as CJK letters or each half of a
        // surrogate pair, end as '?'.
        foreach (var decomposed in value.ToString().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(decomposed) != UnicodeCategory.NonSpacingMark && decomposed <= '~')
            {
                return decomposed;
            }
        }

        return '?';
    }

    /// <summary>
    /// Breaks at a space only when the word fits on one line; a longer word is cut where
    /// it stands (such as a ticket code without spaces).
    /// </summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        // Yields one empty line rather than nothing, so Text("") still advances the paper.
        if (text.Length == 0)
        {
            yield return string.Empty;
            yield break;
        }

        var remaining = text;

        while (remaining.Length > width)
        {
            // LastIndexOf searches back from index width, so a space just past the last column
            // still gives a full-width line. When no space is found, or the only one is at 0, the
            // line is hard-cut at width. Width must be positive, or the loop makes no progress.
            var cut = remaining.LastIndexOf(' ', width);
            if (cut <= 0)
            {
                cut = width;
            }

            yield return remaining[..cut].TrimEnd();
            // Trimming drops the space the line broke at.
            remaining = remaining[cut..].TrimStart();
        }

        yield return remaining;
    }
}
