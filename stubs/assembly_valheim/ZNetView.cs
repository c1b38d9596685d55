// Stand-in for Valheim's ZNetView: ties an object to its ZDO, and says whether this peer owns it.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // The ZDO ZNetScene.CreateObject hands to the object it is creating.
    internal static ZDO _initZdo;

    private ZDO m_zdo;

    private void Awake()
    {
        if (_initZdo != null)
        {
            m_zdo = _initZdo;
            _initZdo = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // The owner keeps the ZDO where the object is (the game's ZSyncTransform does this).
    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID());
    }
}
