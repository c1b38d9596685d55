// Stand-in for UnityEngine.GameObject: components, active state, layer and tag, scene, and the component searches.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // The object a component being constructed belongs to, so its gameObject is set before its own constructor runs.
        [ThreadStatic] internal static GameObject _building;

        internal readonly List<Component> _components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        // Set on a prefab root: it and its children stay outside the scene.
        internal bool _outside;
        // Set while the object is being destroyed, so its behaviours no longer count as running.
        internal bool _dying;

        public GameObject(string name)
        {
            this.name = name;
            _transform = (Transform)Create(typeof(Transform));
            _components.Add(_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        // Stand-in only: a prefab root, outside the scene. Parent children under it before adding their components.
        public static GameObject CreatePrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab._outside = true;
            return prefab;
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is stored here, while Unity only takes layers 0 to 31 and reports an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Every object in the scene reports the active scene here, while Unity gives the scene the
        /// object belongs to, which need not be the active one when several scenes are loaded.
        /// </summary>
        public Scene scene => InScene ? SceneManager.GetActiveScene() : default(Scene);

        internal bool InScene => !_transform.root.gameObject._outside;

        // Behaviours on this object get messages only while this holds.
        internal bool Live => !_destroyed && !_dying && activeInHierarchy && InScene;

        internal override bool Findable() => activeInHierarchy && InScene;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            Frames.Change(this, () => _activeSelf = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(_transform is RectTransform)) Swap((RectTransform)Create(componentType));
                return _transform;
            }
            // Attributes on the component type, such as RequireComponent or
            // DisallowMultipleComponent, are not read here, while Unity adds required components
            // first and refuses a second copy of a disallowed one.
            Component added = Create(componentType);
            _components.Add(added);
            if (added is MonoBehaviour behaviour && Live) Frames.Wake(behaviour);
            return added;
        }

        private Component Create(Type type)
        {
            GameObject outer = _building;
            _building = this;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                _building = outer;
            }
        }

        // A RectTransform takes the place of the plain Transform, as UI objects get in Unity.
        private void Swap(RectTransform replacement)
        {
            Transform old = _transform;
            replacement.TakeOver(old);
            if (_components.Count > 0 && _components[0] == old) _components[0] = replacement;
            else _components.Insert(0, replacement);
            _transform = replacement;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T found) return found;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(list, includeInactive);
            return list.Count > 0 ? list[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(result, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        // Depth first: this object's components, then each child's in order.
        private void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in _components)
                if (c is T found) into.Add(found);
            foreach (Transform child in _transform._children)
                child.gameObject.Collect(into, includeInactive);
        }

        // This object and everything below it, parents before children.
        internal void Tree(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in _transform._children) child.gameObject.Tree(into);
        }

        internal override void DestroyNow()
        {
            List<GameObject> tree = new List<GameObject>();
            Tree(tree);
            Frames.Change(this, () => { foreach (GameObject go in tree) go._dying = true; });
            foreach (GameObject go in tree)
            {
                foreach (Component c in go._components.ToArray()) c.Release();
                go._components.Clear();
                go.MarkDestroyed();
            }
            if (_transform._parent != null) _transform._parent._children.Remove(_transform);
        }
    }
}
