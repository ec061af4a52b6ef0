using System.Collections.Generic;

namespace ValheimCapsules.Core
{
    /// <summary>
    /// One capsule's worth of building, as plain data.
    /// </summary>
    public sealed class Blueprint
    {
        public long CapturedBy;
        public long CapturedAt;
        public string Name = "";
        public string GameVersion = "";

        /// <summary>
        /// The piece count written into the seed comes from this list.
        /// </summary>
        public List<PieceRecord> Pieces = new List<PieceRecord>();
    }

    /// <summary>
    /// One building piece: its prefab, placement relative to the building and the
    /// extra data it carries.
    /// </summary>
    public sealed class PieceRecord
    {
        public string Prefab = "";

        /// <summary>Relative to the building origin.</summary>
        public Vec3 Position;

        /// <summary>Relative to the building's yaw.</summary>
        public Quat Rotation = Quat.Identity;

        public Vec3 BoundsMin;
        public Vec3 BoundsMax;

        public bool Grounded;
        public ZdoData Data = new ZdoData();
    }

    /// <summary>
    /// The typed extras, carried by key per type.
    /// </summary>
    public sealed class ZdoData
    {
        /// <summary>
        /// Each type has its own dictionary, so the same key can appear once per type.
        /// </summary>
        public Dictionary<int, float> Floats = new Dictionary<int, float>();
        public Dictionary<int, Vec3> Vec3s = new Dictionary<int, Vec3>();
        public Dictionary<int, Quat> Quats = new Dictionary<int, Quat>();
        public Dictionary<int, int> Ints = new Dictionary<int, int>();
        public Dictionary<int, long> Longs = new Dictionary<int, long>();
        public Dictionary<int, string> Strings = new Dictionary<int, string>();
        public Dictionary<int, byte[]> ByteArrays = new Dictionary<int, byte[]>();

        /// <summary>
        /// Counts entries across all seven types together.
        /// </summary>
        public int Count =>
            Floats.Count + Vec3s.Count + Quats.Count + Ints.Count + Longs.Count + Strings.Count + ByteArrays.Count;
    }
}
