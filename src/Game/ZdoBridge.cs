/*
 * Moves a ZDO's extra data into the core ZdoData maps and writes it back again. Capture and Apply
 * form a round trip, except that creator, health and support values are never captured.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimCapsules.Core;

namespace ValheimCapsules.Game;

/// <summary>Copies ZDO extra data to and from core ZdoData.</summary>
internal static class ZdoBridge
{
    /// <summary>Fields that are not copied from the source: creator, health and support.</summary>
    private static readonly HashSet<int> Excluded = new() { ZDOVars.s_creator, ZDOVars.s_health, ZDOVars.s_support };

    /// <summary>
    /// Reads every typed map for this ZDO's uid in one call and copies each map, leaving out the
    /// excluded keys. Byte arrays are cloned, so later changes to the ZDO's arrays do not change
    /// the captured data.
    /// </summary>
    public static ZdoData Capture(ZDO zdo)
    {
        var d = new ZdoData();
        var floats = default(FastIterableKeyValues<int, float>);
        var vec3s = default(FastIterableKeyValues<int, Vector3>);
        var quats = default(FastIterableKeyValues<int, Quaternion>);
        var ints = default(FastIterableKeyValues<int, int>);
        var longs = default(FastIterableKeyValues<int, long>);
        var strings = default(FastIterableKeyValues<int, string>);
        var byteArrays = default(FastIterableKeyValues<int, byte[]>);
        var connection = default(ZDOConnection);
        ZDOExtraData.GetData(zdo.m_uid, ref floats, ref vec3s, ref quats, ref ints,
            ref longs, ref strings, ref byteArrays, ref connection);
        Copy(floats, d.Floats, v => v);
        Copy(vec3s, d.Vec3s, v => v.ToCore());
        Copy(quats, d.Quats, v => v.ToCore());
        Copy(ints, d.Ints, v => v);
        Copy(longs, d.Longs, v => v);
        Copy(strings, d.Strings, v => v);
        Copy(byteArrays, d.ByteArrays, v => (byte[])v.Clone());
        return d;
    }

    /// <summary>
    /// Only sets keys; a key already on the target that is absent from d keeps its current value.
    /// </summary>
    public static void Apply(ZDO zdo, ZdoData d)
    {
        foreach (var kv in d.Floats)
            zdo.Set(kv.Key, kv.Value);
        foreach (var kv in d.Vec3s)
            zdo.Set(kv.Key, kv.Value.ToUnity());
        foreach (var kv in d.Quats)
            zdo.Set(kv.Key, kv.Value.ToUnity());
        foreach (var kv in d.Ints)
            zdo.Set(kv.Key, kv.Value, false);
        foreach (var kv in d.Longs)
            zdo.Set(kv.Key, kv.Value);
        foreach (var kv in d.Strings)
            zdo.Set(kv.Key, kv.Value);
        foreach (var kv in d.ByteArrays)
            zdo.Set(kv.Key, kv.Value);
    }

    /// <summary>
    /// Writes through the indexer, so if a key appears twice the later entry replaces the earlier
    /// one instead of throwing.
    /// </summary>
    private static void Copy<TIn, TOut>(FastIterableKeyValues<int, TIn> src, Dictionary<int, TOut> dst,
        System.Func<TIn, TOut> conv)
    {
        for (var i = 0; i < src.Count; ++i)
        {
            var entry = src[i];
            if (!Excluded.Contains(entry.Key))
                dst[entry.Key] = conv(entry.Value);
        }
    }
}
