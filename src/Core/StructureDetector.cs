using System.Collections.Generic;

namespace ValheimCapsules.Core
{
    /// <summary>
    /// Finds the pieces connected to one piece by touching or overlapping boxes.
    /// </summary>
    public static class StructureDetector
    {
        /// <summary>
        /// Indices into the boxes, the start first; Truncated when connected pieces were left out.
        /// </summary>
        public sealed class Result
        {
            public List<int> Indices = new List<int>();
            public Aabb Bounds;
            public bool Truncated;
        }

        /// <summary>
        /// Breadth-first flood fill over boxes that touch once grown by tolerance, stopping at
        /// maxCount pieces.
        /// </summary>
        public static Result FindConnected(List<Aabb> boxes, int start, float tolerance, int maxCount)
        {
            Result result = new Result { Bounds = boxes[start] };
            bool[] seen = new bool[boxes.Count];
            seen[start] = true;
            result.Indices.Add(start);
            for (int head = 0; head < result.Indices.Count && !result.Truncated; head++)
            {
                Aabb a = boxes[result.Indices[head]];
                for (int j = 0; j < boxes.Count && !result.Truncated; j++)
                {
                    Aabb b = boxes[j];
                    if (seen[j] ||
                        a.Min.X - tolerance > b.Max.X || b.Min.X - tolerance > a.Max.X ||
                        a.Min.Y - tolerance > b.Max.Y || b.Min.Y - tolerance > a.Max.Y ||
                        a.Min.Z - tolerance > b.Max.Z || b.Min.Z - tolerance > a.Max.Z)
                    {
                        continue;
                    }
                    if (result.Indices.Count >= maxCount)
                    {
                        result.Truncated = true;
                        continue;
                    }
                    seen[j] = true;
                    result.Indices.Add(j);
                    result.Bounds = new Aabb(Vec3.Min(result.Bounds.Min, b.Min), Vec3.Max(result.Bounds.Max, b.Max));
                }
            }
            return result;
        }
    }
}
