// Stand-in for Valheim's VisEquipment: shows the held items' models in the hands.
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;

    private string m_rightItem = "";
    private string m_leftItem = "";
    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;

    public void SetRightItem(string name)
    {
        m_rightItem = name ?? "";
    }

    public void SetLeftItem(string name)
    {
        m_leftItem = name ?? "";
    }

    private void LateUpdate()
    {
        UpdateEquipmentVisuals();
    }

    // An item whose hash no longer matches the one shown is attached again.
    private void UpdateEquipmentVisuals()
    {
        int right = m_rightItem.Length > 0 ? m_rightItem.GetStableHashCode() : 0;
        if (right != m_currentRightItemHash)
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_currentRightItemHash = right;
            m_rightItemInstance = right != 0 ? AttachItem(right, 0, m_rightHand != null ? m_rightHand : transform) : null;
        }
        int left = m_leftItem.Length > 0 ? m_leftItem.GetStableHashCode() : 0;
        if (left != m_currentLeftItemHash)
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_currentLeftItemHash = left;
            m_leftItemInstance = left != 0 ? AttachItem(left, 0, m_leftHand != null ? m_leftHand : transform) : null;
        }
    }

    // A copy of the item prefab's "attach" model (or the whole prefab) sits at the joint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        Transform attach = prefab.transform.Find("attach");
        GameObject go = Instantiate(attach != null ? attach.gameObject : prefab);
        go.SetActive(true);
        go.transform.SetParent(joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
}
