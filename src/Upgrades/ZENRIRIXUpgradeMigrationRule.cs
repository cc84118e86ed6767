/*
 * Holds one immutable upgrade migration from a source id or name to a target id, with both passed
 * through ZENRIRIXUpgradeDefinition.NormalizeId at construction and a null reason stored as an
 * empty string.
 */
namespace MelvoDex.Upgrades
{
    public sealed class ZENRIRIXUpgradeMigrationRule
    {
        public ZENRIRIXUpgradeMigrationRule(string sourceIdOrName, string targetId, string reason = null)
        {
            SourceId = ZENRIRIXUpgradeDefinition.NormalizeId(sourceIdOrName);
            TargetId = ZENRIRIXUpgradeDefinition.NormalizeId(targetId);
            Reason = reason ?? string.Empty;
        }

        public string SourceId { get; }
        public string TargetId { get; }
        public string Reason { get; }
    }
}
