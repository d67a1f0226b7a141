// Stands in for the licence server that Project06LicenseClient posts to:
// POST /api/v1/licenses/activate | verify | deactivate with a LicenseCheckRequest (JSON, camelCase).
// It holds no licences and no signing key, so it refuses every request (valid false) with a result
// code and a Turkish message computed from the request, and never sends a payload or a signature.
using System.Text.Json;

namespace HaritaLead.Stubs;

public static class LicenseServerStub
{
    private sealed record CheckRequest(string? AppCode, string? LicenseKey, string? Hwid, string? MachineName, string? AppVersion, string? Nonce);

    private sealed record CheckResponse(bool Valid, string ResultCode, string Message, string PayloadBase64, string SignatureBase64, object? Payload);

    private static readonly Dictionary<string, string> Actions = new()
    {
        ["activate"] = "etkinleştirme",
        ["verify"] = "doğrulama",
        ["deactivate"] = "cihaz kaldırma"
    };

    public static WebApplication MapLicenseServer(this WebApplication app)
    {
        foreach (var (action, verb) in Actions)
        {
            app.MapPost($"/api/v1/licenses/{action}", (HttpRequest http) => RefuseAsync(http, verb));
        }
        return app;
    }

    private static async Task<IResult> RefuseAsync(HttpRequest http, string verb)
    {
        CheckRequest? request;
        try { request = await http.ReadFromJsonAsync<CheckRequest>(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { request = null; }

        string[] missing = request is null
            ? ["istek gövdesi"]
            : new[] { ("appCode", request.AppCode), ("licenseKey", request.LicenseKey), ("hwid", request.Hwid), ("nonce", request.Nonce) }
                .Where(f => string.IsNullOrWhiteSpace(f.Item2)).Select(f => f.Item1).ToArray();
        if (missing.Length > 0)
        {
            return Refuse(StatusCodes.Status400BadRequest, "INVALID_REQUEST", $"İstekte eksik alan var ({string.Join(", ", missing)}); {verb} reddedildi.");
        }
        return Refuse(StatusCodes.Status200OK, "INVALID_KEY", $"{request!.LicenseKey} lisans anahtarı bu sunucuda kayıtlı değil; {verb} reddedildi.");
    }

    private static IResult Refuse(int status, string code, string message) =>
        Results.Json(new CheckResponse(false, code, message, string.Empty, string.Empty, null), statusCode: status);
}
