// Stand-in only: runs whole frames (Start, FixedUpdate, Update, coroutines, LateUpdate, end of frame) and sends Unity's messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> _messages = new Dictionary<string, MethodInfo>();

        internal static bool InFrame { get; private set; }

        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                InFrame = true;
                try
                {
                    Time.Advance();
                    Behaviours.RemoveAll(b => b._destroyed);
                    foreach (MonoBehaviour b in Behaviours.ToArray())
                    {
                        if (b._started || !Running(b)) continue;
                        b._started = true;
                        Send(b, "Start");
                    }
                    // FixedUpdate runs exactly once per frame here, while Unity runs it zero or
                    // more times per frame to keep a fixed timestep.
                    Tick("FixedUpdate");
                    Tick("Update");
                    StepCoroutines();
                    Tick("LateUpdate");
                }
                finally
                {
                    InFrame = false;
                }
                Object.DestroyPending();
                Input.EndFrame();
            }
        }

        private static bool Running(MonoBehaviour b)
        {
            return !b._destroyed && b._enabled && b._awoken && b.gameObject != null && b.gameObject.Live;
        }

        private static void Tick(string message)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b._started && Running(b)) Send(b, message);
        }

        // Calls a message by name on the behaviour's type or a base type, any access; an exception is logged only.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = Message(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Message(Type type, string message)
        {
            string key = type.AssemblyQualifiedName + ":" + message;
            if (_messages.TryGetValue(key, out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            _messages[key] = found;
            return found;
        }

        // Awake once, then OnEnable when enabled: what a behaviour gets when it first runs.
        internal static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour._awoken)
            {
                behaviour._awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour._enabled && !behaviour._destroyed && behaviour.gameObject.Live) Send(behaviour, "OnEnable");
        }

        // Runs a change to the tree below top and sends OnEnable/OnDisable (and Awake) where it started or stopped running.
        internal static void Change(GameObject top, Action change)
        {
            List<GameObject> tree = new List<GameObject>();
            top.Tree(tree);
            bool[] was = tree.ConvertAll(go => go.Live).ToArray();
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                GameObject go = tree[i];
                bool now = go.Live;
                if (now == was[i]) continue;
                foreach (Component c in go._components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b._destroyed) continue;
                    if (now) Wake(b);
                    else
                    {
                        StopAll(b);
                        if (b._enabled && b._awoken) Send(b, "OnDisable");
                    }
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            _coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in _coroutines.ToArray())
                if (c.Owner == owner) Finish(c);
        }

        private static void Finish(Coroutine c)
        {
            c.Done = true;
            _coroutines.Remove(c);
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in _coroutines.ToArray())
            {
                if (c.Done || !c.Ready()) continue;
                if (c.Owner._destroyed || c.Owner.gameObject == null || !c.Owner.gameObject.activeInHierarchy) Finish(c);
                else Step(c);
            }
        }

        // Runs the coroutine up to its next yield; a yielded IEnumerator runs inside it first.
        private static void Step(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!more)
                {
                    c.Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.Stack.Push(nested);
                    continue;
                }
                c.Wait(top.Current);
                return;
            }
            Finish(c);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        private object _waitingFor;
        private int _yieldFrame;
        private float _resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }

        internal void Wait(object yielded)
        {
            _waitingFor = yielded;
            _yieldFrame = Time.frameCount;
            if (yielded is WaitForSeconds seconds) _resumeAt = Time.time + seconds.Seconds;
        }

        // Never in the frame it yielded; then null waits one frame, WaitForSeconds the time, a Coroutine its end.
        internal bool Ready()
        {
            if (Time.frameCount <= _yieldFrame) return false;
            if (_waitingFor is WaitForSeconds) return Time.time >= _resumeAt;
            if (_waitingFor is Coroutine other) return other.Done;
            // Any other yielded value resumes after one frame here, whatever Unity would wait for,
            // such as WaitForEndOfFrame or WaitForFixedUpdate.
            return true;
        }
    }
}
