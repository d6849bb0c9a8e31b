/*
 * Runs paid board rerolls as a small state machine whose receipts are kept in a JSON journal on
 * disk. Begin checks the player's funds, records a new receipt and asks the board owner for a
 * transaction. OnReply moves the receipt forward from the owner's answers: Charge removes the
 * items, a commit finishes the receipt, and a cancellation starts Refund. The journal is saved
 * before and after every inventory change, so a crash leaves a visible in-between state. Retry
 * runs periodically to resend queries or resume refunds, but it never replays an interrupted item
 * move. Announce keeps each receipt and state message to one showing per session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using WantedExtensions.Core;

namespace WantedExtensions
{
    // Paid reroll transactions. The player's receipt journal is the durable record for payment and refund.
    internal static class Payments
    {
        /// <summary>
        /// The journal sits in the BepInEx config folder and is named after the plugin Guid, so
        /// each install keeps one file for every world and character.
        /// </summary>
        private static readonly string FileName = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".receipts.json");
        private static List<Receipt> receipts = new List<Receipt>();
        /// <summary>
        /// Holds "id:state" keys for messages already shown, so a receipt stuck in one state is
        /// reported once per session rather than on every retry.
        /// </summary>
        private static readonly HashSet<string> announced = new HashSet<string>();

        /// <summary>
        /// Called when a new network session starts, so stuck receipts are announced again in the
        /// new session.
        /// </summary>
        internal static void ResetSession()
        {
            announced.Clear();
        }

        /// <summary>
        /// A missing file keeps the current list. An unparsable file throws instead of starting
        /// empty, because the next Save would otherwise overwrite the only record of payments.
        /// </summary>
        internal static void Load()
        {
            if (File.Exists(FileName))
                receipts = Json.Read<List<Receipt>>(File.ReadAllText(FileName))
                    ?? throw new IOException("Invalid receipts journal; preserve it for recovery.");
        }

        /// <summary>
        /// Writes a temporary file first and then swaps it in with a .bak copy, so a failed write
        /// leaves the previous journal whole. The first save has nothing to replace, so it moves
        /// the file instead.
        /// </summary>
        private static void Save()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var temporary = FileName + ".tmp";
            File.WriteAllText(temporary, Json.Write(receipts, true));
            if (File.Exists(FileName)) File.Replace(temporary, FileName, FileName + ".bak");
            else File.Move(temporary, FileName);
        }

        /// <summary>
        /// Receipts from other worlds or characters stay in the journal but are ignored. With no
        /// local player or network, nothing matches.
        /// </summary>
        private static bool ThisPlayer(Receipt r)
        {
            return Player.m_localPlayer != null && ZNet.instance != null
                && r.World == ZNet.instance.GetWorldUID()
                && r.Character == Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every state except the three terminal ones counts as open, including any unknown string.
        /// </summary>
        private static bool Outstanding(Receipt r)
        {
            return r.State != "committed" && r.State != "refunded" && r.State != "rejected";
        }

        /// <summary>
        /// A board is identified by the pair of its ZDOID user and id. Any open receipt from this
        /// player for that board counts.
        /// </summary>
        internal static bool PendingFor(ZDOID board)
        {
            return receipts.Any(r => ThisPlayer(r) && r.BoardUser == board.UserID && r.BoardObject == board.ID && Outstanding(r));
        }

        /// <summary>
        /// Cost items are matched on the drop prefab name, not the display label. Items without a
        /// drop prefab give "" and so never match a cost.
        /// </summary>
        internal static string Prefab(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab == null) return "";
            return item.m_dropPrefab.name;
        }

        /// <summary>
        /// Carries the local player's object id so the owner can address its reply. Needs a live
        /// local player.
        /// </summary>
        internal static Wire Message(Receipt r, string action)
        {
            var player = Player.m_localPlayer.GetZDOID();
            return new Wire
            {
                Action = action,
                Id = r.Id,
                Character = r.Character,
                World = r.World,
                PlayerUser = player.UserID,
                PlayerObject = player.ID
            };
        }

        /// <summary>
        /// Checks only; nothing is removed here. For example, CostAmount 100 with unequipped stacks
        /// of 60 and 50 gives held 110, which passes. The receipt is saved before the request is
        /// sent, so the owner never acts on a request that has no journal record.
        /// </summary>
        internal static void Begin(BoardAgent board, RerollSettings settings)
        {
            if (!board.CanPurchase(out string reason)) { Plugin.Tell(reason + " No payment taken."); return; }
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            int held = player.GetInventory().GetAllItems()
                .Where(i => Prefab(i) == settings.CostItem && !i.m_equipped).Sum(i => i.m_stack);
            if (held < settings.CostAmount)
            {
                Plugin.Tell(string.Format("Need {0} {1} in your inventory (equipped items excluded).", settings.CostAmount, settings.CostItem));
                return;
            }
            var r = new Receipt
            {
                Id = Guid.NewGuid().ToString("N"),
                World = ZNet.instance.GetWorldUID(),
                Character = player.GetPlayerID().ToString(CultureInfo.InvariantCulture),
                BoardUser = board.Id.UserID,
                BoardObject = board.Id.ID,
                CostItem = settings.CostItem,
                CostAmount = settings.CostAmount
            };
            receipts.Add(r);
            try
            {
                Save();
                board.SendToOwner(Message(r, "request"));
                Plugin.Tell("Reroll requested. Please wait.");
            }
            catch (Exception e)
            {
                // This state is only changed in memory. Nothing has been charged at this point.
                r.State = "rejected";
                Plugin.Error(e);
                Plugin.Tell("Could not start reroll; no payment taken.");
            }
        }

        /// <summary>
        /// A reply must match the receipt id, this player and this board. Replies for closed
        /// receipts are dropped, so duplicate or late messages have no effect.
        /// </summary>
        internal static void OnReply(BoardAgent board, Wire wire)
        {
            var receipt = receipts.FirstOrDefault(r => r.Id == wire.Id && ThisPlayer(r)
                && r.BoardUser == board.Id.UserID && r.BoardObject == board.Id.ID);
            if (receipt == null || !Outstanding(receipt)) return;
            if (wire.Action == "rejected" && receipt.State == "requested")
            {
                receipt.State = "rejected"; Save(); Plugin.Tell(wire.Message); return;
            }
            // A missing transaction means the owner has no record of it. That is harmless before
            // payment, but after payment it is kept for review.
            var transaction = wire.Transaction;
            if (transaction == null)
            {
                if (receipt.State == "requested")
                {
                    receipt.State = "rejected"; Save();
                    Plugin.Tell("Reroll request was not recorded. No payment taken; try again.");
                }
                else Announce(receipt, "Reroll outcome unavailable. Receipt retained; do not retry payment or refund until an admin checks it.");
                return;
            }
            // Any mismatch with the recorded cost or identity drops the reply without changing
            // state.
            if (transaction.Id != receipt.Id || transaction.PlayerId != receipt.Character
                || transaction.CostItem != receipt.CostItem || transaction.CostAmount != receipt.CostAmount) return;
            // "prepared" triggers the first charge. If the receipt is already charged, the "paid"
            // confirmation is sent again, covering a lost message.
            if (transaction.State == "prepared")
            {
                if (receipt.State == "requested") Charge(board, receipt);
                else if (receipt.State == "charged") board.SendToOwner(Message(receipt, "paid"));
            }
            else if (transaction.State == "committed")
            {
                // A commit is only accepted after a completed charge. Any other state is flagged
                // for review.
                if (receipt.State != "charged") { Announce(receipt, "Reroll outcome needs manual review; receipt retained."); return; }
                receipt.State = "committed"; Save();
                Plugin.Tell(string.Format("Board rerolled: {0} → {1} notices. Paid {2} {3}.",
                    transaction.BeforeCount, transaction.AfterCount, transaction.CostAmount, transaction.CostItem));
            }
            else if (transaction.State == "cancelled")
            {
                // "requested" means nothing was taken. "charged" or "refunding" is refunded. A
                // charge or refund interrupted mid-write is not refunded automatically.
                if (receipt.State == "requested") { receipt.State = "rejected"; Save(); Plugin.Tell(transaction.Reason); }
                else if (receipt.State == "charged" || receipt.State == "refunding") { receipt.State = "refunding"; Save(); Refund(receipt); }
                else Announce(receipt, "Payment was interrupted during inventory mutation. Receipt retained for manual reconciliation; no automatic refund.");
            }
        }

        /// <summary>
        /// Checks the board and inventory again, because both can change between request and
        /// prepare. A "declined" reply lets the owner release the transaction. Removals are planned
        /// in inventory order. For example, taking 100 from stacks of 60 and 50 removes 60, then
        /// 40, and the next stack gives 0 and stops the loop. Each part is captured for refund
        /// before the "charging" state is saved and any item moves.
        /// </summary>
        private static void Charge(BoardAgent board, Receipt receipt)
        {
            if (!board.CanPurchase(out string reason)) { board.SendToOwner(Message(receipt, "declined")); Plugin.Tell(reason + " No payment taken."); return; }
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { board.SendToOwner(Message(receipt, "declined")); return; }
            var stacks = player.GetInventory().GetAllItems().Where(i => Prefab(i) == receipt.CostItem && !i.m_equipped).ToList();
            if (stacks.Sum(i => i.m_stack) < receipt.CostAmount) { board.SendToOwner(Message(receipt, "declined")); return; }
            int remaining = receipt.CostAmount;
            var removals = new List<(ItemDrop.ItemData Item, int Amount)>();
            foreach (var item in stacks)
            {
                int amount = Math.Min(remaining, item.m_stack);
                if (amount == 0) break;
                removals.Add((item, amount));
                receipt.Items.Add(RefundItem.Capture(item, amount));
                remaining -= amount;
            }
            receipt.State = "charging";
            Save();
            try
            {
                foreach (var removal in removals)
                    if (!InventoryApi.Remove(player.GetInventory(), removal.Item, removal.Amount))
                        throw new InvalidOperationException("Inventory changed during payment.");
                // "charged" is saved before "paid" is sent, so a committed transaction always
                // finds a charged receipt here.
                receipt.State = "charged"; Save();
                board.SendToOwner(Message(receipt, "paid"));
            }
            catch (Exception e)
            {
                Plugin.Error(e);
                // An interrupted removal may not be invertible. Never guess or duplicate items on replay;
                // retain the receipt journal for manual reconciliation.
                Announce(receipt, "Payment needs manual review. No further charge will be attempted; keep your receipts journal.");
            }
        }

        /// <summary>
        /// Returns each captured item in chunks no larger than its maximum stack size, with a
        /// minimum of 1. For example, 250 coins with a stack size of 100 come back as 100, 100 and
        /// 50. Before each add, the state becomes "refund-writing" and is saved. Afterwards the
        /// remaining amount drops and "refunding" is saved. A full inventory stops the refund while
        /// it is "refunding", and Retry resumes it without repeating returned chunks.
        /// </summary>
        private static void Refund(Receipt receipt)
        {
            if (InventoryApi.Problem != null) { Announce(receipt, InventoryApi.Problem + " Refund receipt retained."); return; }
            var inventory = Player.m_localPlayer.GetInventory();
            foreach (var saved in receipt.Items)
            {
                while (saved.Amount > 0)
                {
                    var item = saved.Restore(saved.Amount);
                    int amount = Math.Min(saved.Amount, Math.Max(1, item.m_shared.m_maxStackSize));
                    item.m_stack = amount;
                    if (!InventoryApi.CanAdd(inventory, item, amount))
                    {
                        Announce(receipt, "Reroll cancelled. Make room in your inventory for the pending refund; it will retry automatically.");
                        return;
                    }
                    receipt.State = "refund-writing";
                    Save();
                    if (!InventoryApi.Add(inventory, item))
                    {
                        Announce(receipt, "Refund insertion needs manual review; receipt retained.");
                        return;
                    }
                    saved.Amount -= amount;
                    receipt.State = "refunding";
                    Save();
                }
            }
            receipt.State = "refunded";
            Save();
            Plugin.Tell("Reroll cancelled. Your payment was returned.");
        }

        /// <summary>
        /// The state is part of the key, so moving to a new state allows a fresh message for the
        /// same receipt.
        /// </summary>
        private static void Announce(Receipt r, string text)
        {
            if (announced.Add(r.Id + ":" + r.State)) Plugin.Tell(text + " Transaction: " + r.Id);
        }

        /// <summary>
        /// Works on a snapshot of this player's open receipts. A board must be loaded and available
        /// before a refund is resumed or the owner is contacted. "charged" resends "paid"; other
        /// states send "query" for the owner's current answer.
        /// </summary>
        internal static void Retry()
        {
            if (InventoryApi.Problem != null) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || ZNet.instance == null) return;
            foreach (var r in receipts.Where(ThisPlayer).Where(Outstanding).ToArray())
            {
                // Item movement journals are not replay safe. Preserve them for manual recovery rather than guessing.
                if (r.State == "charging" || r.State == "refund-writing")
                    Announce(r, "Interrupted inventory operation; automatic replay disabled. Ask an admin to reconcile the receipt and inventory.");
                else if (r.State == "refunding") { var board = Plugin.Boards.FirstOrDefault(b => b != null && b.IsAvailable
                    && b.Id.UserID == r.BoardUser && b.Id.ID == r.BoardObject); if (board != null) Refund(r); }
                else { var board = Plugin.Boards.FirstOrDefault(b => b != null && b.IsAvailable
                    && b.Id.UserID == r.BoardUser && b.Id.ID == r.BoardObject);
                    if (board != null) board.SendToOwner(Message(r, r.State == "charged" ? "paid" : "query")); }
            }
        }
    }
}
