// Stand-in for Valheim's Container: a chest with its own inventory, networked through its ZNetView.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;

    private ZNetView m_nview;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsOwner();
    }

    // A private chest opens only for the player whose id is stored as its creator.
    private bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("creator", 0L) == playerID;
    }

    // Others see an open chest as in use.
    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }
}
