using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using ValheimCapsules.Core;
using ValheimCapsules.Game;

namespace ValheimCapsules.Commands;

/// <summary>`capsule_clean_stilts`: remove orphaned stilt poles near the player. Only connected sets made
/// entirely of stilt poles are removed; a set touching any other piece is left alone.</summary>
internal sealed class CleanStiltsCommand : ConsoleCommand
{
    public override string Name => "capsule_clean_stilts";
    public override string Help => "Remove orphaned Capsule stilts within [radius] metres (default 60).";

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return;

        // A missing or unparseable argument gives 60; a negative radius matches no pole.
        var radius = args.Length > 0 && float.TryParse(args[0], out var parsed) ? parsed : 60f;
        var nearby = new List<Piece>();
        // The extra 20 m lets a set that reaches past the radius still find the non-stilt pieces
        // that would keep it.
        Piece.GetAllPiecesInRadius(player.transform.position, radius + 20f, nearby);
        nearby.RemoveAll(p => p == null || !StructureScanner.Eligible(p));
        var boxes = nearby.Select(StructureScanner.WorldBounds).ToList();

        var destroyed = 0;
        // Indices already placed in an examined set, so each connected set is judged only once.
        var done = new HashSet<int>();
        for (var i = 0; i < nearby.Count; ++i)
        {
            // Only poles within the radius start a set; other members may lie beyond it.
            if (done.Contains(i) || !Spawner.IsStilt(nearby[i]) ||
                Vector3.Distance(nearby[i].transform.position, player.transform.position) > radius)
                continue;
            var set = StructureDetector.FindConnected(boxes, i, ModConfig.ConnectTolerance.Value, 5000).Indices;
            foreach (var index in set)
                done.Add(index);
            // A structure-like piece (something other than a bare stilt pole) connected to it: leave the
            // whole set alone rather than guess which parts belong where.
            if (set.Any(j => !Spawner.IsStilt(nearby[j])))
                continue;
            foreach (var index in set)
            {
                var nv = nearby[index].GetComponent<ZNetView>();
                // Pieces without a valid view are skipped and not counted.
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before the destroy call.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nearby[index].gameObject);
                ++destroyed;
            }
        }

        var summary = $"capsule_clean_stilts: removed {destroyed} orphaned stilt pole(s) within {radius:0} m";
        Console.instance.Print(summary);
        Plugin.Log.LogInfo(summary);
    }
}
