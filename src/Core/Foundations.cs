using System;

namespace ValheimCapsules.Core
{
    /// <summary>
    /// Picks out the pieces the building rests on.
    /// </summary>
    public static class Foundations
    {
        /// <summary>
        /// Grounded pieces that do not stand on another piece: one whose top is within 0.1 of
        /// their bottom, whose bottom is lower, and whose footprint overlaps theirs.
        /// </summary>
        public static bool[] Find(Aabb[] bounds, bool[] grounded)
        {
            bool[] result = new bool[bounds.Length];
            for (int i = 0; i < bounds.Length; i++)
            {
                Aabb a = bounds[i];
                result[i] = grounded[i];
                for (int j = 0; j < bounds.Length && result[i]; j++)
                {
                    Aabb b = bounds[j];
                    result[i] = j == i ||
                        Math.Abs(b.Max.Y - a.Min.Y) > 0.1f ||
                        b.Min.Y >= a.Min.Y ||
                        Math.Min(a.Max.X, b.Max.X) <= Math.Max(a.Min.X, b.Min.X) ||
                        Math.Min(a.Max.Z, b.Max.Z) <= Math.Max(a.Min.Z, b.Min.Z);
                }
            }
            return result;
        }
    }
}
