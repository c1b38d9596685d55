// Stand-in for UnityEngine.SceneManagement: the one loaded scene; prefabs sit outside it (default Scene, not valid).
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        private readonly string m_Name;

        internal Scene(int handle, string name)
        {
            m_Handle = handle;
            m_Name = name;
        }

        public int handle => m_Handle;
        public string name => m_Name;

        public bool IsValid() => m_Handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        // Valheim's game world is the scene "main".
        private static readonly Scene _main = new Scene(1, "main");

        public static Scene GetActiveScene() => _main;
    }
}
