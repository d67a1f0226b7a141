using FluentValidation;
using HaritaLead.Core.Domain;

namespace HaritaLead.Core.Validators;

/// <summary>
/// Lisans aktivasyonu için kullanıcı arayüzü üzerinden girilen parametreleri taşır.
/// </summary>
/// <param name="LicenseKey">Girilen ham lisans anahtarı.</param>
/// <param name="ServerUrl">Girilen lisans sunucu adresi.</param>
public sealed record LicenseActivationInput(string LicenseKey, string ServerUrl);

/// <summary>
/// <see cref="LicenseActivationInput"/> üzerinde lisans anahtarı ve sunucu URL adresini doğrular.
/// </summary>
public sealed class LicenseActivationValidator : AbstractValidator<LicenseActivationInput>
{
    public LicenseActivationValidator()
    {
        // 1. Lisans anahtarı boş ve 16 harfli kalıba (XXXX-XXXX-XXXX-XXXX) uyuyor mu?
        RuleFor(x => x.LicenseKey)
            .NotEmpty().WithMessage("Lisans anahtarı zorunludur.")
            .Must(LicenseKeyNormalizer.IsValidFormat).WithMessage("Lisans anahtarı XXXX-XXXX-XXXX-XXXX formatında 16 karakter olmalıdır.");

        // 2. Sunucu URL adresi boş ve geçerli bir HTTP/HTTPS adresi olarak ayrıştırılabiliyor mu?
        RuleFor(x => x.ServerUrl)
            .NotEmpty().WithMessage("Lisans sunucu URL adresi zorunludur.")
            .Must(url => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            .WithMessage("Geçerli bir HTTP/HTTPS lisans sunucu adresi giriniz.");
    }
}
