/*
 * Finds which wooden pole prefabs exist and measures each from its PrefabVisuals bounds. The
 * length is the bounds' height rounded to hundredths, and the pivot offset is how far the prefab's
 * origin sits above its lowest drawn point.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimCapsules.Game
{
    /// <summary>
    /// The wooden pole prefabs used as stilts, measured from their meshes rather than
    /// hard-coded. Poles that can't be found are skipped.
    /// </summary>
    internal static class Stilts
    {
        private static readonly string[] Candidates = { "wood_pole2", "wood_pole" };

        public struct Pole
        {
            public string Prefab;
            public float Length;
            public float PivotAboveBottom;
        }

        /// <summary>
        /// Filled on the first call and returned unchanged afterwards; a first call made before the
        /// scene loads stores an empty list.
        /// </summary>
        private static List<Pole> _cache;

        public static List<Pole> Available()
        {
            if (_cache != null)
            {
                return _cache;
            }
            _cache = new List<Pole>();
            foreach (string name in Candidates)
            {
                var v = PrefabVisuals.Get(name);
                if (v == null || v.Parts.Count == 0)
                {
                    Plugin.Log.LogWarning($"Stilt prefab '{name}' not found");
                    continue;
                }
                // Rounded to two decimals, so a measured 1.998 becomes 2; PlantPlanner later
                // matches segment lengths to this value by exact equality.
                float length = (float)System.Math.Round(v.LocalBounds.size.y, 2);
                _cache.Add(new Pole
                {
                    Prefab = name,
                    Length = length,
                    PivotAboveBottom = -v.LocalBounds.min.y,
                });
                Plugin.Log.LogInfo($"Stilt '{name}': {length} m, pivot {-v.LocalBounds.min.y:0.00} m above base");
            }
            return _cache;
        }
    }
}
