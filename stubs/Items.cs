// Stand-in for the game's items, inventories, chests and players.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public interface Hoverable
{
    string GetHoverText();
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();

        public sealed class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public sealed class Inventory
{
    readonly string m_name;
    int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    static string Prefab(ItemDrop.ItemData item) => item.m_dropPrefab?.name ?? item.m_shared.m_name;
    bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => Prefab(a) == Prefab(b) && a.m_quality == b.m_quality && !a.m_equipped;

    IEnumerable<Vector2i> EmptySlots()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) yield return new Vector2i(x, y);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        long room = m_inventory.Where(i => Stacks(i, item)).Sum(i => (long)Math.Max(0, max - i.m_stack)) + (long)EmptySlots().Count() * max;
        return stack <= room;
    }

    /// <summary>Fills the item's partial stacks first, then empty slots; all or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (var same in m_inventory.Where(i => Stacks(i, item)))
        {
            int moved = Math.Min(left, max - same.m_stack);
            if (moved > 0) { same.m_stack += moved; left -= moved; }
        }
        while (left > 0)
        {
            var stack = item.Clone();
            stack.m_stack = Math.Min(left, max);
            stack.m_equipped = false;
            stack.m_gridPos = EmptySlots().First();
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        return true;
    }

    /// <summary>Adds one stack of the prefab's item, capped at its stack size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount < 0 || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>
    /// The game writes a format version ahead of the count; this stub writes none.
    /// </summary>
    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            package.Write(Prefab(i)); package.Write(i.m_stack); package.Write(i.m_durability);
            package.Write(i.m_gridPos.x); package.Write(i.m_gridPos.y); package.Write(i.m_equipped);
            package.Write(i.m_quality); package.Write(i.m_variant); package.Write(i.m_crafterID);
            package.Write(i.m_crafterName); package.Write(i.m_worldLevel); package.Write(i.m_customData.Count);
            foreach (var pair in i.m_customData) { package.Write(pair.Key); package.Write(pair.Value); }
        }
    }

    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        for (int n = package.ReadInt(); n > 0; n--)
        {
            var prefab = ZNetScene.instance.GetPrefab(package.ReadString());
            var i = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            i.m_dropPrefab = prefab; i.m_stack = package.ReadInt(); i.m_durability = package.ReadSingle();
            i.m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt()); i.m_equipped = package.ReadBool();
            i.m_quality = package.ReadInt(); i.m_variant = package.ReadInt(); i.m_crafterID = package.ReadLong();
            i.m_crafterName = package.ReadString(); i.m_worldLevel = package.ReadInt();
            for (int c = package.ReadInt(); c > 0; c--) i.m_customData[package.ReadString()] = package.ReadString();
            m_inventory.Add(i);
        }
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;
    bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // In the game a container loads its items from its ZDO and saves them back on each change.
        // Here the inventory starts empty and lives only in memory.
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    /// <summary>The local player leaves the chest.</summary>
    public void Close() => m_inUse = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user is not Player player) return false;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "OpenRespons", !m_inUse);
    }

    void RPC_OpenRespons(long uid, bool granted)
    {
        // Where the game opens its inventory window on a grant, this stub only marks the chest in
        // use and shows a message.
        if (granted) m_inUse = true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, granted ? m_name + " opened." : m_name + " is in use.");
    }
}

public class Humanoid : MonoBehaviour
{
    /// <summary>What the player looks at, set by the host.</summary>
    public GameObject m_hovering;
    public GameObject GetHoverObject() => m_hovering;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public long GetPlayerID() => GetComponent<ZNetView>().GetZDO().GetLong("playerID", 0);
    public ZDOID GetZDOID() => GetComponent<ZNetView>().GetZDO().m_uid;
    /// <summary>
    /// Always false in this stub; in the game a player can die.
    /// </summary>
    public bool IsDead() => false;
    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => MessageHud.instance?.ShowMessage(type, msg, amount, icon);
}
