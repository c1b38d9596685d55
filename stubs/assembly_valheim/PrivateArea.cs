// Stand-in for Valheim's PrivateArea: a ward that keeps players it does not permit away from what it covers.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    // True when no enabled ward covering the point (plus radius) shuts the local player out.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player player = Player.m_localPlayer;
        long id = player != null ? player.GetPlayerID() : 0L;
        foreach (PrivateArea area in FindObjectsOfType<PrivateArea>())
        {
            if (area.m_enabled && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius
                && !area.m_permitted.Contains(id))
                return false;
        }
        return true;
    }
}
