/*
 * Runs a dry-run capture of the piece under the crosshair and prints a one-line report to the
 * console and the log. It finds the connected structure, checks whether capture would be refused,
 * builds and encodes a blueprint only to measure it, and flashes the found pieces.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using ValheimCapsules.Core;
using ValheimCapsules.Game;
using static ValheimCapsules.Core.BlueprintCodec;
using static ValheimCapsules.Game.Capture;

namespace ValheimCapsules.Commands;

/// <summary>`capsule_scan`: dry-run capture of the building the player is looking at. No files written, no ZDOs changed.</summary>
internal sealed class ScanCommand : ConsoleCommand
{
    public override string Name => "capsule_scan";
    public override string Help => "Dry-run capture of the building you're looking at (no changes).";

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            Console.instance.Print("No local player.");
            return;
        }
        var target = StructureScanner.PieceUnderCrosshair();
        if (target == null)
        {
            Console.instance.Print("Look at a piece you built first.");
            return;
        }
        var sw = Stopwatch.StartNew();
        var scan = StructureScanner.FindStructure(target);
        // This timing covers only the structure search, not validation, blueprint building or
        // encoding.
        var detectMs = sw.ElapsedMilliseconds;
        var refusal = Validate(scan);
        var bp = BuildBlueprint(scan, player);
        var encoded = Encode(bp);
        StructureScanner.Highlight(scan.Pieces);
        var size = scan.Bounds.Max - scan.Bounds.Min;
        var groundContacts = Placement.GroundContacts(bp, 0.15f, 0.4f).Count;
        // A non-null refusal from Validate is appended to the report, so a scan that would be
        // refused is still reported in full.
        var msg = $"capsule_scan: {scan.Pieces.Count} pieces{(scan.Truncated ? " (TRUNCATED at MaxPieces)" : "")}, " +
                  $"size {size}, {bp.Pieces.Count(p => p.Grounded)} grounded, {groundContacts} ground contacts, " +
                  $"{bp.Pieces.Sum(p => p.Data.Count)} data fields, encoded {encoded.Length / 1024f:0.0} KB, detect {detectMs} ms" +
                  (refusal != null ? " | would refuse: " + refusal : "");
        Console.instance.Print(msg);
        Plugin.Log.LogInfo(msg);
    }
}
