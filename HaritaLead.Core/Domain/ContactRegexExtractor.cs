/*
 * Scans raw HTML with regexes to find one email and one Instagram, Facebook, LinkedIn and WhatsApp
 * link, returning them in a WebsiteEnrichmentResult. Each extractor takes the first acceptable
 * match, after block lists remove asset file names, placeholder domains and non-profile paths.
 * Emails are ranked so that an address on the site's own domain wins. Merge then combines two
 * results by letting the first one's non-null fields win.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using HaritaLead.Core.Common;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Domain;

/// <summary>
/// HTML içeriğinden email, Instagram, Facebook, LinkedIn ve WhatsApp çıkarır.
/// Platform bazlı filtreleme (share, login) + domain eşleştirme ile en uygun e-posta seçilir.
/// </summary>
public static partial class ContactRegexExtractor
{
    private static readonly string[] BlockedEmailExtensions =
    {
        ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".ico",
        ".css", ".js", ".woff", ".woff2", ".ttf", ".pdf"
    };

    /// <summary>
    /// A domain is blocked when it equals an entry or ends with "." plus the entry, so subdomains
    /// are blocked as well.
    /// </summary>
    private static readonly string[] BlockedEmailDomains =
    {
        "sentry.io", "wixpress.com", "example.com", "example.org", "domain.com",
        "email.com", "yourdomain.com", "mysite.com", "schema.org", "w3.org",
        "googleusercontent.com", "googleapis.com"
    };

    /// <summary>
    /// Compared case-insensitively with the captured first path segment, and a matching link is
    /// skipped.
    /// </summary>
    private static readonly string[] ExcludedInstagramSegments =
    {
        "p", "reel", "reels", "explore", "stories", "tv", "share",
        "accounts", "about", "developer", "legal", "direct"
    };

    private static readonly string[] ExcludedFacebookSegments =
    {
        "sharer", "sharer.php", "plugins", "tr", "dialog", "share.php",
        "privacy", "policies", "login"
    };

    [GeneratedRegex(@"mailto:([a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,12})", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex MailtoRegex();

    [GeneratedRegex(@"\b([a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,12})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex PlainEmailRegex();

    /// <summary>
    /// Only the first path segment is captured, and it must be followed by a delimiter or the end
    /// of the text, so ".../name/reels" still yields "name".
    /// </summary>
    [GeneratedRegex(@"https?://(?:www\.)?instagram\.com/([a-zA-Z0-9._]{2,40})(?:[/?#""'<\s]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex InstagramRegex();

    [GeneratedRegex(@"https?://(?:www\.|m\.)?facebook\.com/([a-zA-Z0-9.\-_]{2,80})(?:[/?#""'<\s]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex FacebookRegex();

    [GeneratedRegex(@"https?://(?:[a-z]{2,3}\.)?linkedin\.com/((?:company|in)/[a-zA-Z0-9\-_%]{2,80})(?:[/?#""'<\s]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex LinkedInRegex();

    /// <summary>
    /// Group 1 holds digits from wa.me/&lt;digits&gt; and group 2 holds the phone= value of an
    /// api.whatsapp.com/send link, with 10–15 digits either way.
    /// </summary>
    [GeneratedRegex(@"https?://(?:wa\.me/(\d{10,15})|api\.whatsapp\.com/send\?[^""'\s>]*?phone=(\d{10,15}))", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex WhatsAppRegex();

    public static WebsiteEnrichmentResult ExtractFromHtml(string? html, Uri? sourceSiteUri = null)
    {
        // Empty HTML still counts as a success, with every field null.
        if (string.IsNullOrWhiteSpace(html))
        {
            return new WebsiteEnrichmentResult(true, null, null, null, null, null, null);
        }

        var email = ExtractBestEmail(html, sourceSiteUri?.Host);
        var instagram = ExtractInstagram(html);
        var facebook = ExtractFacebook(html);
        var linkedIn = ExtractLinkedIn(html);
        var whatsApp = ExtractWhatsApp(html);

        return new WebsiteEnrichmentResult(
            Succeeded: true,
            Email: email,
            InstagramUrl: instagram,
            FacebookUrl: facebook,
            LinkedInUrl: linkedIn,
            WhatsAppLink: whatsApp,
            ErrorMessage: null);
    }

    /// <summary>
    /// For each field the primary value wins and the secondary one only fills nulls. Succeeded is
    /// true if either result succeeded.
    /// </summary>
    public static WebsiteEnrichmentResult Merge(WebsiteEnrichmentResult primary, WebsiteEnrichmentResult secondary)
    {
        return new WebsiteEnrichmentResult(
            Succeeded: primary.Succeeded || secondary.Succeeded,
            Email: primary.Email ?? secondary.Email,
            InstagramUrl: primary.InstagramUrl ?? secondary.InstagramUrl,
            FacebookUrl: primary.FacebookUrl ?? secondary.FacebookUrl,
            LinkedInUrl: primary.LinkedInUrl ?? secondary.LinkedInUrl,
            WhatsAppLink: primary.WhatsAppLink ?? secondary.WhatsAppLink,
            ErrorMessage: primary.ErrorMessage ?? secondary.ErrorMessage);
    }

    private static string? ExtractBestEmail(string html, string? siteHost)
    {
        var candidates = new List<(string Email, int Priority)>();

        foreach (Match match in MailtoRegex().Matches(html))
        {
            var normalized = NormalizeEmail(match.Groups[1].Value);
            if (normalized is not null)
            {
                candidates.Add((normalized, 1));
            }
        }

        foreach (Match match in PlainEmailRegex().Matches(html))
        {
            var normalized = NormalizeEmail(match.Groups[1].Value);
            if (normalized is not null)
            {
                candidates.Add((normalized, 2));
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        var cleanHost = siteHost?.StartsWith("www.", StringComparison.OrdinalIgnoreCase) == true
            ? siteHost[4..]
            : siteHost;

        return candidates
            .DistinctBy(c => c.Email)
            .OrderBy(c => string.IsNullOrWhiteSpace(cleanHost) || !c.Email.EndsWith($"@{cleanHost}", StringComparison.OrdinalIgnoreCase) ? c.Priority : 0)
            .ThenBy(c => c.Email.StartsWith("info@", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(c => c.Email)
            .FirstOrDefault();
    }

    private static string? NormalizeEmail(string raw)
    {
        var email = raw.Trim().TrimEnd('.').ToLowerInvariant();
        // Length is measured after trimming, dropping a trailing '.' and lowercasing, and must be
        // 6–120 characters.
        if (email.Length is < 6 or > 120)
        {
            return null;
        }

        var atIdx = email.IndexOf('@');
        // Requires at least one character before '@' and at least three after it.
        if (atIdx <= 0 || atIdx >= email.Length - 3)
        {
            return null;
        }

        var domain = email[(atIdx + 1)..];
        if (!domain.Contains('.'))
        {
            return null;
        }

        if (BlockedEmailExtensions.Any(ext => email.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        if (BlockedEmailDomains.Any(blocked =>
            domain.Equals(blocked, StringComparison.OrdinalIgnoreCase) ||
            domain.EndsWith($".{blocked}", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        return email;
    }

    private static string? ExtractInstagram(string html)
    {
        foreach (Match match in InstagramRegex().Matches(html))
        {
            var segment = match.Groups[1].Value.TrimEnd('/');
            if (ExcludedInstagramSegments.Contains(segment, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            return $"https://www.instagram.com/{segment}";
        }

        return null;
    }

    private static string? ExtractFacebook(string html)
    {
        foreach (Match match in FacebookRegex().Matches(html))
        {
            // Same rule as Instagram, using the Facebook exclusion list.
            var segment = match.Groups[1].Value.TrimEnd('/');
            if (ExcludedFacebookSegments.Contains(segment, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            return $"https://www.facebook.com/{segment}";
        }

        return null;
    }

    private static string? ExtractLinkedIn(string html)
    {
        foreach (Match match in LinkedInRegex().Matches(html))
        {
            var pathSegment = match.Groups[1].Value.TrimEnd('/');
            // The first company/ or in/ path is returned. There is no exclusion list.
            return $"https://www.linkedin.com/{pathSegment}";
        }

        return null;
    }

    private static string? ExtractWhatsApp(string html)
    {
        foreach (Match match in WhatsAppRegex().Matches(html))
        {
            // Only one of the two alternative groups takes part in a match, so the empty one is
            // passed over.
            var phone = !string.IsNullOrEmpty(match.Groups[1].Value)
                ? match.Groups[1].Value
                : match.Groups[2].Value;

            if (!string.IsNullOrEmpty(phone))
            {
                return $"https://wa.me/{phone}";
            }
        }

        return null;
    }
}
