/*
 * Stand-in for the game's own classes (global namespace), which cannot run here. Members are
 * public, as modders' publicized references make them, and limited to what the plug-in calls and
 * the example host needs to play the game's part. Stations keep their fuel in their network
 * object's data and their queue in a list; their E handlers do the game's own inventory handling.
 * The methods the plug-in patches are never inlined, so no caller runs past a patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>Prints the message, so that a run shows it.</summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[Message] {msg}");
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player? m_localPlayer;
    public long m_playerID;
    public GameObject? m_hovering;
    public readonly HashSet<string> m_knownMaterial = [];

    public long GetPlayerID() => m_playerID;
    public bool IsDead() => false;
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public GameObject? GetHoverObject() => m_hovering;
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = [];

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(item => item.m_shared.m_name == name && item.m_stack > 0);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject? m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_owner = true;
    private readonly ZDO m_zdo = new ZDO();

    public bool IsValid() => this;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
}

public sealed class ZDO
{
    private readonly Dictionary<int, float> m_floats = [];

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetHashCode();
}

public class Container : MonoBehaviour
{
    public ZNetView m_nview = null!;
    public bool m_inUse;
    public bool m_private;
    public long m_creator;
    private readonly Inventory m_inventory = new Inventory();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>()!;

    /// <summary>The game calls this when the chest is broken; it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => Destroy(gameObject);

    /// <summary>The inventory lives in memory here, so there is nothing to load from the network.</summary>
    public void Load() { }

    public bool IsOwner() => m_nview.IsOwner();
    public Inventory GetInventory() => m_inventory;
    public bool CheckAccess(long playerID) => !m_private || m_creator == playerID;
    public bool IsInUse() => m_inUse;
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop? m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public float m_lastUseTime;
    public float m_holdRepeatInterval = 0.2f;
    public ZNetView m_nview = null!;

    private void Awake() => m_nview = GetComponent<ZNetView>()!;

    /// <summary>A held repeat acts only once the hold interval has passed since the last use; then one carried fuel goes in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            if (Time.time - m_lastUseTime < m_holdRepeatInterval) return false;
            m_lastUseTime = Time.time;
        }
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        return StationUse.Insert(user, null, item => item.m_shared.m_name == fuel,
            m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1, "$msg_outof " + fuel, _ => RPC_AddFuel(0));
    }

    public void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Min(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f, m_maxFuel));
}

public class CookingStation : MonoBehaviour
{
    public bool m_useFuel = true;
    public ItemDrop? m_fuelItem;
    public int m_maxFuel = 10;
    public string m_name = "";
    public ZNetView m_nview = null!;

    private void Awake() => m_nview = GetComponent<ZNetView>()!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) =>
        m_useFuel && m_fuelItem != null && StationUse.Insert(user, item, carried => carried.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name,
            GetFuel() > m_maxFuel - 1, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name, _ => RPC_AddFuel(0));

    public void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Min(GetFuel() + 1f, m_maxFuel));
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop? m_from;
    }

    public List<ItemConversion> m_conversion = [];
    public ItemDrop? m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public Switch? m_addOreSwitch;
    public string m_name = "";
    public ZNetView m_nview = null!;
    /// <summary>The prefab names waiting to be processed, in order.</summary>
    public readonly List<string> m_queue = [];

    private void Awake() => m_nview = GetComponent<ZNetView>()!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) =>
        m_fuelItem != null && StationUse.Insert(user, item, carried => carried.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name,
            GetFuel() > m_maxFuel - 1, "$msg_donthaveany " + m_fuelItem.m_itemData.m_shared.m_name, _ => RPC_AddFuel(0));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item) =>
        StationUse.Insert(user, item, carried => IsItemAllowed(carried.m_dropPrefab?.name),
            GetQueueSize() >= m_maxOre, "$msg_noprocessableitems", carried => RPC_AddOre(0, carried.m_dropPrefab!.name, false));

    public void RPC_AddFuel(long sender) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Min(GetFuel() + 1f, m_maxFuel));

    public void RPC_AddOre(long sender, string name, bool _)
    {
        if (IsItemAllowed(name) && GetQueueSize() < m_maxOre) m_queue.Add(name);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public int GetQueueSize() => m_queue.Count;
    public bool IsItemAllowed(string? itemName) => m_conversion.Any(conversion => conversion.m_from != null && conversion.m_from.name == itemName);
}

/// <summary>The game's own inventory handling of a station's slot: the given item, else the first carried one it accepts.</summary>
internal static class StationUse
{
    internal static bool Insert(Humanoid user, ItemDrop.ItemData? item, Func<ItemDrop.ItemData, bool> accepts, bool full,
        string missingMessage, Action<ItemDrop.ItemData> add)
    {
        Inventory inventory = user.GetInventory();
        item ??= inventory.GetAllItems().FirstOrDefault(carried => carried.m_stack > 0 && accepts(carried));
        string? message = item == null ? missingMessage : !accepts(item) ? "$msg_wontwork" : full ? "$msg_itsfull" : null;
        if (message != null || !inventory.RemoveItem(item!, 1))
        {
            user.Message(MessageHud.MessageType.Center, message ?? "$msg_wontwork");
            return false;
        }
        add(item!);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item!.m_shared.m_name);
        return true;
    }
}

public class Switch : MonoBehaviour
{
}

/// <summary>The host sets which buttons are held and which went down in this frame.</summary>
public static class ZInput
{
    public static readonly HashSet<string> s_held = [];
    public static readonly HashSet<string> s_down = [];

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_down.Contains(name);
}

public static class MessageHud
{
    public enum MessageType { Center }
}

public sealed class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>No translations are loaded here: the text comes back as it is.</summary>
    public string Localize(string text) => text;
}

public static class PrivateArea
{
    /// <summary>No wards are placed here, so every point is open.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}
