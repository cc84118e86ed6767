// Stand-in for Unity's coroutines, yield instructions and the frame loop. EngineLoop.Tick is the
// host's hook (the example and tests call it): it runs Start, Update, LateUpdate and coroutines
// on every live, active behaviour, as one engine frame would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float waitUntil = float.MinValue;
        private Coroutine waitingFor;
        internal bool done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            running.Add(c);
            c.Step();
            return c;
        }

        internal void Stop() { done = true; running.Remove(this); }
        internal static void StopAll(MonoBehaviour owner) { foreach (Coroutine c in running.Where(c => c.owner == owner).ToArray()) c.Stop(); }

        internal static void StepAll()
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (Time.time < c.waitUntil || (c.waitingFor != null && !c.waitingFor.done)) continue;
                c.Step();
            }
        }

        private void Step()
        {
            waitingFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: waitUntil = Time.time + w.seconds; return;
                    case Coroutine other: waitingFor = other; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    // yield return null and any yield not matched above, WaitForEndOfFrame
                    // included, resume on the next Tick; in Unity, WaitForEndOfFrame resumes at
                    // the end of the same frame.
                    default: return;
                }
            }
            Stop();
        }
    }

    public static class EngineLoop
    {
        /// <summary>Plays one engine frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Tick(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Real time moves only by the given step here, while Unity's realtimeSinceStartup
            // follows the wall clock, so WaitForSecondsRealtime counts ticked seconds.
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            List<MonoBehaviour> live = Behaviours();
            foreach (MonoBehaviour b in live) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in live) if (b && b.isActiveAndEnabled) b.Call("Update");
            Coroutine.StepAll();
            foreach (var due in Object.DelayedDestroys.FindAll(d => Time.time >= d.At)) { Object.DelayedDestroys.Remove(due); Object.Destroy(due.Target); }
            foreach (MonoBehaviour b in live) if (b && b.isActiveAndEnabled) b.Call("LateUpdate");
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var all = new List<MonoBehaviour>();
            foreach (GameObject root in GameObject.roots.ToArray())
                root.transform.Walk(go => go.activeInHierarchy, go => all.AddRange(go.components.OfType<MonoBehaviour>()));
            return all;
        }
    }
}
