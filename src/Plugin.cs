/*
 * BepInEx entry point. It binds the config schema, validates the config file, checks
 * compatibility, loads the payment journal and applies the Harmony patches. Any failure during
 * startup unpatches everything and leaves the extension disabled. On the server, Update polls the
 * config file once a second and publishes accepted edits. Every five seconds, clients ask the
 * server for settings over routed RPC and accept only the current server's reply. Effective is
 * cleared whenever the session, the server peer or the settings stop being valid. That same
 * five-second pass resizes chests and retries payments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WantedExtensions.Core;

namespace WantedExtensions
{
    /// <summary>
    /// Extension for Wanted 1.0.2: chest resizing, paid board rerolls and daily limits, with
    /// server-synchronised configuration and payment receipts.
    /// </summary>
    [BepInPlugin(Guid, "Wanted Extensions", PluginVersion)]
    [BepInDependency(Compatibility.WantedGuid, "1.0.2")]
    [BepInDependency(PreviewCompatibility.SeneaLGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also prefixes the Harmony id, the RPC names and the receipts, daily ledger and reward
        /// recovery file names, so changing it splits these from existing data.
        /// </summary>
        public const string Guid = "friends.valheim.wantedextensions";
        public const string PluginVersion = "0.1.9";
        internal static Plugin Instance = null;
        /// <summary>
        /// Tracked board components. OnDestroy destroys them and clears the set.
        /// </summary>
        internal static readonly HashSet<BoardAgent> Boards = new HashSet<BoardAgent>();
        internal static RerollSettings Effective; // Authoritative live settings; null until the server supplies valid settings.

        /// <summary>
        /// Entries are read and written by index in binding order: 0 Columns, 1 Rows, 2 CostAmount,
        /// 3 SameChance, 4 MinusChance, 5 PlusChance, 6 BoardLimit, 7 PlayerLimit. Adding a binding
        /// out of order shifts these indices.
        /// </summary>
        private readonly List<ConfigEntry<int>> ints = new List<ConfigEntry<int>>();
        private readonly LiveConfig liveConfig = new LiveConfig(0.75);
        private ConfigEntry<string> costItem;
        private ConfigEntry<bool> rerollEnabled;
        private ConfigEntry<bool> boardLimitEnabled;
        private ConfigEntry<bool> playerLimitEnabled;
        private ConfigEntry<float> cooldown;
        private Harmony harmony;
        /// <summary>
        /// Compared by reference, so a new RPC object or network session is detected and triggers
        /// re-registration and reset.
        /// </summary>
        private ZRoutedRpc registered; private ZNet session; private float nextSync;
        private float nextConfigPoll;
        private string lastConfigReadError;
        private static bool notificationWarningLogged;
        private string lastSettingsProblem;
        /// <summary>
        /// The server peer that settings were last requested from or accepted from. When it
        /// changes, the held settings are dropped.
        /// </summary>
        private long? configServerPeer;
        /// <summary>
        /// RPC names are prefixed by the Guid so they cannot clash with other handlers.
        /// </summary>
        private const string Ask = Guid + ".AskConfig";
        private const string Send = Guid + ".Config";

        private void Awake()
        {
            Instance = this;
            // Establish the complete config schema before reading and writing back any partial or invalid user file.
            // Config bindings may save immediately when SaveOnConfigSet is true; suppress that until every entry is bound.
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                ints.Add(Config.Bind("Chest", "Columns", 5, "Server setting: 1–8 columns."));
                ints.Add(Config.Bind("Chest", "Rows", 8, "Server setting: 1–12 rows. Occupied cells prevent unsafe shrinking."));
                rerollEnabled = Config.Bind("Reroll", "Enabled", true, "Allow paid rerolls using Shift+Use on the board's wood.");
                costItem = Config.Bind("Reroll", "CostItem", "Coins", "Exact inventory-item prefab name, not a creature/building or translated label.");
                ints.Add(Config.Bind("Reroll", "CostAmount", 100, "Items consumed for a successful reroll: 1–100000."));
                ints.Add(Config.Bind("Reroll", "SameChance", 70, "Percent; three chances must total 100."));
                ints.Add(Config.Bind("Reroll", "MinusChance", 15, "Percent chance of one fewer notice, minimum one."));
                ints.Add(Config.Bind("Reroll", "PlusChance", 15, "Percent chance of one extra notice, capped at Wanted's maximum."));
                cooldown = Config.Bind("Reroll", "CooldownSeconds", 2f, "Minimum per-board lock in seconds, range 2–60; pending transactions stay locked longer.");
                boardLimitEnabled = Config.Bind("DailyLimits", "BoardEnabled", false, "Limit successful paid rerolls per board per in-game day. Resets at dawn; off by default.");
                ints.Add(Config.Bind("DailyLimits", "BoardLimit", 5, "Successful rerolls per board per in-game day when BoardEnabled is true: 1–1000."));
                playerLimitEnabled = Config.Bind("DailyLimits", "PlayerEnabled", false, "Limit successful paid rerolls per character across all boards in this world. Resets at dawn; off by default.");
                ints.Add(Config.Bind("DailyLimits", "PlayerLimit", 3, "Successful rerolls per character per in-game day when PlayerEnabled is true: 1–1000."));
            }
            finally { Config.SaveOnConfigSet = saveOnSet; }
            // Runs after binding, so every entry exists with its default before the file's values
            // are checked against it.
            InitialiseSettings();
            try
            {
                // Each check, load or patch below that throws falls through to the catch and
                // disables the extension.
                Compatibility.Check();
                InventoryApi.Check();
                if (InventoryApi.Problem != null) Logger.LogWarning(InventoryApi.Problem + " New payments are disabled; receipt journals are retained.");
                Payments.Load();
                harmony = new Harmony(Guid);
                Patch(typeof(Container), "Awake", "BeforeContainer", true);
                Patch(typeof(Container), "Awake", "AfterContainer", false);
                Patch(typeof(Container), "Interact", "ContainerInteract", true);
                // Uses priority 800 where the other patches use 400, so in Harmony this prefix
                // runs before lower-priority prefixes on the same method.
                Patch(typeof(Container), "RPC_RequestOpen", "OpenOnOwner", true, 800);
                Patch(Compatibility.PrefabType, "Register", "AfterRegister", false);
                Patch(Compatibility.FaceType, "Interact", "FaceInteract", true);
                Patch(Compatibility.FaceType, "GetHoverText", "Hover", false);
                Patch(Compatibility.BoardType, "RequestTake", "Take", true);
                Patch(Compatibility.BoardType, "RPC_Take", "TakeOnOwner", true);
                Patch(Compatibility.BoardType, "Post", "Post", true);
                RewardDelivery.Apply(harmony, text => Logger.LogInfo(text));
                PreviewCompatibility.Apply(harmony, text => Logger.LogInfo(text));
                Logger.LogInfo("Wanted Extensions 0.1.9 preview loaded for Wanted 1.0.2. Multiplayer acceptance tests are required before live use.");
            }
            catch (Exception e)
            {
                // With Ready false, Update returns immediately, so no sync, resize or payment
                // retry runs.
                Compatibility.Ready = false;
                harmony?.UnpatchSelf();
                Logger.LogError("Extension disabled: " + e);
            }
        }

        /// <summary>
        /// A missing target method throws and aborts startup. The patch method is looked up by name
        /// in Patches and attached as a prefix or a postfix.
        /// </summary>
        private void Patch(Type type, string method, string patch, bool prefix, int priority = 400)
        {
            var original = AccessTools.Method(type, method)
                ?? throw new MissingMethodException(type.FullName, method);
            var hook = new HarmonyMethod(typeof(Patches), patch) { priority = priority };
            harmony.Patch(original, prefix ? hook : null, prefix ? null : hook);
        }

        /// <summary>
        /// Copies a validated snapshot into the bound entries with saving suppressed, so several
        /// writes don't each rewrite the file. The indices follow the binding order above.
        /// </summary>
        private void ApplyEntries(RerollSettings s)
        {
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                ints[0].Value = s.Columns;
                ints[1].Value = s.Rows;
                rerollEnabled.Value = s.Enabled;
                costItem.Value = s.CostItem;
                ints[2].Value = s.CostAmount;
                ints[3].Value = s.Same;
                ints[4].Value = s.Minus;
                ints[5].Value = s.Plus;
                cooldown.Value = (float)s.CooldownSeconds;
                boardLimitEnabled.Value = s.BoardDailyLimitEnabled;
                ints[6].Value = s.BoardDailyLimit;
                playerLimitEnabled.Value = s.PlayerDailyLimitEnabled;
                ints[7].Value = s.PlayerDailyLimit;
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnSet;
            }
        }

        private string ReadSettingsFile()
        {
            // Size is checked before reading, so an oversized file is refused without loading it
            // into memory.
            if (new System.IO.FileInfo(Config.ConfigFilePath).Length > 65536)
                throw new System.IO.IOException("Config exceeds 64 KiB.");
            return System.IO.File.ReadAllText(Config.ConfigFilePath);
        }

        /// <summary>
        /// Creates a default file if none exists. A rejected file leaves the bound defaults in
        /// place and keeps Effective null. When the text passes validation but fails the strict
        /// full-schema parse, the file is saved from the entries, which now hold the validated
        /// values. The cache is then primed again from the rewritten text.
        /// </summary>
        private void InitialiseSettings()
        {
            try
            {
                if (!System.IO.File.Exists(Config.ConfigFilePath)) Config.Save();
                string text = ReadSettingsFile();
                if (liveConfig.Prime(text, true) == ReloadResult.Rejected)
                {
                    Logger.LogWarning("Config is invalid; new rerolls unavailable until corrected: " + liveConfig.Error);
                    return;
                }
                ApplyEntries(liveConfig.LastGood);
                bool completeSchema;
                try { SettingsFile.Parse(text, true); completeSchema = true; } catch { completeSchema = false; }
                if (!completeSchema)
                {
                    Config.Save();
                    liveConfig.Prime(ReadSettingsFile(), false);
                }
                Logger.LogInfo("Config ready. Server file edits reload automatically; no configuration restart is required.");
            }
            catch (Exception e)
            {
                Logger.LogError("Could not initialise config; file left for correction: " + e.Message);
            }
        }

        // Poll the validated file from Update, publish only successful parses, and retain the last valid settings on errors.
        private void PollSettings()
        {
            // Unscaled time keeps the one-second poll running even when game time is paused or
            // slowed.
            if (Time.unscaledTime < nextConfigPoll) return;
            nextConfigPoll = Time.unscaledTime + 1f;
            try
            {
                var text = ReadSettingsFile();
                lastConfigReadError = null;
                ReloadResult result = liveConfig.Observe(text, Time.unscaledTime);
                if (result == ReloadResult.Rejected)
                    Logger.LogWarning("Config edit rejected; last valid settings retained: " + liveConfig.Error);
                else if (result == ReloadResult.Applied)
                {
                    ApplyEntries(liveConfig.LastGood);
                    Effective = liveConfig.LastGood;
                    // Setting nextSync to zero forces the next Update to run a sync and
                    // maintenance pass immediately.
                    nextSync = 0f;
                    Logger.LogInfo("Server config reloaded; accepted settings will sync to clients.");
                }
            }
            catch (Exception e)
            {
                // These are filesystem faults, not schema/value rejections covered by the result above. Keep both the
                // live cache and gameplay state unchanged, but report an I/O fault once per distinct condition so a lock
                // or permission problem is not hidden or spammed at the poll interval.
                if (lastConfigReadError == e.Message) return;
                lastConfigReadError = e.Message;
                Logger.LogWarning("Cannot read config; last valid settings retained: " + e.Message);
            }
        }

        private void Update()
        {
            if (!Compatibility.Ready) return;
            // A different ZNet instance means a new session. Settings, the server peer,
            // announcement and warning flags and daily-limit state are all reset.
            if (session != ZNet.instance) { session = ZNet.instance; Effective = null; nextSync = 0f; Payments.ResetSession(); notificationWarningLogged = false; lastSettingsProblem = null; configServerPeer = null; DailyLimits.ResetSession(); }
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null) return;
            // Only the server reads the config file. Clients get their settings through OnConfig.
            if (ZNet.instance.IsServer()) PollSettings();
            DailyLimits.Update();
            // Handlers are registered once per RPC instance, so a reconnect that creates a new
            // instance registers them again.
            if (registered != rpc)
            {
                registered = rpc;
                rpc.Register(Ask, OnAskConfig);
                rpc.Register<string>(Send, OnConfig);
            }
            // Sync, resize and payment retry run at most once every five seconds.
            if (Time.unscaledTime < nextSync) return;
            nextSync = Time.unscaledTime + 5f;
            Maintenance.Run(
                () =>
                {
                    // The server uses its own last accepted settings and sends no request.
                    if (ZNet.instance.IsServer()) { Effective = liveConfig.LastGood; return; }
                    var peer = ServerConnection.CurrentPeerId(ZNet.instance);
                    // A new server peer drops the old settings until that peer answers.
                    if (peer != configServerPeer) Effective = null;
                    configServerPeer = peer;
                    if (peer == null) { Effective = null; return; }
                    // The reply arrives in OnConfig.
                    rpc.InvokeRoutedRPC(peer.Value, Ask);
                },
                Boards.ToArray().Select(board => (Action)(() => { if (board != null) board.Resize(); })),
                () => Payments.Retry(),
                e => SettingsFailure(e),
                e => Logger.LogError("Chest resize failed; server settings retained: " + e),
                e => Logger.LogError("Payment receipt retry failed; server settings retained: " + e));
        }

        /// <summary>
        /// Only the server answers. If the settings fail to serialize, it still replies with a null
        /// payload, so the client gets an answer it cannot accept rather than waiting.
        /// </summary>
        private void OnAskConfig(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Send, Json.Write(liveConfig.LastGood, false)); }
            catch (Exception e) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Send, "null"); Logger.LogWarning("Invalid server configuration: " + e.Message); }
        }

        private void OnConfig(long sender, string json)
        {
            // Sender identity is not sufficient: peers can emit spoofed routed replies. Trust only the current server
            // peer, then retain settings as disabled until this exact snapshot parses and validates.
            if (ZNet.instance == null || ZNet.instance.IsServer() || json.Length > 4096) return;
            try { if (!ServerConnection.IsCurrentServer(ZNet.instance, sender)) return; }
            catch (Exception e) { SettingsFailure(e); return; }
            try
            {
                // Settings are validated before assignment, so Effective never holds an unchecked
                // snapshot.
                RerollSettings settings = Json.Read<RerollSettings>(json) ?? throw new ArgumentException("Empty settings");
                settings.Validate();
                Effective = settings;
                configServerPeer = sender;
                lastSettingsProblem = null;
            }
            catch (Exception e) { SettingsFailure(e); }
        }

        /// <summary>
        /// Always clears Effective. A failure is logged again only when its exception type or
        /// message changes, which prevents log spam on every five-second retry.
        /// </summary>
        private void SettingsFailure(Exception e)
        {
            Effective = null;
            var message = e.GetType().FullName + ": " + e.Message;
            if (lastSettingsProblem == message) return;
            lastSettingsProblem = message;
            Logger.LogError("Server settings sync unavailable; retrying without accepting new rerolls: " + e);
        }

        /// <summary>
        /// Unpatches Harmony and destroys the tracked boards when the plugin is unloaded.
        /// </summary>
        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            Effective = null;
            foreach (var board in Boards.ToArray()) if (board != null) Destroy(board);
            Boards.Clear();
        }

        /// <summary>
        /// Network time in seconds: DateTime ticks are 100 ns, so 25,000,000 ticks give 2.5.
        /// </summary>
        internal static double Now { get { return ZNet.instance.GetTime().Ticks / 10000000.0; } }
        internal static void Tell(string text)
        {
            // Logger is mandatory; the HUD is best-effort and never aborts the reroll or refund transaction.
            Instance.Logger.LogInfo(text);
            try
            {
                // MessageHud's instance is found by reflection as either a property or a field. A
                // null result falls through to the local player's message method.
                object hud = AccessTools.Property(typeof(MessageHud), "instance")?.GetValue(null, null)
                    ?? AccessTools.Field(typeof(MessageHud), "instance")?.GetValue(null);
                if (Notification.TryShow(hud, "ShowMessage", MessageHud.MessageType.Center, text, out Exception hudError)) return;
                if (Notification.TryShow(Player.m_localPlayer, "Message", MessageHud.MessageType.Center, text, out Exception localPlayerError)) return;
                // Warns only when an attempt actually threw. A null target alone is not reported.
                if (hudError != null || localPlayerError != null) WarnNotification(localPlayerError ?? hudError);
            }
            catch (Exception e) { WarnNotification(e); }
        }
        /// <summary>
        /// The flag limits this warning to once per session, and Update clears it on a new session.
        /// </summary>
        private static void WarnNotification(Exception e)
        {
            if (notificationWarningLogged) return;
            notificationWarningLogged = true;
            Instance.Logger.LogWarning("On-screen notification unavailable; messages remain in this log. " + e);
        }
        internal static void Error(Exception e) { Instance.Logger.LogError(e); }
        internal static void Warn(string text) { Instance.Logger.LogWarning(text); }
    }
}
