/*
 * Puts license keys into XXXX-XXXX-XXXX-XXXX form, checks that form and masks keys for display.
 * IsValidFormat and Mask both normalize first.
 */
using System.CodeDom.Compiler;
using System.Text;
using System.Text.RegularExpressions;

namespace HaritaLead.Core.Domain;

public static partial class LicenseKeyNormalizer
{
    /// <summary>
    /// Each group allows digits and uppercase letters except I, L, O and U.
    /// </summary>
    [GeneratedRegex("^[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$")]
    private static partial Regex FormatRegex();

    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(16);
        var raw = input.Trim().ToUpperInvariant();
        foreach (var c in raw)
        {
            if (c is '-' or ' ')
            {
                continue;
            }

            // Look-alike letters become digits, so "abcd efgh-ijkl mnop" normalizes to
            // "ABCD-EFGH-1JK1-MN0P".
            var mapped = c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c
            };

            sb.Append(mapped);
        }

        // For any other length the trimmed, uppercased input is returned without letter mapping,
        // and FormatRegex then rejects it.
        if (sb.Length != 16)
        {
            return input.Trim().ToUpperInvariant();
        }

        return $"{sb.ToString(0, 4)}-{sb.ToString(4, 4)}-{sb.ToString(8, 4)}-{sb.ToString(12, 4)}";
    }

    public static bool IsValidFormat(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        var normalized = Normalize(key);
        return FormatRegex().IsMatch(normalized);
    }

    public static string Mask(string? key)
    {
        var normalized = Normalize(key);
        if (normalized.Length != 19)
        {
            return "****";
        }

        // Shows the first, second and fourth groups and hides the third, e.g.
        // "ABCD-EFGH-****-MN0P".
        return $"{normalized[..4]}-{normalized.Substring(5, 4)}-****-{normalized.Substring(15, 4)}";
    }
}
