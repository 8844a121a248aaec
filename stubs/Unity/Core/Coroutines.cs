// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; coroutines, yield instructions and AsyncOperation, written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityStandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    // Resumes once scaled game time has moved on by the given seconds.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    // Resumes after LateUpdate, before the frame's pending destroys.
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // A yield instruction that keeps the coroutine waiting while keepWaiting is true (checked once a frame).
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // Counts unscaled time, from when the coroutine first waits on it.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double waitUntil = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0) waitUntil = CoreLoop.UnscaledTime + waitTime - CoreLoop.TimeEpsilon;
                bool wait = CoreLoop.UnscaledTime < waitUntil;
                if (!wait) waitUntil = -1;
                return wait;
            }
        }

        public override void Reset() => waitUntil = -1;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Routine, Operation }

        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal Wait wait;
        internal int frame;
        internal double until;
        internal Coroutine waitFor;
        internal AsyncOperation operation;
        internal bool done;
        internal List<Coroutine> waiters;

        internal Coroutine() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        bool done;
        float progressValue;
        Action<AsyncOperation> handlers;

        public bool isDone => done;
        public float progress => progressValue;
        public bool allowSceneActivation { get; set; } = true;

        // A handler added after completion is called at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done) Call(value);
                else handlers += value;
            }
            remove => handlers -= value;
        }

        internal void SetProgress(float value) => progressValue = value;

        internal void Complete()
        {
            if (done) return;
            done = true;
            progressValue = 1f;
            var h = handlers;
            handlers = null;
            if (h == null) return;
            foreach (Action<AsyncOperation> d in h.GetInvocationList()) Call(d);
        }

        void Call(Action<AsyncOperation> d)
        {
            try { d?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityStandIn
{
    using UnityEngine;

    // Runs coroutines: the first step at StartCoroutine, later steps after Update (end-of-frame waits after
    // LateUpdate). A nested IEnumerator (custom yield instructions included) runs as part of its parent.
    internal static class CoroutineScheduler
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        internal static bool pastEndOfFrame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
            if (!Object.Alive(owner) || owner.gameObject == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Add(routine);
            running.Add(c);
            Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack[c.stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.RemoveAt(c.stack.Count - 1);
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                int frameCount = Time.frameCount;
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        c.wait = Coroutine.Wait.Seconds;
                        c.frame = frameCount + 1;
                        c.until = CoreLoop.GameTime + w.m_Seconds - CoreLoop.TimeEpsilon;
                        return;
                    case WaitForEndOfFrame _:
                        c.wait = Coroutine.Wait.EndOfFrame;
                        c.frame = Engine.InFrame && !pastEndOfFrame ? frameCount : frameCount + 1;
                        return;
                    case Coroutine other:
                        if (other.done) continue;
                        c.wait = Coroutine.Wait.Routine;
                        c.waitFor = other;
                        (other.waiters ??= new List<Coroutine>()).Add(c);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        c.wait = Coroutine.Wait.Operation;
                        c.operation = op;
                        return;
                    case IEnumerator nested:
                        c.stack.Add(nested);
                        continue;
                    default: // null, and anything else: the next frame
                        c.wait = Coroutine.Wait.Frame;
                        c.frame = frameCount + 1;
                        return;
                }
            }
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            if (c.waiters == null) return;
            foreach (var w in c.waiters.ToArray())
                if (!w.done && w.waitFor == c)
                {
                    w.waitFor = null;
                    Step(w);
                }
        }

        internal static void RunFrame()
        {
            int frameCount = Time.frameCount;
            foreach (var c in running.ToArray())
            {
                if (c.done) continue;
                if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                bool ready = c.wait switch
                {
                    Coroutine.Wait.Frame => frameCount >= c.frame,
                    Coroutine.Wait.Seconds => frameCount >= c.frame && CoreLoop.GameTime >= c.until,
                    Coroutine.Wait.Operation => c.operation.isDone,
                    _ => false
                };
                if (ready) Step(c);
            }
            running.RemoveAll(c => c.done);
        }

        internal static void RunEndOfFrame()
        {
            pastEndOfFrame = true;
            int frameCount = Time.frameCount;
            foreach (var c in running.ToArray())
                if (!c.done && c.wait == Coroutine.Wait.EndOfFrame && frameCount >= c.frame && Object.Alive(c.owner)) Step(c);
            running.RemoveAll(c => c.done);
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, owner)) routine.done = true;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in running)
                if (ReferenceEquals(c.owner, owner) && ReferenceEquals(c.root, routine)) c.done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in running)
                if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        internal static void Clear()
        {
            foreach (var c in running) c.done = true;
            running.Clear();
        }
    }
}
