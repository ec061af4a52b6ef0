using System;
using System.Collections.Generic;

namespace ValheimCapsules.Core
{
    /// <summary>
    /// The building's own frame: a turn of yaw degrees about the vertical axis, then an offset.
    /// </summary>
    public static class Placement
    {
        /// <summary>
        /// Where the building meets the ground, in the building's frame. Column marks poles and
        /// pillars.
        /// </summary>
        public struct GroundPoint
        {
            public Vec3 Point;
            public bool Column;
        }

        /// <summary>From the world into the frame at origin turned by yaw.</summary>
        public static Vec3 ToLocal(Vec3 world, Vec3 origin, float yaw)
        {
            return Turn(world - origin, -yaw);
        }

        /// <summary>From the frame at origin turned by yaw into the world.</summary>
        public static Vec3 ToWorld(Vec3 local, Vec3 origin, float yaw)
        {
            return Turn(local, yaw) + origin;
        }

        /// <summary>Takes the building's yaw off a world rotation.</summary>
        public static Quat ToLocal(Quat q, float yaw)
        {
            return Turn(q, -yaw);
        }

        /// <summary>Puts the building's yaw back on a local rotation.</summary>
        public static Quat ToWorld(Quat q, float yaw)
        {
            return Turn(q, yaw);
        }

        /// <summary>The heading in degrees of the rotation's forward axis; 0 is +Z, 90 is +X.</summary>
        public static float YawOf(Quat q)
        {
            double fx = 2.0 * (q.X * q.Z + q.W * q.Y);
            double fz = 1.0 - 2.0 * (q.X * q.X + q.Y * q.Y);
            return (float)(Math.Atan2(fx, fz) * 180.0 / Math.PI);
        }

        /// <summary>The union of the pieces' boxes.</summary>
        public static Aabb Bounds(Blueprint bp)
        {
            if (bp.Pieces.Count == 0)
            {
                return default;
            }
            Aabb b = new Aabb(bp.Pieces[0].BoundsMin, bp.Pieces[0].BoundsMax);
            foreach (PieceRecord p in bp.Pieces)
            {
                b = new Aabb(Vec3.Min(b.Min, p.BoundsMin), Vec3.Max(b.Max, p.BoundsMax));
            }
            return b;
        }

        /// <summary>
        /// The inset footprint corners of the grounded pieces at their bottom's height; points
        /// within merge of one already taken are left out.
        /// </summary>
        public static List<GroundPoint> GroundPoints(Blueprint bp, float inset, float merge)
        {
            List<GroundPoint> result = new List<GroundPoint>();
            foreach (PieceRecord p in bp.Pieces)
            {
                if (!p.Grounded)
                {
                    continue;
                }
                Vec3 min = p.BoundsMin;
                Vec3 max = p.BoundsMax;
                float cx = (min.X + max.X) / 2f;
                float cz = (min.Z + max.Z) / 2f;
                float x0 = Math.Min(min.X + inset, cx);
                float x1 = Math.Max(max.X - inset, cx);
                float z0 = Math.Min(min.Z + inset, cz);
                float z1 = Math.Max(max.Z - inset, cz);
                // A pole or pillar stands at least twice as tall as its wider side.
                bool column = max.Y - min.Y >= 2f * Math.Max(max.X - min.X, max.Z - min.Z);
                foreach (Vec3 corner in new[] { new Vec3(x0, min.Y, z0), new Vec3(x1, min.Y, z0), new Vec3(x0, min.Y, z1), new Vec3(x1, min.Y, z1) })
                {
                    if (!result.Exists(g => Distance(g.Point, corner) <= merge))
                    {
                        result.Add(new GroundPoint { Point = corner, Column = column });
                    }
                }
            }
            return result;
        }

        /// <summary>The same points as <see cref="GroundPoints"/>.</summary>
        public static List<GroundPoint> GroundContacts(Blueprint bp, float inset, float merge) => GroundPoints(bp, inset, merge);

        private static Vec3 Turn(Vec3 v, float yaw)
        {
            double r = yaw * Math.PI / 180.0;
            float c = (float)Math.Cos(r);
            float s = (float)Math.Sin(r);
            return new Vec3(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
        }

        /// <summary>Euler(0, yaw, 0) * q.</summary>
        private static Quat Turn(Quat q, float yaw)
        {
            double h = yaw * Math.PI / 360.0;
            float c = (float)Math.Cos(h);
            float s = (float)Math.Sin(h);
            return new Quat(c * q.X + s * q.Z, c * q.Y + s * q.W, c * q.Z - s * q.X, c * q.W - s * q.Y);
        }

        private static float Distance(Vec3 a, Vec3 b)
        {
            Vec3 d = a - b;
            return (float)Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }
    }
}
