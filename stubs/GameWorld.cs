/*
 * Stand-in for the game's world objects (global namespace): players and their inventories, items
 * and their drops, built pieces and their requirements, fires, chests, carts and ships, crafting
 * stations with their build range and wards with their access check. Each method does the plain
 * thing its name says and no more: requirement checks count the player's own inventory (and, to
 * build, want the piece's station in range), a ward refuses inside its radius when it does not
 * permit the local player. Patched methods keep the parameter names the plug-in binds to and are
 * never inlined.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class Humanoid : MonoBehaviour
{
    protected readonly Inventory m_inventory = new Inventory(32);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public static Player m_localPlayer;

    public long m_playerID;
    public bool m_placeMode;
    public string m_lastMessage;

    public long GetPlayerID() => m_playerID;

    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;

    public bool InPlaceMode() => m_placeMode;

    private void Update() => UpdatePlacement(true, 0.02f);

    /// <summary>Moves the placement ghost, which the stand-in does not draw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
    }

    /// <summary>
    /// The mode argument is ignored. Every mode asks for the piece's station in range and for every
    /// resource in the player's own inventory, whereas the game checks differently for each
    /// RequirementMode.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        (piece.m_craftingStation == null || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) &&
        piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Piece recipe, bool discover, int qualityLevel, int craftMultiplier = 1) =>
        recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * craftMultiplier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int craftMultiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * craftMultiplier, itemQuality);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>How many stacks fit.</summary>
    public int m_slots;

    public Inventory(int slots) => m_slots = slots;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Matching(name, quality).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => Matching(name, -1).Any();

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) => Matching(name, quality).FirstOrDefault();

    /// <summary>Fills stacks of the same item first; false, with nothing added, when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> stacks = Matching(item.m_shared.m_name, item.m_quality).ToList();
        int room = stacks.Sum(s => max - s.m_stack) + (m_slots - m_inventory.Count) * max;
        if (room < item.m_stack)
            return false;

        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int put = Mathf.Min(max - stack.m_stack, left);
            stack.m_stack += put;
            left -= put;
        }
        if (left > 0)
        {
            item.m_stack = left;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed();
    }

    public bool RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in Matching(name, itemQuality).ToList())
        {
            if (amount <= 0)
                break;
            int take = Mathf.Min(item.m_stack, amount);
            RemoveItem(item, take);
            amount -= take;
        }
        return amount <= 0;
    }

    /// <summary>Tells the inventory's owner that it changed; nothing listens in the stand-in.</summary>
    public void Changed()
    {
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Despawns the drop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimedDestruction() => Destroy(gameObject);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The drop is a bare GameObject named after the prefab, not an instance of m_dropPrefab as
        // in the game, so it carries only the ItemDrop component.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        /// <summary>A copy of this stack that shares its item definition.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>The first level costs m_amount, each upgrade level m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_fuel;
    public float m_maxFuel = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    public bool IsBurning() => m_fuel > 0f;

    /// <summary>Adds one fuel item from the user's inventory while there is room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || m_fuel + 1f > m_maxFuel)
            return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().RemoveItem(fuel, 1))
            return false;
        m_fuel += 1f;
        return true;
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory(8);
    public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    /// <summary>Writes the contents into the chest's ZDO.</summary>
    private void Save()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
            nview.GetZDO().Set("items", string.Join(",", m_inventory.GetAllItems().Select(i => $"{i.m_shared.m_name}:{i.m_stack}")));
    }
}

public class Vagon : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake() => m_allStations.Add(this);

    private void OnDestroy() => m_allStations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Any(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    public int m_flashCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_allAreas.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;

    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    public void FlashShield(bool flashConnected) => m_flashCount++;

    /// <summary>Refuses inside an enabled ward's radius that does not permit the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        Player player = Player.m_localPlayer;
        long id = player != null ? player.GetPlayerID() : 0;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || area.IsPermitted(id) ||
                Vector3.Distance(area.transform.position, point) > area.m_radius + radius)
                continue;
            if (flash)
            {
                area.FlashShield(false);
                player?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            }
            return false;
        }
        return true;
    }
}
