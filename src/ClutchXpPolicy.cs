/*
 * Requiring at least one other entrant means a solo run never qualifies, and the dead count must
 * match exactly: 3 of 3 dead qualifies, 2 of 3 does not.
 */
namespace MelvoDex;

/// <summary>
/// Eligibility rule for clutch XP.
/// </summary>
public static class ClutchXpPolicy
{
    /// <summary>True when the local player entered the facility and extracted alive while every other facility entrant died.</summary>
    public static bool IsEligible(
        bool localEnteredFacility,
        bool localExtractedAlive,
        int otherFacilityEntrants,
        int deadOtherFacilityEntrants)
    {
        return localEnteredFacility
               && localExtractedAlive
               && otherFacilityEntrants > 0
               && deadOtherFacilityEntrants == otherFacilityEntrants;
    }
}
