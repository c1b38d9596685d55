// Stand-in for Valheim's InventoryGrid: the slot buttons of one inventory, each with a click handler.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // One slot button per cell, each with a click handler.
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int count = inventory.GetWidth() * inventory.GetHeight();
        if (m_elements.Count == count) return;
        foreach (Element element in m_elements)
            UnityEngine.Object.Destroy(element.m_go);
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
        {
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                GameObject go = new GameObject("slot " + x + "," + y);
                go.transform.SetParent(transform, false);
                UIInputHandler handler = go.AddComponent<UIInputHandler>();
                handler.m_onLeftDown = OnLeftDown;
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go });
            }
        }
    }

    public Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    private Vector2i GetButtonPos(GameObject go)
    {
        foreach (Element element in m_elements)
        {
            if (element.m_go == go) return element.m_pos;
        }
        return new Vector2i(-1, -1);
    }

    // The game picks up the clicked slot's item here; the mods' prefixes act on the click first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftDown(UIInputHandler clickHandler)
    {
    }
}
