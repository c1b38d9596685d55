// Stand-in for Valheim's ZDOMan: keeps this peer's ZDOs and finds those in the sectors around a point.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    private const float SectorSize = 64f;

    private static ZDOMan _instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    // Each session gets its own id, as each peer does in the game.
    public ZDOMan()
    {
        m_sessionID = new System.Random().Next(1, int.MaxValue);
        _instance = this;
    }

    public static ZDOMan instance
    {
        get { return _instance; }
    }

    public static long GetSessionID()
    {
        return _instance != null ? _instance.m_sessionID : 0L;
    }

    public static Vector2s GetSector(Vector3 point)
    {
        return new Vector2s((int)Math.Floor(point.x / SectorSize), (int)Math.Floor(point.z / SectorSize));
    }

    // A new ZDO is owned by this peer.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }

    // ZDOs within the active area of the sector go to sectorObjects; those further out, up to the
    // total simulation distance, go to distantSectorObjects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s at = zdo.GetSector();
            int distance = Math.Max(Math.Abs(at.x - sector.x), Math.Abs(at.y - sector.y));
            if (distance <= simulationDistance.m_activeArea)
                sectorObjects.Add(zdo);
            else if (distance <= simulationDistance.TotalSimulationDistance && distantSectorObjects != null)
                distantSectorObjects.Add(zdo);
        }
    }
}
