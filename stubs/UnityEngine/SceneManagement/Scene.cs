// Stand-in for UnityEngine.SceneManagement: the one loaded scene; prefabs sit outside it (default Scene, not valid).
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public bool IsValid() => m_Handle != 0;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        private static readonly Scene _main = new Scene(1);

        public static Scene GetActiveScene() => _main;
    }
}
