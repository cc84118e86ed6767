/*
 * Defines a grant request whose three text labels are never null, and a static facade that passes
 * grant calls and the provider-registration check straight through to
 * CompanyQuotaTokenIntegration.
 */
namespace MelvoDex
{
    public readonly struct ExternalTokenGrantRequest
    {
        public readonly int AmountPerPlayer;
        public readonly string Source;
        public readonly string MilestoneId;
        public readonly string ActionId;

        public ExternalTokenGrantRequest(int amountPerPlayer, string source, string milestoneId, string actionId)
        {
            AmountPerPlayer = amountPerPlayer;
            // Null labels become empty strings here, so code downstream never has to check them
            // for null.
            Source = source ?? string.Empty;
            MilestoneId = milestoneId ?? string.Empty;
            ActionId = actionId ?? string.Empty;
        }
    }

    public static class ExternalTokenGrantApi
    {
        /// <summary>
        /// ProtocolVersion is the constant 1; nothing shown here reads it.
        /// </summary>
        public const int ProtocolVersion = 1;

        public static bool IsCompanyProviderRegistered => CompanyQuotaTokenIntegration.IsCompanyProviderRegistered;

        public static bool TryGrantConnectedPlayers(ExternalTokenGrantRequest request)
        {
            return CompanyQuotaTokenIntegration.TryGrantConnectedPlayers(request);
        }
    }
}
