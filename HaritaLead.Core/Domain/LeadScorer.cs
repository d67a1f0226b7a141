/*
 * Adds fixed points for lead signals, clamps the sum to 0–100 and maps it to a tier.
 */
using HaritaLead.Core.Enums;
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Domain;

public static class LeadScorer
{
    public static (int Score, LeadTier Tier) Evaluate(ExtractedBusiness business)
    {
        var score = 0;

        if (!business.HasWebsite)
        {
            score += 40;
        }

        if (business.IsMobile)
        {
            score += 25;
        }
        else if (!string.IsNullOrWhiteSpace(business.PhoneNormalized) || !string.IsNullOrWhiteSpace(business.PhoneRaw))
        {
            score += 10;
        }

        // A null Rating or ReviewCount never matches here, so a missing value adds nothing.
        if (business.Rating is < 4.0m || business.ReviewCount is < 15)
        {
            score += 15;
        }

        if (!string.IsNullOrWhiteSpace(business.Email) || !string.IsNullOrWhiteSpace(business.InstagramUrl))
        {
            score += 10;
        }

        if (!string.IsNullOrWhiteSpace(business.Address) && !string.IsNullOrWhiteSpace(business.Category))
        {
            score += 10;
        }

        score = Math.Clamp(score, 0, 100);

        // No website, a mobile number and a 4.5 rating with 8 reviews gives 40+25+15 = 80, which
        // is Hot. Scores of 45–74 are Medium.
        var tier = score >= 75 ? LeadTier.Hot : score >= 45 ? LeadTier.Medium : LeadTier.Low;
        return (score, tier);
    }
}
