/*
 * Wraps the board mod's hand-in processing with a Harmony prefix, finalizer and transpiler. The
 * prefix saves a byte checkpoint of the chest inventory and two board strings. The transpiler
 * routes the single reward AddItem call through AddReward, which turns any delivery failure into a
 * RewardDeliveryException. The finalizer reacts only to that exception: it reloads the checkpoint,
 * verifies it byte for byte and restores the strings, or, if that fails, disables hand-ins and
 * writes a recovery file. The ready flag gates the prefix, and a per-thread set of inventories
 * allows one hand-in per chest at a time.
 */
#pragma warning disable 0626, 0649, 1591, 8618, 8625
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using WantedExtensions.Core;

namespace WantedExtensions
{
    // Checkpoints a board's chest and payment strings before a hand-in and restores them
    // when the reward cannot be delivered in full.
    static class RewardDelivery
    {
        /// <summary>
        /// Board data keys saved with the checkpoint and written back on rollback.
        /// </summary>
        const string PaidKey = "Wanted.paid";
        const string PouchKey = "Wanted.pouch";
        /// <summary>
        /// Set only when every patch and reflection lookup succeeded; cleared again after a
        /// checkpoint or rollback failure, which pauses all later hand-ins.
        /// </summary>
        static bool ready;
        static OptionalMethod add;
        static OptionalMethod save;
        static OptionalMethod load;
        static OptionalMethod bytes;
        static ConstructorInfo emptyPackage;
        static ConstructorInfo readPackage;
        static MethodInfo originalAdd;
        /// <summary>
        /// Inventories with a hand-in in progress on this thread; Before adds them and
        /// FinalizeHandIn removes them.
        /// </summary>
        [ThreadStatic] static HashSet<Inventory> active;

        internal static void Apply(Harmony harmony, Action<string> info)
        {
            MethodInfo handIn = null;
            bool patched = false;
            ready = false;
            try
            {
                handIn = AccessTools.Method(Compatibility.BoardType.Assembly.GetType("Wanted.HandIn", true),
                    "Process", new[] { typeof(Container) }) ?? throw new MissingMethodException("Wanted.HandIn.Process(Container)");
                // The prefix and finalizer go in first, so if anything later fails the prefix is
                // already there to refuse hand-ins while ready is false.
                harmony.Patch(handIn, prefix: new HarmonyMethod(typeof(RewardDelivery), "Before"),
                    finalizer: new HarmonyMethod(typeof(RewardDelivery), "FinalizeHandIn"));
                patched = true;
                // The exact AddItem(GameObject, int) overload the transpiler searches for; it must
                // return bool so that AddReward can stand in for it.
                originalAdd = typeof(Inventory).GetMethod("AddItem", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(GameObject), typeof(int) }, null) ??
                    throw new MissingMethodException("Inventory.AddItem(GameObject, Int32)");
                if (originalAdd.ReturnType != typeof(bool)) throw new MissingMethodException("Boolean Inventory.AddItem(GameObject, Int32)");
                add = OptionalMethod.Bind(typeof(Inventory), "AddItem", typeof(bool), typeof(GameObject), typeof(int));
                save = OptionalMethod.Bind(typeof(Inventory), "Save", typeof(void), typeof(ZPackage));
                load = OptionalMethod.Bind(typeof(Inventory), "Load", typeof(void), typeof(ZPackage));
                bytes = OptionalMethod.Bind(typeof(ZPackage), "GetArray", typeof(byte[]));
                emptyPackage = typeof(ZPackage).GetConstructor(Type.EmptyTypes) ?? throw new MissingMethodException("ZPackage()");
                readPackage = typeof(ZPackage).GetConstructor(new[] { typeof(byte[]) }) ??
                    throw new MissingMethodException("ZPackage(Byte[])");
                // The transpiler throws unless it finds exactly one matching call, which makes
                // this Patch fail into the catch below.
                harmony.Patch(handIn, transpiler: new HarmonyMethod(typeof(RewardDelivery), "SplitRewardCall"));
                ready = true;
                info("Wanted reward stack protection enabled: full multi-stack amounts, verified insertion and rollback on payout failure.");
            }
            catch (Exception error)
            {
                ready = false;
                if (patched && handIn != null)
                {
                    // Removes only the transpiler; the prefix and finalizer stay, so Before keeps
                    // skipping the hand-in.
                    try { harmony.Unpatch(handIn, AccessTools.Method(typeof(RewardDelivery), "SplitRewardCall")); }
                    catch (Exception restoreFailure) { Plugin.Error(restoreFailure); }
                }
                Plugin.Warn((patched ? "Wanted reward hand-ins paused; notices and materials will not be consumed. "
                    : "Wanted reward protection could not be installed; do not claim rewards until resolved. ") + error);
            }
        }

        static IEnumerable<CodeInstruction> SplitRewardCall(IEnumerable<CodeInstruction> instructions)
        {
            var sequence = instructions.ToList();
            var calls = sequence.Where(i => (i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) &&
                i.operand is MethodInfo call && call == originalAdd).ToArray();
            // Zero or several matches mean the method does not have the expected shape, so nothing
            // is rewritten.
            if (calls.Length != 1) throw new NotSupportedException("Expected exactly one Wanted reward AddItem call; found " + calls.Length);
            // The inventory already on the stack becomes AddReward's first argument.
            calls[0].opcode = OpCodes.Call;
            // AddReward is static, takes the instance plus the original two arguments and returns
            // bool, so the stack stays balanced; Call replaces Callvirt because no instance
            // dispatch remains.
            calls[0].operand = AccessTools.Method(typeof(RewardDelivery), "AddReward");
            return sequence;
        }

        /// <summary>
        /// Returning false makes Harmony skip Process; __state is null on every such path, which
        /// the finalizer treats as nothing to undo.
        /// </summary>
        static bool Before(Container __0, out Checkpoint __state)
        {
            __state = null;
            if (!ready) { Plugin.Tell("Wanted reward hand-in is paused for safety. Your notice and items are kept; check the BepInEx log."); return false; }
            if (Player.m_localPlayer == null) return false;
            ZDO data = __0.GetComponent<ZNetView>()?.GetZDO();
            Inventory inventory = __0.GetInventory();
            if (data == null || inventory == null) return false;
            HashSet<Inventory> handlers = active ?? (active = new HashSet<Inventory>());
            // A second hand-in on the same inventory while one is running on this thread is
            // skipped.
            if (!handlers.Add(inventory)) return false;
            try
            {
                // If the capture fails, the inventory is removed from the set and every later
                // hand-in is paused, since no rollback point would exist.
                byte[] items = Capture(inventory);
                __state = new Checkpoint { Inventory = inventory, Data = data, Items = items,
                    Paid = data.GetString(PaidKey, "") ?? "",
                    Pouch = data.GetString(PouchKey, "") ?? "" };
                return true;
            }
            catch (Exception error)
            { handlers.Remove(inventory); ready = false; Plugin.Error(error); Plugin.Tell("Could not checkpoint Wanted's chest. Hand-in paused; no notice or materials consumed."); return false; }
        }

        /// <summary>
        /// Serialises the inventory through its own Save into a fresh package; an empty result is
        /// treated as a failed checkpoint.
        /// </summary>
        static byte[] Capture(Inventory inventory)
        {
            object package = emptyPackage.Invoke(Array.Empty<object>());
            save.Invoke(inventory, package);
            byte[] value = (byte[])bytes.Invoke(package);
            if (value.Length == 0) throw new InvalidOperationException("Empty inventory checkpoint.");
            return value;
        }

        /// <summary>
        /// Replaces the original AddItem call. It either returns true or throws
        /// RewardDeliveryException, wrapping any other error so the finalizer recognises it.
        /// </summary>
        static bool AddReward(Inventory inventory, GameObject prefab, int amount)
        {
            try
            {
                var item = prefab?.GetComponent<ItemDrop>();
                if (item == null) throw new InvalidOperationException("Reward prefab has no item data.");
                // Passes the amount, the prefab's maximum stack size, a counter that sums the
                // stacks whose drop prefab has the same name, and a callback that adds one chunk
                // through the bound AddItem.
                RewardStacks.Deliver(amount, item.m_itemData.m_shared.m_maxStackSize,
                    () => inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab.name).Sum(i => (long)i.m_stack),
                    chunk => (bool)add.Invoke(inventory, new object[] { prefab, chunk }));
                return true;
            }
            catch (RewardDeliveryException) { throw; }
            catch (Exception error) { throw new RewardDeliveryException("Could not deliver the complete Wanted reward.", error); }
        }

        /// <summary>
        /// Harmony finalizer: the returned exception replaces the one from Process, and null
        /// swallows it. Only delivery failures are handled; a null exception or any other error
        /// passes through unchanged.
        /// </summary>
        static Exception FinalizeHandIn(Exception __exception, Checkpoint __state)
        {
            if (__state == null) return __exception;
            // The finally block releases the inventory on every path once a checkpoint exists,
            // including the early pass-through return.
            try
            {
                if (!(__exception is RewardDeliveryException)) return __exception;
                try
                {
                    load.Invoke(__state.Inventory, new[] { readPackage.Invoke(new object[] { __state.Items }) });
                    // The reloaded inventory is saved again and must equal the checkpoint byte for
                    // byte before the board strings are restored.
                    if (!Capture(__state.Inventory).SequenceEqual(__state.Items))
                        throw new InvalidOperationException("Restored inventory does not match its reward checkpoint.");
                    __state.Data.Set(PaidKey, __state.Paid);
                    __state.Data.Set(PouchKey, __state.Pouch);
                    Plugin.Warn("Incomplete Wanted reward payout rolled back: " + __exception);
                    Plugin.Tell("Wanted reward could not be fully added. Chest, notices and requirements restored; check the log before retrying.");
                }
                catch (Exception rollbackFailure)
                {
                    ready = false;
                    Plugin.Error(rollbackFailure);
                    PreserveRecovery(__state, rollbackFailure);
                    Plugin.Tell("Wanted reward recovery needs an admin. Do not retry; keep the recovery file and check the log.");
                }
                // Both the rolled-back case and the failed-rollback case end without rethrowing,
                // after the player has been told.
                return null;
            }
            finally { active?.Remove(__state.Inventory); }
        }

        /// <summary>
        /// Writes the checkpoint to a new file in the BepInEx config folder, with a random GUID in
        /// N format giving each failure its own file name. A write failure is only logged.
        /// </summary>
        static void PreserveRecovery(Checkpoint state, Exception error)
        {
            try
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                string path = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".reward-recovery." + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(path, Json.Write(new Recovery
                {
                    World = ZNet.instance?.GetWorldUID() ?? 0,
                    BoardUser = state.Data.m_uid.UserID,
                    BoardObject = state.Data.m_uid.ID,
                    Inventory = state.Items,
                    Paid = state.Paid,
                    Pouch = state.Pouch,
                    Error = error.ToString()
                }, true));
                Plugin.Warn("Saved Wanted reward recovery checkpoint: " + path);
            }
            catch (Exception e) { Plugin.Error(e); }
        }

        /// <summary>
        /// Carried from the prefix to the finalizer through Harmony's __state.
        /// </summary>
        internal sealed class Checkpoint
        {
            public Inventory Inventory;
            public ZDO Data;
            public byte[] Items = Array.Empty<byte>();
            public string Paid = "";
            public string Pouch = "";
        }

        /// <summary>
        /// Record serialised into the recovery file; World is 0 when no network instance exists.
        /// </summary>
        sealed class Recovery
        {
            public long World;
            public long BoardUser;
            public uint BoardObject;
            public byte[] Inventory = Array.Empty<byte>();
            public string Paid = "";
            public string Pouch = "";
            public string Error = "";
        }
    }
}
