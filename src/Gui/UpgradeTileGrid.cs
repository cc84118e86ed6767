/*
 * Lays out the upgrade tiles: orders them by cost and then name, places a centred strip of General
 * tiles, and builds scrolling grids. The grids' offsets, arrow-key moves and scrollbar thumb all
 * derive from the same row pitch. GridLayout holds the columns, rows, content height and scroll
 * range for one tile count and width, and the offsets it returns pass through ClampOffset. Step
 * joins Target with EnsureVisible, so a keyboard move scrolls the new focus into view.
 * RestoredOffset uses EnsureVisible to bring a remembered focus back after the grid is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvoDex.Gui;

// Sort key for a tile: cost first, then the name compared ordinally without regard to case.
internal readonly struct TileKey
{
    internal readonly int Cost;
    internal readonly string Name;

    internal TileKey(int cost, string name)
    {
        Cost = cost;
        // A null name becomes empty, so the comparer can upper-case it without a null check.
        Name = name ?? string.Empty;
    }
}

internal sealed class TileKeyComparer : IComparer<TileKey>
{
    internal static readonly TileKeyComparer Instance = new();

    /// <summary>
    /// Lower cost sorts first. On equal cost, names are compared by ordinal upper-case value, so
    /// cost 100 'beta' follows cost 100 'Alpha'.
    /// </summary>
    public int Compare(TileKey a, TileKey b)
    {
        var byCost = a.Cost.CompareTo(b.Cost);
        return byCost != 0 ? byCost : string.CompareOrdinal(a.Name.ToUpperInvariant(), b.Name.ToUpperInvariant());
    }
}

internal readonly struct TileRect
{
    internal readonly float Left;
    internal readonly float Top;
    internal readonly float Width;
    internal readonly float Height;

    internal TileRect(float left, float top, float width, float height)
    {
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    internal float Right => Left + Width;
    internal float Bottom => Top + Height;
}

internal readonly struct TileScrollbar
{
    internal readonly bool Visible;
    internal readonly float Top;
    internal readonly float Height;

    internal TileScrollbar(bool visible, float top, float height)
    {
        Visible = visible;
        Top = top;
        Height = height;
    }
}

internal static class UpgradeTileGrid
{
    internal const float TileHeight = 110f;
    internal const float GapX = 12f;
    internal const float GapY = 26f;
    /// <summary>
    /// Equals TileHeight plus GapY, the distance from one row's top to the next.
    /// </summary>
    internal const float RowPitch = 136f;

    internal const float AreaLeft = 430f;
    internal const float AreaWidth = 772f;
    internal const float TreeTop = 296f;
    internal const float GeneralFirstRowDrop = 46f;
    internal const float GeneralHeadingX = 446f;
    internal const float GeneralHeadingY = 314f;

    internal const float ViewLeft = 430f;
    internal const float ViewTop = 272f;
    internal const float ViewBottom = 912f;
    /// <summary>
    /// ViewBottom minus ViewTop.
    /// </summary>
    internal const float ViewHeight = 640f;

    internal const float ContentPad = 10f;
    internal const float FocusClearance = 10f;

    internal const float WheelNotch = RowPitch;
    internal const float GeneralStripTop = 288f;
    internal const float GeneralViewTop = 324f;

    /// <summary>
    /// Horizontal centre of the tile area at width scale k; at k 1 it is 430 + 386 = 816.
    /// </summary>
    internal static float CentreX(float k) => ViewLeft + AreaWidth * k / 2f;

    /// <summary>
    /// Width for the columns plus one trailing gap, so n tiles of width w fit when n times (w +
    /// GapX) is no more than this.
    /// </summary>
    internal static float ColumnSpan(float k) => 740f * k + GapX;

    /// <summary>
    /// OrderBy is a stable sort, so tiles with equal cost and name keep their input order.
    /// </summary>
    internal static List<T> Order<T>(IEnumerable<T> items, Func<T, TileKey> key) =>
        items.OrderBy(key, TileKeyComparer.Instance).ToList();

    /// <summary>
    /// Example at k 1: tile width 176 gives floor(752 / 188) = 4 columns. A tile wider than the
    /// span still gets one column.
    /// </summary>
    internal static int Columns(float tileWidth, float k = 1f) =>
        Math.Max(1, (int)Math.Floor(ColumnSpan(k) / (tileWidth + GapX)));

    /// <summary>
    /// Ceiling division, which needs positive columns, as Columns guarantees: 7 tiles over 4
    /// columns make 2 rows.
    /// </summary>
    internal static int RowCount(int count, int columns)
    {
        return count <= 0 ? 0 : (count + columns - 1) / columns;
    }

    /// <summary>
    /// rowCount is the first row's width in tiles and is used to centre the group. Later rows share
    /// its left edge, so a short last row stays left-aligned. Example: width 176 with 3 tiles gives
    /// 4 columns and a group of 3 × 176 + 2 × 12 = 552, so tile 0 sits at x 816 − 276 = 540, y 296
    /// + 46 = 342.
    /// </summary>
    internal static TileRect GeneralTile(int index, int count, float tileWidth, float k = 1f)
    {
        var columns = Columns(tileWidth, k);
        var rowCount = Math.Max(1, Math.Min(columns, count));
        var groupWidth = rowCount * tileWidth + (rowCount - 1) * GapX;
        var x = CentreX(k) - groupWidth / 2f + (index % columns) * (tileWidth + GapX);
        var y = TreeTop + GeneralFirstRowDrop + (index / columns) * RowPitch;
        return new TileRect(x, y, tileWidth, TileHeight);
    }

    /// <summary>
    /// Only the last tile, the lowest, is tested. At width 176, 13 tiles put the last in row 3 with
    /// bottom 860, inside ViewBottom 912; 17 tiles reach row 4 with bottom 996 and overflow.
    /// </summary>
    internal static bool GeneralOverflows(int count, float tileWidth, float k = 1f)
    {
        if (count <= 0)
            return false;
        var last = GeneralTile(count - 1, count, tileWidth, k);
        return last.Bottom > ViewBottom;
    }

    /// <summary>
    /// Default view from ViewTop to ViewBottom at width scale 1.
    /// </summary>
    internal static GridLayout Layout(int count, float tileWidth) =>
        new(count, tileWidth, ViewTop, ViewBottom, 1f);

    internal static GridLayout Layout(int count, float tileWidth, float viewTop, float viewBottom, float k = 1f) =>
        new(count, tileWidth, viewTop, viewBottom, k);

    // Restores the remembered offset, moved just enough to show the remembered focused tile when
    // it is still among the grid's tiles.
    internal static float RestoredOffset(in GridLayout grid, IReadOnlyList<string> tileIds, string focusedId, float oldOffset)
    {
        // Stays -1 when focusedId is null or absent, so EnsureVisible only clamps the old offset.
        var focused = -1;
        if (focusedId != null && tileIds != null)
        {
            for (var i = 0; i < tileIds.Count; i++)
            {
                if (string.Equals(tileIds[i], focusedId, StringComparison.Ordinal))
                {
                    focused = i;
                    break;
                }
            }
        }
        return grid.EnsureVisible(focused, oldOffset);
    }

    // Scroll geometry of one tile grid; vertical positions inside the content are measured from Top.
    internal readonly struct GridLayout
    {
        internal readonly int Count;
        internal readonly float TileWidth;
        internal readonly int Columns;
        internal readonly int Rows;
        internal readonly float X0;
        internal readonly float Content;
        internal readonly float MaxScroll;
        internal readonly float Top;
        internal readonly float Bottom;

        internal GridLayout(int count, float tileWidth, float viewTop, float viewBottom, float k)
        {
            // A negative count is treated as an empty grid.
            Count = Math.Max(0, count);
            TileWidth = tileWidth;
            Columns = UpgradeTileGrid.Columns(tileWidth, k);
            Rows = UpgradeTileGrid.RowCount(Count, Columns);
            // Centres a full row of Columns tiles, so a partial last row starts at the same left
            // edge as the rows above.
            X0 = UpgradeTileGrid.CentreX(k) - (Columns * tileWidth + (Columns - 1) * GapX) / 2f;
            // 10 of breathing room above the first row and below the last; each further row adds
            // exactly one pitch.
            Content = Rows == 0 ? ContentPad + ContentPad : ContentPad + Rows * TileHeight + (Rows - 1) * GapY + ContentPad;
            Top = viewTop;
            Bottom = viewBottom;
            // Example: 6 rows give content 10 + 660 + 130 + 10 = 810, so the 640 default view has
            // a scroll range of 170. Three rows give 402 and no scrolling.
            MaxScroll = Math.Max(0f, Content - (viewBottom - viewTop));
        }

        internal int RowOf(int index) => index / Columns;
        internal int ColumnOf(int index) => index % Columns;
        internal float TileLeft(int index) => X0 + ColumnOf(index) * (TileWidth + GapX);
        /// <summary>
        /// Agrees with the content height, since a row's top plus TileHeight plus GapY is the next
        /// row's top.
        /// </summary>
        internal float TileContentTop(int index) => ContentPad + RowOf(index) * RowPitch;

        /// <summary>
        /// The offset is how far the content has moved up, so a larger offset raises every tile.
        /// </summary>
        internal TileRect TileOnScreen(int index, float offset) =>
            new(TileLeft(index), Top + TileContentTop(index) - offset, TileWidth, TileHeight);

        /// <summary>
        /// When MaxScroll is zero, every offset collapses to zero.
        /// </summary>
        internal float ClampOffset(float offset) => Math.Max(0f, Math.Min(MaxScroll, offset));

        // Wheel travel moves in notches of one row pitch, clamped to the scroll range.
        internal float Wheel(float offset, float notches) => ClampOffset(offset + notches * RowPitch);

        // The range of offsets at which a tile stands wholly inside the view, with ContentPad of
        // clearance at the top and bottom edges.
        internal void AllowedOffsets(int index, out float lower, out float upper)
        {
            var contentTop = TileContentTop(index);
            // The upper bound puts the tile's top ContentPad below the view top, and the lower
            // bound puts its bottom ContentPad above the view bottom. Example in the default view:
            // a row 5 tile has content top 690, so offsets 170 to 680 show it. When the view is
            // shorter than TileHeight plus two pads, lower exceeds upper and no offset qualifies.
            upper = contentTop + Top - (Top + ContentPad);
            lower = contentTop + Top + TileHeight - (Bottom - ContentPad);
        }

        // On screen: top at least 10 px below the top edge, bottom at least 10 px above the bottom
        // edge.
        internal bool IsInView(int index, float offset)
        {
            AllowedOffsets(index, out var lower, out var upper);
            // Both bounds are inclusive.
            return offset >= lower && offset <= upper;
        }

        // Scrolls up to the tile's upper bound when it sits above the view, or down to the next
        // whole pitch past its lower bound when it sits below; otherwise the offset stays.
        internal float EnsureVisible(int index, float offset)
        {
            // Clamped first, so an out-of-range remembered offset is corrected even when the index
            // is invalid.
            offset = ClampOffset(offset);
            if (Count == 0 || index < 0 || index >= Count)
                return offset;
            AllowedOffsets(index, out var lower, out var upper);
            if (offset > upper)
                return ClampOffset(upper);
            // Rounding up to a multiple of RowPitch stops where a row top sits ContentPad below
            // the view top, as the first row does at offset zero, unless MaxScroll cuts it short.
            // Example: with 6 rows, focusing row 5 from offset 0 rounds lower 170 up to 272, which
            // clamps to 170.
            if (offset < lower)
                return ClampOffset((float)Math.Ceiling(lower / RowPitch) * RowPitch);
            return offset;
        }

        // Four adjacency relationships: up is index - C, down is index + C clamped to the group's
        // last tile, left and right are 1 within the row.
        // -1 means no move.  All bounds are taken from Columns of the grid itself.
        internal int Target(int index, TileGridKey key)
        {
            if (Count == 0 || index < 0 || index >= Count)
                return -1;
            var row = RowOf(index);
            var column = ColumnOf(index);
            // Example with 7 tiles in 4 columns: Down from index 3 goes to 6, the last tile, since
            // 7 does not exist. Right from 6 gives -1. Moves never wrap across rows.
            return key switch
            {
                TileGridKey.Up => row > 0 ? index - Columns : -1,
                TileGridKey.Down => row < Rows - 1 ? Math.Min(index + Columns, Count - 1) : -1,
                TileGridKey.Left => column > 0 ? index - 1 : -1,
                TileGridKey.Right => column < Columns - 1 && index + 1 < Count ? index + 1 : -1,
                _ => -1
            };
        }

        // Combines the adjacency above with the scroll window: the new focus is scrolled into view.
        internal void Step(int index, float offset, TileGridKey key, out int newIndex, out float newOffset)
        {
            var target = Target(index, key);
            // A blocked move keeps the focus but still scrolls it into view.
            newIndex = target >= 0 ? target : index;
            newOffset = EnsureVisible(newIndex, offset);
        }

        // The thumb spans the viewport's share of the content and is hidden when nothing scrolls.
        internal TileScrollbar Scrollbar(float offset)
        {
            var viewportHeight = Bottom - Top;
            // When nothing scrolls, the hidden bar still reports the whole view as its span.
            if (MaxScroll <= 0f)
                return new TileScrollbar(false, Top, viewportHeight);
            // Example: a 640 view over 810 of content gives a 506 px thumb that travels 134 px as
            // the offset goes from 0 to 170.
            var height = (float)Math.Round(viewportHeight * viewportHeight / Content);
            var top = Top + (viewportHeight - height) * ClampOffset(offset) / MaxScroll;
            return new TileScrollbar(true, top, height);
        }
    }
}
