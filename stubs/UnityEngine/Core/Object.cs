// Stand-in for UnityEngine.Object: names and ids, destroyed-is-null, Destroy, Instantiate and the object finders.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32
    }

    public class Object
    {
        // Every object that is not destroyed, in creation order; the finders read it.
        internal static readonly List<Object> _live = new List<Object>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static int _nextId;

        private readonly int _id;
        private string _name = string.Empty;
        internal bool _destroyed;

        public Object()
        {
            _id = ++_nextId;
            _live.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => _name;

        internal virtual void SetName(string value)
        {
            _name = value;
        }

        public int GetInstanceID() => _id;

        public override int GetHashCode() => _id;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Same(this, (Object)other);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null, as in Unity.
        private static bool Same(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null);
            bool bNull = ReferenceEquals(b, null);
            if (aNull && bNull) return true;
            if (bNull) return a._destroyed;
            if (aNull) return b._destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);
        public static bool operator !=(Object x, Object y) => !Same(x, y);

        public static implicit operator bool(Object exists) => !Same(exists, null);

        // Inside a frame the object goes at the end of the frame; outside one, at once.
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            // Unity always waits until after the current Update loop to destroy an object; this
            // stub waits only while Frames.InFrame is true.
            if (Frames.InFrame)
            {
                if (!_pendingDestroy.Contains(obj)) _pendingDestroy.Add(obj);
                return;
            }
            obj.DestroyNow();
        }

        // There is one scene and it is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void DestroyPending()
        {
            while (_pendingDestroy.Count > 0)
            {
                Object[] batch = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
                foreach (Object obj in batch)
                    if (!obj._destroyed) obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            _live.Remove(this);
        }

        // Objects in the scene (active) or loaded assets; prefabs and inactive objects are left out.
        internal virtual bool Findable() => true;

        internal static List<Object> Gather(Type type, bool all)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in _live)
                if (!o._destroyed && type.IsInstanceOfType(o) && (all || o.Findable())) found.Add(o);
            return found;
        }

        /// <summary>
        /// Unity's FindObjectsOfType leaves out assets such as textures and meshes. Here it returns
        /// every live object of the type whose Findable answers true, and the base Findable always
        /// answers true.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Gather(typeof(T), false).ConvertAll(o => (T)o).ToArray();

        public static Object[] FindObjectsOfType(Type type) => Gather(type, false).ToArray();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, position, rotation);
        }
    }
}
