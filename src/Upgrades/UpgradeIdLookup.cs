/*
 * Turns a stored key, display name or old id into a catalog id by trying, in order: the normalized
 * form as a definition key, a display-name match, a migration target, a second name scan, and
 * finally the normalized form itself. Inputs that the stable-id check accepts skip both name
 * scans, so they resolve only by key or by migration.
 */
namespace MelvoDex.Upgrades;

using System;
using System.Collections.Generic;

/// <summary>Resolves storage keys and common alternate ids to one catalog id.</summary>
internal static class UpgradeIdLookup
{
    internal static string Resolve(
        string idOrName,
        IReadOnlyDictionary<string, ZENRIRIXUpgradeDefinition> definitions,
        Func<string, string> migrationTargetOf,
        Func<string, bool> isCatalogStableId)
    {
        // Blank or whitespace input yields null rather than a normalized empty id.
        if (string.IsNullOrWhiteSpace(idOrName))
        {
            return null;
        }

        string normalized = ZENRIRIXUpgradeDefinition.NormalizeId(idOrName);
        if (definitions != null && definitions.ContainsKey(normalized))
        {
            return normalized;
        }

        bool stableCatalogId = isCatalogStableId != null && isCatalogStableId(idOrName);
        // This name scan runs only when normalizing changed the input, so raw display text is
        // matched before any migration target; input that is already normalized reaches the later
        // scan instead.
        if (!stableCatalogId && !string.Equals(idOrName, normalized, StringComparison.Ordinal))
        {
            string byDisplay = MatchDisplayName(idOrName, normalized, definitions);
            if (byDisplay != null)
            {
                return byDisplay;
            }
        }

        string migrated = migrationTargetOf != null ? migrationTargetOf(normalized) : null;
        if (!string.IsNullOrWhiteSpace(migrated))
        {
            return migrated;
        }

        if (!stableCatalogId && definitions != null)
        {
            foreach (ZENRIRIXUpgradeDefinition definition in definitions.Values)
            {
                if (string.Equals(definition.Name, idOrName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ZENRIRIXUpgradeDefinition.NormalizeId(definition.Name), normalized,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return definition.Id;
                }
            }
        }

        // An unknown id still comes back normalized, never null.
        return normalized;
    }

    private static string MatchDisplayName(
        string idOrName,
        string normalized,
        IReadOnlyDictionary<string, ZENRIRIXUpgradeDefinition> definitions)
    {
        if (definitions == null)
        {
            return null;
        }

        // Two separate passes mean an exact name match on any definition wins over a
        // normalized-name match on an earlier one.
        foreach (ZENRIRIXUpgradeDefinition definition in definitions.Values)
        {
            if (string.Equals(definition.Name, idOrName, StringComparison.OrdinalIgnoreCase))
            {
                return definition.Id;
            }
        }

        foreach (ZENRIRIXUpgradeDefinition definition in definitions.Values)
        {
            if (string.Equals(ZENRIRIXUpgradeDefinition.NormalizeId(definition.Name), normalized,
                    StringComparison.OrdinalIgnoreCase))
            {
                return definition.Id;
            }
        }

        return null;
    }
}
