// Stand-in for Valheim's GameCamera: the player camera, its field of view and free-fly mode.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private static GameCamera _instance;

    public float m_fov = 65f;
    public bool m_freeFly;

    public static GameCamera instance
    {
        get { return _instance; }
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public static bool InFreeFly()
    {
        return _instance != null && _instance.m_freeFly;
    }
}
