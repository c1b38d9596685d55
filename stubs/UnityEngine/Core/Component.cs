// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: parts of a GameObject, enabling, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal readonly GameObject _gameObject;

        /// <summary>
        /// Here a component joins whatever GameObject._building holds when it is constructed,
        /// whereas in Unity components come from AddComponent.
        /// </summary>
        public Component()
        {
            _gameObject = GameObject._building;
        }

        public GameObject gameObject => _gameObject;
        /// <summary>
        /// With no game object this gives null, unlike Unity, where every component has a
        /// transform.
        /// </summary>
        public Transform transform => _gameObject?.transform;

        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (_gameObject != null) _gameObject.name = value;
            else base.SetName(value);
        }

        internal override bool Findable() => _gameObject != null && _gameObject.Findable();

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (_gameObject != null && !_gameObject._destroyed)
            {
                if (this is MonoBehaviour behaviour && behaviour._enabled && behaviour._awoken && _gameObject.Live)
                    Frames.Send(behaviour, "OnDisable");
                _gameObject._components.Remove(this);
            }
            Release();
        }

        // The last step of destruction: OnDestroy for a behaviour that woke, then the object is gone.
        internal virtual void Release()
        {
            if (this is MonoBehaviour behaviour)
            {
                Frames.StopAll(behaviour);
                if (behaviour._awoken) Frames.Send(behaviour, "OnDestroy");
            }
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour behaviour && behaviour._awoken && gameObject != null && gameObject.Live)
                    Frames.Send(behaviour, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        public MonoBehaviour()
        {
            Frames.Behaviours.Add(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Frames.StartCoroutine(this, routine);
        }

        public void StopAllCoroutines() => Frames.StopAll(this);
    }
}
