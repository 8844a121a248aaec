/*
 * Plays data-driven effects as pooled UI Images under the root transform. Play builds an Instance
 * with per-track image slots, resolved sprite frames and a seeded random generator, then draws it
 * once at time zero. Update feeds unscaled delta times TimeScale into Advance, which ages each
 * instance and calls Apply until its duration has passed and its particles have died; Finish then
 * returns every image to the shared pool and invokes the done callback. Apply places track images
 * from curves, spawns and moves particles, and fades the instance toward AvoidAlpha while any
 * track rect overlaps a rectangle in Avoid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ElteRel.Fx
{
    /// <summary>
    /// Plays one-shot visual effects over the UI root.
    ///
    /// Design: the player is the ONLY thing that touches the pool. An effect
    /// is pure data (FxDefinition); rendering draws every frame from evaluated
    /// curves. Images come from a shared pool sized by peak concurrency, never
    /// by call count.
    ///
    /// Everything is UNSCALED time, so effects keep playing while the match is
    /// scale-0 frozen and while paused.
    /// </summary>
    public sealed class FxPlayer : MonoBehaviour
    {
        /// <summary>
        /// Applied only in Update; a direct call to Advance uses its dt as given.
        /// </summary>
        public float TimeScale = 1f;

        /// <summary>Alpha that effects overlapping an avoided area fade to.</summary>
        public const float AvoidAlpha = 0.28f;

        /// <summary>
        /// Released images stay as inactive children of Root; Take pops from here before creating
        /// any, so ImagesCreated grows only with the peak number shown at once.
        /// </summary>
        readonly Stack<Image> pool = new Stack<Image>();
        /// <summary>
        /// Particle objects are recycled here when their image is released, in Apply or Finish.
        /// </summary>
        readonly Stack<Particle> particlePool = new Stack<Particle>();
        /// <summary>
        /// Instances are appended in Play order, so ids increase along the list; Advance relies on
        /// that ordering after a done callback changes the list.
        /// </summary>
        readonly List<Instance> active = new List<Instance>();
        readonly List<Rect> avoid = new List<Rect>();
        /// <summary>
        /// Starts at 1, so the 0 that Play returns when nothing started never matches a live
        /// instance.
        /// </summary>
        int nextId = 1;
        RectTransform root;

        public int ActiveInstances => active.Count;
        public int ActiveImages { get; private set; }
        public int PooledImages => pool.Count;
        public int ImagesCreated { get; private set; }

        public RectTransform Root
        {
            get
            {
                // Uses Unity's null check, so a destroyed cached transform is fetched again; the
                // cast requires this component to sit on a RectTransform.
                if (!root) root = (RectTransform)transform;
                return root;
            }
        }

        /// <summary>
        /// What effects must not fully cover. Mutated in place - one owner, no
        /// per-frame allocation. While one overlaps an active effect, that
        /// effect fades to AvoidAlpha and returns when nothing overlaps.
        /// </summary>
        public List<Rect> Avoid => avoid;

        /// <summary>
        /// Linear scan; once Finish removes an instance its id reports false.
        /// </summary>
        public bool IsPlaying(int id)
        {
            foreach (var inst in active)
                if (inst.id == id) return true;
            return false;
        }

        /// <param name="done">Invoked with the handle when the effect ends.</param>
        public int Play(FxDefinition def, Vector2 anchor, float outward, Action<int> done = null, int seed = 0)
        {
            // Nothing is created and the done callback is not invoked in this case.
            if (def == null || !isActiveAndEnabled) return 0;
            // outward keeps only the sign (zero counts as 1) and mirrors x offsets, velocities and
            // rotation. A zero seed is derived from the already incremented nextId, so unseeded
            // plays differ from each other yet repeat for the same play order.
            var inst = new Instance
            {
                id = nextId++,
                def = def,
                anchor = anchor,
                outward = outward < 0f ? -1f : 1f,
                done = done,
                tracks = new Image[def.tracks.Count],
                frames = new Sprite[def.tracks.Count][],
                fps = new float[def.tracks.Count],
                trackRects = new Rect[def.tracks.Count],
                emitted = new float[def.emitters.Count],
                rng = new System.Random(seed != 0 ? seed : (nextId * 7919))
            };
            // Sprites are resolved once per play; with animate off only the first frame is used
            // even for a sheet. Example: a 12 fps sheet with frameRate 0.5 steps 6 frames per
            // second.
            for (var i = 0; i < def.tracks.Count; i++)
            {
                var track = def.tracks[i];
                inst.frames[i] = track.animate ? FxSprites.Frames(track.sprite) : new[] { FxSprites.Get(track.sprite) };
                inst.fps[i] = FxSprites.Fps(track.sprite) * track.frameRate;
            }
            active.Add(inst);
            // Drawing with dt 0 makes the effect visible before the next Update without ageing
            // particles or changing fade.
            Apply(inst, 0f);
            return inst.id;
        }

        public void Stop(int id)
        {
            // Runs backwards because Finish removes the entry and its done callback may change the
            // list.
            for (var i = active.Count - 1; i >= 0; i--)
                if (active[i].id == id) Finish(i);
        }

        public void StopAll()
        {
            for (var i = active.Count - 1; i >= 0; i--) Finish(i);
        }

        /// <summary>
        /// Releases all images and fires every done callback; Play refuses new effects while
        /// disabled.
        /// </summary>
        void OnDisable() => StopAll();

        void Update() => Advance(Time.unscaledDeltaTime * TimeScale);

        /// <summary>Steps every instance. Public and Update-free so tests can
        /// drive time deterministically.</summary>
        public void Advance(float dt)
        {
            // Backwards so removing index i leaves the entries still to be stepped in place.
            for (var i = active.Count - 1; i >= 0; i--)
            {
                var inst = active[i];
                inst.time += dt;
                // An instance outlives its duration while particles remain alive; tracks stop
                // showing and emitters stop spawning at duration.
                if (inst.time >= inst.def.duration && inst.particles.Count == 0)
                {
                    Finish(i);
                    // A done callback may remove or append entries. Ids rise along the list, so
                    // the next instance to step is the last one with a smaller id.
                    i = Math.Min(i, active.Count);
                    while (i > 0 && active[i - 1].id > inst.id) i--;
                    continue;
                }
                Apply(inst, dt);
            }
        }

        void Apply(Instance inst, float dt)
        {
            var def = inst.def;
            var t = inst.time;
            // Normalized progress; a zero duration renders at span 1. Example: t 0.3 of 1.2 s
            // gives span 0.25.
            var span = def.duration > 0f ? Mathf.Clamp01(t / def.duration) : 1f;
            var overlapping = false;

            for (var i = 0; i < def.tracks.Count; i++)
            {
                var track = def.tracks[i];
                // Leaving the start/end window returns the image to the pool; re-entering takes a
                // fresh one.
                var live = span >= track.start && span <= track.end && t < def.duration;
                var img = inst.tracks[i];
                if (!live)
                {
                    if (img) { Release(img); inst.tracks[i] = null; }
                    continue;
                }
                if (!img) img = inst.tracks[i] = Take();
                // Frames advance on the animation's own clock, relative to the
                // track's start, so the art plays through instead of pinning
                // to frame 0.
                var frames = inst.frames[i];
                // Example: track start 0.5 of a 2 s effect starts the clock at 1 s; at t 1.5 with
                // 12 fps and 8 frames, floor(0.5*12)=6 gives frame 6, and at t 1.75 frame 9 wraps
                // to 1.
                var frame = frames.Length <= 1 ? 0 : Mathf.FloorToInt(Mathf.Max(0f, t - track.start * def.duration) * inst.fps[i]) % frames.Length;
                if (img.sprite != frames[frame]) img.sprite = frames[frame];

                var scale = track.scale.Evaluate(span, t);
                var size = new Vector2(
                    track.size.x * scale * track.stretchX.Evaluate(span, t),
                    track.size.y * scale * track.stretchY.Evaluate(span, t));
                var local = new Vector2(track.x.Evaluate(span, t), track.y.Evaluate(span, t));
                var pos = inst.anchor + new Vector2(local.x * inst.outward, local.y);

                var rt = img.rectTransform;
                rt.anchoredPosition = pos;
                // Curves may drive size negative; the displayed size uses magnitudes.
                rt.sizeDelta = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
                var angle = track.rotation.Evaluate(span, t);
                // Relative rotation is mirrored by the side, so a right-side effect turns the
                // opposite way.
                rt.localRotation = Quaternion.Euler(0f, 0f, track.absoluteRotation ? angle : angle * -inst.outward);
                rt.localScale = new Vector3(track.flipOnRightSide && inst.outward > 0f ? -1f : 1f, 1f, 1f);

                var color = track.tint;
                // The alpha curve is clamped to 0..1 before the instance fade is applied.
                color.a *= Mathf.Clamp01(track.alpha.Evaluate(span, t)) * inst.fade;
                img.color = color;

                // Rect in root-local coords, tested against the avoided areas.
                var rect = new Rect(pos - size * 0.5f, size);
                inst.trackRects[i] = rect;
                if (!overlapping && Overlaps(rect)) overlapping = true;
            }

            if (t < def.duration)
            {
                for (var i = 0; i < def.emitters.Count; i++)
                {
                    var em = def.emitters[i];
                    if (span < em.start) continue;
                    // Target cumulative spawn count: burst plus rate per second over the seconds
                    // spent in the window, frozen after end. Example: burst 5, rate 10, start 0.2,
                    // end 0.6, duration 2 gives 9 at span 0.4 and 13 from span 0.6 on.
                    var rate = em.burst + (span <= em.end ? em.rate * (span - em.start) * def.duration
                                                          : em.rate * (em.end - em.start) * def.duration);
                    var cap = em.MaxAlive(def.duration) * 4; // spawn backstop; the pool caps rendering anyway
                    // A long frame spawns its whole backlog at once; the count can pass a
                    // fractional target by up to one.
                    while (inst.emitted[i] < rate && inst.emitted[i] < cap)
                    {
                        inst.emitted[i]++;
                        Spawn(inst, em, span, t);
                    }
                }
            }

            for (var i = inst.particles.Count - 1; i >= 0; i--)
            {
                var p = inst.particles[i];
                p.age += dt;
                // The dead particle's image goes back to the pool and the particle to particlePool
                // before it leaves the list.
                if (p.age >= p.life)
                {
                    Release(p.image);
                    p.image = null;
                    p.emitter = null;
                    particlePool.Push(p);
                    inst.particles.RemoveAt(i);
                    continue;
                }
                var em = p.emitter;
                if (em != null)
                {
                    p.velocity.y += em.gravity * dt;
                    // Linear per-second damping clamped at zero, so a large dt stops the particle
                    // rather than reversing it.
                    if (em.drag > 0f) p.velocity *= Mathf.Max(0f, 1f - em.drag * dt);
                }
                p.position += p.velocity * dt;
                p.rotation += p.spin * dt;
                var life = p.age / p.life;
                var fadeIn = em != null && em.fadeIn > 0f ? Mathf.Clamp01(p.age / em.fadeIn) : 1f;
                // Size moves from its spawn size toward endScale times it over the particle's
                // life.
                var s = p.size * Mathf.Lerp(1f, em != null ? em.endScale : 0.4f, life);

                var rt = p.image.rectTransform;
                rt.anchoredPosition = p.position;
                var aligned = em != null && em.alignToVelocity;
                // Velocity-aligned particles draw as streaks 2.4 times long and 0.6 times thick,
                // rotated to the direction of travel.
                rt.sizeDelta = aligned ? new Vector2(s * 2.4f, s * 0.6f) : new Vector2(s, s);
                rt.localRotation = Quaternion.Euler(0f, 0f, aligned ? Mathf.Atan2(p.velocity.y, p.velocity.x) * Mathf.Rad2Deg : p.rotation);

                var c = p.color;
                // Alpha ramps in over fadeIn seconds and out quadratically: at half life it is 1 -
                // 0.25 = 0.75.
                c.a *= fadeIn * (1f - life * life) * inst.fade;
                p.image.color = c;
            }

            var desired = overlapping ? AvoidAlpha : 1f;
            // Fade moves at 4 alpha per second, so 1 to 0.28 takes 0.18 s; the dt 0 call from Play
            // leaves it unchanged.
            inst.fade = Mathf.MoveTowards(inst.fade, desired, (dt > 0f ? dt : 0f) * 4f);
        }

        /// <summary>
        /// t is normalized progress and seconds is elapsed time, passed through to track curves.
        /// </summary>
        void Spawn(Instance inst, FxEmitter em, float t, float seconds)
        {
            var rng = inst.rng;
            // Uniform pick between range.x and range.y from the instance generator, so a fixed
            // seed repeats the same spawns.
            float R(Vector2 range) => Mathf.Lerp(range.x, range.y, (float)rng.NextDouble());

            var p = particlePool.Count > 0 ? particlePool.Pop() : new Particle();
            p.image = Take();
            p.image.sprite = FxSprites.Get(em.sprite);
            p.age = 0f;
            // The lifetime floor keeps the age/life ratio from dividing by zero.
            p.life = Mathf.Max(0.05f, R(em.lifetime));
            p.size = R(em.size);
            p.rotation = (float)rng.NextDouble() * 360f;
            p.spin = R(em.spin) * (rng.NextDouble() < 0.5 ? -1f : 1f);

            var origin = em.origin;
            // An out-of-range followTrack such as -1 uses the fixed origin; a followed track's
            // curves are evaluated even when that track is not live.
            if (em.followTrack >= 0 && em.followTrack < inst.def.tracks.Count)
            {
                var track = inst.def.tracks[em.followTrack];
                origin = new Vector2(track.x.Evaluate(t, seconds), track.y.Evaluate(t, seconds)) + em.followOffset;
            }
            var jitter = new Vector2(R(new Vector2(-em.spawnRadius.x, em.spawnRadius.x)), R(new Vector2(-em.spawnRadius.y, em.spawnRadius.y)));
            p.position = inst.anchor + new Vector2((origin.x + jitter.x) * inst.outward, origin.y + jitter.y);

            var dir = R(em.angle) * Mathf.Deg2Rad;
            var speed = R(em.speed);
            // Angle is in degrees; only the x component is mirrored by the side.
            p.velocity = new Vector2(Mathf.Cos(dir) * inst.outward, Mathf.Sin(dir)) * speed;
            p.color = em.palette != null && em.palette.Length > 0
                ? em.palette[rng.Next(em.palette.Length)]
                : Color.Lerp(em.colorA, em.colorB, (float)rng.NextDouble());
            p.emitter = em;
            inst.particles.Add(p);
        }

        bool Overlaps(Rect r)
        {
            for (var i = 0; i < avoid.Count; i++)
                if (avoid[i].Overlaps(r)) return true;
            return false;
        }

        /// <summary>
        /// Removes the instance before releasing its images and invokes done last, so the callback
        /// sees IsPlaying false and may start new effects.
        /// </summary>
        void Finish(int index)
        {
            var inst = active[index];
            active.RemoveAt(index);
            for (var i = 0; i < inst.tracks.Length; i++)
                if (inst.tracks[i]) { Release(inst.tracks[i]); inst.tracks[i] = null; }
            foreach (var p in inst.particles)
            {
                Release(p.image);
                p.image = null;
                p.emitter = null;
                particlePool.Push(p);
            }
            inst.particles.Clear();
            inst.done?.Invoke(inst.id);
        }

        Image Take()
        {
            Image img;
            if (pool.Count > 0)
            {
                img = pool.Pop();
                img.gameObject.SetActive(true);
            }
            else
            {
                // raycastTarget is turned off so effect images never intercept pointer input.
                var go = new GameObject("Fx", typeof(RectTransform)) { layer = 5 };
                go.transform.SetParent(Root, false);
                img = go.AddComponent<Image>();
                img.raycastTarget = false;
                ImagesCreated++;
            }
            // Moved last so it draws above earlier siblings; skipped while Root is inactive.
            if (Root.gameObject.activeInHierarchy) img.transform.SetAsLastSibling();
            ActiveImages++;
            return img;
        }

        void Release(Image img)
        {
            // Destroyed images are neither pooled nor subtracted from ActiveImages.
            if (!img) return;
            img.gameObject.SetActive(false);
            img.sprite = null;
            pool.Push(img);
            ActiveImages--;
        }

        sealed class Particle
        {
            public Image image;
            public FxEmitter emitter;
            public float age, life, size, rotation, spin;
            public Vector2 position, velocity;
            public Color color;
        }

        /// <summary>
        /// emitted holds each emitter's cumulative spawn count; fade is the current avoidance
        /// multiplier applied to every alpha.
        /// </summary>
        sealed class Instance
        {
            public int id;
            public FxDefinition def;
            public float time;
            public Vector2 anchor;
            public float outward;
            public Image[] tracks;
            public Sprite[][] frames;
            public float[] fps;
            public Rect[] trackRects;
            public float[] emitted;
            public System.Random rng;
            public Action<int> done;
            public readonly List<Particle> particles = new List<Particle>();
            public float fade = 1f;
        }
    }
}
