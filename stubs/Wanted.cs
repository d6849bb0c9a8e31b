// Stand-in for the Wanted mod (nick.valheim.wanted 1.0.2) that the plug-in extends: its plug-in
// class, the board prefab, the notice board, the board's face and notices, contracts and hand-ins.
// Notices live in the board's "Wanted.notices" string: ten ';'-separated slots.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Wanted
{
    [BepInPlugin("nick.valheim.wanted", "Wanted", "1.0.2")]
    public sealed class WantedPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> MaxNotices;
        void Awake() => MaxNotices = Config.Bind("Board", "MaxNotices", 6, "Most notices a board holds.");
    }

    /// <summary>A notice: bring Amount of Item to the board's chest, get RewardAmount of Reward.</summary>
    public sealed class Contract
    {
        public string Item = "", Reward = "";
        public int Amount, RewardAmount;

        public string Write() => Item + "*" + Amount + ">" + Reward + "*" + RewardAmount;

        public static Contract Read(string text)
        {
            var parts = (text ?? "").Split('>', '*');
            if (parts.Length != 4 || !int.TryParse(parts[1], out int amount) || !int.TryParse(parts[3], out int reward) || amount < 1 || reward < 1) return null;
            return new Contract { Item = parts[0], Amount = amount, Reward = parts[2], RewardAmount = reward };
        }

        public override string ToString() => "bring " + Amount + " " + Item + " for " + RewardAmount + " " + Reward;
    }

    public static class Contracts
    {
        static readonly string[] Materials = { "Wood", "Stone", "Resin" };
        public static Contract Make(System.Random random)
            => new Contract { Item = Materials[random.Next(Materials.Length)], Amount = random.Next(5, 31), Reward = "Coins", RewardAmount = random.Next(60, 201) };
    }

    public static class Board
    {
        public const string PrefabName = "nick_wanted_board";
        public static GameObject Prefab;

        /// <summary>Makes the board prefab and adds it to the scene's prefabs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register()
        {
            var board = new GameObject(PrefabName);
            board.SetActive(false);
            board.AddComponent<ZNetView>();
            var chest = board.AddComponent<Container>();
            chest.m_name = "Wanted chest"; chest.m_width = 5; chest.m_height = 2;
            board.AddComponent<NoticeBoard>();
            var face = new GameObject("Face");
            face.SetActive(false);
            face.transform.parent = board.transform;
            face.AddComponent<BoardFace>();
            var paper = new GameObject("Paper");
            paper.SetActive(false);
            paper.transform.parent = board.transform;
            paper.AddComponent<NoticePaper>();
            Prefab = board;
            ZNetScene.instance.m_namedPrefabs[PrefabName] = board;
        }
    }

    public sealed class NoticeBoard : MonoBehaviour
    {
        public const string NoticeKey = "Wanted.notices";
        ZNetView m_nview;
        string[] m_shown = new string[10];

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_nview.Register<int>("Wanted_Take", RPC_Take);
            m_nview.Register<int, string>("Wanted_Taken", RPC_Taken);
            // A new board is filled with some notices, the same for the same object.
            if (m_nview.IsOwner() && m_nview.GetZDO().GetString(NoticeKey, "").Length == 0)
            {
                var random = new System.Random((int)m_nview.GetZDO().m_uid.ID);
                var slots = new string[10];
                for (int i = 0; i < Math.Min(4, WantedPlugin.MaxNotices.Value); i++) slots[i] = Contracts.Make(random).Write();
                m_nview.GetZDO().Set(NoticeKey, string.Join(";", slots));
            }
            Show(true);
        }

        string[] Slots() => (m_nview.GetZDO().GetString(NoticeKey, "") + ";;;;;;;;;").Split(';').Take(10).ToArray();

        /// <summary>Redraws the notices from the board's data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(bool visible) => m_shown = visible ? Slots() : new string[10];

        /// <summary>The notices as drawn.</summary>
        public string[] Shown => m_shown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RequestTake(int slot) => m_nview.InvokeRPC("Wanted_Take", slot);

        /// <summary>On the owner: takes the notice in the slot and answers Wanted_Taken(slot, notice).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Take(long sender, int slot)
        {
            if (!m_nview.IsOwner() || slot < 0 || slot > 9) return;
            var slots = Slots();
            string notice = slots[slot];
            slots[slot] = "";
            m_nview.GetZDO().Set(NoticeKey, string.Join(";", slots));
            Show(true);
            m_nview.InvokeRPC(sender, "Wanted_Taken", slot, notice);
        }

        void RPC_Taken(long sender, int slot, string notice)
            => Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Contract.Read(notice) is { } c ? "Took notice " + slot + ": " + c : "No notice in slot " + slot + ".");

        /// <summary>Posts a notice into an empty slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Post(int slot, string notice)
        {
            var slots = Slots();
            if (slot < 0 || slot > 9 || slots[slot].Length > 0) return;
            slots[slot] = notice;
            m_nview.GetZDO().Set(NoticeKey, string.Join(";", slots));
            Show(true);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Posted a notice in slot " + slot + ".");
        }
    }

    public sealed class BoardFace : MonoBehaviour, Hoverable
    {
        /// <summary>Use opens the board's chest.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
            => !alt && GetComponentInParent<Container>().Interact(user, hold, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText() => "Wanted board\n[Use] Open the chest";
    }

    public sealed class NoticePaper : MonoBehaviour, Hoverable
    {
        public string GetHoverText() => "Wanted notice";
    }

    public static class HandIn
    {
        const string PaidKey = "Wanted.paid", PouchKey = "Wanted.pouch";

        /// <summary>
        /// Pays the first fulfilled, unpaid notice: its materials leave the board's chest and its
        /// reward goes in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Process(Container box)
        {
            var data = box.GetComponent<ZNetView>().GetZDO();
            var inventory = box.GetInventory();
            var slots = data.GetString(NoticeBoard.NoticeKey, "").Split(';');
            string paid = data.GetString(PaidKey, "");
            for (int slot = 0; slot < slots.Length; slot++)
            {
                var contract = Contract.Read(slots[slot]);
                if (contract == null || paid.Split(',').Contains(slot.ToString())) continue;
                var stacks = inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == contract.Item).ToList();
                if (stacks.Sum(i => i.m_stack) < contract.Amount) continue;
                int left = contract.Amount;
                foreach (var stack in stacks)
                {
                    int taken = Math.Min(left, stack.m_stack);
                    inventory.RemoveItem(stack, taken);
                    if ((left -= taken) == 0) break;
                }
                data.Set(PaidKey, paid + slot + ",");
                data.Set(PouchKey, data.GetString(PouchKey, "") + contract.Item + "*" + contract.Amount + ";");
                bool added = inventory.AddItem(ZNetScene.instance.GetPrefab(contract.Reward), contract.RewardAmount);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, added ? "Notice " + slot + " paid: " + contract.RewardAmount + " " + contract.Reward + "." : "The chest is full.");
                return;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "No notice is fulfilled.");
        }
    }
}
