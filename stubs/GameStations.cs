/*
 * Stand-in for the game's stations that take items from the player (global namespace): smelters
 * (fuel and ore), cooking stations (fuel and food in a few slots) and turrets (ammo), and the
 * switch a smelter is fed through. Each takes one matching item from the user's inventory when it
 * has room and refuses when full; nothing is smelted, cooked or fired. Patched methods keep the
 * parameter names the plug-in binds to and are never inlined.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour
{
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    public int m_fuel;
    public List<string> m_queue = new List<string>();

    /// <summary>Takes the given item, or one fuel item from the user's inventory, while there is room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        item ??= user.GetInventory().GetItem(fuel);
        if (item == null || item.m_shared.m_name != fuel || m_fuel >= m_maxFuel)
            return false;
        user.GetInventory().RemoveItem(item, 1);
        m_fuel++;
        return true;
    }

    /// <summary>Takes the given item, or the first ore it converts from the user's inventory, while there is room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().GetAllItems().FirstOrDefault(IsOre);
        if (item == null || !IsOre(item) || m_queue.Count >= m_maxOre)
            return false;
        user.GetInventory().RemoveItem(item, 1);
        m_queue.Add(item.m_shared.m_name);
        return true;
    }

    private bool IsOre(ItemDrop.ItemData item) => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class CookingStation : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public int m_maxFuel = 10;
    public int m_fuel;
    public string[] m_slots = new string[3];

    /// <summary>Adds one fuel item while the user carries one and there is room, else puts one raw food into a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        Inventory inventory = user.GetInventory();
        if (m_fuelItem != null && m_fuel < m_maxFuel && inventory.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1))
        {
            m_fuel++;
            return true;
        }
        int free = System.Array.IndexOf(m_slots, null);
        ItemDrop.ItemData food = inventory.GetAllItems().FirstOrDefault(i => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == i.m_shared.m_name));
        if (free < 0 || food == null)
            return false;
        inventory.RemoveItem(food, 1);
        m_slots[free] = food.m_shared.m_name;
        return true;
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Turret : MonoBehaviour
{
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 10;
    public int m_ammo;

    /// <summary>Loads one allowed ammo item from the character's inventory while there is room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_ammo >= m_maxAmmo)
            return false;
        foreach (AmmoType type in m_allowedAmmo)
        {
            if (character.GetInventory().RemoveItem(type.m_ammo.m_itemData.m_shared.m_name, 1))
            {
                m_ammo++;
                return true;
            }
        }
        return false;
    }

    public class AmmoType
    {
        public ItemDrop m_ammo;
    }
}
