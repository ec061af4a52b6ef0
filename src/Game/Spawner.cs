using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimCapsules.Game
{
    internal static class Spawner
    {
        // Marks a ZDO as one of the stilts placed under a planted capsule.
        public static readonly int StiltKey = StringExtensionMethods.GetStableHashCode("vc_stilt");

        public sealed class Result
        {
            public int Spawned;
            public int Stilts;
            public readonly List<string> MissingPrefabs = new List<string>();
        }

        public static bool IsStilt(Piece p)
        {
            // A piece without a view or ZDO is not a stilt.
            return p.GetComponent<ZNetView>()?.GetZDO()?.GetInt(StiltKey, 0) == 1;
        }

        /// <summary>
        /// Spawns the blueprint's pieces at <paramref name="origin"/> turned by <paramref name="yaw"/>, then the
        /// <paramref name="stilts"/>, whose positions and rotations are already in world coordinates. Every spawned
        /// piece is credited to the local player.
        /// </summary>
        public static Result Spawn(Core.Blueprint bp, Core.Vec3 origin, float yaw, IReadOnlyList<StiltPlacement> stilts)
        {
            var result = new Result();
            Player player = Player.m_localPlayer;
            // Creator records take both the player ID and the platform user.
            Splatform.PlatformUserID user = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;

            foreach (Core.PieceRecord rec in bp.Pieces)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(rec.Prefab);
                if (prefab == null)
                {
                    // Each missing prefab name is listed once, however often it occurs.
                    if (!result.MissingPrefabs.Contains(rec.Prefab))
                    {
                        result.MissingPrefabs.Add(rec.Prefab);
                    }
                    continue;
                }
                Vector3 pos = Core.Placement.ToWorld(rec.Position, origin, yaw).ToUnity();
                Quaternion rot = Core.Placement.ToWorld(rec.Rotation, yaw).ToUnity();
                GameObject p = SpawnWithData(prefab, pos, rot, rec.Data);
                p?.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), user);
                if (p != null)
                {
                    result.Spawned++;
                }
            }
            foreach (StiltPlacement st in stilts)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(st.Prefab);
                if (prefab == null)
                {
                    continue;
                }
                var data = new Core.ZdoData();
                // The marker lets a later capture recognise these stilts and leave them out of the
                // blueprint.
                data.Ints[StiltKey] = 1;
                GameObject p = SpawnWithData(prefab, st.Position, st.Rotation, data);
                p?.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), user);
                if (p != null)
                {
                    result.Stilts++;
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the ZDO for <paramref name="prefab"/> at the given position and rotation, applies the saved
        /// <paramref name="data"/> to it, then instantiates the object from it. Null when the prefab isn't networked.
        /// </summary>
        public static GameObject SpawnWithData(GameObject prefab, Vector3 pos, Quaternion rot, Core.ZdoData data)
        {
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view == null)
            {
                return null;
            }
            // The same stable name hash the scene uses to look the prefab up from the ZDO.
            int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            // Copying the view's flags makes the ZDO match one the game would create for this
            // prefab.
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            // The saved data goes in before the object is created, so its components find that
            // state from the start.
            if (data != null)
            {
                ZdoBridge.Apply(zdo, data);
            }
            return ZNetScene.instance.CreateObject(zdo);
        }
    }
}
