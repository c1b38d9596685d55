// Stand-in for Valheim's CraftingStation: a workbench-like station that pieces and recipes need in range.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in FindObjectsOfType<CraftingStation>())
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild)
                return station;
        }
        return null;
    }
}
