using System;
using System.Collections.Generic;
using ElteRel.Core;
using ElteRel.Game.Rules;
using ElteRel.Physics;
using UnityEngine;
using Xunit;

namespace ElteRel.Tests
{
    /// <summary>
    /// The native PoolPhysics plugin (native/) through NativePoolPhysicsWorld and PoolPhysicsNative, set up as the
    /// game sets up its table: PoolSettings' native defaults, its ball radius and mass, its fixed step.
    /// </summary>
    public sealed class PhysicsPluginTests : IDisposable
    {
        readonly PoolSettings settings = ScriptableObject.CreateInstance<PoolSettings>();
        readonly NativePoolPhysicsWorld world;
        readonly List<PhysicsEvent> events = new List<PhysicsEvent>();

        public PhysicsPluginTests()
        {
            Assert.True(settings.EnsureNativeDefaults());
            world = new NativePoolPhysicsWorld(settings.table, settings.physics);
        }

        public void Dispose() => world.Dispose();

        float R => settings.ballRadius;
        float Dt => settings.fixedTimeStep;

        int Add(Vector2 at) => world.AddBall(at, R, settings.MassOf(world.BallCount));

        /// <summary>Steps until every ball rests (at most the 25 s a full shot gets), gathering the events; a pocketed
        /// ball must be inactive at the end of the step that pockets it.</summary>
        void RunToRest()
        {
            for (int steps = 0; !world.AllAtRest && steps < 3000; steps++)
            {
                int seen = events.Count;
                world.Step(Dt);
                world.DrainEvents(events);
                for (int i = seen; i < events.Count; i++)
                    if (events[i].Type == PhysicsEventType.BallPocketed) Assert.False(world.GetBall(events[i].ballA).IsActive);
            }
        }

        List<PhysicsEvent> Of(PhysicsEventType type) => events.FindAll(e => e.Type == type);

        /// <summary>The break as a match lays it out: the rack on the foot spot, the cue ball on the head spot.</summary>
        void Rack()
        {
            Add(settings.table.HeadSpot);
            Vector2[] slots = RackLayout.TriangleSlots(settings.table.FootSpot, R, settings.rackGap);
            for (int i = 0; i < slots.Length; i++) Add(slots[i]);
            world.DrainEvents(events);
            events.Clear();
        }

        [Fact]
        public void Plugin_verifies()
        {
            Assert.True(PoolPhysicsNative.TryVerify(out string error), error);
            Assert.Null(error);
        }

        [Fact]
        public void A_straight_shot_drops_the_object_ball_in_the_pocket_it_aims_at()
        {
            // Pocket 2 is the bottom-right corner: the index names that pocket in events too.
            Vector2 pocket = world.Pockets[2].Position;
            Assert.True(pocket.x > settings.table.length - 0.1f && pocket.y < 0.1f);
            Vector2 ball = new Vector2(1.8f, 0.5f), dir = (pocket - ball).normalized;
            Add(ball - dir * 0.4f);
            Add(ball);

            Assert.True(world.Shoot(0, dir * 3f, new ShotSpin(0f, ShotSpin.StunVertical)));
            RunToRest();

            PhysicsEvent drop = Assert.Single(Of(PhysicsEventType.BallPocketed));
            Assert.Equal(1, drop.ballA);
            Assert.Equal(2, drop.other);
            Assert.False(world.GetBall(1).IsActive);
            Assert.True(world.GetBall(0).IsActive);
        }

        [Theory]
        [InlineData(ShotSpin.StunVertical)]
        [InlineData(1f)]
        [InlineData(-1f)]
        public void After_a_full_hit_the_cue_ball_stops_with_stun_follows_with_follow_and_comes_back_with_draw(float vertical)
        {
            // The object ball goes into the top-right corner, so it never comes back into the cue ball's way.
            Vector2 ball = new Vector2(1.6f, 0.6f), dir = (world.Pockets[5].Position - ball).normalized;
            Vector2 start = ball - dir * 0.15f;
            Add(start);
            Add(ball);
            float contact = 0.15f - 2f * R;

            Assert.True(world.Shoot(0, dir * 2f, new ShotSpin(0f, vertical)));
            RunToRest();

            Assert.Single(Of(PhysicsEventType.BallCollision));
            // Where the cue ball ended along the shot, on the cloth or in the pocket after the object ball.
            float along = Vector2.Dot(world.GetBall(0).Position - start, dir);
            if (vertical > 0f) Assert.True(along > contact + 0.5f, "follow: " + along);
            else if (vertical < -0.5f) Assert.True(along < 0f, "draw: " + along);
            else Assert.True(Mathf.Abs(along - contact) < R, "stun: " + along);
        }

        [Fact]
        public void A_cushion_rebound_raises_one_hit_and_reverses_the_normal_speed_by_the_restitution()
        {
            // Into the left cushion at mid-rail, well away from the pockets.
            Add(new Vector2(0.5f, 0.3f));
            Assert.True(world.Shoot(0, new Vector2(-0.8f, 0.4f), ShotSpin.None));
            Vector2 before = Vector2.zero;
            for (int steps = 0; steps < 600 && Of(PhysicsEventType.CushionHit).Count == 0; steps++)
            {
                before = world.GetBall(0).Velocity;
                world.Step(Dt);
                world.DrainEvents(events);
            }
            PhysicsEvent hit = Assert.Single(Of(PhysicsEventType.CushionHit));
            Vector2 after = world.GetBall(0).Velocity;
            float e = settings.physics.cushionRestitution;

            Assert.Equal(0, hit.ballA);
            Assert.Equal(-before.x, hit.speed, 0.01);
            Assert.Equal(-e * before.x, after.x, 0.01);
            Assert.Equal(before.y, after.y, 0.01);
            RunToRest();
            Assert.Single(Of(PhysicsEventType.CushionHit));
        }

        [Fact]
        public void After_a_break_every_ball_comes_to_rest_on_the_cloth_or_pocketed_once()
        {
            Rack();
            Assert.True(world.Shoot(0, new Vector2(settings.maxShotSpeed, 0.02f), ShotSpin.None));
            Assert.False(world.AllAtRest);

            RunToRest();

            Assert.True(world.AllAtRest);
            var pocketed = new HashSet<int>();
            foreach (PhysicsEvent e in Of(PhysicsEventType.BallPocketed))
            {
                Assert.True(pocketed.Add(e.ballA), "pocketed twice: " + e.ballA);
                Assert.InRange(e.other, 0, 5);
            }
            float length = settings.table.length, width = settings.table.width;
            for (int id = 0; id < world.BallCount; id++)
            {
                BallState b = world.GetBall(id);
                Assert.Equal(!pocketed.Contains(id), b.IsActive);
                if (!b.IsActive) continue;
                Assert.Equal(Vector2.zero, b.Velocity);
                Assert.InRange(b.x, R * 0.99f, length - R * 0.99f);
                Assert.InRange(b.y, R * 0.99f, width - R * 0.99f);
            }
        }

        [Fact]
        public void A_world_rebuilt_from_anothers_balls_mid_shot_ends_in_the_same_state()
        {
            Rack();
            Assert.True(world.Shoot(0, new Vector2(settings.maxShotSpeed, 0.02f), new ShotSpin(0.3f, -0.5f)));
            for (int i = 0; i < 40; i++) world.Step(Dt);

            // The guide and the bot rebuild their copy of the table this way.
            using var copy = new ShotSimulator(world.Table, world.Params);
            copy.CopyFrom(world);
            ShotSimulator.Forecast forecast = copy.Predict(Dt, 25f);
            for (int i = 0; i < forecast.Steps; i++) world.Step(Dt);

            Assert.True(world.AllAtRest);
            for (int id = 0; id < world.BallCount; id++)
            {
                BallState b = world.GetBall(id);
                Assert.Equal(b.IsActive, forecast.ActiveAt(forecast.Steps - 1, id));
                if (b.IsActive) Assert.Equal(b.Position, forecast.At(forecast.Steps - 1, id));
            }
        }

        [Fact]
        public void The_rack_triangle_puts_the_apex_on_the_spot_the_third_row_centre_at_slot_4_and_the_back_corners_at_10_and_14()
        {
            Vector2 apex = settings.table.FootSpot;
            Vector2[] slots = RackLayout.TriangleSlots(apex, R, settings.rackGap);
            float across = 2f * R + settings.rackGap, behind = across * Mathf.Sqrt(3f) / 2f;

            Assert.Equal(15, slots.Length);
            Assert.Equal(apex, slots[0]);
            Assert.Equal(apex.x + 2f * behind, slots[RackLayout.ThirdRowCentre].x, 4);
            Assert.Equal(apex.y, slots[RackLayout.ThirdRowCentre].y, 4);
            foreach (int corner in new[] { 10, 14 })
            {
                Assert.Equal(apex.x + 4f * behind, slots[corner].x, 4);
                Assert.Equal(2f * across, Mathf.Abs(slots[corner].y - apex.y), 4);
            }
            Assert.NotEqual(slots[10].y, slots[14].y);
            // Every ball touches its neighbours but no ball overlaps another.
            for (int i = 0; i < slots.Length; i++)
                for (int j = i + 1; j < slots.Length; j++)
                    Assert.True(Vector2.Distance(slots[i], slots[j]) > across - 1e-4f, $"slots {i} and {j} overlap");
        }

        [Fact]
        public void A_cast_ball_hits_the_first_active_ball_in_its_way()
        {
            float y = settings.table.width * 0.5f;
            Add(new Vector2(0.5f, y));
            Add(new Vector2(1.5f, y));
            Add(new Vector2(1.0f, y + R));     // nearer, and half in the way

            // The raw shot velocity, as the guide passes it.
            CastHit hit = world.CastBall(0, new Vector2(3f, 0f), 3f);
            Assert.Equal(CastHitType.Ball, hit.Type);
            Assert.Equal(2, hit.other);
            float ghostX = 1.0f - Mathf.Sqrt(3f) * R;      // centres 2R apart at contact
            Assert.Equal(ghostX, hit.x, 4);
            Assert.Equal(y, hit.y, 4);
            Assert.Equal(ghostX - 0.5f, hit.distance, 4);

            world.SetBall(2, new Vector2(1.0f, y + R), Vector2.zero, false);
            hit = world.CastBall(0, new Vector2(3f, 0f), 3f);
            Assert.Equal(1, hit.other);
            Assert.Equal(1.5f - 2f * R, hit.x, 4);
        }
    }
}
