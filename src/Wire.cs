/*
 * Runs a paid reroll of a notice board as a transaction stored in the board's ZDO and driven by
 * one string RPC. A client's Request checks the board locally and hands off to Payments. The board
 * owner gets "request", verifies the sender's player object, generates the new notices ahead of
 * time, stores a "reserving" transaction and asks DailyLimits for a daily reservation. QuotaReply
 * then turns it into an offer ("prepared") or cancels it. Finish applies the client's paid or
 * declined answer, and Publish writes the new notices only while the board still matches its
 * snapshot. Compatibility reaches the Wanted plugin by reflection, and Check must succeed before
 * its fields are usable.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WantedExtensions.Core;
namespace WantedExtensions
{
    /// <summary>
    /// JSON body of every board RPC in both directions: requests name the sender's player object
    /// and character id so the owner can verify them, and replies carry the Transaction.
    /// </summary>
    internal sealed class Wire
    {
        public string Action = "", Id = "", Character = "", Message = "";
        public long PlayerUser;
        public uint PlayerObject;
        public long World;
        public Transaction Transaction;
    }
    /// <summary>
    /// Serialized under StateKey: Active is the newest transaction, and History keeps up to 64
    /// earlier ones so retries and queries by id still find them.
    /// </summary>
    internal sealed class BoardState
    {
        public Transaction Active;
        public List<Transaction> History = new List<Transaction>();
    }
    public sealed class BoardAgent : MonoBehaviour
    {
        internal const string WidthKey = "WantedExtensions.width", HeightKey = "WantedExtensions.height";
        const string StateKey = "WantedExtensions.transactions.v1", Rpc = Plugin.Guid + ".Board.v1";
        ZNetView view;
        Container box;
        readonly System.Random random = new System.Random();
        /// <summary>
        /// nextTick limits Update to one pass every 0.5 s of unscaled time, and nextQuota spaces
        /// quota resends at least 2 s apart.
        /// </summary>
        float nextTick;
        float nextQuota;
        /// <summary>
        /// Id of the transaction whose pending-confirmation warning was already sent, so the player
        /// is warned once per transaction.
        /// </summary>
        string quotaWarning;
        bool registered;
        /// <summary>
        /// Holds each problem text already logged, so a repeated problem produces only one warning.
        /// </summary>
        readonly HashSet<string> compatibilityProblems = new HashSet<string>();
        void Awake()
        {
            view = GetComponent<ZNetView>();
            box = GetComponent<Container>();
            Plugin.Boards.Add(this);
            Register();
        }
        /// <summary>
        /// Also called on every Update tick, because the view may not be valid yet in Awake; the
        /// flag prevents a second registration, and the first successful one resizes the chest.
        /// </summary>
        void Register()
        {
            if (registered || view == null || !view.IsValid()) return;
            view.Register<string>(Rpc, OnRpc);
            registered = true;
            Resize();
        }
        void OnDestroy()
        {
            Plugin.Boards.Remove(this);
            if (registered && view != null) view.Unregister(Rpc);
        }
        internal bool IsAvailable => view != null && view.IsValid();
        internal ZDOID Id => view.GetZDO().m_uid;
        internal long Owner => view.GetZDO().GetOwner();
        /// <summary>
        /// Succeeds only when a non-empty chest-open reply can be resolved; an exception during
        /// inspection is logged once and counts as failure.
        /// </summary>
        internal bool TryOpenReply(out string reply)
        {
            reply = "";
            if (!IsAvailable) return false;
            try { reply = Compatibility.OpenReply(box, view) ?? ""; }
            catch (Exception e) { ReportCompatibility("Could not inspect chest-open RPC: " + e.Message); }
            return reply.Length > 0;
        }
        /// <summary>
        /// Checks, in order, that the board is ready, that the notice count allows a reroll, that
        /// the inventory API reports no problem, and that the chest-open reply is recognised; the
        /// first problem wins and is logged once.
        /// </summary>
        internal bool CanPurchase(out string problem)
        {
            if (!IsAvailable) { problem = "Board is not ready."; return false; }
            var requestProblem = Rules.RequestProblem(Compatibility.Count(Notices), Compatibility.MaxNotices());
            if (requestProblem != null) { problem = requestProblem; return false; }
            problem = InventoryApi.Problem ?? "";
            if (problem.Length == 0 && !TryOpenReply(out _))
                problem = "Unrecognised chest-open response; check the BepInEx log.";
            if (problem.Length > 0) ReportCompatibility(problem);
            return problem.Length == 0;
        }
        void ReportCompatibility(string problem)
        {
            if (compatibilityProblems.Add(problem)) Plugin.Warn("Wanted reroll compatibility: " + problem);
        }
        internal bool Busy
        {
            // A state that cannot be read counts as busy, so callers refuse to start a new reroll
            // on top of it.
            get { if (view == null || !view.IsValid()) return false; try { return State().Active?.Busy(Plugin.Now) == true; } catch { return true; } }
        }
        /// <summary>
        /// An empty value means no transaction yet; non-empty data that fails to parse throws, and
        /// callers catch it.
        /// </summary>
        BoardState State()
        {
            var raw = view.GetZDO().GetString(StateKey, "");
            return raw.Length == 0 ? new BoardState() : Json.Read<BoardState>(raw) ?? throw new InvalidOperationException("Invalid board transaction state.");
        }
        void Save(BoardState state) => view.GetZDO().Set(StateKey, Json.Write(state, false));
        string Notices => view.GetZDO().GetString(Compatibility.NoticeKey, "");
        /// <summary>
        /// Applies the configured Columns by Rows grid. If Rules.Fits says current items would not
        /// fit, each dimension keeps at least its present size: configured 4x2 in an 8x4 inventory
        /// with an item at (5,1) stays 8x4. Nothing changes while the chest is open. The size goes
        /// into private Inventory fields by reflection, and only the owner publishes it to the ZDO.
        /// </summary>
        internal void Resize()
        {
            if (box == null || view == null || !view.IsValid() || Plugin.Effective == null) return;
            var s = Plugin.Effective;
            var inv = box.GetInventory();
            if (inv == null || box.IsInUse()) return;
            var items = inv.GetAllItems();
            int width = s.Columns, height = s.Rows;
            if (!Rules.Fits(width, height, items.Select(i => (i.m_gridPos.x, i.m_gridPos.y))))
            { width = Math.Max(width, inv.GetWidth()); height = Math.Max(height, inv.GetHeight()); }
            if (inv.GetWidth() != width || inv.GetHeight() != height)
            {
                AccessTools.Field(typeof(Inventory), "m_width").SetValue(inv, width);
                AccessTools.Field(typeof(Inventory), "m_height").SetValue(inv, height);
                box.m_width = width; box.m_height = height;
            }
            if (view.IsOwner()) { view.GetZDO().Set(WidthKey, width); view.GetZDO().Set(HeightKey, height); }
        }
        void Update()
        {
            if (Time.unscaledTime < nextTick) return; nextTick = Time.unscaledTime + .5f;
            try
            {
                Register();
                if (!registered || !view.IsOwner()) return;
                var state = State(); var tx = state.Active; if (tx == null) return;
                // An offer or reservation past Expires is cancelled; the cooldown is cleared only
                // when no offer had been made yet.
                if ((tx.State == "prepared" || tx.State == "reserving") && Plugin.Now >= tx.Expires)
                { if (tx.State == "reserving") tx.CooldownUntil = 0; tx.State = "cancelled"; tx.Reason = "Reroll reservation expired. No reroll applied."; Save(state); }
                // Resends the quota message that matches the state until QuotaReply marks it
                // settled; a cancelled transaction sends "release" to undo any reservation.
                if (tx.NeedsDailyQuota && !tx.QuotaSettled && Time.unscaledTime >= nextQuota)
                {
                    nextQuota = Time.unscaledTime + 2f;
                    if (tx.State == "reserving") DailyLimits.Send(this, tx, "reserve");
                    else if (tx.State == "committing") DailyLimits.Send(this, tx, "commit");
                    else if (tx.State == "cancelled") DailyLimits.Send(this, tx, "release");
                }
            }
            catch (Exception e) { Plugin.Error(e); }
        }
        /// <summary>
        /// Client-side gate. Every refusal happens before Payments.Begin, so the messages can
        /// promise that no payment was taken.
        /// </summary>
        internal void Request()
        {
            if (!registered) { Plugin.Tell("Board is not ready."); return; }
            var s = Plugin.Effective;
            if (s == null) { Plugin.Tell("Waiting for Wanted Extensions on the server."); return; }
            if (!s.Enabled) { Plugin.Tell("Paid rerolls are disabled by the server."); return; }
            if (!CanPurchase(out var problem)) { Plugin.Tell(problem + " No payment taken."); return; }
            if (Busy) { Plugin.Tell("Someone is rerolling this board. Please wait."); return; }
            if (box.IsInUse()) { Plugin.Tell("Someone is using this board's chest. Please wait."); return; }
            if (Payments.PendingFor(Id)) { Plugin.Tell("Your previous reroll is still being checked. Please wait."); return; }
            Payments.Begin(this, s);
        }
        /// <summary>
        /// ZNetView routes an RPC without a target peer to the object's owner.
        /// </summary>
        internal void SendToOwner(Wire message) => view.InvokeRPC(Rpc, Json.Write(message, false));
        void Reply(long peer, string action, string id, Transaction transaction = null, string message = "")
            => view.InvokeRPC(peer, Rpc, Json.Write(new Wire { Action = action, Id = id, Transaction = transaction, Message = message }, false));
        internal void WarnPeer(long peer) => Reply(peer, "warning", Guid.NewGuid().ToString("N"), null, "Someone is rerolling this board. Please wait.");
        /// <summary>
        /// The world id must match this server, the player ZDO must be owned by the sending peer,
        /// and its stored playerID must equal Character. Requests also need the player within 6
        /// units of the board. Character values over 30 characters are rejected before any lookup.
        /// </summary>
        bool Authentic(long sender, Wire message, bool requireNearby)
        {
            if (message.World != ZNet.instance.GetWorldUID() || message.Character.Length > 30) return false;
            var player = ZDOMan.instance.GetZDO(new ZDOID(message.PlayerUser, message.PlayerObject));
            return player != null && player.GetOwner() == sender &&
                player.GetLong("playerID", 0).ToString(CultureInfo.InvariantCulture) == message.Character &&
                (!requireNearby || Vector3.Distance(player.GetPosition(), transform.position) <= 6f);
        }
        void OnRpc(long sender, string json)
        {
            // Drops payloads over 131072 characters before parsing.
            if (json.Length > 131072) return;
            try
            {
                // Every message needs an id in 32-hex-digit "N" Guid form, which also keys the
                // transaction.
                var m = Json.Read<Wire>(json); if (m == null || !Guid.TryParseExact(m.Id, "N", out _)) return;
                // Reply actions are handled on the client and accepted only from the board's
                // current owner, so another peer cannot fake an offer or result.
                if (m.Action == "warning")
                { if (sender == view.GetZDO().GetOwner()) Plugin.Tell(m.Message); return; }
                else if (m.Action == "offer" || m.Action == "result" || m.Action == "rejected")
                { if (sender == view.GetZDO().GetOwner()) Payments.OnReply(this, m); return; }
                if (!view.IsOwner() || !Authentic(sender, m, m.Action == "request")) return;
                var state = State();
                if (m.Action == "request") Prepare(sender, m, state);
                else if (m.Action == "paid" || m.Action == "declined" || m.Action == "query") Finish(sender, m, state);
            }
            catch (Exception e) { Plugin.Error(e); }
        }
        /// <summary>
        /// Repeating a request id returns the stored transaction (an offer if still prepared,
        /// otherwise its result), so a client can resend safely; another player's id gets no reply.
        /// </summary>
        void Prepare(long sender, Wire message, BoardState state)
        {
            var old = Find(state, message.Id);
            if (old != null)
            {
                if (old.PlayerId == message.Character)
                    Reply(sender, old.State == "prepared" ? "offer" : "result", message.Id, old);
                return;
            }
            var settings = Plugin.Effective;
            if (settings == null || !settings.Enabled)
            { Reply(sender, "rejected", message.Id, null, "Rerolls are unavailable; waiting for valid server settings."); return; }
            if (!CanPurchase(out var problem))
            { Reply(sender, "rejected", message.Id, null, problem + " No payment taken."); return; }
            if (state.Active?.Busy(Plugin.Now) == true)
            { Reply(sender, "rejected", message.Id, null, "Someone is rerolling this board. Please wait."); return; }
            if (state.Active?.NeedsDailyQuota == true && !state.Active.QuotaSettled)
            { Reply(sender, "rejected", message.Id, null, "The previous daily-limit reservation is still being settled. Please wait."); return; }
            if (box.IsInUse())
            { Reply(sender, "rejected", message.Id, null, "Someone is using this board's chest. Please wait."); return; }
            var item = ZNetScene.instance.GetPrefab(settings.CostItem);
            if (item == null || item.GetComponent<ItemDrop>() == null)
            { Reply(sender, "rejected", message.Id, null, "The server's reroll payment item is invalid. Ask an admin to check CostItem."); return; }
            // Snapshots the notices now; the new set is rolled from this count and a random value
            // from 0 to 99, and is rejected if the generated text does not hold exactly the rolled
            // count or breaks the change rules.
            string notices = Notices;
            int beforeCount = Compatibility.Count(notices);
            int maximum = Compatibility.MaxNotices();
            var requestProblem = Rules.RequestProblem(beforeCount, maximum);
            if (requestProblem != null)
            { Reply(sender, "rejected", message.Id, null, requestProblem); return; }
            int afterCount = Rules.RollCount(beforeCount, maximum, settings, random.Next(100));
            string prepared = Compatibility.Generate(afterCount, random);
            if (Compatibility.Count(prepared) != afterCount || Rules.CountChangeProblem(beforeCount, afterCount, maximum) != null)
            { Reply(sender, "rejected", message.Id, null, "Could not generate the requested notice count. No payment taken."); return; }
            // An unanswered earlier offer is first decided as unpaid, its notice snapshots are
            // cleared to keep the record small, and it moves to History, dropping the oldest past
            // 64.
            if (state.Active != null)
            {
                if (state.Active.State == "prepared")
                    state.Active.Decide(Plugin.Now, notices, false, box.IsInUse(), Rules.NoticeSlots, Compatibility.Count);
                state.Active.Before = ""; state.Active.After = "";
                state.History.Add(state.Active);
                if (state.History.Count > 64) state.History.RemoveAt(0);
            }
            // Starts as "reserving" with a 15 s expiry; the player sees an offer only after
            // DailyLimits confirms the reservation.
            state.Active = new Transaction
            {
                Id = message.Id, PlayerPeer = sender, PlayerId = message.Character,
                Before = notices, After = prepared, BeforeCount = beforeCount, AfterCount = afterCount,
                CostItem = settings.CostItem, CostAmount = settings.CostAmount,
                NeedsDailyQuota = true, State = "reserving",
                PlayerObjectUser = message.PlayerUser, PlayerObjectId = message.PlayerObject,
                Expires = Plugin.Now + 15, CooldownUntil = Plugin.Now + settings.CooldownSeconds
            };
            Save(state);
            // Pushes the next resend back so Update does not repeat this reserve at once.
            nextQuota = Time.unscaledTime + 2;
            DailyLimits.Send(this, state.Active, "reserve");
        }
        static Transaction Find(BoardState state, string id)
            => state.Active?.Id == id ? state.Active : state.History.FirstOrDefault(t => t.Id == id);
        /// <summary>
        /// An unknown id gets a no-transaction result telling the player to keep the receipt;
        /// another player's id is ignored. A prepared transaction is decided by "paid" or
        /// "declined", while "query" only reports.
        /// </summary>
        void Finish(long sender, Wire message, BoardState state)
        {
            var tx = Find(state, message.Id);
            if (tx == null) { Reply(sender, "result", message.Id, null, "Outcome unavailable. Payment receipt retained; ask an admin to check before any refund."); return; }
            if (tx.PlayerId != message.Character) return;
            if (tx.State == "prepared" && message.Action != "query")
            {
                string outcome = tx.Decide(Plugin.Now, Notices, message.Action == "paid", box.IsInUse(), Compatibility.MaxNotices(), Compatibility.Count);
                // With a daily quota, a commit becomes "committing" and waits for DailyLimits
                // before publishing; the early return means the player gets no result until
                // QuotaReply sends one.
                if (outcome == "committed")
                {
                    if (tx.NeedsDailyQuota) { tx.State = "committing"; Save(state); nextQuota = Time.unscaledTime + 2; DailyLimits.Send(this, tx, "commit"); return; }
                    Save(state); Publish(tx);
                } else { Save(state); if (tx.NeedsDailyQuota && !tx.QuotaSettled) DailyLimits.Send(this, tx, "release"); }
            }
            else if (tx.State == "committed" && Notices == tx.Before && ReferenceEquals(state.Active, tx)) Publish(tx);
            // A query on a pending transaction also resends the quota message, so the flow moves
            // on without waiting for Update.
            if (tx.State == "committing") DailyLimits.Send(this, tx, "commit");
            else if (tx.State == "reserving") DailyLimits.Send(this, tx, "reserve");
            Reply(sender, "result", message.Id, tx);
        }
        /// <summary>
        /// Compare-and-set: the new notices are written only if the board still holds the snapshot
        /// taken at preparation, so changes made meanwhile are never overwritten.
        /// </summary>
        void Publish(Transaction tx)
        {
            if (Notices != tx.Before) return;
            view.GetZDO().Set(Compatibility.NoticeKey, tx.After);
            Compatibility.Redraw(gameObject);
        }
        /// <summary>
        /// Acts only on the owner, for a known transaction of the same player that still needs a
        /// quota. "retry" only warns a committing player once not to pay again.
        /// </summary>
        internal void QuotaReply(QuotaWire wire)
        {
            if (!IsAvailable || !view.IsOwner()) return;
            var state = State(); var tx = Find(state, wire.Id);
            if (tx == null || tx.PlayerId != wire.Player || !tx.NeedsDailyQuota) return;
            if (wire.Action == "retry")
            {
                if (tx.State == "committing" && quotaWarning != tx.Id)
                {
                    quotaWarning = tx.Id;
                    Reply(tx.PlayerPeer, "warning", tx.Id, null, "Daily limit confirmation is pending. Do not repeat payment; keep your receipt.");
                }
                return;
            }
            // A reservation confirmed after the transaction was cancelled is released at once; any
            // other answer marks the quota settled.
            if (tx.State == "cancelled")
            {
                if (wire.Action == "reserved") DailyLimits.Send(this, tx, "release");
                else { tx.QuotaSettled = true; Save(state); }
            }
            else if (tx.State == "reserving")
            {
                // "unlimited" means no quota applies, so nothing has to be released or committed
                // later.
                if (wire.Action == "reserved" || wire.Action == "unlimited")
                {
                    if (wire.Action == "unlimited") { tx.NeedsDailyQuota = false; tx.QuotaSettled = true; }
                    // The offer is withdrawn if the reservation expired, the notices changed or
                    // the chest is open while the quota was pending.
                    if (Plugin.Now >= tx.Expires || Notices != tx.Before || box.IsInUse())
                    { tx.State = "cancelled"; tx.Reason = "The board changed or the reservation expired. No payment taken."; tx.CooldownUntil = 0; Save(state); if (tx.NeedsDailyQuota) DailyLimits.Send(this, tx, "release"); Reply(tx.PlayerPeer, "result", tx.Id, tx); return; }
                    tx.State = "prepared"; Save(state); Reply(tx.PlayerPeer, "offer", tx.Id, tx);
                    return;
                }
                else { tx.State = "cancelled"; tx.QuotaSettled = true; tx.CooldownUntil = 0; tx.Reason = wire.Message.Length > 0 ? wire.Message : "Daily allowance could not be reserved. No payment taken."; Save(state); Reply(tx.PlayerPeer, "result", tx.Id, tx); }
            }
            else if (tx.State == "committing")
            {
                // The notices are published only after DailyLimits confirms the commit.
                if (wire.Action == "committed") { tx.State = "committed"; tx.QuotaSettled = true; Save(state); Publish(tx); Reply(tx.PlayerPeer, "result", tx.Id, tx); }
                else if (wire.Action == "denied" || wire.Action == "cancelled") { tx.State = "cancelled"; tx.QuotaSettled = true; tx.Reason = wire.Message; Save(state); Reply(tx.PlayerPeer, "result", tx.Id, tx); }
            }
        }
    }
    /// <summary>
    /// Reflection bridge to the Wanted plugin; the static members stay null until Check succeeds
    /// and sets Ready.
    /// </summary>
    internal static class Compatibility
    {
        internal const string WantedGuid = "nick.valheim.wanted", PrefabName = "nick_wanted_board", NoticeKey = "Wanted.notices";
        internal static Type BoardType, FaceType, PrefabType;
        internal static MethodInfo Make, Write, Read, Show;
        internal static FieldInfo Maximum;
        internal static bool Ready;
        /// <summary>
        /// Throws if the plugin is absent, its version differs from the one expected, or any
        /// required type, method or field is missing, including Inventory's private size fields
        /// that Resize writes. Ready is set only after every lookup passes.
        /// </summary>
        internal static void Check()
        {
            var info = BepInEx.Bootstrap.Chainloader.PluginInfos[WantedGuid];
            if (info.Metadata.Version != new Version(1, 0, 2))
                throw new NotSupportedException("This preview targets Wanted 1.0.2; found " + info.Metadata.Version);
            var asm = info.Instance.GetType().Assembly;
            Type Need(string name) => asm.GetType("Wanted." + name, true);
            BoardType = Need("NoticeBoard"); FaceType = Need("BoardFace"); PrefabType = Need("Board");
            var contract = Need("Contract");
            Make = AccessTools.Method(Need("Contracts"), "Make", new[] { typeof(System.Random) }) ?? throw new MissingMethodException("Contracts.Make(Random)");
            Write = AccessTools.Method(contract, "Write", Type.EmptyTypes) ?? throw new MissingMethodException("Contract.Write");
            Read = AccessTools.Method(contract, "Read", new[] { typeof(string) }) ?? throw new MissingMethodException("Contract.Read");
            Show = AccessTools.Method(BoardType, "Show", new[] { typeof(bool) }) ?? throw new MissingMethodException("NoticeBoard.Show");
            Maximum = AccessTools.Field(info.Instance.GetType(), "MaxNotices") ?? throw new MissingFieldException("Plugin.MaxNotices");
            foreach (var f in new[] { "m_width", "m_height" }) if (AccessTools.Field(typeof(Inventory), f) == null) throw new MissingFieldException("Inventory." + f);
            foreach (var m in new[] { "Post", "RPC_Take", "RequestTake" }) if (AccessTools.Method(BoardType, m) == null) throw new MissingMethodException(m);
            Ready = true;
        }
        /// <summary>
        /// Unity appends "(Clone)" to instantiated objects, so it is removed before comparing with
        /// the prefab name.
        /// </summary>
        internal static bool IsBoard(GameObject go) => go != null && go.name.Replace("(Clone)", "") == PrefabName;
        /// <summary>
        /// Reads ZNetView's private table of registered RPCs and passes the stable-hash function
        /// used for RPC names, so ChestReply.Resolve can find the chest-open handler.
        /// </summary>
        internal static string OpenReply(Container box, ZNetView view)
        {
            var functions = AccessTools.Field(typeof(ZNetView), "m_functions")?.GetValue(view) as System.Collections.IDictionary;
            return ChestReply.Resolve(box, functions, name => StringExtensionMethods.GetStableHashCode(name));
        }
        /// <summary>
        /// Maximum holds an object with a Value property; the result is clamped to at least 1 and
        /// at most Rules.NoticeSlots, so a Value of 0 gives 1.
        /// </summary>
        internal static int MaxNotices()
        {
            object value = Maximum.GetValue(null);
            return Math.Max(1, Math.Min(Rules.NoticeSlots, (int)value.GetType().GetProperty("Value").GetValue(value, null)));
        }
        /// <summary>
        /// A slot counts only when Wanted's Read parses it into a non-null contract.
        /// </summary>
        internal static int Count(string notices) => Rules.CountNotices(notices, n => Read.Invoke(null, new object[] { n }) != null);
        /// <summary>
        /// Shuffles all slot indexes and takes the first count, so notices land in distinct random
        /// slots; the other slots stay null, which string.Join writes as empty, e.g. ";A;;B" for
        /// two notices in four slots. A null contract throws instead of returning fewer notices.
        /// </summary>
        internal static string Generate(int count, System.Random random)
        {
            if (count < 1 || count > Rules.NoticeSlots) throw new ArgumentOutOfRangeException(nameof(count));
            var notices = new string[Rules.NoticeSlots];
            var indexes = Enumerable.Range(0, Rules.NoticeSlots).OrderBy(_ => random.Next()).Take(count).ToArray();
            foreach (var target in indexes)
            {
                var contract = Make.Invoke(null, new object[] { random });
                if (contract == null) throw new InvalidOperationException("Wanted could not generate enough notices; no payment taken.");
                notices[target] = (string)Write.Invoke(contract, Array.Empty<object>());
            }
            return string.Join(";", notices);
        }
        /// <summary>
        /// Calls the board's Show(true) on this object so the new notices appear locally.
        /// </summary>
        internal static void Redraw(GameObject go)
        {
            var board = go.GetComponent(BoardType);
            if (board != null) Show.Invoke(board, new object[] { true });
        }
    }
}
