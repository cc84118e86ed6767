/*
 * Keeps an insertion-ordered, case-insensitive map of row ids to row settings under one layout
 * value, and converts it to and from a versioned binary packet. Encode writes rows in the order
 * they were added. TryDecode checks each count, id and enum byte as it reads, then rebuilds the
 * snapshot through the same constructor, so repeated ids are dropped the same way on both sides. A
 * read past the end, or any other exception, becomes a false result carrying the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelvoDex.Gui;

namespace MelvoDex.Upgrades
{
    /// <summary>
    /// One immutable authored snapshot of all non-General rows plus package layout.
    /// </summary>
    internal sealed class UpgradeTreeSettings
    {
        /// <summary>
        /// The first byte of every packet; TryDecode rejects any other value.
        /// </summary>
        internal const byte FormatVersion = 1;
        /// <summary>
        /// Encode drops rows beyond this count, and TryDecode rejects a larger count.
        /// </summary>
        internal const int MaxRows = 512; // hostile snapshots cannot grow lookup tables without limit.
        internal const int MaxIdLength = 64;

        /// <summary>
        /// Keeps first-seen order so Encode output follows the order rows were given; _rows alone
        /// promises no order.
        /// </summary>
        private readonly List<string> _order;
        private readonly Dictionary<string, UpgradeRowSettings> _rows;

        internal UpgradeTreeSettings(LguUpgradeLayout layout,
            IEnumerable<KeyValuePair<string, UpgradeRowSettings>> rows)
        {
            Layout = layout;
            _order = new List<string>();
            _rows = new Dictionary<string, UpgradeRowSettings>(StringComparer.OrdinalIgnoreCase);
            if (rows == null)
            {
                return;
            }
            foreach (var pair in rows)
            {
                // Empty keys, null settings and ids repeated case-insensitively are skipped, so
                // the first occurrence wins.
                if (string.IsNullOrEmpty(pair.Key) || pair.Value == null || _rows.ContainsKey(pair.Key))
                {
                    continue;
                }
                _order.Add(pair.Key);
                _rows.Add(pair.Key, pair.Value);
            }
        }

        internal LguUpgradeLayout Layout { get; }

        internal IReadOnlyDictionary<string, UpgradeRowSettings> Rows
        {
            get { return _rows; }
        }

        /// <summary>Structural equality over layout and all rows.</summary>
        internal bool ContentEquals(UpgradeTreeSettings other)
        {
            if (other == null || Layout != other.Layout || _rows.Count != other._rows.Count)
            {
                return false;
            }
            // Row order is not compared; only layout, row count and each row's content looked up
            // by id.
            foreach (var pair in _rows)
            {
                if (!other._rows.TryGetValue(pair.Key, out UpgradeRowSettings counterpart) || !pair.Value.ContentEquals(counterpart))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Encodes the snapshot as one versioned byte packet for the NGO snapshot.</summary>
        internal byte[] Encode()
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true, so disposing the writer flushes into the stream without
                // closing it and ToArray still works afterwards.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    int rowCount = Math.Min(MaxRows, _order.Count);
                    // Packet order: version byte, layout byte and ushort row count; then per row
                    // the id, tree byte, requirement count byte and ids, ushort unlock price,
                    // price count byte and ushort prices.
                    writer.Write(FormatVersion);
                    writer.Write((byte)Layout);
                    writer.Write((ushort)rowCount);
                    for (int i = 0; i < rowCount; i++)
                    {
                        string id = _order[i];
                        var settings = _rows[id];
                        // BinaryWriter prefixes each string with its UTF-8 byte length as a 7-bit
                        // encoded integer. For ids of up to 64 bytes that prefix is one byte,
                        // which is what TryReadWireId reads.
                        writer.Write(id);
                        writer.Write((byte)settings.Tree);
                        writer.Write((byte)settings.Requires.Length);
                        for (int r = 0; r < settings.Requires.Length; r++)
                        {
                            writer.Write(settings.Requires[r]);
                        }
                        // UpgradeRowSettings already clamped prices to 0..999, so the ushort casts
                        // keep their values.
                        writer.Write((ushort)settings.UnlockPrice);
                        writer.Write((byte)settings.LevelPrices.Length);
                        for (int p = 0; p < settings.LevelPrices.Length; p++)
                        {
                            writer.Write((ushort)settings.LevelPrices[p]);
                        }
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Decodes a content packet with strict framing, known-version gating and
        /// identifier validation.
        /// </summary>
        internal static bool TryDecode(byte[] data, out UpgradeTreeSettings settings, out string error)
        {
            settings = null;
            error = null;
            if (data == null || data.Length == 0)
            {
                error = "the snapshot is empty";
                return false;
            }
            try
            {
                using (var stream = new MemoryStream(data, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    byte version = reader.ReadByte();
                    if (version != FormatVersion)
                    {
                        error = "unsupported snapshot version " + version;
                        return false;
                    }
                    byte layoutByte = reader.ReadByte();
                    // Only values defined in LguUpgradeLayout are accepted.
                    if (!Enum.IsDefined(typeof(LguUpgradeLayout), (int)layoutByte))
                    {
                        error = "undefined layout " + layoutByte;
                        return false;
                    }
                    int rowCount = reader.ReadUInt16();
                    if (rowCount > MaxRows)
                    {
                        error = rowCount + " rows is more than " + MaxRows;
                        return false;
                    }
                    var order = new List<KeyValuePair<string, UpgradeRowSettings>>(rowCount);
                    for (int i = 0; i < rowCount; i++)
                    {
                        if (!TryReadWireId(reader, out string id))
                        {
                            error = "row " + i + " has an invalid id";
                            return false;
                        }
                        byte treeByte = reader.ReadByte();
                        // Tree bytes up to General's value pass for any layout. Single's value
                        // passes only when the layout is Single; anything else is rejected.
                        if (treeByte > (byte)UpgradeTree.General
                            && ((LguUpgradeLayout)layoutByte != LguUpgradeLayout.SingleTree || treeByte != (byte)UpgradeTree.Single))
                        {
                            error = id + " has undefined tree " + treeByte;
                            return false;
                        }
                        int requireCount = reader.ReadByte();
                        // These limits match UpgradeRowSettings, so its constructor never
                        // truncates decoded lists.
                        if (requireCount > UpgradeRowSettings.MaxRequires)
                        {
                            error = id + " lists " + requireCount + " requirements, more than "
                                + UpgradeRowSettings.MaxRequires;
                            return false;
                        }
                        var requires = new string[requireCount];
                        for (int r = 0; r < requireCount; r++)
                        {
                            if (!TryReadWireId(reader, out string required))
                            {
                                error = id + " lists an invalid requirement id";
                                return false;
                            }
                            requires[r] = required;
                        }
                        // Any ushort is read here, and the row constructor clamps it to 999.
                        int unlockPrice = reader.ReadUInt16();
                        int priceCount = reader.ReadByte();
                        if (priceCount > UpgradeRowSettings.MaxLevelPrices)
                        {
                            error = id + " has " + priceCount + " level prices, more than "
                                + UpgradeRowSettings.MaxLevelPrices;
                            return false;
                        }
                        var levelPrices = new int[priceCount];
                        for (int p = 0; p < priceCount; p++)
                        {
                            levelPrices[p] = reader.ReadUInt16();
                        }
                        order.Add(new KeyValuePair<string, UpgradeRowSettings>(id,
                            new UpgradeRowSettings((UpgradeTree)treeByte, requires, unlockPrice, levelPrices)));
                    }
                    // The constructor drops repeated ids in the packet, keeping the first.
                    settings = new UpgradeTreeSettings((LguUpgradeLayout)layoutByte, order);
                    return true;
                }
            }
            catch (Exception exception)
            {
                settings = null;
                // A truncated packet ends up here, because the reader throws when it runs out of
                // bytes; the exception message becomes the error.
                error = exception.Message;
                return false;
            }
        }

        private static bool TryReadWireId(BinaryReader reader, out string id)
        {
            id = null;
            // The length is a single byte. Zero, anything over 64, or a length beyond the
            // remaining data is refused before any bytes are read.
            int length = reader.ReadByte();
            var stream = reader.BaseStream;
            if (length < 1 || length > MaxIdLength || length > stream.Length - stream.Position)
            {
                return false;
            }
            string text = Encoding.UTF8.GetString(reader.ReadBytes(length));
            // Only ASCII lowercase, digits and underscore pass, so any multi-byte UTF-8 text is
            // rejected here.
            if (!UpgradeTreeRules.IsIdForm(text))
            {
                return false;
            }
            id = text;
            return true;
        }
    }
}
