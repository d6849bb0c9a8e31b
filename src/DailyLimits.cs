/*
 * Runs a server-held daily reroll quota for each world. A board sends reserve, commit or release
 * requests through Send. On the server these are handled directly. On a client they go as JSON
 * over routed RPC to the server peer, and the reply comes back to the matching board. Handle
 * checks each request against the board and player ZDOs, applies it to a copy of the ledger, and
 * writes any change to a per-world JSON file before the cached ledger is replaced. Update must run
 * each session so the handlers are bound to the current ZRoutedRpc instance, and ResetSession
 * drops the cache so the next request reloads from disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WantedExtensions.Core;

namespace WantedExtensions;

internal static class DailyLimits
{
    private const string Ask = Plugin.Guid + ".DailyQuota.v1";
    /// <summary>
    /// The reply name extends the request name, so both RPCs share the plugin-specific prefix.
    /// </summary>
    private const string Answer = Ask + ".Reply";
    /// <summary>
    /// Compared by reference in Update, so a new ZRoutedRpc instance gets its handlers registered
    /// again, while repeated calls on the same instance register nothing.
    /// </summary>
    private static ZRoutedRpc? registered;
    private static DailyQuota? ledger;
    /// <summary>
    /// The ledger is reused only while loadedWorld matches the request's world; path is set by Load
    /// and read by Save, so Save relies on a prior Load.
    /// </summary>
    private static long? loadedWorld;
    private static string? path;
    /// <summary>
    /// Holds the last logged error key, so Warn skips an error identical to the previous one; a
    /// successful Handle clears it so a recurring failure is logged again.
    /// </summary>
    private static string? lastError;

    internal static void ResetSession()
    {
        ledger = null; loadedWorld = null; path = null; lastError = null;
    }

    internal static void Update()
    {
        ZRoutedRpc? rpc = ZRoutedRpc.instance;
        if (rpc == null || ZNet.instance == null || ReferenceEquals(registered, rpc)) return;
        rpc.Register<string>(Ask, OnAsk);
        rpc.Register<string>(Answer, OnAnswer);
        registered = rpc;
    }

    /// <summary>
    /// On the server, Handle runs locally with board.Owner as the sender and the board's QuotaReply
    /// as the reply callback. On a client, the request is routed to the current server peer, and
    /// nothing is sent while no peer id is known.
    /// </summary>
    internal static void Send(BoardAgent board, Transaction tx, string action)
    {
        try
        {
            ZNet? net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return;
            QuotaWire wire = new()
            {
                Action = action, Id = tx.Id, Player = tx.PlayerId, World = net.GetWorldUID(),
                BoardUser = board.Id.UserID, BoardObject = board.Id.ID,
                PlayerUser = tx.PlayerObjectUser, PlayerObject = tx.PlayerObjectId,
                RequesterPeer = tx.PlayerPeer, Expires = tx.Expires
            };
            if (net.IsServer())
            {
                Handle(board.Owner, wire, board.QuotaReply);
            }
            else
            {
                long? peer = ServerConnection.CurrentPeerId(net);
                if (peer.HasValue) ZRoutedRpc.instance.InvokeRoutedRPC(peer.Value, Ask, Json.Write(wire));
            }
        }
        catch (Exception e) { Warn(e); }
    }

    private static void OnAsk(long sender, string text)
    {
        // Only the server accepts requests, and any payload over 16384 characters is dropped
        // unread.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || text.Length > 16384) return;
        try
        {
            QuotaWire? wire = Json.Read<QuotaWire>(text);
            // The reply is routed back to the asking peer as the Answer RPC.
            if (wire != null) Handle(sender, wire, reply => ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, Json.Write(reply)));
        }
        catch (Exception e) { Warn(e); }
    }

    private static void OnAnswer(long sender, string text)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer() || text.Length > 16384) return;
        try
        {
            // Replies from any peer other than the current server are ignored, as are replies
            // whose world id differs from the local world.
            if (!ServerConnection.IsCurrentServer(ZNet.instance, sender)) return;
            QuotaWire? wire = Json.Read<QuotaWire>(text);
            if (wire == null || wire.World != ZNet.instance.GetWorldUID()) return;
            // Only an available board whose user and object ids both match receives the reply; if
            // none matches, the reply is dropped.
            BoardAgent? board = Plugin.Boards.FirstOrDefault(b =>
                b != null && b.IsAvailable && b.Id.UserID == wire.BoardUser && b.Id.ID == wire.BoardObject);
            board?.QuotaReply(wire);
        }
        catch (Exception e) { Warn(e); }
    }

    private static void Handle(long sender, QuotaWire wire, Action<QuotaWire> reply)
    {
        // Malformed requests get no reply at all: the id must parse as a 32-hex-digit Guid in "N"
        // format, the player id must be present and at most 30 characters, and the action must be
        // one of the three names.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
            wire.World != ZNet.instance.GetWorldUID() || !Guid.TryParseExact(wire.Id, "N", out _) ||
            wire.Player == null || wire.Player.Length > 30 ||
            wire.Action is not ("reserve" or "commit" or "release")) return;

        ZDO? board = ZDOMan.instance.GetZDO(new ZDOID(wire.BoardUser, wire.BoardObject));
        // The sender must currently own the board ZDO, so a peer cannot act for a board it does
        // not own.
        if (board == null || board.GetOwner() != sender) return;
        string action = wire.Action;
        try
        {
            RerollSettings? configured = Plugin.Effective;
            if (configured == null) { Answer("retry", "Waiting for valid server settings."); return; }

            if (action == "reserve")
            {
                // Only reserve checks identity and distance; commit and release skip these checks,
                // so an existing reservation can still be settled after the player moves away.
                if (!DailyQuota.Enabled(configured)) { Answer("unlimited"); return; }
                ZDO? player = ZDOMan.instance.GetZDO(new ZDOID(wire.PlayerUser, wire.PlayerObject));
                // The player ZDO must be owned by the requesting peer, its playerID rendered in
                // invariant culture must equal wire.Player, and it must be within 6 units of the
                // board; at 6.5 units the request is denied.
                if (player == null || player.GetOwner() != wire.RequesterPeer ||
                    player.GetLong("playerID", 0).ToString(CultureInfo.InvariantCulture) != wire.Player ||
                    Vector3.Distance(player.GetPosition(), board.GetPosition()) > 6f)
                { Answer("denied", "Player identity or distance changed. No payment taken."); return; }
            }

            EnvMan? environment = EnvMan.instance;
            if (environment == null) { Answer("retry", "Waiting for the world's day clock."); return; }

            Load(wire.World);
            // Apply works on a copy, and the cached ledger is swapped only inside Save after the
            // file is written, so a throw in Apply or Save leaves the cache unchanged.
            DailyQuota next = ledger!.Copy();
            // A board with user 42 and object 7 gets the key "42:7".
            string boardKey = wire.BoardUser.ToString(CultureInfo.InvariantCulture) + ":" +
                wire.BoardObject.ToString(CultureInfo.InvariantCulture);
            QuotaResult result = next.Apply(action, wire.Id, boardKey, wire.Player, environment.GetDay(),
                Plugin.Now, wire.Expires, configured);
            if (result.Changed) Save(wire.World, next);
            lastError = null;
            Answer(result.State, result.Message);
        }
        catch (Exception e)
        {
            Warn(e);
            Answer("retry", "Server daily-limit storage is unavailable. Request retained; check the server log.");
        }

        // Reuses the request object as the reply: Action is overwritten with the result state, so
        // ids, player and world are echoed back unchanged.
        void Answer(string state, string message = "")
        {
            wire.Action = state; wire.Message = message; reply(wire);
        }
    }

    /// <summary>
    /// Files over 8 MiB (8388608 bytes), an unreadable file, a world id mismatch or a missing
    /// ledger all throw, and Handle turns that into a retry. If only .bak or .tmp files exist, Load
    /// throws instead of starting empty, which would otherwise overwrite them on the next save.
    /// </summary>
    private static void Load(long world)
    {
        if (loadedWorld == world && ledger != null) return;
        path = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".limits." +
                            world.ToString(CultureInfo.InvariantCulture) + ".json");
        if (File.Exists(path))
        {
            long length = new FileInfo(path).Length;
            if (length > 8388608L) throw new IOException("Daily quota ledger exceeds 8 MiB.");
            QuotaSave? stored = Json.Read<QuotaSave>(File.ReadAllText(path));
            if (stored == null || stored.World != world || stored.Ledger == null)
                throw new IOException("Invalid world quota ledger; preserve it for recovery.");
            ledger = stored.Ledger; ledger.Validate();
        }
        else
        {
            if (File.Exists(path + ".bak") || File.Exists(path + ".tmp"))
                throw new IOException("Daily quota ledger is missing but recovery files exist. Preserve them for admin recovery.");
            ledger = new DailyQuota();
        }
        loadedWorld = world;
    }

    /// <summary>
    /// Writes the full text to path.tmp, then moves it into place; when a ledger already exists,
    /// File.Replace keeps the previous file as path.bak. The size limit here counts characters, not
    /// bytes.
    /// </summary>
    private static void Save(long world, DailyQuota next)
    {
        next.Validate();
        string text = Json.Write(new QuotaSave { World = world, Ledger = next }, pretty: true);
        if (text.Length > 8388608) throw new IOException("Daily quota ledger exceeds 8 MiB.");
        Directory.CreateDirectory(Paths.ConfigPath);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        if (File.Exists(path))
            File.Replace(temporary, path!, path + ".bak");
        else
            File.Move(temporary, path!);
        ledger = next;
    }

    private static void Warn(Exception e)
    {
        string key = e.GetType().FullName + ": " + e.Message;
        if (lastError == key) return;
        lastError = key;
        Plugin.Warn("Daily reroll limits unavailable; pending requests are retained. " + e);
    }
}
