/*
 * The small value kinds of the upgrade rules: the trees a row can sit on, the class trees of the
 * skill-tree definitions (same numbers), why a row is locked, why a listed requirement was
 * dropped, how a purchase ended, where the active rules came from, and how a native upgrade
 * family is offered.
 */
using System;

namespace MelvoDex.Upgrades
{
    /// <summary>The class trees first, then General and the Single pool; UpgradeTreeRules indexes gates by this order.</summary>
    internal enum UpgradeTree { Enforcer, Ghost, Technician, Foreman, General, Single }

    /// <summary>The class trees, numbered as their UpgradeTree pages.</summary>
    public enum ZENRIRIXSkillTreeClass { Enforcer, Ghost, Technician, Foreman }

    [Flags]
    internal enum UpgradeLock { None = 0, Gate = 1, Requires = 2 }

    internal enum IgnoredRequirementReason { Self, Unknown, NotActive, OtherTree, GeneralRow, OffTreePage, LoopEdge, GeneralDropsAll }

    public enum ZENRIRIXUpgradePurchaseResult
    {
        Purchased,
        UnknownUpgrade,
        ProviderUnavailable,
        RulesPending,
        SaveUnavailable,
        Locked,
        MaxLevel,
        PriceChanged,
        NotEnoughTokens
    }

    /// <summary>Whether the active rules are this machine's own or the host's.</summary>
    internal enum UpgradeRulesSource { Local, Host }

    internal enum NativeFamilyMode { Shown, UniqueOnly, Hidden }
}
