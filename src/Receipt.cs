/*
 * Holds plain records, with public fields for serialization, that describe one reroll payment and
 * the items taken for it. RefundItem.Capture copies an item's state when it is taken. Restore
 * rebuilds an equal item from its prefab, so the payment can be returned as a refund.
 */
using System.Collections.Generic;
using static ItemDrop;

namespace WantedExtensions;

internal sealed class Receipt
{
    /// <summary>
    /// A new receipt starts in the "requested" state.
    /// </summary>
    public string Id = "", Character = "", CostItem = "", State = "requested";
    public long World, BoardUser;
    public uint BoardObject;
    public int CostAmount;
    public List<RefundItem> Items = new();
}

internal sealed class RefundItem
{
    public string Prefab = "", CrafterName = "";
    public int Amount, Quality, Variant, WorldLevel;
    public float Durability;
    public long CrafterId;
    public Dictionary<string, string> Custom = new();

    /// <summary>
    /// The custom data dictionary is copied, so later changes to the live item do not alter the
    /// record.
    /// </summary>
    internal static RefundItem Capture(ItemData item, int amount) => new()
    {
        Prefab = Payments.Prefab(item), Amount = amount, Quality = item.m_quality, Variant = item.m_variant,
        WorldLevel = item.m_worldLevel, Durability = item.m_durability,
        CrafterId = item.m_crafterID, CrafterName = item.m_crafterName,
        Custom = new Dictionary<string, string>(item.m_customData)
    };

    /// <summary>
    /// Throws when the prefab is missing or has no ItemDrop. Otherwise it clones the prefab's
    /// template item through InventoryApi.Clone, which needs a successful Check, and then
    /// overwrites the saved fields. The stack size comes from the amount argument rather than
    /// Amount, so part of a stack can be restored.
    /// </summary>
    internal ItemData Restore(int amount)
    {
        if (ZNetScene.instance.GetPrefab(Prefab) is not { } prefab ||
            prefab.GetComponent<ItemDrop>() is not { } drop)
            throw new System.InvalidOperationException("Refund item unavailable: " + Prefab);
        ItemData item = InventoryApi.Clone(drop.m_itemData);
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_quality = Quality;
        item.m_variant = Variant;
        item.m_worldLevel = WorldLevel;
        item.m_durability = Durability;
        item.m_crafterID = CrafterId;
        item.m_crafterName = CrafterName;
        item.m_customData = new Dictionary<string, string>(Custom);
        return item;
    }
}
