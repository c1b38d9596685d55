// Stand-in for Valheim's InventoryGui: the inventory window, its open container and its crafting panel.
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class InventoryGui : Singleton<InventoryGui>
{
    private bool m_visible;
    private Container m_currentContainer;
    // Chosen in the game's recipe list; mods and tests reach it by name.
#pragma warning disable CS0649
    private Recipe m_craftRecipe;
#pragma warning restore CS0649
    private int m_multiCraftAmount = 1;

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    // Opens the window, with the container beside it when one is given.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        m_visible = true;
        if (container == m_currentContainer) return;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    // Crafts the selected recipe m_multiCraftAmount times: the materials go, the product comes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || player == null) return;
        int batches = Mathf.Max(1, m_multiCraftAmount);
        if (!player.HaveRequirementItems(m_craftRecipe, false, 1, batches)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1, batches);
        ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
        made.m_stack = m_craftRecipe.m_amount * batches;
        made.m_equipped = false;
        made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        player.GetInventory().AddItem(made);
    }

    // Fills one requirement element: the material's name under res_name and the amount needed under
    // res_amount, red when the player has too few.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req == null || req.m_resItem == null)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        int needed = craft ? req.GetAmount(quality) * craftMultiplier : req.m_amount;
        Transform nameRoot = elementRoot.Find("res_name");
        if (nameRoot != null && nameRoot.GetComponent<TMP_Text>() != null)
            nameRoot.GetComponent<TMP_Text>().text = name;
        Transform amountRoot = elementRoot.Find("res_amount");
        TMP_Text amount = amountRoot != null ? amountRoot.GetComponent<TMP_Text>() : null;
        if (amount != null)
        {
            amount.text = needed.ToString(CultureInfo.InvariantCulture);
            amount.color = player.GetInventory().CountItems(name) < needed ? Color.red : Color.white;
        }
        return true;
    }
}
