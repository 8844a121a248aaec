namespace ElteRel.Core
{
    /// <summary>
    /// Numbered-ball set (8-ball): which balls exist, their kind, default
    /// colours and default rack order.
    /// </summary>
    public static class BallCatalog
    {
        public const int CueBall = 0;
        public const int EightBall = 8;
        public const int ObjectBallCount = 15;
        public const int TotalBalls = 16;

        public static BallKind KindOf(int number)
        {
            if (number == CueBall) return BallKind.Cue;
            if (number == EightBall) return BallKind.Eight;
            // There is no range check. Numbers below 8 other than 0 count as solid, and numbers
            // above 8 count as stripe.
            return number < EightBall ? BallKind.Solid : BallKind.Stripe;
        }

        public static bool IsStripe(int number) => KindOf(number) == BallKind.Stripe;

        /// <summary>Default colour per ball number: biscuit 0, yellow/blue/red/
        /// purple/orange 1-5, green/maroon 6-7, black 8, then 9-15.</summary>
        public static UnityEngine.Color[] DefaultColors()
        {
            // Biscuit cue; solids 1-7 then black 8; stripes 9-15 the same hues
            // as 1-7 (identical colours, different marking).
            return new[]
            {
                new UnityEngine.Color(0.96f, 0.95f, 0.88f), // 0 cue: biscuit
                new UnityEngine.Color(0.98f, 0.80f, 0.10f), // 1 bright yellow
                new UnityEngine.Color(0.10f, 0.25f, 0.75f), // 2 blue
                new UnityEngine.Color(0.85f, 0.12f, 0.10f), // 3 red
                new UnityEngine.Color(0.40f, 0.15f, 0.55f), // 4 purple
                new UnityEngine.Color(0.98f, 0.45f, 0.08f), // 5 orange
                new UnityEngine.Color(0.08f, 0.50f, 0.20f), // 6 green / hunter
                new UnityEngine.Color(0.50f, 0.10f, 0.12f), // 7 burgundy
                new UnityEngine.Color(0.05f, 0.05f, 0.05f), // 8 black
                new UnityEngine.Color(0.98f, 0.80f, 0.10f), // 9  yellow stripe
                new UnityEngine.Color(0.10f, 0.25f, 0.75f), // 10 blue stripe
                new UnityEngine.Color(0.85f, 0.12f, 0.10f), // 11 red stripe
                new UnityEngine.Color(0.40f, 0.15f, 0.55f), // 12 purple stripe
                new UnityEngine.Color(0.98f, 0.45f, 0.08f), // 13 orange stripe
                new UnityEngine.Color(0.08f, 0.50f, 0.20f), // 14 green stripe
                new UnityEngine.Color(0.50f, 0.10f, 0.12f), // 15 burgundy stripe
            };
        }

        /// <summary>Default rack order, apex first; 8 in the centre of the third row.</summary>
        public static int[] DefaultRackOrder()
        {
            // Each of 1-15 appears once, with ObjectBallCount standing in for ball 15. Rows hold
            // 1, 2, 3, 4 and 5 balls, so index 4 is the centre of row three.
            return new[] { 1, 11, 5, 2, 8, 10, 9, 7, 14, 4, 6, ObjectBallCount, 13, 3, 12 };
        }
    }
}
