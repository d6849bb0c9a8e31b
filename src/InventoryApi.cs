/*
 * Binds four inventory and item methods at runtime through OptionalMethod, and records in Problem
 * whether binding worked. Problem stays non-null until Check succeeds. While it is non-null, a
 * field can still be null, so the wrappers would throw through the null-forgiving dereference.
 * Callers therefore need Problem to be null first.
 */
using System;
using WantedExtensions.Core;
using static ItemDrop;

namespace WantedExtensions;

internal static class InventoryApi
{
    internal static string? Problem { get; private set; } = "Payment API has not been checked.";
    private static OptionalMethod? remove;
    private static OptionalMethod? add;
    private static OptionalMethod? canAdd;
    private static OptionalMethod? clone;

    internal static void Check()
    {
        try
        {
            Type inventory = typeof(Inventory);
            Type item = typeof(ItemData);
            remove = OptionalMethod.Bind(inventory, "RemoveItem", typeof(bool), item, typeof(int));
            add = OptionalMethod.Bind(inventory, "AddItem", typeof(bool), item);
            canAdd = OptionalMethod.Bind(inventory, "CanAddItem", typeof(bool), item, typeof(int));
            clone = OptionalMethod.Bind(item, "Clone", item);
            Problem = null;
        }
        catch (Exception e) { Problem = "Payment/refund API is unsupported: " + e.Message; }
    }

    internal static bool Remove(Inventory inv, ItemData item, int count)
        => (bool)remove!.Invoke(inv, item, count);

    internal static bool Add(Inventory inv, ItemData item)
        => (bool)add!.Invoke(inv, item);

    internal static bool CanAdd(Inventory inv, ItemData item, int count)
        => (bool)canAdd!.Invoke(inv, item, count);

    internal static ItemData Clone(ItemData item)
        => (ItemData)clone!.Invoke(item);
}
