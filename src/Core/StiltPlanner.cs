using System;
using System.Collections.Generic;

namespace ValheimCapsules.Core
{
    /// <summary>
    /// Settles a building onto the terrain and plans the poles under the gaps that remain.
    /// </summary>
    public static class StiltPlanner
    {
        /// <summary>
        /// A point where the building meets the ground, the terrain height under it and how far
        /// it may sink.
        /// </summary>
        public struct Contact
        {
            public Vec3 LocalBottom;
            public float GroundY;
            public float MaxSink;

            public Contact(Vec3 localBottom, float groundY, float maxSink)
            {
                LocalBottom = localBottom;
                GroundY = groundY;
                MaxSink = maxSink;
            }
        }

        /// <summary>One pole of a stack, under contacts[ContactIndex], its bottom at BottomY.</summary>
        public struct Segment
        {
            public float Length;
            public int ContactIndex;
            public float BottomY;
        }

        public sealed class Plan
        {
            public float OriginY;
            public float MaxGap;
            public List<Segment> Segments = new List<Segment>();
        }

        /// <summary>
        /// Stilts go under the footprint's corners, then roughly this far apart.
        /// </summary>
        public static List<int> SelectStiltPoints(List<Vec3> points, float spacing)
        {
            List<int> chosen = new List<int>();
            if (points.Count == 0)
            {
                return chosen;
            }
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vec3 p in points)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minZ = Math.Min(minZ, p.Z);
                maxZ = Math.Max(maxZ, p.Z);
            }
            foreach (Vec3 corner in new[] { new Vec3(minX, 0f, minZ), new Vec3(maxX, 0f, minZ), new Vec3(minX, 0f, maxZ), new Vec3(maxX, 0f, maxZ) })
            {
                int best = 0;
                for (int i = 1; i < points.Count; i++)
                {
                    if (Flat(points[i], corner) < Flat(points[best], corner))
                    {
                        best = i;
                    }
                }
                if (!chosen.Contains(best))
                {
                    chosen.Add(best);
                }
            }
            for (int i = 0; i < points.Count; i++)
            {
                if (chosen.TrueForAll(c => Flat(points[c], points[i]) >= spacing))
                {
                    chosen.Add(i);
                }
            }
            return chosen;
        }

        /// <summary>
        /// Lowers the building as far as the ground and the contacts' sink limits allow, then
        /// stacks poles under each chosen contact left at least minGap above the ground.
        /// </summary>
        public static Plan Compute(List<Contact> contacts, List<float> poleLengths, List<int> stiltPoints, float minGap)
        {
            Plan plan = new Plan();
            if (contacts.Count == 0)
            {
                return plan;
            }
            float low = float.PositiveInfinity;
            float floor = float.NegativeInfinity;
            foreach (Contact c in contacts)
            {
                low = Math.Min(low, c.GroundY - c.LocalBottom.Y);
                floor = Math.Max(floor, c.GroundY - c.LocalBottom.Y - c.MaxSink);
            }
            plan.OriginY = Math.Max(low, floor);
            float shortest = float.PositiveInfinity;
            foreach (float l in poleLengths)
            {
                shortest = Math.Min(shortest, l);
            }
            foreach (int index in stiltPoints)
            {
                float top = plan.OriginY + contacts[index].LocalBottom.Y;
                float gap = top - contacts[index].GroundY;
                if (gap < minGap)
                {
                    continue;
                }
                plan.MaxGap = Math.Max(plan.MaxGap, gap);
                float remaining = gap;
                while (remaining >= 0.01f)
                {
                    // The longest pole that fits, allowing the same 0.01 slack as the stop test;
                    // else the shortest, reaching into the ground.
                    float length = float.NegativeInfinity;
                    foreach (float l in poleLengths)
                    {
                        if (l <= remaining + 0.01f && l > length)
                        {
                            length = l;
                        }
                    }
                    if (float.IsNegativeInfinity(length))
                    {
                        length = shortest;
                    }
                    top -= length;
                    remaining -= length;
                    plan.Segments.Add(new Segment { Length = length, ContactIndex = index, BottomY = top });
                }
            }
            return plan;
        }

        /// <summary>Distance on the ground plane.</summary>
        private static float Flat(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
