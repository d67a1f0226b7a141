/*
 * Builds a key for spotting the same business twice. A place ID, passed in or pulled from a Maps
 * URL by ExtractPlaceIdFromMapsUrl, becomes "pid:<id>". Without one, Build hashes the normalized
 * name plus phone or location into "fb:<32 hex>", and the two prefixes keep the key kinds apart.
 */
using System.CodeDom.Compiler;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HaritaLead.Core.Common;

namespace HaritaLead.Core.Domain;

public static partial class BusinessDedupKeyBuilder
{
    [GeneratedRegex(@"!19s(ChIJ[A-Za-z0-9_\-]+)", RegexOptions.Compiled)]
    private static partial Regex ChijPlaceIdRegex();

    [GeneratedRegex(@"!1s(0x[0-9a-fA-F]+:0x[0-9a-fA-F]+)", RegexOptions.Compiled)]
    private static partial Regex HexCidPlaceIdRegex();

    [GeneratedRegex(@"[^a-z0-9çğıöşü]", RegexOptions.Compiled)]
    private static partial Regex AlphaNumTrRegex();

    /// <summary>
    /// Haritalarda işletme bağlantısından Google yer kimliğini (ChIJ veya hex CID) çıkarır.
    /// </summary>
    public static string? ExtractPlaceIdFromMapsUrl(string? mapsUrl)
    {
        if (string.IsNullOrWhiteSpace(mapsUrl)) return null;

        // The ChIJ form is tried first, so a URL that carries both forms yields the ChIJ ID.
        var chijMatch = ChijPlaceIdRegex().Match(mapsUrl);
        if (chijMatch.Success)
        {
            return chijMatch.Groups[1].Value;
        }

        var hexMatch = HexCidPlaceIdRegex().Match(mapsUrl);
        if (hexMatch.Success)
        {
            // Lowercased so that the same hex CID written in different case gives one key.
            return hexMatch.Groups[1].Value.ToLowerInvariant();
        }

        return null;
    }

    public static string Build(
        string? placeId,
        string? name,
        string? canonicalPhone,
        string? address,
        string? city,
        string? district)
    {
        if (!string.IsNullOrWhiteSpace(placeId))
        {
            return $"pid:{placeId!.Trim()}";
        }

        var normalizedName = NormalizeAlphaNum(name);
        // Phone comes first. Without a phone the address is used, and without an address the "city
        // district" pair, each normalized so spacing and punctuation don't split keys.
        var secondPart = !string.IsNullOrWhiteSpace(canonicalPhone)
            ? canonicalPhone!.Trim()
            : NormalizeAlphaNum(string.IsNullOrWhiteSpace(address)
                ? $"{city} {district}"
                : address);

        var fallbackString = $"{normalizedName}|{secondPart}";
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(fallbackString));
        // Keeps the first 32 hex characters, which are 16 of SHA-256's 32 bytes.
        var shortHash = Convert.ToHexString(hashBytes).ToLowerInvariant()[..32];
        
        return $"fb:{shortHash}";
    }

    private static string NormalizeAlphaNum(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;

        // Lowercases with TurkeyTimeHelper.TrCulture, then drops every character outside a–z, 0–9
        // and çğıöşü, spaces included, so "Kadıköy Moda" becomes "kadıköymoda".
        return AlphaNumTrRegex().Replace(input.Trim().ToLower(TurkeyTimeHelper.TrCulture), string.Empty);
    }
}
