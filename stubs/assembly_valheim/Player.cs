// Stand-in for Valheim's Player: the local character with its backpack size, unique keys, auto pickup, crafting checks and camera hiding.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown
    }

    public static Player m_localPlayer;

    public float m_autoPickupRange = 2f;

    // Set while seated or attached in the game; mods and tests reach it by name.
#pragma warning disable CS0169
    private Transform m_attachPointCamera;
#pragma warning restore CS0169
    private Dictionary<string, string> m_uniqueKeys;
    private long m_playerID;
    private string m_playerName = "";
    private CraftingStation m_currentStation;
    private Piece m_selectedPiece;
    private IDoodadController m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        m_uniqueKeys = new Dictionary<string, string>();
    }

    public override bool IsPlayer()
    {
        return true;
    }

    private void Update()
    {
        if (this == m_localPlayer) AutoPickup(Time.deltaTime);
    }

    // The game hides a character whose feet the camera comes within 2 m of.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        GameCamera camera = GameCamera.instance;
        if (camera == null) return;
        SetVisible(Vector3.Distance(camera.transform.position, transform.position) >= 2f);
    }

    // Drops in range that the inventory accepts fly to the player and are picked up once close.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoPickup(float dt)
    {
        Vector3 center = transform.position + Vector3.up;
        foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>())
        {
            if (drop == null || !drop.m_autoPickup || drop.m_itemData == null) continue;
            Vector3 at = drop.transform.position;
            if (Vector3.Distance(at, center) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            Vector3 way = center - at;
            float step = 15f * dt;
            if (way.magnitude < 0.3f)
                Pickup(drop.gameObject, false, true);
            else
                drop.transform.position = way.magnitude <= step ? center : at + way * (step / way.magnitude);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // The game plays its arrival here; the stand-in has nothing to show.
    }

    // The backpack keeps 8 columns; its rows are saved under the "invrows" key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        m_inventory.Resize(8, rows);
        m_uniqueKeys["invrows"] = rows.ToString(CultureInfo.InvariantCulture);
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        return m_uniqueKeys.TryGetValue(key, out value);
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece;
    }

    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    public void StartDoodadControl(IDoodadController controller)
    {
        m_doodadController = controller;
    }

    // A piece needs its station in range (except when only asking whether it is known) and its materials.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode != RequirementMode.IsKnown && piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanBuild ? have < req.m_amount : have <= 0) return false;
        }
        return true;
    }

    // Discovering a recipe needs one of each material; crafting needs the full amounts for every batch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (piece == null) return false;
        bool any = false;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            bool enough = discover ? have > 0 : have >= need;
            if (piece.m_requireOnlyOneIngredient)
            {
                if (enough) return true;
                any = true;
            }
            else if (!enough)
            {
                return false;
            }
        }
        return !piece.m_requireOnlyOneIngredient || !any;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier);
        }
    }
}
