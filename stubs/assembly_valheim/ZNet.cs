// Stand-in for Valheim's ZNet: this peer's id, the players in the world and the simulation distance.
using System.Collections.Generic;

public class ZNet : Singleton<ZNet>
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    // What the server tells every peer to simulate.
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 2);

    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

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
