// Stand-in for Valheim's GameCamera: the player camera, its field of view and free-fly mode.
public class GameCamera : Singleton<GameCamera>
{
    public float m_fov = 65f;
    public bool m_freeFly;

    public static bool InFreeFly()
    {
        return instance != null && instance.m_freeFly;
    }
}
