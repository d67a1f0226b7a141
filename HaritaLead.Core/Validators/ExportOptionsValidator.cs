/*
 * Rejects export options that name no job or no output file path; only emptiness is checked, not
 * existence.
 */
using FluentValidation;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Validators;

/// <summary>
/// ExportOptions nesnesini doğrulayan FluentValidation sınıfı.
/// </summary>
public sealed class ExportOptionsValidator : AbstractValidator<ExportOptions>
{
    public ExportOptionsValidator()
    {
        RuleFor(x => x.JobIds)
            .NotEmpty().WithMessage("Dışa aktarım için en az bir tarama işi seçilmelidir.");

        // NotEmpty also fails a whitespace-only path.
        RuleFor(x => x.OutputFilePath)
            .NotEmpty().WithMessage("Hedef dosya yolu belirtilmelidir.");
    }
}
