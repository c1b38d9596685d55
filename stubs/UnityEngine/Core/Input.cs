// Stand-in for UnityEngine.Input: keys and mouse buttons that tests or the host press for whole frames.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        // Key → the last frame in which GetKeyDown answers true.
        private static readonly Dictionary<KeyCode, int> _down = new Dictionary<KeyCode, int>();
        // Pressed keys → the frame after which they are let go.
        private static readonly Dictionary<KeyCode, int> _letGo = new Dictionary<KeyCode, int>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.ContainsKey(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        // The frame Frames.Run runs next (also while a frame runs: a press then shows from the next one on).
        private static int Next => Time.frameCount + 1;

        // Stand-in only: the key goes down now and is let go after the next frame.
        public static void Press(KeyCode key)
        {
            Hold(key);
            _letGo[key] = Next;
        }

        // Stand-in only: the key goes down now and stays held until Release.
        public static void Hold(KeyCode key)
        {
            if (_held.Add(key)) _down[key] = Next;
            _letGo.Remove(key);
        }

        // Stand-in only: the key goes up now.
        public static void Release(KeyCode key)
        {
            _letGo.Remove(key);
            _held.Remove(key);
        }

        internal static void EndFrame()
        {
            int frame = Time.frameCount;
            foreach (KeyCode key in _down.Where(p => p.Value <= frame).Select(p => p.Key).ToList()) _down.Remove(key);
            foreach (KeyCode key in _letGo.Where(p => p.Value <= frame).Select(p => p.Key).ToList()) Release(key);
        }
    }
}
