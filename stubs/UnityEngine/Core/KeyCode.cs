// Stand-in for UnityEngine.KeyCode: Unity's key numbers for the keyboard and mouse buttons.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        Q = 113,
        F11 = 292,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327
    }
}
