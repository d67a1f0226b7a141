/*
 * Checks proxy settings only while the proxy is enabled; a disabled config passes whatever its
 * host or port.
 */
using FluentValidation;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Validators;

/// <summary>
/// ProxyConfig nesnesini doğrulayan FluentValidation sınıfı.
/// </summary>
public sealed class ProxyConfigValidator : AbstractValidator<ProxyConfig>
{
    public ProxyConfigValidator()
    {
        When(x => x.Enabled, () =>
        {
            RuleFor(x => x.Host)
                .NotEmpty().WithMessage("Proxy etkinleştirildiğinde sunucu adresi zorunludur.")
                .MaximumLength(255).WithMessage("Proxy sunucu adresi çok uzun.");

            // A port of 0, for example, fails this 1 to 65535 range when enabled.
            RuleFor(x => x.Port)
                .InclusiveBetween(1, 65535).WithMessage("Proxy portu 1 ile 65535 arasında olmalıdır.");
        });
    }
}
