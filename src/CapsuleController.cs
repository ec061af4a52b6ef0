using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using ValheimCapsules.Core;
using ValheimCapsules.Game;
using UnityEngine;
using Vec3 = ValheimCapsules.Core.Vec3;
using Aabb = ValheimCapsules.Core.Aabb;
using Placement = ValheimCapsules.Core.Placement;

namespace ValheimCapsules
{
    /// <summary>
    /// Drives both halves of the mod for the local player.
    ///
    /// Capture: strike a player-built piece with an empty seed and the connected
    /// structure is scanned; a second strike confirms, the building is stored in the
    /// seed and its pieces are destroyed.
    ///
    /// Planting: holding a full seed shows a ghost of the building following your
    /// aim; strike to plant it there, on stilts where the ground falls away.
    /// </summary>
    internal sealed class CapsuleController : MonoBehaviour
    {
        /// <summary>
        /// Seconds a scanned structure stays pending; the confirming strike must land inside this
        /// window.
        /// </summary>
        private const float ConfirmWindow = 8f;
        /// <summary>
        /// Degrees per scroll step: 360 / 22.5 gives 16 reachable headings.
        /// </summary>
        private const float RotateStep = 22.5f;
        /// <summary>
        /// Metres from the player's position to the aim point, checked in Replan.
        /// </summary>
        private const float MaxPlantDistance = 60f;

        /// <summary>
        /// Set in Awake, so the most recently created controller is the one exposed.
        /// </summary>
        public static CapsuleController Instance { get; private set; }

        /// <summary>
        /// True while a full seed is held and its ghost is aimed at the ground.
        /// </summary>
        public bool IsPlanting => _plant != null;

        // ---- placement ghost -------------------------------------------------

        // Terrain only. Cached because this runs on every frame the wand is out.
        private static int _terrainMask;

        private sealed class PlantSession
        {
            public Inventory Inventory;
            public ItemDrop.ItemData Item;
            public Blueprint Blueprint;

            /// <summary>Ground contact points of the building, in its own frame.</summary>
            public List<Placement.GroundPoint> Contacts;

            /// <summary>Bounds of the building in its own frame.</summary>
            public Aabb LocalBounds;

            public float Yaw;
            public bool HasTarget;
            public float NextReplan;
            /// <summary>
            /// NaN compares unequal to everything, so the first UpdatePlantTarget of a session
            /// always replans.
            /// </summary>
            public Vector3 LastAnchor = new Vector3(float.NaN, 0f, 0f);
            /// <summary>
            /// Same trick for yaw: NaN never equals s.Yaw, so the first frame cannot skip the
            /// replan.
            /// </summary>
            public float LastYaw = float.NaN;

            // Latest plan, in world terms.
            public Vec3 Origin;
            public PlantPlanner.Plan Plan;
            public readonly List<Game.StiltPlacement> Stilts = new List<Game.StiltPlacement>();
            public string Problem;
        }

        private PlantSession _plant;

        // Accumulated scroll notches from WandComponent, consumed here.
        internal float ScrollAccum;

        private MaterialPropertyBlock _invalidTint;

        private ItemDrop.ItemData _hinted;      // the seed we've already explained

        private ItemDrop.ItemData _unreadable;  // a seed we couldn't read; don't relog it every frame

        private StructureScanner.Scan _pending; // first strike, waiting for confirmation
        private float _pendingUntil;
        private float _nextHighlight;

        private void Awake()
        {
            Instance = this;
            _invalidTint = new MaterialPropertyBlock();
            _invalidTint.SetColor("_Color", new Color(1f, 0.25f, 0.25f, 1f));
        }

        // ------------------------------------------------------------------
        // One wand, two uses: strike with an empty seed to seal a building you
        // made, with a full one to plant it. Scrolling turns the ghost.
        //
        // The game can call this more than once for a single swing (for example
        // when a stamina-gated attack is queued and released later), so calls
        // within a quarter second of the last one are treated as echoes of it.
        // ------------------------------------------------------------------

        private float _lastAttackCall = -10f;

        public bool OnWandAttack(Player player, ItemDrop.ItemData item)
        {
            // The timestamp moves on echoes too, so a burst of calls stays swallowed as long as
            // each gap is under 0.25 s.
            bool firstCall = Time.time - _lastAttackCall > 0.25f;
            _lastAttackCall = Time.time;
            if (!firstCall)
            {
                return false;
            }
            if (InventoryGui.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            {
                return false;
            }

            // Holding this seed with its ghost out: this strike plants it.
            if (_plant != null && _plant.Item == item)
            {
                return TryPlant(player);
            }

            // A full seed without a session (its contents were unreadable) does
            // nothing; an empty one captures.
            return !CapsuleSeedItem.IsFull(item) && OnCaptureUse(player, player.GetInventory(), item);
        }

        /// <summary>Every frame we hold a full wand — so the ghost appears the moment
        /// you pick one up, without having to strike anything first. A wand that's
        /// already been found unreadable isn't retried, so the same message isn't
        /// reported every frame.</summary>
        private void SyncWithEquipment(Player player)
        {
            ItemDrop.ItemData item = player.GetRightItem();
            if (!CapsuleSeedItem.IsSeed(item))
            {
                _plant = null;
                _pending = null;
                _hinted = null; // so picking the same seed up again explains it again
                return;
            }

            if (CapsuleSeedItem.IsFull(item))
            {
                // A different seed item starts a new session, but the one last found unreadable is
                // skipped until another seed is held.
                if ((_plant == null || _plant.Item != item) && item != _unreadable)
                {
                    BeginPlanting(player, player.GetInventory(), item);
                }
            }
            else
            {
                _plant = null;
                if (_hinted != item)
                {
                    _hinted = item;
                    Msg(player, "Strike a building you made to seal it in the wand.");
                }
            }
        }

        // ---- Capture ---------------------------------------------------------

        private bool OnCaptureUse(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            Piece piece = StructureScanner.PieceUnderCrosshair(50f);
            if (piece == null)
            {
                Msg(player, "Aim the wand at a building you made.");
                return false;
            }

            // Second strike on the same structure confirms; a strike anywhere else
            // starts a fresh scan instead of sealing the wrong building.
            if (_pending != null && Time.time < _pendingUntil && _pending.Pieces.Contains(piece))
            {
                DoCapture(player, inventory, item, _pending);
                _pending = null;
                return true;
            }

            StructureScanner.Scan scan = StructureScanner.FindStructure(piece);
            string whyNot = Capture.Validate(scan);
            if (whyNot != null)
            {
                Msg(player, whyNot);
                return false;
            }

            _pending = scan;
            _pendingUntil = Time.time + ConfirmWindow;

            // Printed as X×Z×Y, so height comes last; a 12×5×8 box reads "12×8×5 m".
            var size = scan.Bounds.Max - scan.Bounds.Min;
            Msg(player, string.Format(
                "Seal {0} pieces ({1}×{3}×{2} m) into the wand?\nStrike it again to confirm.",
                scan.Pieces.Count, size.X.ToString("0"), size.Y.ToString("0"), size.Z.ToString("0")));
            return true;
        }

        private void DoCapture(Player player, Inventory inventory, ItemDrop.ItemData item,
            StructureScanner.Scan scan)
        {
            // The scan can be up to ConfirmWindow seconds old, so the structure is checked again
            // before anything is written.
            string whyNot = Capture.Validate(scan);
            if (whyNot != null)
            {
                Msg(player, whyNot);
                return;
            }
            // Nothing is written into a seed that has left this inventory or already holds a
            // building.
            if (!inventory.ContainsItem(item) || CapsuleSeedItem.IsFull(item))
            {
                Msg(player, "The seed is gone or already full.");
                return;
            }

            string encoded;
            Blueprint bp;
            try
            {
                bp = Capture.BuildBlueprint(scan, player);
                encoded = BlueprintCodec.Encode(bp);
            }
            catch (Exception e)
            {
                // Nothing has been modified yet — BuildBlueprint only reads.
                Plugin.Log.LogError($"Capture failed, nothing was changed: {e}");
                Msg(player, "Capture failed — nothing was changed. See the log.");
                return;
            }

            // Name it from the first engraved sign in the building, so a seed that's
            // never opened still tells you what's inside.
            string autoName = scan.Pieces
                .Select(p => p == null ? null : p.GetComponentInChildren<Sign>())
                .Where(sg => sg != null)
                .Select(sg => sg.GetText())
                .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))
                ?? $"{bp.Pieces.Count}-piece building";

            // The data goes into the item before any piece is destroyed, so a failure past this
            // point leaves both the building and the seed data.
            CapsuleSeedItem.Write(item, encoded, bp.Pieces.Count);
            // Capped at 40 characters, the same limit the naming text box uses.
            CapsuleSeedItem.SetName(item, autoName.Length > 40
                ? autoName.Substring(0, 40) : autoName);
            inventory.Changed();

            // Only now, with the data safely inside the item.
            Capture.DestroyAll(scan);

            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "Captured {0} pieces ({1:F1} KB) into a seed", bp.Pieces.Count, encoded.Length / 1024f));
            Msg(player, string.Format("Sealed {0} pieces into the Capsule Seed.", bp.Pieces.Count));

            // Offer to name it right away, through the game's own text box.
            TextInput input = TextInput.instance;
            if (input != null)
            {
                input.RequestText(new SeedNamer(item, inventory), "Name this capsule", 40);
            }
        }

        // ---- Plant -----------------------------------------------------------

        private void BeginPlanting(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            Blueprint bp;
            try
            {
                bp = CapsuleSeedItem.Read(item);
            }
            catch (Exception e)
            {
                // Remembered so SyncWithEquipment stops retrying this item every frame.
                _unreadable = item;
                Plugin.Log.LogError($"Couldn't read seed: {e}");
                // A NotSupportedException message is shown to the player as is; any other failure
                // gets a generic line.
                Msg(player, e is NotSupportedException ? e.Message
                    : "This wand's contents are unreadable. See the log.");
                return;
            }
            _pending = null;

            // Start at the player's heading, snapped to the same RotateStep notches
            // the scroll wheel turns in, so every yaw the session holds is one the
            // wheel can reach.
            float facing = Mathf.Round(player.transform.rotation.eulerAngles.y / RotateStep) * RotateStep;
            _plant = new PlantSession
            {
                Inventory = inventory,
                Item = item,
                Blueprint = bp,
                Contacts = Placement.GroundPoints(bp, 0.15f, 0.4f),
                LocalBounds = Placement.Bounds(bp),
                Yaw = facing,
            };
            // Drops notches gathered before the session, so the new ghost starts at the player's
            // heading.
            ScrollAccum = 0f;

            Msg(player, string.Format(CultureInfo.InvariantCulture,
                "\u201C{0}\u201D ({1} pieces): scroll to rotate, strike the ground to plant, put the wand away to cancel.",
                CapsuleSeedItem.GetName(item) ?? "Building", bp.Pieces.Count));
        }

        private void CancelPlanting(string why)
        {
            _plant = null;
            if (why != null && Player.m_localPlayer != null)
            {
                Msg(Player.m_localPlayer, why);
            }
        }

        private bool TryPlant(Player player)
        {
            PlantSession s = _plant;
            // There is no plan until the aim has hit terrain at least once.
            if (!s.HasTarget || s.Plan == null)
            {
                Msg(player, "Aim at the ground where you want it.");
                return false;
            }

            // Read before Execute so the message can name the building whatever Execute does to
            // the item.
            string name = CapsuleSeedItem.GetName(s.Item) ?? "building";

            string refusal;
            Spawner.Result result;
            try
            {
                refusal = Planting.Execute(player, s.Inventory, s.Item, s.Blueprint,
                    s.Plan, s.Yaw, out result);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Planting failed part-way: {e}");
                // With the session dropped, SyncWithEquipment reads the seed again next frame if
                // it is still full.
                CancelPlanting("Planting failed part-way. The wand kept the building. See the log.");
                return false;
            }
            if (refusal != null)
            {
                // A refusal keeps the session, so the player can re-aim and strike again.
                Msg(player, refusal);
                return false;
            }

            int stiltCount = s.Plan.Stilts.Count;
            string msg = string.Format(CultureInfo.InvariantCulture, "Planted \u201C{0}\u201D: {1} pieces",
                name, result.Spawned) +
                (stiltCount > 0
                    ? string.Format(" on {0} stilt pole{1}", stiltCount, stiltCount == 1 ? "" : "s")
                    : "")
                + "." + (ModConfig.ConsumeSeedOnPlant.Value
                    ? ""
                    : " The wand is empty again.");
            if (result.MissingPrefabs.Count > 0)
            {
                // Only the first three missing types go into the on-screen message; the log gets
                // them all.
                msg += $"\n{result.MissingPrefabs.Count} piece types are missing (removed mod?): " +
                       string.Join(", ", result.MissingPrefabs.Take(3));
                Plugin.Log.LogWarning("Missing prefabs on plant: " + string.Join(", ", result.MissingPrefabs));
            }
            Plugin.Log.LogInfo(msg.Replace('\n', ' '));

            // Ends the session and shows the summary in one call.
            CancelPlanting(msg);
            return true;
        }

        // ------------------------------------------------------------------
        // Per-frame
        // ------------------------------------------------------------------

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // A dead or missing player ends both the capture confirmation and the planting
            // session.
            if (player == null || player.IsDead())
            {
                _plant = null;
                _pending = null;
                return;
            }

            // While a menu, the console or a text box is open, the wand does nothing.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || global::Console.IsVisible()
                || TextInput.IsVisible())
            {
                // Returning before SyncWithEquipment leaves any session untouched while the menu
                // is open.
                return;
            }

            SyncWithEquipment(player);

            if (_pending != null)
            {
                UpdateCaptureHighlight();
            }
            if (_plant == null)
            {
                return;
            }

            // Each batch of scroll notches collected by the wand turns the ghost one step.
            if (ScrollAccum != 0f)
            {
                // Wraps into [0, 360): 337.5 + 22.5 gives 0, and 0 − 22.5 gives 337.5.
                _plant.Yaw = Mathf.Repeat(_plant.Yaw + Mathf.Sign(ScrollAccum) * RotateStep, 360f);
                ScrollAccum = 0f;
            }

            UpdatePlantTarget();
            DrawGhost();
        }

        // ---- Capture: reveal the structure before sealing it ----------------

        /// <summary>While a capture waits for confirmation, keeps the structure
        /// highlighted so the player sees what would be sealed; drops the pending
        /// capture once its confirm window has run out.</summary>
        private void UpdateCaptureHighlight()
        {
            // Once the window has passed, a later strike starts a fresh scan.
            if (Time.time > _pendingUntil)
            {
                _pending = null;
                return;
            }
            if (Time.time < _nextHighlight)
            {
                return;
            }
            _nextHighlight = Time.time + 0.15f; // every frame would re-write every piece's renderers

            StructureScanner.Highlight(_pending.Pieces);
        }

        // ---- Plant ghost -----------------------------------------------------

        private void UpdatePlantTarget()
        {
            PlantSession s = _plant;
            // Zero doubles as "not looked up yet".
            if (_terrainMask == 0)
            {
                _terrainMask = LayerMask.GetMask("terrain");
            }

            Transform cam = GameCamera.instance.transform;
            // The ray reaches 80 m from the camera, but the distance limit is measured from the
            // player. Hits past 60 m from the player still show a ghost, flagged as too far.
            bool hit = Physics.Raycast(cam.position, cam.forward, out RaycastHit terrain, 80f, _terrainMask);
            if (!hit)
            {
                s.HasTarget = false;
                return;
            }
            s.HasTarget = true;

            Vector3 p = terrain.point;

            // Most frames nothing has moved; only replan when the aim or yaw changes,
            // or twice a second regardless.
            if ((p - s.LastAnchor).sqrMagnitude < 0.05f * 0.05f && s.Yaw == s.LastYaw && Time.time < s.NextReplan)
            {
                return;
            }
            s.NextReplan = Time.time + 0.5f;
            s.LastAnchor = p;
            s.LastYaw = s.Yaw;

            Replan(s, p, Player.m_localPlayer);
        }

        /// <summary>
        /// Re-anchors the building at the aim point and asks the planner for a fresh plan.
        /// </summary>
        private static void Replan(PlantSession s, Vector3 anchor, Player player)
        {
            PlantPlanner.Plan plan = PlantPlanner.Compute(s.Contacts, s.LocalBounds, anchor, s.Yaw, player);
            s.Plan = plan;
            s.Origin = plan.Origin;
            s.Problem = plan.Problem;
            s.Stilts.Clear();
            s.Stilts.AddRange(plan.Stilts);

            // Only set when the planner found no problem, so the planner's message takes
            // precedence.
            if (s.Problem == null && Vector3.Distance(player.transform.position, anchor) > MaxPlantDistance)
            {
                s.Problem = plan.Problem = "Too far away.";
            }
        }

        private void DrawGhost()
        {
            PlantSession s = _plant;
            if (!s.HasTarget)
            {
                return;
            }

            // Tinted red while the plan has a problem.
            MaterialPropertyBlock tint = s.Problem == null ? null : _invalidTint;

            foreach (PieceRecord r in s.Blueprint.Pieces)
            {
                PrefabVisuals v = PrefabVisuals.Get(r.Prefab);
                // Prefabs with no visuals are skipped, so the ghost can show fewer pieces than
                // will be planted.
                if (v == null)
                {
                    continue;
                }
                // Piece offsets are turned by the session yaw and then moved to the planned
                // origin.
                Vector3 pos = Placement.ToWorld(r.Position, s.Origin, s.Yaw).ToUnity();
                Quaternion rot = Placement.ToWorld(r.Rotation, s.Yaw).ToUnity();
                v.Draw(Matrix4x4.TRS(pos, rot, Vector3.one), tint);
            }

            foreach (Game.StiltPlacement st in s.Stilts)
            {
                PrefabVisuals v = PrefabVisuals.Get(st.Prefab);
                // Stilt placements are already in world space, so they need no conversion.
                v?.Draw(Matrix4x4.TRS(st.Position, st.Rotation, Vector3.one), tint);
            }
        }

        // ------------------------------------------------------------------

        private static void Msg(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
