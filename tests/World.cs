// A scene for one test: the objects it makes, the local player, all gone again when it is disposed.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PathOfDranezaFixes.Tests
{
    internal sealed class World : IDisposable
    {
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly Player _oldLocal;

        internal World()
        {
            Game.Start();
            _oldLocal = Player.m_localPlayer;
        }

        // A live object with the given components, added in order (a ZNetView before the game's own classes).
        internal GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name);
            _made.Add(go);
            foreach (Type type in components) go.AddComponent(type);
            return go;
        }

        internal T Make<T>(string name) where T : Component
        {
            return Make(name, typeof(T)).GetComponent<T>();
        }

        // A prefab: outside the scene, never woken.
        internal GameObject Prefab(string name)
        {
            GameObject prefab = GameObject.CreatePrefab(name);
            _made.Add(prefab);
            return prefab;
        }

        internal T Keep<T>(T made) where T : Object
        {
            _made.Add(made as GameObject ?? (made as Component).gameObject);
            return made;
        }

        // The local player, standing at the given place.
        internal Player LocalPlayer(Vector3 at = default(Vector3), string name = "Tester")
        {
            GameObject go = Make(name);
            go.transform.position = at;
            var player = go.AddComponent<Player>();
            player.m_name = name;
            Player.m_localPlayer = player;
            return player;
        }

        public void Dispose()
        {
            foreach (GameObject go in _made)
                if (go != null) Object.Destroy(go);
            Player.m_localPlayer = _oldLocal;
        }
    }
}
