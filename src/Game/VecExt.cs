/*
 * Converts vectors, quaternions and bounds between Unity types and the core types, copying
 * components in the same order.
 */
using UnityEngine;
using ValheimCapsules.Core;

namespace ValheimCapsules.Game;

internal static class VecExt
{
    public static Vec3 ToCore(this Vector3 v) => new(v.x, v.y, v.z);
    public static Vector3 ToUnity(this Vec3 v) => new(v.X, v.Y, v.Z);
    public static Quat ToCore(this Quaternion q) => new(q.x, q.y, q.z, q.w);
    public static Quaternion ToUnity(this Quat q) => new(q.X, q.Y, q.Z, q.W);
    public static Aabb ToCore(this Bounds b) => new(b.min.ToCore(), b.max.ToCore());
}
