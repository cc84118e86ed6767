/*
 * Turns config text for a node's tree and requirements into values. It falls back to the shipped
 * value when parsing fails, or when the tree text names Single. Both resolvers share Warn, which
 * records each section, key and value triple it has seen so that one instance reports each
 * distinct bad setting once.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Upgrades;

/// <summary>
/// Resolves tree settings from config text, falling back to the shipped value and warning once
/// per section, key and value.
/// </summary>
internal sealed class TreeSettingValues
{
    private readonly Action<string> _warn;
    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);

    internal TreeSettingValues(Action<string> warn) => _warn = warn;

    internal UpgradeTree ResolveTree(string section, string key, string value, UpgradeTree shipped)
    {
        // Single is refused even when it parses, so a configured tree can only be one other than
        // Single.
        if (UpgradeTreeRules.TryParseTree(value, out UpgradeTree t) && t != UpgradeTree.Single)
        {
            return t;
        }

        Warn(section, key, value, UpgradeTreeRules.FormatTree(shipped));
        return shipped;
    }

    internal string[] ResolveRequires(string section, string key, string value, IReadOnlyList<string> shipped)
    {
        if (UpgradeTreeRules.TryParseRequires(value, out string[] refs))
        {
            return refs;
        }

        Warn(section, key, value, UpgradeTreeRules.FormatRequires(shipped));
        // The fallback is a fresh copy, so callers never hold the shipped list itself; a null
        // shipped list yields an empty array.
        var copy = new string[shipped?.Count ?? 0];
        for (int i = 0; i < copy.Length; i++)
        {
            copy[i] = shipped[i];
        }

        return copy;
    }

    private void Warn(string section, string key, string value, string defaultValue)
    {
        // Newlines keep the three parts apart in the set key. When the warn callback is null the
        // triple is still recorded, so later calls stay silent too.
        if (!_warned.Add($"{section}\n{key}\n{value}"))
        {
            return;
        }

        _warn?.Invoke($"[Config] [{section}] {key} = '{value}' is not valid; using the default '{defaultValue}'.");
    }
}
