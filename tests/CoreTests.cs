/*
 * Checks the engine-free core against hand-worked numbers. The blueprint codec must round-trip
 * every field type and tell a newer-format payload apart from corrupt text. Placement must turn
 * points and quaternions about the vertical axis and derive ground points. The detector must flood
 * touching boxes up to a cap, and the stilt planner must settle a building and stack poles. Floats
 * are compared after rounding to three decimals, so expected values are given to that precision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using ValheimCapsules.Core;
using Xunit;

namespace ValheimCapsules.Tests
{
    public class CoreTests
    {
        private static void Near(float expected, float actual) => Assert.Equal(expected, actual, 3);

        private static void Near(Vec3 e, Vec3 a)
        {
            Near(e.X, a.X);
            Near(e.Y, a.Y);
            Near(e.Z, a.Z);
        }

        private static Vec3 V(float x, float y, float z) => new Vec3(x, y, z);

        /// <summary>
        /// Cube(x) spans x to x+1 on X, so Cube(0) and Cube(1.05) leave a 0.05 gap, and Cube(2.1)
        /// and Cube(3.5) a 0.4 gap.
        /// </summary>
        private static Aabb Cube(float x) => new Aabb(V(x, 0, 0), V(x + 1, 1, 1));

        private static PieceRecord Box(Vec3 min, Vec3 max) => new PieceRecord { BoundsMin = min, BoundsMax = max, Grounded = true };

        /// <summary>
        /// Wraps raw bytes the way encoded text is unwrapped in the round-trip test, Deflate then
        /// Base64, so tests can hand the decoder a payload with chosen contents.
        /// </summary>
        internal static string Pack(byte[] raw)
        {
            MemoryStream m = new MemoryStream();
            // The Deflate stream is disposed before ToArray, since only then is its last block
            // written into the memory stream.
            using (DeflateStream z = new DeflateStream(m, CompressionLevel.Optimal))
            {
                z.Write(raw);
            }
            return Convert.ToBase64String(m.ToArray());
        }

        [Fact]
        public void CodecRoundTripsAndRefusesOtherText()
        {
            PieceRecord p = new PieceRecord { Prefab = "wall", Position = V(1, 2, 3), Rotation = new Quat(0.1f, 0.2f, 0.3f, 0.9f), BoundsMin = V(-1, 0, -2), BoundsMax = V(4, 5, 6), Grounded = true };
            ZdoData d = p.Data;
            d.Floats[1] = 1.5f;
            d.Vec3s[2] = V(7, 8, 9);
            d.Quats[3] = new Quat(1, 2, 3, 4);
            d.Ints[4] = -5;
            d.Longs[5] = long.MaxValue;
            d.Strings[6] = "héllo";
            d.ByteArrays[7] = new byte[] { 0, 255, 3 };
            // The second piece keeps every default, so empty data and an unset Grounded must
            // survive the trip too.
            Blueprint bp = new Blueprint { CapturedBy = 42, CapturedAt = 1700000000, Name = "Hut", GameVersion = "0.219", Pieces = { p, new PieceRecord { Prefab = "floor" } } };

            string text = BlueprintCodec.Encode(bp);
            Blueprint back = BlueprintCodec.Decode(text);
            Assert.Equal((42L, 1700000000L, "Hut", "0.219", 2), (back.CapturedBy, back.CapturedAt, back.Name, back.GameVersion, back.Pieces.Count));
            PieceRecord q = back.Pieces[0];
            Assert.Equal((p.Prefab, p.Position, p.Rotation, p.BoundsMin, p.BoundsMax, true), (q.Prefab, q.Position, q.Rotation, q.BoundsMin, q.BoundsMax, q.Grounded));
            Assert.Equal(("floor", false), (back.Pieces[1].Prefab, back.Pieces[1].Grounded));
            ZdoData b = q.Data;
            // One entry went into each of seven typed maps, so a Count of 7 means none was lost or
            // duplicated.
            Assert.Equal(7, b.Count);
            Assert.Equal((1.5f, V(7, 8, 9), new Quat(1, 2, 3, 4), -5, long.MaxValue, "héllo"), (b.Floats[1], b.Vec3s[2], b.Quats[3], b.Ints[4], b.Longs[5], b.Strings[6]));
            Assert.Equal(new byte[] { 0, 255, 3 }, b.ByteArrays[7]);

            // A payload holding only the int 99 must give this dedicated message, while every junk
            // text below must fail with some other exception type.
            Assert.Equal("This capsule was sealed by a newer version of the mod.", Assert.Throws<NotSupportedException>(() => BlueprintCodec.Decode(Pack(BitConverter.GetBytes(99)))).Message);
            // Inflates the valid text and appends one byte, so a payload that reads correctly but
            // has bytes left over must be refused.
            MemoryStream raw = new MemoryStream();
            new DeflateStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress).CopyTo(raw);
            raw.WriteByte(0);
            // Covers text that is not Base64, payloads that end after a lone int 0 or 1, Base64
            // that is not Deflate data, and the valid payload with its extra byte.
            foreach (string junk in new[] { "not a blueprint!", Pack(BitConverter.GetBytes(0)), Pack(BitConverter.GetBytes(1)), Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6 }), Pack(raw.ToArray()) })
            {
                Exception e = Assert.ThrowsAny<Exception>(() => BlueprintCodec.Decode(junk));
                Assert.IsNotType<NotSupportedException>(e);
            }
        }

        [Fact]
        public void PlacementTurnsAndFindsGroundPoints()
        {
            Vec3 origin = V(10, 2, -5);
            Near(V(3, 4, 5), Placement.ToWorld(Placement.ToLocal(V(3, 4, 5), origin, 37), origin, 37));
            // A yaw of 90 about a zero origin turns local +Z onto world +X.
            Near(V(1, 0, 0), Placement.ToWorld(V(0, 0, 1), Vec3.Zero, 90));

            // Sine and cosine of π/12, half of 30°, make a quaternion that yaws 30° about Y;
            // ToWorld then adds 45 to give 75, and ToLocal takes away 10 to give 20.
            float s = (float)Math.Sin(Math.PI / 12), c = (float)Math.Cos(Math.PI / 12);
            Quat yaw30 = new Quat(0, s, 0, c);
            Near(30, Placement.YawOf(yaw30));
            Near(75, Placement.YawOf(Placement.ToWorld(yaw30, 45)));
            Near(20, Placement.YawOf(Placement.ToLocal(yaw30, 10)));
            // A roll keeps forward on +Z; the yaw goes on after it.
            Quat roll = new Quat(0, 0, (float)Math.Sqrt(0.5), (float)Math.Sqrt(0.5));
            Near(30, Placement.YawOf(Placement.ToWorld(roll, 30)));

            // A grounded 2 × 0.5 × 2 box centred on the origin and a raised box that is not
            // grounded; only the first may give ground points, yet Bounds spans both.
            Blueprint bp = new Blueprint { Pieces = { Box(V(-1, 0, -1), V(1, 0.5f, 1)), new PieceRecord { BoundsMin = V(5, 3, 5), BoundsMax = V(6, 4, 6) } } };
            List<Placement.GroundPoint> one = Placement.GroundPoints(bp, 0.15f, 0.4f);
            Assert.Equal(4, one.Count);
            // Each expected point lies at (±0.85, ±0.85), the box's half-width 1 less the first
            // argument 0.15, and none is a column point.
            Assert.All(one, g => Near(V(0.85f, 0, 0.85f), new Vec3(Math.Abs(g.Point.X), g.Column ? 1 : 0, Math.Abs(g.Point.Z))));
            Assert.Equal((V(-1, 0, -1), V(6, 4, 6)), (Placement.Bounds(bp).Min, Placement.Bounds(bp).Max));

            bp.Pieces.Add(Box(V(1, 0, -1), V(3, 0.5f, 1)));
            // Eight corners are expected to become six: the facing corners at x 0.85 and 1.15 lie
            // 0.3 apart, within the 0.4 passed second.
            Assert.Equal(6, Placement.GroundContacts(bp, 0.15f, 0.4f).Count);

            // A pole 0.2 wide, narrower than two 0.15 insets, is expected to give a single column
            // point at the centre of its underside, (0, -1, 0).
            Blueprint pole = new Blueprint { Pieces = { Box(V(-0.1f, -1, -0.1f), V(0.1f, 1, 0.1f)) } };
            Placement.GroundPoint g0 = Assert.Single(Placement.GroundPoints(pole, 0.15f, 0.4f));
            Assert.True(g0.Column);
            Near(V(0, -1, 0), g0.Point);
        }

        [Fact]
        public void DetectorFloodsWithinToleranceAndFindsFoundations()
        {
            List<Aabb> boxes = new List<Aabb> { Cube(0), Cube(2.1f), Cube(1.05f), Cube(3.5f) };
            // The flood reaches Cube(1.05) and then Cube(2.1) across 0.05 gaps but stops at the
            // 0.4 gap before Cube(3.5), giving the order 0, 2, 1 and bounds 0 to 3.1 on X.
            StructureDetector.Result all = StructureDetector.FindConnected(boxes, 0, 0.1f, 100);
            Assert.Equal(new[] { 0, 2, 1 }, all.Indices);
            Assert.Equal((false, V(0, 0, 0), V(3.1f, 1, 1)), (all.Truncated, all.Bounds.Min, all.Bounds.Max));
            // A cap equal to the count found is not truncation; a cap of 2 stops early and says
            // so.
            Assert.False(StructureDetector.FindConnected(boxes, 0, 0.1f, 3).Truncated);
            StructureDetector.Result cut = StructureDetector.FindConnected(boxes, 0, 0.1f, 2);
            Assert.Equal((true, 2), (cut.Truncated, cut.Indices.Count));
            Assert.Equal(new[] { 3 }, StructureDetector.FindConnected(boxes, 3, 0.1f, 100).Indices);

            Aabb[] hut = { new Aabb(V(0, 0, 0), V(2, 0.5f, 2)), new Aabb(V(0, 0.5f, 0.9f), V(2, 2.5f, 1.1f)), new Aabb(V(5, 0, 5), V(6, 1, 6)), new Aabb(V(2, 0.5f, 0), V(3, 1, 2)), new Aabb(V(1, 0, 1), V(2, 0.05f, 2)) };
            // Expected: the wall standing on the floor's top and the box flagged not grounded are
            // not foundations. The box at x 2 to 3, whose underside only meets the floor's edge,
            // stays one although it starts at y 0.5, and so does the thin slab inside the floor.
            Assert.Equal(new[] { true, false, false, true, true }, Foundations.Find(hut, new[] { true, true, false, true, true }));
        }

        // Contacts 0.2 up, each may sink 0.3 but the first sink0; all get stilts.
        private static StiltPlanner.Plan Settle(float[] ground, float sink0 = 0.3f)
        {
            List<StiltPlanner.Contact> contacts = new List<StiltPlanner.Contact>();
            List<int> all = new List<int>();
            for (int i = 0; i < ground.Length; i++)
            {
                contacts.Add(new StiltPlanner.Contact(V(i, 0.2f, 0), ground[i], i == 0 ? sink0 : 0.3f));
                all.Add(i);
            }
            return StiltPlanner.Compute(contacts, new List<float> { 1, 2 }, all, 0.5f);
        }

        [Fact]
        public void StiltPlannerSettlesAndStacksPoles()
        {
            // Flat ground, then a gentle slope.
            foreach (float[] ground in new[] { new float[] { 10, 10, 10, 10 }, new float[] { 10, 10.1f, 10.2f, 10.2f } })
            {
                StiltPlanner.Plan settled = Settle(ground);
                // Origin 9.8 sets the 0.2 contacts at 10; on the slope the 10.2 ground then lies
                // 0.2 above them, within the 0.3 sink, so no poles are needed.
                Near(9.8f, settled.OriginY);
                Assert.Empty(settled.Segments);
            }

            StiltPlanner.Plan drop = Settle(new float[] { 10, 10, 7, 10 });
            // Origin 9.5 sinks the contacts on ground 10 by the full 0.3, leaving contact 2 at 9.7
            // over ground 7, a 2.7 gap; a 2 m and a 1 m pole cover it, hung from 9.7 down to 7.7
            // and then 6.7.
            Near(9.5f, drop.OriginY);
            Near(2.7f, drop.MaxGap);
            Assert.Equal(new[] { 2f, 1f }, drop.Segments.ConvertAll(x => x.Length));
            Assert.All(drop.Segments, x => Assert.Equal(2, x.ContactIndex));
            Near(7.7f, drop.Segments[0].BottomY);
            Near(6.7f, drop.Segments[1].BottomY);

            // A 2 m gap that rounding leaves a hair short takes one 2 m pole.
            List<StiltPlanner.Contact> two = new List<StiltPlanner.Contact> { new StiltPlanner.Contact(V(0, 0, 0), 10, 0.3f), new StiltPlanner.Contact(V(1, 0.2f, 0), 7.9f, 0.3f) };
            Assert.Equal(new[] { 2f }, StiltPlanner.Compute(two, new List<float> { 1, 2 }, new List<int> { 1 }, 0.5f).Segments.ConvertAll(x => x.Length));

            // With no sink limit on contact 0 the origin drops to 6.8, putting the contacts at 7
            // on the low ground, so nothing is stilted.
            StiltPlanner.Plan column = Settle(new float[] { 10, 7 }, float.PositiveInfinity);
            Near(6.8f, column.OriginY);
            Assert.Empty(column.Segments);

            // Origin 9.5 leaves a 0.1 gap over ground 9.6, under the 0.5 passed last, so no pole
            // is placed and MaxGap reads 0.
            StiltPlanner.Plan small = Settle(new float[] { 10, 9.6f });
            Near(9.5f, small.OriginY);
            Assert.Empty(small.Segments);
            Assert.Equal(0f, small.MaxGap);
        }

        [Fact]
        public void StiltPointsTakeCornersThenSpacing()
        {
            List<Vec3> points = new List<Vec3> { V(1, 0, 0), V(0, 0, 0), V(6, 0, 0), V(3, 0, 0), V(0, 0, 6), V(6, 0, 6), V(3, 0, 6), V(3.5f, 9, 3), V(4, 0, 0), V(0, 0, 3.1f) };
            // Expected: the four corners come first, then in index order the points at least 2.5
            // from every chosen one; (1,0,0) and (4,0,0) lie 1 from chosen points and drop out.
            Assert.Equal(new[] { 1, 2, 4, 5, 3, 6, 7, 9 }, StiltPlanner.SelectStiltPoints(points, 2.5f));
        }
    }
}
