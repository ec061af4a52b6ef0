/*
 * Turns a Blueprint into text and back. Encode writes a version, the header fields, the piece
 * count, and then for each piece its prefab, position, rotation, bounds, grounded flag and seven
 * typed ZDO maps; the maps are written as a count followed by key and value pairs. These bytes are
 * deflated and then Base64-encoded. Decode reads back in exactly the same order, so any change to
 * the layout must be made on both sides and should raise FormatVersion. Decode rejects text that
 * is too new, whose version is zero or less, or that has bytes left over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ValheimCapsules.Core
{
    /// <summary>
    /// A blueprint as compact ASCII text: binary, deflated, then Base64.
    /// </summary>
    public static class BlueprintCodec
    {
        /// <summary>
        /// Decode accepts versions 1 up to this value; builds with a lower value refuse newer text
        /// with NotSupportedException.
        /// </summary>
        private const int FormatVersion = 1;

        public static string Encode(Blueprint bp)
        {
            MemoryStream packed = new MemoryStream();
            // Disposing the writer also closes the DeflateStream, which flushes its last block;
            // ToArray still works on the closed MemoryStream.
            using (BinaryWriter w = new BinaryWriter(new DeflateStream(packed, CompressionLevel.Optimal)))
            {
                w.Write(FormatVersion);
                // Strings are written length-prefixed by BinaryWriter and read back with
                // ReadString.
                w.Write(bp.CapturedBy);
                w.Write(bp.CapturedAt);
                w.Write(bp.Name);
                w.Write(bp.GameVersion);
                w.Write(bp.Pieces.Count);
                foreach (PieceRecord p in bp.Pieces)
                {
                    w.Write(p.Prefab);
                    Write(w, p.Position);
                    Write(w, p.Rotation);
                    Write(w, p.BoundsMin);
                    Write(w, p.BoundsMax);
                    w.Write(p.Grounded);
                    ZdoData d = p.Data;
                    WriteMap(w, d.Floats, v => w.Write(v));
                    WriteMap(w, d.Vec3s, v => Write(w, v));
                    WriteMap(w, d.Quats, v => Write(w, v));
                    WriteMap(w, d.Ints, v => w.Write(v));
                    WriteMap(w, d.Longs, v => w.Write(v));
                    WriteMap(w, d.Strings, v => w.Write(v));
                    // BinaryWriter.Write(byte[]) writes no length, so the length goes first as an
                    // int32.
                    WriteMap(w, d.ByteArrays, v =>
                    {
                        w.Write(v.Length);
                        w.Write(v);
                    });
                }
            }
            return Convert.ToBase64String(packed.ToArray());
        }

        /// <summary>
        /// Throws NotSupportedException for a newer format, and some other exception for text
        /// that is not a blueprint.
        /// </summary>
        public static Blueprint Decode(string text)
        {
            MemoryStream raw = new MemoryStream();
            // Text that is not Base64 throws FormatException here, and corrupt deflate data throws
            // InvalidDataException.
            using (DeflateStream z = new DeflateStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress))
            {
                z.CopyTo(raw);
            }
            // Rewound after the copy, so reading starts at the version.
            raw.Position = 0;
            BinaryReader r = new BinaryReader(raw);
            int version = r.ReadInt32();
            if (version > FormatVersion)
            {
                throw new NotSupportedException("This capsule was sealed by a newer version of the mod.");
            }
            if (version <= 0)
            {
                throw new InvalidDataException("Not a capsule blueprint.");
            }
            Blueprint bp = new Blueprint
            {
                CapturedBy = r.ReadInt64(),
                CapturedAt = r.ReadInt64(),
                Name = r.ReadString(),
                GameVersion = r.ReadString(),
            };
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                PieceRecord p = new PieceRecord
                {
                    Prefab = r.ReadString(),
                    Position = ReadVec3(r),
                    Rotation = ReadQuat(r),
                    BoundsMin = ReadVec3(r),
                    BoundsMax = ReadVec3(r),
                    Grounded = r.ReadBoolean(),
                };
                ZdoData d = p.Data;
                ReadMap(r, d.Floats, () => r.ReadSingle());
                ReadMap(r, d.Vec3s, () => ReadVec3(r));
                ReadMap(r, d.Quats, () => ReadQuat(r));
                ReadMap(r, d.Ints, () => r.ReadInt32());
                ReadMap(r, d.Longs, () => r.ReadInt64());
                ReadMap(r, d.Strings, () => r.ReadString());
                ReadMap(r, d.ByteArrays, () =>
                {
                    int n = r.ReadInt32();
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // which is why the length is checked.
                    byte[] bytes = r.ReadBytes(n);
                    if (bytes.Length != n)
                    {
                        throw new EndOfStreamException();
                    }
                    return bytes;
                });
                bp.Pieces.Add(p);
            }
            // Anything left over means the text was not one of ours.
            if (raw.Position != raw.Length)
            {
                throw new InvalidDataException("Not a capsule blueprint.");
            }
            return bp;
        }

        private static void Write(BinaryWriter w, Vec3 v)
        {
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
        }

        private static void Write(BinaryWriter w, Quat q)
        {
            w.Write(q.X);
            w.Write(q.Y);
            w.Write(q.Z);
            w.Write(q.W);
        }

        private static Vec3 ReadVec3(BinaryReader r) => new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private static Quat ReadQuat(BinaryReader r) => new Quat(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// The byte order follows the dictionary's enumeration order; Decode does not depend on it.
        /// </summary>
        private static void WriteMap<T>(BinaryWriter w, Dictionary<int, T> map, Action<T> value)
        {
            w.Write(map.Count);
            foreach (KeyValuePair<int, T> kv in map)
            {
                w.Write(kv.Key);
                value(kv.Value);
            }
        }

        private static void ReadMap<T>(BinaryReader r, Dictionary<int, T> map, Func<T> value)
        {
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int key = r.ReadInt32();
                // Entries go into the maps already on p.Data; with a repeated key, the last value
                // wins.
                map[key] = value();
            }
        }
    }
}
