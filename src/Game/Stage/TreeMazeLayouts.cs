/*
 * Builds the straight-branch maze layouts for levels 1 to 6 of a pool table stage and checks
 * whether a layout is playable. All returns every variant of a level, with each branch placed by
 * fractions of the table's size and pointing inward from a cushion. Desired picks one of those
 * variants for a given turn. CheckFair turns a layout into obstacles and returns a text reason for
 * the first problem it finds: a branch near a pocket mouth, too narrow a gap between two branches,
 * a free table split into separate regions, or a pocket that cannot be reached. It returns null
 * when every check passes.
 */
using System.Collections.Generic;
using ElteRel.Physics;
using UnityEngine;

namespace ElteRel.Game.Stage
{
    /// Un laberinto con forma de arbol desarmado. Las ramas son barreras rectas que arrancan
    /// en la banda.
    ///
    /// Cada layout se puede revisar con CheckFair.
    public static class TreeMazeLayouts
    {
        /// <summary>
        /// All only has cases for levels 1 to 6, so any other level gives an empty list of
        /// variants.
        /// </summary>
        public const int MaxLevel = 6;

        const float RootR = 0.020f; // rama que arranca en la banda
        const float BranchR = 0.034f; // rama de los arboles, un poco mas gruesa

        // Una rama que sale de la banda hacia el centro de la mesa.
        static MazeBranch Top(PoolTableConfig t, float x, float len, float r)
            => new MazeBranch(new Vector2(t.length * x, t.width), Vector2.down, t.width * len, r);

        /// <summary>
        /// As in Top, x is a fraction of t.length while len is a fraction of t.width; on a 2.54 by
        /// 1.27 table, Bottom(t, 0.665f, 0.045f, r) starts at (1.689, 0) and reaches about 0.057
        /// upward.
        /// </summary>
        static MazeBranch Bottom(PoolTableConfig t, float x, float len, float r)
            => new MazeBranch(new Vector2(t.length * x, 0f), Vector2.up, t.width * len, r);

        /// <summary>
        /// The start height and the reach are both fractions of t.width, so side branches are sized
        /// in the same units as the top and bottom ones.
        /// </summary>
        static MazeBranch Left(PoolTableConfig t, float y, float len, float r)
            => new MazeBranch(new Vector2(0f, t.width * y), Vector2.right, t.width * len, r);

        /// <summary>
        /// Starts on the far cushion at x = t.length and points back toward x = 0.
        /// </summary>
        static MazeBranch Right(PoolTableConfig t, float y, float len, float r)
            => new MazeBranch(new Vector2(t.length, t.width * y), Vector2.left, t.width * len, r);

        // Las variantes del mismo nivel.
        public static List<List<MazeBranch>> All(int level, PoolTableConfig t)
        {
            // A new list is built on every call, and a level with no case returns it empty.
            var all = new List<List<MazeBranch>>();
            switch (level)
            {
                // The two patches are point-symmetric about the table centre: 0.665 is 1 - 0.335,
                // with one on each long cushion.
                case 1: // la banda remendada: dos remiendos se disputan el medio
                    all.Add(new List<MazeBranch>
                    {
                        Top(t, 0.335f, 0.045f, RootR), Bottom(t, 0.665f, 0.045f, RootR)
                    });
                    break;
                case 2: // dos remiendos por banda
                    all.Add(new List<MazeBranch>
                    {
                        Top(t, 0.335f, 0.055f, RootR), Bottom(t, 0.665f, 0.055f, RootR),
                        Top(t, 0.835f, 0.055f, RootR), Bottom(t, 0.165f, 0.055f, RootR)
                    });
                    break;
                case 3: // las esquinas
                    all.Add(new List<MazeBranch>
                    {
                        Top(t, 0.335f, 0.07f, RootR), Bottom(t, 0.665f, 0.07f, RootR),
                        Right(t, 0.354f, 0.07f, RootR), Left(t, 0.677f, 0.07f, RootR)
                    });
                    // The second variant mirrors the first, swapping top and bottom and exchanging
                    // the side heights 0.354 and 0.677.
                    all.Add(new List<MazeBranch>
                    {
                        Bottom(t, 0.335f, 0.07f, RootR), Top(t, 0.665f, 0.07f, RootR),
                        Right(t, 0.677f, 0.07f, RootR), Left(t, 0.354f, 0.07f, RootR)
                    });
                    break;
                case 4: // dos arboles
                    all.Add(new List<MazeBranch>
                    {
                        Top(t, 0.276f, 0.20f, BranchR), Bottom(t, 0.362f, 0.18f, BranchR),
                        Top(t, 0.728f, 0.20f, BranchR), Bottom(t, 0.638f, 0.18f, BranchR)
                    });
                    break;
                case 5: // los arboles de fuera, y despues se suma el del medio
                {
                    var outer = new List<MazeBranch>
                    {
                        Top(t, 0.276f, 0.33f, BranchR), Bottom(t, 0.362f, 0.30f, BranchR),
                        Top(t, 0.728f, 0.33f, BranchR), Bottom(t, 0.638f, 0.30f, BranchR)
                    };
                    all.Add(outer);
                    // Copies the four outer entries into a new list before adding the two
                    // mid-height side branches, so all[0] keeps only the outer four.
                    var withMiddle = new List<MazeBranch>(outer)
                    {
                        Right(t, 0.50f, 0.17f, BranchR), Left(t, 0.50f, 0.14f, BranchR)
                    };
                    all.Add(withMiddle);
                    break;
                }
                case 6: // seis ramas: las variantes alternan los pares de arriba-abajo
                    all.Add(new List<MazeBranch>
                    {
                        Top(t, 0.244f, 0.346f, BranchR), Bottom(t, 0.346f, 0.315f, BranchR),
                        Top(t, 0.740f, 0.346f, BranchR), Bottom(t, 0.654f, 0.315f, BranchR),
                        Left(t, 0.315f, 0.173f, BranchR), Right(t, 0.677f, 0.173f, BranchR)
                    });
                    all.Add(new List<MazeBranch>
                    {
                        Bottom(t, 0.244f, 0.346f, BranchR), Top(t, 0.346f, 0.315f, BranchR),
                        Bottom(t, 0.740f, 0.346f, BranchR), Top(t, 0.654f, 0.315f, BranchR),
                        Left(t, 0.677f, 0.173f, BranchR), Right(t, 0.315f, 0.173f, BranchR)
                    });
                    // In the third variant, each top and bottom branch shares an x position, and
                    // the two side branches face each other at mid-height.
                    all.Add(new List<MazeBranch>
                    {
                        Top(t, 0.295f, 0.362f, BranchR), Bottom(t, 0.295f, 0.236f, BranchR),
                        Top(t, 0.705f, 0.236f, BranchR), Bottom(t, 0.705f, 0.362f, BranchR),
                        Left(t, 0.5f, 0.197f, BranchR), Right(t, 0.5f, 0.197f, BranchR)
                    });
                    break;
            }
            return all;
        }

        /// <summary>Que ramas pide el nivel en este turno.</summary>
        public static List<MazeBranch> Desired(int level, int turn, PoolTableConfig t)
        {
            List<List<MazeBranch>> all = All(level, t);
            // Turns are numbered from 1; a turn below 1, or a level with no variants, asks for no
            // branches.
            if (turn < 1 || all.Count == 0) return new List<MazeBranch>();
            switch (level)
            {
                case 3: // tres turnos por lado
                    // Turns 1 to 3 give (0..2)/3 = 0 and use all[0]; turns 4 to 6 give 1 and use
                    // all[1]; turn 7 gives 2 % 2 = 0 and goes back to all[0].
                    return all[((turn - 1) / 3) % 2];
                case 5: // los arboles de fuera, y despues el del medio
                    // Turns 1 to 4 use only the outer trees; from turn 5 on, the middle pair is
                    // added.
                    return turn >= 5 ? all[1] : all[0];
                case 6: // alternan
                    // Turns 1 and 2 use all[0], turns 3 and 4 use all[1], turns 5 and 6 use
                    // all[2], and turn 7 gives (6/2) % 3 = 0 and starts the cycle again.
                    return all[((turn - 1) / 2) % 3];
                default:
                    return all[0];
            }
        }

        /// <summary>null si el layout deja la mesa libre y las troneras alcanzables.</summary>
        public static string CheckFair(IReadOnlyList<MazeBranch> layout, PoolTableConfig t,
            float ballRadius, IReadOnlyList<PocketInfo> pockets)
        {
            var obstacles = new List<BoardObstacle>();
            // Each branch is converted once, so every check below works on the same obstacle
            // shapes.
            foreach (MazeBranch b in layout) obstacles.Add(b.Shape(1f, 0));

            // Cada tronera queda despejada: ninguna rama cerca de la boca.
            foreach (PocketInfo p in pockets)
            {
                foreach (BoardObstacle o in obstacles)
                {
                    // The clearance is the mouth radius plus 2.5 ball radii; with a 0.06 mouth and
                    // a 0.028 ball, that is 0.13.
                    if (o.Distance(p.Position) < p.mouthRadius + ballRadius * 2.5f)
                        return "a branch at " + o.a + " crowds the pocket at " + p.Position;
                }
            }

            // Dos ramas pegadas forman un callejon estrecho donde la bola se atora y no la
            // puede sacar nadie.
            for (int i = 0; i < obstacles.Count; i++)
            {
                for (int j = i + 1; j < obstacles.Count; j++)
                {
                    // This is the surface-to-surface gap: the distance between the two centre
                    // segments minus both branch radii.
                    float gap = BoardObstacles.SegmentDistance(
                        obstacles[i].a, obstacles[i].b, obstacles[j].a, obstacles[j].b)
                        - obstacles[i].radius - obstacles[j].radius;
                    // The gap must be at least one and a half ball diameters; for a 0.028 ball,
                    // that is 0.084.
                    if (gap < ballRadius * 2f * 1.5f)
                        return "branches at " + obstacles[i].a + " and " + obstacles[j].a +
                               " leave only " + gap.ToString("0.000") + " m";
                }
            }

            // El trozo libre ha de ser uno solo: un trozo cerrado es una bola atrapada sin
            // premio.
            const float cell = 0.01f;
            // Rounding up makes the grid cover the whole table; with 1 cm cells, a 2.54 by 1.27
            // table gives about 254 by 127 cells.
            int cols = Mathf.CeilToInt(t.length / cell);
            int rows = Mathf.CeilToInt(t.width / cell);
            var free = new bool[cols, rows];
            var obs = new BoardObstacles();
            obs.Set(obstacles);

            int startCol = 0, startRow = -1, freeCount = 0;
            for (int ix = 0; ix < cols; ix++)
            {
                for (int iy = 0; iy < rows; iy++)
                {
                    Vector2 p = new Vector2((ix + 0.5f) * cell, (iy + 0.5f) * cell);
                    // A cell counts as free when a ball centred on it stays at least one radius
                    // inside every cushion and touches no obstacle.
                    bool ok = p.x > ballRadius && p.y > ballRadius &&
                        p.x < t.length - ballRadius && p.y < t.width - ballRadius &&
                        !obs.Overlaps(p, ballRadius);
                    free[ix, iy] = ok;
                    if (ok)
                    {
                        freeCount++;
                        // The flood fill starts from the first free cell found while scanning
                        // column by column.
                        if (startRow < 0) { startCol = ix; startRow = iy; }
                    }
                }
            }

            if (startRow < 0) return "no free table at all";

            // This is an iterative four-neighbour flood fill; cells are marked seen when they are
            // pushed, so each free cell is counted once.
            var seen = new bool[cols, rows];
            var stack = new Stack<(int ix, int iy)>();
            stack.Push((startCol, startRow));
            seen[startCol, startRow] = true;
            int countSeen = 0;
            while (stack.Count > 0)
            {
                (int ix, int iy) = stack.Pop();
                countSeen++;
                foreach ((int dx, int dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = ix + dx, ny = iy + dy;
                    if (nx < 0 || ny < 0 || nx >= cols || ny >= rows || seen[nx, ny] || !free[nx, ny]) continue;
                    seen[nx, ny] = true;
                    stack.Push((nx, ny));
                }
            }

            // If the flood reached fewer cells than are free, some free region is walled off from
            // the start region.
            if (countSeen != freeCount)
                return "the free table is split (" + countSeen + " of " + freeCount +
                       " cells reachable): a ball could be shut in";

            // Cada tronera, desde el lado de la mesa.
            foreach (PocketInfo p in pockets)
            {
                // Pocket centres lie on or beyond the cushions, so each is pulled two ball radii
                // inside; a pocket at (0, 0) with a 0.028 ball maps to (0.056, 0.056), which is
                // cell (5, 5).
                Vector2 inside = new Vector2(
                    Mathf.Clamp(p.x, ballRadius * 2f, t.length - ballRadius * 2f),
                    Mathf.Clamp(p.y, ballRadius * 2f, t.width - ballRadius * 2f));
                int ix = Mathf.Clamp(Mathf.FloorToInt(inside.x / cell), 0, cols - 1);
                int iy = Mathf.Clamp(Mathf.FloorToInt(inside.y / cell), 0, rows - 1);
                // The test uses seen rather than free, so the pocket's cell must belong to the
                // flooded region; one blocked cell is enough to fail.
                if (!seen[ix, iy]) return "the pocket at " + p.Position + " can't be reached";
            }
            // Reaching this point means every check passed.
            return null;
        }
    }
}
