using UnityEngine;

namespace ElteRel.Game.Abilities
{
	/// <summary>
	/// One piece sucked into the hole.
	/// </summary>
	public sealed class BlackHoleWarp
	{
		public int Player;
		public int Ball;
		public Vector2 From;
		public Vector2 Hole;
		public Vector2 To;

		/// <summary>
		/// These are mutable fields, unlike FireHit, so a record can change in place.
		/// </summary>
		public BlackHolePhase Phase;
		public float Age;
		public float PhaseTime;
	}
}
