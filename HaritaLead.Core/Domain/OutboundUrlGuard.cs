/*
 * Checks URLs before outbound requests. TryNormalizeHttpUri turns loose text into an absolute
 * http(s) Uri without user info. ValidateAsync then rejects local host names and any host that is,
 * or resolves to, a non-public IP. IsPublicIpAddress holds the address-range rules used for both
 * literal IPs and DNS results.
 */
using System.Net;
using System.Net.Sockets;
using HaritaLead.Core.Common;

namespace HaritaLead.Core.Domain;

/// <summary>
/// Gidilmeden önce URL uygulama sınırları ve DNS/SSRF kontrolleri.
/// </summary>
public static class OutboundUrlGuard
{
    /// <summary>Mutlak HTTP(S) URL — https şeması yoksa https varsayılır.</summary>
    public static bool TryNormalizeHttpUri(string? rawUrl, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return false;
        }

        var t = rawUrl.Trim();
        if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Bare input such as "example.com/contact" is treated as HTTPS.
            t = "https://" + t;
        }

        if (!Uri.TryCreate(t, UriKind.Absolute, out var u))
        {
            return false;
        }

        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(u.UserInfo))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(u.Host))
        {
            return false;
        }

        uri = u;
        return true;
    }

    public static async Task<Result<Uri>> ValidateAsync(Uri uri, CancellationToken ct = default)
    {
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return Result<Uri>.Failure("Yalnızca HTTP ve HTTPS protokollerine izin verilir.");
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return Result<Uri>.Failure("URL içinde kimlik bilgisi kullanılamaz.");
        }

        // Trimming the trailing dot makes "localhost." match the same name checks as "localhost".
        var host = uri.DnsSafeHost.Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(host))
        {
            return Result<Uri>.Failure("Geçersiz alan adı.");
        }

        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase))
        {
            return Result<Uri>.Failure("Yerel ağ adreslerine istek engellendi.");
        }

        // A literal IP skips DNS and is judged only by its range.
        if (IPAddress.TryParse(host, out var literal))
        {
            return IsPublicIpAddress(literal)
                ? Result<Uri>.Success(uri)
                : Result<Uri>.Failure("Özel veya yerel IP aralığına istek engellendi.");
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, ct);
            if (addresses.Length == 0)
            {
                return Result<Uri>.Failure("Alan adı DNS tarafından çözümlenemedi.");
            }

            // One non-public address among the DNS results is enough to refuse the host.
            foreach (var address in addresses)
            {
                if (!IsPublicIpAddress(address))
                {
                    return Result<Uri>.Failure("Alan adı özel/yerel IP adresine çözümlendiği için engellendi.");
                }
            }

            return Result<Uri>.Success(uri);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other lookup error becomes a Failure
            // carrying its message.
            throw;
        }
        catch (Exception ex)
        {
            return Result<Uri>.Failure("DNS doğrulama hatası: " + ex.Message);
        }
    }

    public static bool IsPublicIpAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (IPAddress.IsLoopback(ip) ||
            IPAddress.Any.Equals(ip) ||
            IPAddress.IPv6Any.Equals(ip) ||
            IPAddress.None.Equals(ip))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var octets = ip.GetAddressBytes();
            var first = octets[0];
            var second = octets[1];

            if (first == 0)
            {
                return false;
            }

            if (first == 10)
            {
                return false;
            }

            if (first == 127)
            {
                return false;
            }

            if (first == 169 && second == 254)
            {
                return false;
            }

            if (first == 172 && second >= 16 && second <= 31)
            {
                return false;
            }

            if (first == 192 && second == 168)
            {
                return false;
            }

            if (first == 100 && second >= 64 && second <= 127)
            {
                return false;
            }

            if (first == 192 && second == 0 && octets[2] == 0)
            {
                return false;
            }

            if (first == 192 && second == 0 && octets[2] == 2)
            {
                return false;
            }

            if (first == 198 && (second == 18 || second == 19))
            {
                return false;
            }

            if (first >= 224)
            {
                return false;
            }

            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal)
            {
                return false;
            }

            var v6 = ip.GetAddressBytes();
            // Rejects the fc00::/7 block by its top seven bits.
            if ((v6[0] & 0xFE) == 0xFC)
            {
                return false;
            }

            return true;
        }

        // Address families other than IPv4 and IPv6 are never treated as public.
        return false;
    }
}
