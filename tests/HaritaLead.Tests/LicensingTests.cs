using System.Net;
using System.Net.Sockets;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using HaritaLead.Core.Validators;
using Xunit;

namespace HaritaLead.Tests;

public class LicensingTests
{
    private const string WellFormedKey = "7K3M-9QXZ-2PRT-4VWY";

    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task Activation_with_a_well_formed_key_is_refused_by_the_server_and_its_address_is_saved()
    {
        var url = await StubServer.GetBaseUrlAsync();
        await using var services = await TestServices.CreateAsync();

        var state = await services.Get<ILicenseClient>().ActivateAsync(" 7k3m 9qxz 2prt 4vwy ", url + "/");

        Assert.False(state.IsLicensed);
        Assert.Equal(LicenseValidationStatus.InvalidKey, state.Status);
        Assert.Equal($"{WellFormedKey} lisans anahtarı bu sunucuda kayıtlı değil; etkinleştirme reddedildi.", state.Message);
        Assert.Equal("7K3M-9QXZ-****-4VWY", state.LicenseKeyMasked);
        Assert.Null(await services.Get<ILocalLeaseStore>().GetAsync());
        Assert.Equal(url, (await services.Get<ISettingsStore>().LoadAsync()).LicenseServerUrl);
    }

    [Theory]
    [InlineData("ABCD-12", LicenseValidationStatus.InvalidKey, "Lisans anahtarı XXXX-XXXX-XXXX-XXXX formatında olmalıdır.")]
    [InlineData(WellFormedKey, LicenseValidationStatus.NetworkError, "Lisans sunucusuna bağlanılamadı: ")]
    public async Task Activation_against_a_closed_port_fails_on_the_key_first_then_on_the_network(
        string key, LicenseValidationStatus expected, string messageStart)
    {
        await using var services = await TestServices.CreateAsync();

        var state = await services.Get<ILicenseClient>().ActivateAsync(key, ClosedPortUrl());

        Assert.False(state.IsLicensed);
        Assert.Equal(expected, state.Status);
        Assert.StartsWith(messageStart, state.Message);
        Assert.Null(await services.Get<ILocalLeaseStore>().GetAsync());
    }

    [Theory]
    [InlineData("", "http://localhost:5080", "LicenseKey")]
    [InlineData(WellFormedKey, "ftp://localhost:5080", "ServerUrl")]
    [InlineData(WellFormedKey, "localhost:5080", "ServerUrl")]
    [InlineData(WellFormedKey, "https://localhost:5080", null)]
    public void Activation_input_needs_a_key_and_an_http_server_address(string key, string url, string? failingField)
    {
        var result = new LicenseActivationValidator().Validate(new LicenseActivationInput(key, url));

        Assert.Equal(failingField is null, result.IsValid);
        if (failingField is not null)
        {
            Assert.All(result.Errors, e => Assert.Equal(failingField, e.PropertyName));
        }
    }

    [Theory]
    [InlineData(" 7k3m 9qxz-2prt 4vwy ", WellFormedKey, "7K3M-9QXZ-****-4VWY", true)]
    [InlineData("oiL1 2345 6789 abcd", "0111-2345-6789-ABCD", "0111-2345-****-ABCD", true)]
    [InlineData("UUUU-UUUU-UUUU-UUUU", "UUUU-UUUU-UUUU-UUUU", "UUUU-UUUU-****-UUUU", false)]
    [InlineData(" abc-12 ", "ABC-12", "****", false)]
    [InlineData("   ", "", "****", false)]
    public void Licence_keys_are_normalised_and_masked(string input, string normalized, string masked, bool valid)
    {
        Assert.Equal(normalized, LicenseKeyNormalizer.Normalize(input));
        Assert.Equal(masked, LicenseKeyNormalizer.Mask(input));
        Assert.Equal(valid, LicenseKeyNormalizer.IsValidFormat(input));
    }

    [Fact]
    public async Task Without_a_lease_the_state_and_verification_are_not_activated_and_deactivation_succeeds()
    {
        var url = await StubServer.GetBaseUrlAsync();
        await using var services = await TestServices.CreateAsync(o => o.DefaultLicenseServerUrl = url);
        var client = services.Get<ILicenseClient>();

        Assert.Equal(LicenseValidationStatus.NotActivated, (await client.GetCurrentStateAsync()).Status);
        var verified = await client.VerifyAsync();
        Assert.False(verified.IsLicensed);
        Assert.Equal(LicenseValidationStatus.NotActivated, verified.Status);
        Assert.True((await client.DeactivateAsync()).IsSuccess);
    }

    // 32 bytes of 0x03 decode to a curve point whose private key nobody knows; 32 bytes of 0x02 do not.
    private static readonly string PointKey = Convert.ToBase64String(Enumerable.Repeat((byte)3, 32).ToArray());
    private static readonly string NotAPointKey = Convert.ToBase64String(Enumerable.Repeat((byte)2, 32).ToArray());
    private static readonly string Payload = Convert.ToBase64String("{\"appCode\":\"HARITALEAD\"}"u8.ToArray());
    private static readonly string Signature = Convert.ToBase64String(Enumerable.Repeat((byte)7, 64).ToArray());

    public static TheoryData<string, string, string, string> RefusedSignatures => new()
    {
        { "", Signature, PointKey, "Lisans sunucu yanıtı imza veya yük içermiyor." },
        { Payload, " ", PointKey, "Lisans sunucu yanıtı imza veya yük içermiyor." },
        { Payload, "%%%", PointKey, "Lisans imza verisi geçersiz Base64 formatında." },
        { Payload, Signature, NotAPointKey, "Ed25519 ortak anahtarı geçersiz." },
        { Payload, Signature, "AQID", "Ed25519 ortak anahtarı geçersiz." },
        { Payload, Signature, PointKey, "Ed25519 lisans imzası doğrulanamadı." },
    };

    [Theory]
    [MemberData(nameof(RefusedSignatures))]
    public async Task Signed_responses_are_refused_before_their_payload_is_read(string payload, string signature, string publicKey, string error)
    {
        await using var services = await TestServices.CreateAsync();

        var result = services.Get<IEd25519Verifier>().VerifySignedResponse(
            payload, signature, "HARITALEAD", "hash", "nonce", DateTime.UtcNow, publicKey);

        Assert.False(result.IsSuccess);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public async Task The_last_seen_time_of_the_lease_never_moves_backwards()
    {
        await using var services = await TestServices.CreateAsync();
        var cache = services.Get<ILocalLeaseStore>();
        var t0 = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var payload = new LicensePayload(Guid.NewGuid(), "HARITALEAD", "hash", "PRO", 1, 1, null, t0.AddDays(7), "nonce", t0);
        var lease = new CachedLease(WellFormedKey, "HARITALEAD", "raw", "p", "s", payload, t0, t0);

        await cache.SaveAsync(lease);
        await cache.UpdateLastSeenAsync(t0.AddHours(-1));
        Assert.Equal(t0, (await cache.GetAsync())!.LastSeenUtc);

        await cache.UpdateLastSeenAsync(t0.AddHours(1));
        Assert.Equal(t0.AddHours(1), (await cache.GetAsync())!.LastSeenUtc);

        await cache.SaveAsync(lease with { LastSeenUtc = t0.AddDays(-2) });
        Assert.Equal(t0.AddHours(1), (await cache.GetAsync())!.LastSeenUtc);
    }

    [Fact]
    public async Task Hardware_codes_have_their_shapes_and_the_server_hash_normalises_its_inputs()
    {
        await using var services = await TestServices.CreateAsync();
        var collector = services.Get<IHwidCollector>();

        var hwid = collector.Collect();
        Assert.Equal(hwid, collector.Collect());
        Assert.Matches("^HL-[0-9A-F]{32}$", hwid.RawHwid);
        Assert.Matches("^HL-[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}$", hwid.DisplayCode);
        Assert.Equal(hwid.RawHwid[3..19], hwid.DisplayCode[3..].Replace("-", ""));

        var hash = collector.ComputeServerHwidHash(" raw-value ", " HaritaLead ");
        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.Equal(hash, collector.ComputeServerHwidHash("raw-value", "haritalead"));
        Assert.NotEqual(hash, collector.ComputeServerHwidHash("RAW-VALUE", "haritalead"));
        Assert.NotEqual(hash, collector.ComputeServerHwidHash("raw-value", "other"));
    }
}
