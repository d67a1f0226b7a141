using HaritaLead.Core.Common;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Models;
using HaritaLead.Core.Validators;
using Xunit;

namespace HaritaLead.Tests;

public class CoreRuleTests
{
    [Theory]
    [InlineData("0532 123 45 67", "0532 123 45 67", PhoneType.Mobile)]
    [InlineData("(0532) 123-45-67", "0532 123 45 67", PhoneType.Mobile)]
    [InlineData("+90 532 123 45 67", "0532 123 45 67", PhoneType.Mobile)]
    [InlineData("0090 532 123 45 67", "0532 123 45 67", PhoneType.Mobile)]
    [InlineData("532 123 45 67", "0532 123 45 67", PhoneType.Mobile)]
    [InlineData("0216 345 67 89", "0216 345 67 89", PhoneType.Landline)]
    [InlineData("+90 (312) 444 55 66", "0312 444 55 66", PhoneType.Landline)]
    [InlineData("444 1 234", "444 1 234", PhoneType.Special)]
    [InlineData("0850 222 33 44", "0850 222 33 44", PhoneType.Special)]
    [InlineData("0800 222 33 44", "0800 222 33 44", PhoneType.Special)]
    [InlineData("0900 222 33 44", "0900 222 33 44", PhoneType.Special)]
    [InlineData("0123 456 78 90", "0123 456 78 90", PhoneType.Unknown)]
    [InlineData("12345", "12345", PhoneType.Unknown)]
    [InlineData("yok", null, PhoneType.Unknown)]
    public void Phone_numbers_are_normalised_and_classified(string raw, string? display, PhoneType type)
    {
        var phone = PhoneNormalizerTr.Normalize(raw);

        Assert.Equal((display, type, type != PhoneType.Unknown), (phone.DisplayFormatted, phone.PhoneType, phone.IsValid));
        if (phone.IsValid) Assert.Equal(display!.Replace(" ", ""), phone.CanonicalDigits);
        var wa = type == PhoneType.Mobile ? "9" + phone.CanonicalDigits : null;
        Assert.Equal((type == PhoneType.Mobile, wa, wa is null ? null : "https://wa.me/" + wa), (phone.IsMobile, phone.WhatsAppNumber, phone.WhatsAppUrl));
    }

    [Theory]
    [InlineData(false, "0532 111 22 33", 3.5, 100, null, true, 90, LeadTier.Hot)]
    [InlineData(false, "0532 111 22 33", 4.5, 100, null, true, 75, LeadTier.Hot)]
    [InlineData(true, "0216 333 44 55", 4.8, 5, "info@a.com.tr", true, 45, LeadTier.Medium)]
    [InlineData(true, "0216 333 44 55", 4.8, 5, null, true, 35, LeadTier.Low)]
    [InlineData(false, null, null, null, null, false, 40, LeadTier.Low)]
    public void Lead_score_and_tier_follow_the_scoring_rules(bool website, string? phone, double? rating, int? reviews, string? email,
        bool complete, int score, LeadTier tier)
    {
        var business = new ExtractedBusiness
        {
            HasWebsite = website, Website = website ? "https://a.com.tr" : null, PhoneNormalized = phone,
            IsMobile = phone?.StartsWith("05") == true, Rating = (decimal?)rating, ReviewCount = reviews, Email = email,
            Address = complete ? "Moda Cd." : null, Category = complete ? "Kuaför" : null
        };

        Assert.Equal((score, tier), LeadScorer.Evaluate(business));
    }

    [Theory]
    [InlineData("https://www.google.com/maps/place/A/data=!4m7!3m6!1s0x14cab9:0x5fa2!8m2!19sChIJAbC-12_x?hl=tr", "ChIJAbC-12_x")]
    [InlineData("https://www.google.com/maps/place/A/data=!3m1!1s0x14CAB9:0x5FA2!8m2", "0x14cab9:0x5fa2")]
    [InlineData("https://www.google.com/maps/search/kuaf%C3%B6r", null)]
    public void Place_id_is_read_from_a_map_url(string url, string? placeId)
    {
        Assert.Equal(placeId, BusinessDedupKeyBuilder.ExtractPlaceIdFromMapsUrl(url));
        if (placeId is not null) Assert.Equal("pid:" + placeId, BusinessDedupKeyBuilder.Build(placeId, "x", null, null, null, null));
    }

    [Theory]
    [InlineData("Çiçek Evi", "05321234567", "Moda Cd. 1", " ÇİÇEK-EVİ ", "05321234567", "Bağdat Cd. 5", true)]
    [InlineData("Çiçek Evi", "05321234567", "Moda Cd. 1", "Çiçek Evi", "05551234567", "Moda Cd. 1", false)]
    [InlineData("Çiçek Evi", null, "Moda Cd. No:1", "çiçek evi", null, "moda cd no 1", true)]
    [InlineData("Çiçek Evi", null, "Moda Cd. 1", "Çiçek Evi", null, "Moda Cd. 3", false)]
    public void Fallback_key_joins_the_same_name_with_the_same_phone_or_address(string name1, string? phone1, string address1,
        string name2, string? phone2, string address2, bool same)
    {
        var first = BusinessDedupKeyBuilder.Build(null, name1, phone1, address1, "İstanbul", "Kadıköy");
        var second = BusinessDedupKeyBuilder.Build(null, name2, phone2, address2, "İstanbul", "Kadıköy");

        Assert.StartsWith("fb:", first);
        Assert.Equal(same, first == second);
    }

    [Theory]
    [InlineData("<a href=\"mailto:Satis@Baska.com\">x</a> info@firma.com.tr", "https://www.firma.com.tr/", "info@firma.com.tr", null, null)]
    [InlineData("logo@2x.png x@sentry.io <a href=\"mailto:ad@example.com\">", null, null, null, null)]
    [InlineData("https://www.instagram.com/p/Cx1/ https://www.instagram.com/firma.tr/ https://www.facebook.com/sharer/sharer.php?u=x https://www.facebook.com/FirmaSayfa",
        null, null, "https://www.instagram.com/firma.tr", "https://www.facebook.com/FirmaSayfa")]
    [InlineData("https://instagram.com/reel/abc/ https://m.facebook.com/share.php?u=1", null, null, null, null)]
    public void Contacts_skip_blocked_emails_and_share_links(string html, string? site, string? email, string? instagram, string? facebook)
    {
        var found = ContactRegexExtractor.ExtractFromHtml(html, site is null ? null : new Uri(site));

        Assert.Equal((email, instagram, facebook), (found.Email, found.InstagramUrl, found.FacebookUrl));
    }

    [Theory]
    [InlineData("http://localhost:8080/")]
    [InlineData("http://127.0.0.1/")]
    [InlineData("http://[::1]/")]
    [InlineData("http://0.0.0.0/")]
    [InlineData("http://10.1.2.3/")]
    [InlineData("http://172.16.0.1/")]
    [InlineData("http://192.168.1.1/")]
    [InlineData("http://169.254.169.254/latest/meta-data")]
    [InlineData("http://100.64.0.1/")]
    [InlineData("http://192.0.2.10/")]
    [InlineData("http://198.18.0.1/")]
    [InlineData("http://224.0.0.1/")]
    [InlineData("http://[fd00::1]/")]
    [InlineData("http://[fe80::1]/")]
    [InlineData("http://[::ffff:10.0.0.1]/")]
    [InlineData("http://kasa.internal/")]
    [InlineData("http://kullanici:sifre@8.8.8.8/")]
    [InlineData("ftp://8.8.8.8/")]
    [InlineData("https://8.8.8.8/", true)]
    [InlineData("https://172.32.0.1/", true)]
    [InlineData("https://[2a00:1450::1]/", true)]
    public async Task Outbound_urls_to_private_loopback_and_reserved_addresses_are_refused(string url, bool allowed = false)
    {
        Assert.Equal(allowed, (await OutboundUrlGuard.ValidateAsync(new Uri(url))).IsSuccess);
    }

    [Theory]
    [InlineData("kuaför, berber", "İstanbul", null)]
    [InlineData(" ", "İstanbul", "KeywordsRaw")]
    [InlineData("x", "İstanbul", "KeywordsRaw", 401)]
    [InlineData("kuaför", null, "Locations")]
    [InlineData("kuaför", "", "Locations[0].ProvinceName")]
    public void Search_request_needs_keywords_and_a_province(string keywords, string? province, string? failing, int repeat = 1)
    {
        var locations = province is null ? [] : new[] { new LocationSelection(province, []) };
        var request = new SearchRequest(string.Concat(Enumerable.Repeat(keywords, repeat)), locations, "", ScrapeSpeedProfile.Balanced, true, true);

        Assert.Equal(failing, new SearchRequestValidator().Validate(request).Errors.SingleOrDefault()?.PropertyName);
    }

    [Theory]
    [InlineData(true, "/tmp/liste.xlsx", null)]
    [InlineData(false, "/tmp/liste.xlsx", "JobIds")]
    [InlineData(true, " ", "OutputFilePath")]
    public void Export_options_need_a_job_and_a_file(bool withJob, string path, string? failing)
    {
        var options = new ExportOptions(withJob ? [Guid.NewGuid()] : [], path);

        Assert.Equal(failing, new ExportOptionsValidator().Validate(options).Errors.SingleOrDefault()?.PropertyName);
    }

    [Theory]
    [InlineData(5, "Az önce")]
    [InlineData(30, "30 sn önce")]
    [InlineData(90, "1 dk önce")]
    [InlineData(3 * 3600 + 59, "3 sa önce")]
    [InlineData(2 * 86400, "14.01.2025 00:30")]
    public void Times_show_relative_in_Turkish_then_as_Istanbul_time(int secondsAgo, string expected)
    {
        var now = new DateTime(2025, 1, 15, 21, 30, 0, DateTimeKind.Utc);

        Assert.Equal(expected, TurkeyTimeHelper.FormatRelativeTurkish(now.AddSeconds(-secondsAgo), now));
    }

    [Fact]
    public void Dates_ratings_and_counts_use_Turkish_formats()
    {
        Assert.Equal("01.07.2025", TurkeyTimeHelper.FormatDate(new DateTime(2025, 6, 30, 22, 0, 0, DateTimeKind.Utc)));
        Assert.Equal(("4,5", "-"), (TurkeyTimeHelper.FormatRating(4.5m), TurkeyTimeHelper.FormatRating(null)));
        Assert.Equal("12.345", TurkeyTimeHelper.FormatCount(12345));
    }
}
