// Stand-in for Valheim's ZNet: this peer's id, the players in the world and the simulation distance.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    private static ZNet _instance;

    // What the server tells every peer to simulate.
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 2);

    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public static ZNet instance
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

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public List<PlayerInfo> GetPlayerList()
    {
        return m_players;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        return m_simulationDistance;
    }
}
