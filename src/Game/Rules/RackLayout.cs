using System;
using System.Collections.Generic;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game.Rules
{
    /// <summary>Rack geometry and orderings.</summary>
    public static class RackLayout
    {
        /// <summary>Index of the third-row centre ball in a full apex-to-back triangle:
        /// the spot of the 8-ball of every pattern that carries one.</summary>
        public const int ThirdRowCentre = 4;

        /// <summary>The classic triangle, computed by the native physics.</summary>
        public static Vector2[] TriangleSlots(Vector2 apex, float radius, float gap)
        {
            // The first call passes no buffer and is used only for the slot count, which sizes the
            // buffer the second call fills.
            int slotCount = PoolPhysicsNative.pp_rack_triangle(apex.x, apex.y, 1f, 0f, radius, gap, 5, null, 0);
            float[] buffer = new float[slotCount * 2];
            PoolPhysicsNative.pp_rack_triangle(apex.x, apex.y, 1f, 0f, radius, gap, 5, buffer, slotCount);
            Vector2[] slots = new Vector2[slotCount];
            for (int i = 0; i < slotCount; i++)
            {
                // The buffer holds interleaved x, y pairs, so slot i reads from 2i and 2i + 1.
                slots[i] = new Vector2(buffer[2 * i], buffer[2 * i + 1]);
            }
            return slots;
        }

        /// <summary>The triangle a pattern racks into. Shaped racks don't exist yet, so
        /// their slots are the triangle's.</summary>
        public static Vector2[] Slots(RackPattern pattern, Vector2[] triangle)
        {
            // The pattern is not read. A copy is returned, so a caller can change its slots
            // without touching the triangle passed in.
            return (Vector2[])triangle.Clone();
        }

        /// <summary>Which ball goes into each slot (parallel to <see cref="Slots"/>),
        /// freshly shuffled. Always a full rack.</summary>
        public static int[] Order(RackPattern pattern, System.Random rng)
        {
            if (pattern == RackPattern.EightBall)
            {
                int[] order = new int[15];
                List<int> solids = Shuffled(new List<int> { 1, 2, 3, 4, 5, 6, 7 }, rng);
                List<int> stripes = Shuffled(new List<int> { 9, 10, 11, 12, 13, 14, 15 }, rng);
                // A coin flip decides which group takes back corner slot 10. The other group
                // always takes slot 14, so each back corner holds one solid and one stripe.
                bool backLeftIsSolid = rng.Next(2) == 0;
                order[ThirdRowCentre] = 8;
                order[10] = backLeftIsSolid ? Take(solids) : Take(stripes);
                order[14] = backLeftIsSolid ? Take(stripes) : Take(solids);
                // The remaining slots are filled from whatever is left, in a shuffled mix,
                // so the rack always holds all fifteen.
                List<int> rest = new List<int>();
                rest.AddRange(solids);
                rest.AddRange(stripes);
                // Shuffled works in place, so the return value isn't needed. The two groups were
                // already shuffled, but appending one to the other leaves them in two blocks; this
                // pass mixes them.
                Shuffled(rest, rng);
                for (int slot = 0; slot < 15; slot++)
                {
                    // Zero marks an empty slot, since no object ball is numbered 0. Slots 4, 10
                    // and 14 are taken, leaving 12 slots for the 12 balls in rest (6 solids, 6
                    // stripes).
                    if (order[slot] == 0)
                    {
                        order[slot] = Take(rest);
                    }
                }
                return order;
            }
            // Every pattern except EightBall gets all fifteen balls in a plain shuffle, with no
            // fixed spots.
            List<int> balls = new List<int>();
            for (int number = 1; number <= 15; number++)
            {
                balls.Add(number);
            }
            return Shuffled(balls, rng).ToArray();
        }

        /// <summary>Re-racks a match to <paramref name="pattern"/>: balls the order leaves
        /// out are removed, the order is freshly shuffled and set up on the foot spot, and
        /// the cue ball goes to the head spot. <see cref="RackPattern.Settings"/> leaves
        /// the table as it is.</summary>
        public static void Apply(PoolGameManager game, RackPattern pattern, System.Random rng)
        {
            if (pattern == RackPattern.Settings)
            {
                return;
            }
            Core.PoolSettings s = game.Settings;
            Vector2[] slots = Slots(pattern, TriangleSlots(s.table.FootSpot, s.ballRadius, s.rackGap));
            int[] order = Order(pattern, rng);
            HashSet<int> used = new HashSet<int>(order);
            // Only balls 1 to 15 are checked, so the cue ball is never removed here.
            for (int ball = 1; ball < 16; ball++)
            {
                if (!used.Contains(ball))
                {
                    game.RemoveBall(ball);
                }
            }
            game.PlaceBalls(order, slots);
            // The cue ball goes down after the rack, as its own placement.
            game.PlaceBalls(new[] { 0 }, new[] { s.table.HeadSpot });
        }

        /// <summary>
        /// Fisher–Yates shuffle in place; returns the same list it was given.
        /// </summary>
        private static List<int> Shuffled(List<int> list, System.Random rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int swap = list[i];
                list[i] = list[j];
                list[j] = swap;
            }
            return list;
        }

        private static int Take(List<int> list)
        {
            // Takes from the front of the list. It throws if the list is empty.
            int ball = list[0];
            list.RemoveAt(0);
            return ball;
        }
    }
}
