// Stand-in for Valheim's ItemStand: shows the model of the item hung on it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public Transform m_attachOther;

    private ZNetView m_nview;
    private GameObject m_visualItem;
    private int m_visualHash;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        UpdateVisual();
    }

    // The hung item is kept in the stand's ZDO under "item".
    private void UpdateVisual()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string item = m_nview.GetZDO().GetString("item");
        SetVisualItem(item.Length > 0 ? item.GetStableHashCode() : 0, m_nview.GetZDO().GetInt("variant"));
    }

    // A new item replaces the shown copy of the prefab's "attach" model, placed as it sits in the prefab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(int itemHash, int variant)
    {
        if (m_visualHash == itemHash) return;
        m_visualHash = itemHash;
        if (m_visualItem != null)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        GameObject prefab = itemHash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return;
        Transform attach = prefab.transform.Find("attach");
        m_visualItem = Instantiate(attach != null ? attach.gameObject : prefab);
        m_visualItem.SetActive(true);
        m_visualItem.transform.SetParent(m_attachOther != null ? m_attachOther : transform, false);
        m_visualItem.transform.localPosition = attach != null ? attach.localPosition : Vector3.zero;
        m_visualItem.transform.localRotation = attach != null ? attach.localRotation : Quaternion.identity;
        m_visualItem.transform.localScale = attach != null ? attach.localScale : Vector3.one;
    }
}
