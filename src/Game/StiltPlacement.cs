using UnityEngine;

namespace ValheimCapsules.Game
{
    /// <summary>One stilt pole in world space: made by PlantPlanner, drawn by the ghost, spawned by Spawner.</summary>
    internal sealed class StiltPlacement
    {
        public string Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
    }
}
