/*
 * Requires non-blank keyword text of at most 400 characters and at least one location, each
 * location with a province name.
 */
using FluentValidation;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Validators;

/// <summary>
/// SearchRequest modelini doğrulayan FluentValidation doğrulayıcısı.
/// </summary>
public sealed class SearchRequestValidator : AbstractValidator<SearchRequest>
{
    public SearchRequestValidator()
    {
        RuleFor(x => x.KeywordsRaw)
            .NotEmpty().WithMessage("En az bir arama anahtar kelimesi girmelisiniz.")
            .MaximumLength(400).WithMessage("Anahtar kelime alanı 400 karakteri geçemez.");

        RuleFor(x => x.Locations)
            .NotEmpty().WithMessage("En az bir il ve ilçe seçmelisiniz.");

        // Applied to each element, so one blank province fails the request even when the others
        // are filled; district names are not checked.
        RuleForEach(x => x.Locations).ChildRules(loc =>
        {
            loc.RuleFor(l => l.ProvinceName)
                .NotEmpty().WithMessage("İl adı boş olamaz.");
        });
    }
}
