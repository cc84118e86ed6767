/*
 * Holds the data for a performance panel: each stat cell carries a key, an icon key, a label, a
 * value, context text and a no-number flag, and clusters group these cells under a title. Both
 * types are readonly structs whose fields are set only in their constructors.
 */
namespace MelvoDex.Gui;

//  One repeated cell of a cluster: an icon key, a label, a value and its context. `PlainText` marks info
//  text with no number; `IconKey` is a stable texture key for the bundled icon.
internal readonly struct PerformanceStat
{
    internal readonly string Key;
    internal readonly string IconKey;
    internal readonly string Label;
    internal readonly string Value;
    internal readonly string Context;
    /// <summary>
    /// PlainText defaults to false, so a cell counts as numeric unless the caller passes true.
    /// </summary>
    internal readonly bool PlainText;

    internal PerformanceStat( string key, string iconKey, string label, string value, string context,
        bool plainText = false )
    {
        Key = key;
        IconKey = iconKey;
        Label = label;
        Value = value;
        Context = context;
        PlainText = plainText;
    }
}

//  A titled group of stat cells.
internal readonly struct PerformanceCluster
{
    internal readonly string Title;
    internal readonly PerformanceStat[] Stats;

    internal PerformanceCluster( string title, PerformanceStat[] stats )
    {
        Title = title;
        // Only the array reference is stored, so later changes to the caller's array appear in
        // this cluster and in every copy of it.
        Stats = stats;
    }
}
