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

    private void UpdateEquipmentVisuals()
    {
        UpdateHand(m_rightItem, ref m_currentRightItemHash, ref m_rightItemInstance, m_rightHand);
        UpdateHand(m_leftItem, ref m_currentLeftItemHash, ref m_leftItemInstance, m_leftHand);
    }

    // An item whose hash no longer matches the one shown is attached again.
    private void UpdateHand(string item, ref int currentHash, ref GameObject instance, Transform hand)
    {
        int hash = item.Length > 0 ? item.GetStableHashCode() : 0;
        if (hash == currentHash) return;
        if (instance != null) Destroy(instance);
        currentHash = hash;
        instance = hash != 0 ? AttachItem(hash, 0, hand != null ? hand : transform) : null;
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
