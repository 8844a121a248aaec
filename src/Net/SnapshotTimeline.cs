using ElteRel.Physics;
using System.Collections.Generic;
using UnityEngine;

namespace ElteRel.Net
{
    /// <summary>
    /// A buffer of remote physics states replayed behind the arrival wall. Packets may
    /// still be out of order here, so this class owns the final ordering as well.
    /// </summary>
    public sealed class SnapshotTimeline<T>
    {
        /// <summary>Three 30 Hz snapshots of buffering.</summary>
        public const float DefaultDelay = 0.1f;

        /// <summary>Small packet gaps stretch playback; larger blackouts are replaced by the newest state, bounding the delay.</summary>
        public const float MaxLag = 0.5f;

        struct Key
        {
            public float Time;
            public BallState[] Balls;
            public bool HasPayload;
            public T Payload;
        }

        readonly List<Key> keys = new List<Key>();
        /// <summary>
        /// Index of the first key playback hasn't passed; every key before it has already handed
        /// out its payload.
        /// </summary>
        int released;

        public bool Active => keys.Count > 0;
        public float Playback { get; private set; }
        public float Newest => keys.Count > 0 ? keys[keys.Count - 1].Time : 0f;
        public int Count => keys.Count;

        /// <summary>Snapshots carrying an event that playback hasn't released yet.</summary>
        public int PendingPayloads
        {
            get
            {
                int n = 0;
                for (int i = released; i < keys.Count; i++) if (keys[i].HasPayload) n++;
                return n;
            }
        }

        public float Delay = DefaultDelay;

        /// <summary>
        /// The seed counts as released. Playback starts Delay behind it, so later snapshots play
        /// 0.1 s after their time.
        /// </summary>
        public void Reset(float time, BallState[] balls)
        {
            keys.Clear();
            keys.Add(new Key { Time = time, Balls = balls });
            released = 1;
            Playback = time - Delay;
        }

        /// <summary>
        /// Active becomes false, and Add refuses everything until the next Reset.
        /// </summary>
        public void Clear()
        {
            keys.Clear();
            released = 0;
        }

        public bool Add(float time, BallState[] balls) => Add(time, balls, false, default);

        public bool Add(float time, BallState[] balls, bool hasPayload, T payload)
        {
            // Reset must come first. NaN and infinite times are refused so time comparisons stay
            // ordered.
            if (!Active || balls == null || float.IsNaN(time) || float.IsInfinity(time)) return false;
            int index = keys.Count;
            // An equal time counts as out of order too.
            if (time <= Newest)
            {
                // Out-of-order positions are dropped; an event is inserted at its
                // time so it still fires.
                if (!hasPayload) return false;
                while (index > 0 && keys[index - 1].Time > time) index--;
                // The front of the timeline is already played out; pin the event there.
                if (index < released)
                {
                    // The event takes the last released key's time and balls. That time is already
                    // at or behind Playback, so the event fires on the next Advance.
                    index = released;
                    time = keys[index - 1].Time;
                    balls = keys[index - 1].Balls;
                }
            }
            keys.Insert(index, new Key { Time = time, Balls = balls, HasPayload = hasPayload, Payload = payload });
            return true;
        }

        /// <summary>
        /// Advances playback and returns the interpolated state (a fresh array, safe
        /// to store). Payloads whose time playback has reached are appended to
        /// <paramref name="due"/> in order - applying events is the caller's job.
        /// </summary>
        public BallState[] Advance(float dt, List<T> due)
        {
            if (!Active) return null;
            float newest = Newest;
            // With newest 2.0, Delay 0.1 and Playback 1.7, lead is 0.2 and playback runs at 1.2x.
            float lead = newest - Delay - Playback;

            if (lead > MaxLag)
            {
                // Jumping ahead skips no payloads; the release loop below still hands out every
                // key it passes.
                Playback = newest - Delay;
            }
            else
            {
                // Playback speeds up when behind the target delay and slows when ahead;
                // the clamped 0.75-1.5x rate is subtle.
                Playback += Mathf.Max(0f, dt) * Mathf.Clamp(1f + lead, 0.75f, 1.5f);
            }
            // Never beyond the newest snapshot: there is no extrapolation.
            Playback = Mathf.Min(Playback, newest);

            while (released < keys.Count && keys[released].Time <= Playback)
            {
                if (keys[released].HasPayload) due?.Add(keys[released].Payload);
                released++;
            }

            int from = 0;
            while (from < keys.Count - 1 && keys[from + 1].Time <= Playback) from++;
            // With a single key, from and to are both 0 and that state is returned.
            int to = Mathf.Min(from + 1, keys.Count - 1);
            var state = Interpolate(keys[from], keys[to], Playback);
            // Keys before from are fully passed; from stays as the new first key, and released
            // shifts with it.
            if (from > 0) { keys.RemoveRange(0, from); released -= from; }
            return state;
        }

        /// <summary>
        /// Releases every buffered snapshot in order and jumps to the newest state.
        /// This is for deterministic automation, where every event still matters but
        /// one frame's real-time playback slice is too small to drain a long shot.
        /// </summary>
        public BallState[] ReleaseAll(List<T> due)
        {
            if (!Active) return null;
            while (released < keys.Count)
            {
                if (keys[released].HasPayload) due?.Add(keys[released].Payload);
                released++;
            }
            var newest = keys[keys.Count - 1];
            Playback = newest.Time;
            keys.RemoveRange(0, keys.Count - 1);
            released = 1;
            // A copy, so the caller can't alter the buffered key.
            return (BallState[])newest.Balls.Clone();
        }

        static BallState[] Interpolate(Key from, Key to, float time)
        {
            // Equal times give t = 1, the newer state.
            float t = to.Time > from.Time ? Mathf.Clamp01((time - from.Time) / (to.Time - from.Time)) : 1f;
            // If ball counts differ, only the common leading balls are returned.
            int n = Mathf.Min(from.Balls.Length, to.Balls.Length);
            var balls = new BallState[n];
            for (int i = 0; i < n; i++)
            {
                var a = from.Balls[i];
                var b = to.Balls[i];
                if (a.IsActive && b.IsActive)
                {
                    // Copying b first takes every field other than position and velocity from the
                    // newer state.
                    balls[i] = b;
                    balls[i].x = Mathf.Lerp(a.x, b.x, t);
                    balls[i].y = Mathf.Lerp(a.y, b.y, t);
                    balls[i].vx = Mathf.Lerp(a.vx, b.vx, t);
                    balls[i].vy = Mathf.Lerp(a.vy, b.vy, t);
                }
                else
                {
                    // A change in whether a ball is active snaps over at the halfway point instead
                    // of blending.
                    balls[i] = t < 0.5f ? a : b;
                }
            }
            return balls;
        }
    }
}
