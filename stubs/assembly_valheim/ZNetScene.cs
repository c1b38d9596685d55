// Stand-in for Valheim's ZNetScene: the named prefabs, and the pass that creates the objects of nearby ZDOs and removes the rest.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : Singleton<ZNetScene>
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempListed = new HashSet<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        ZNetView known;
        if (m_instances.TryGetValue(zdo, out known) && known == view) m_instances.Remove(zdo);
    }

    // Removes the object from the world for good: its ZDO goes too.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // The ZDO's prefab, placed where the ZDO is; its ZNetView takes that ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView._initZdo = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView._initZdo = null;
        return go;
    }

    // The objects of ZDOs in the sectors around the local player are created; those of ZDOs no longer
    // listed are removed from the scene (their ZDOs stay).
    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZDOMan.GetSector(at), ZNet.instance.GetSyncedSimulationDistance(),
            m_tempCurrentObjects, m_tempCurrentDistantObjects);

        m_tempListed.Clear();
        Create(m_tempCurrentObjects);
        Create(m_tempCurrentDistantObjects);
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (m_tempListed.Contains(pair.Key)) continue;
            m_instances.Remove(pair.Key);
            if (pair.Value != null) Object.Destroy(pair.Value.gameObject);
        }
    }

    private void Create(List<ZDO> zdos)
    {
        foreach (ZDO zdo in zdos)
        {
            if (zdo == null) continue;
            m_tempListed.Add(zdo);
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
        }
    }
}
