// The host's part: a world with a local player, the two mods' stand-ins and the plug-in loaded
// through the loader stand-in, and the player's commands. The start (Program.cs) and the tests
// both use it. Every id is fixed, so a second run on the same game folder is the same world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Wanted;

public sealed class World
{
    /// <summary>
    /// ServerPeer or ClientPeer becomes this world's own peer id. RemotePeer is the sender the
    /// remote command uses, and PlayerId is stored on the player's ZDO for Player.GetPlayerID.
    /// </summary>
    public const long ServerPeer = 1, ClientPeer = 10, RemotePeer = 2, WorldId = 7260151021, PlayerId = 431226;
    /// <summary>
    /// Each frame advances the clocks by this much, so wait 2 runs Math.Round(2 / 0.1) = 20 frames.
    /// </summary>
    public const float FrameSeconds = 0.1f;
    readonly long self;
    readonly GameObject host;
    /// <summary>
    /// Spawned boards by number, filled lazily by Current.
    /// </summary>
    readonly Dictionary<int, GameObject> boards = new Dictionary<int, GameObject>();
    readonly Player player;
    /// <summary>
    /// The number of the board that commands act on, starting at 1. distance is how far along x
    /// from that board the player stands, set by walk.
    /// </summary>
    int current = 1;
    float distance = 2;

    /// <summary>Starts a world on the game folder; without the mod, the plug-in loads alone.</summary>
    public World(string gameFolder, bool client, bool withWanted = true)
    {
        // Every ZDO this world creates is owned by this peer id.
        self = client ? ClientPeer : ServerPeer;
        // Set before any plug-in loads, because the BaseUnityPlugin constructor builds its config
        // file path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        // The net clock starts 300 seconds past two day lengths. Only a client gets a server peer,
        // with id ServerPeer.
        ZNet.instance = new ZNet
        {
            m_isServer = !client, m_uid = self, m_worldUID = WorldId, m_netTime = 2 * EnvMan.DayLength + 300,
            m_serverPeer = client ? new ZNetPeer { m_uid = ServerPeer } : null
        };
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        EnvMan.instance = new EnvMan();
        MessageHud.instance = new MessageHud();
        // Each frame first advances the net time and hands on due routed messages, then runs
        // Update. Engine.Reset in Quit drops this handler, so a second world adds only its own.
        Engine.BeforeUpdate += seconds => { ZNet.instance.m_netTime += seconds; ZRoutedRpc.instance.Deliver(); };
        // Item prefabs with their stack limits, e.g. Coins up to 40 per stack. give, put and
        // inventory loading look them up by name.
        Item("Coins", 40); Item("Wood", 30); Item("Stone", 30); Item("Resin", 20);

        // Carries the plug-in components; destroying it in Quit runs their OnDestroy.
        host = new GameObject("BepInEx_Manager");
        // Without the Wanted plug-in neither it nor Board.Register runs, and the player is placed
        // at the origin instead of at a board.
        if (withWanted) Chainloader.Load(typeof(WantedPlugin), host);
        Chainloader.Load(typeof(SeneaLUI.HudPlugin), host);
        Chainloader.Load(typeof(WantedExtensions.Plugin), host);
        if (withWanted) Board.Register();

        // The player's ZDO, id (self, 1), is made before its ZNetView is added, as Current does
        // for each board.
        ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(new ZDOID(self, 1), self, default);
        ZNetView.m_initZDO.Set("playerID", PlayerId);
        var body = new GameObject("Player");
        body.AddComponent<ZNetView>();
        player = body.AddComponent<Player>();
        Player.m_localPlayer = player;
        // With Wanted, Current spawns board 1 at x = 0 and stands the player at x = 2.
        if (withWanted) Current();
        else Place(default);
        Frames(1);
    }

    static void Item(string name, int stack)
    {
        // Kept inactive so the prefab never wakes; Stack and Inventory.Load clone its item data
        // instead.
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        ZNetScene.instance.m_namedPrefabs[name] = prefab;
    }

    /// <summary>The board acted on, spawned on first use, with the player placed at the walked distance.</summary>
    GameObject Current()
    {
        // Board n is spawned once, at x = 10 * (n - 1) with ZDO id 100 + n. For example, board 3
        // sits at x = 20 with id 103, and the player then stands at 20 + distance.
        if (!boards.TryGetValue(current, out var board))
        {
            var position = new Vector3(10 * (current - 1), 0, 0);
            ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(new ZDOID(self, (uint)(100 + current)), self, position);
            boards[current] = board = UnityEngine.Object.Instantiate(Board.Prefab, position);
        }
        Place(new Vector3(board.transform.position.x + distance, 0, 0));
        return board;
    }

    void Place(Vector3 position)
    {
        player.transform.position = position;
        player.GetComponent<ZNetView>().GetZDO().SetPosition(position);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(FrameSeconds);
    }

    /// <summary>Runs one command, then one frame.</summary>
    public void Run(string line)
    {
        // Splits into at most four words, the fourth keeping the rest of the line with its spaces,
        // so from 2 Name a b sends the payload a b.
        var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // Word gives an empty string past the end, so Number throws a FormatException when a
        // needed number is missing.
        string Word(int i) => i < words.Length ? words[i] : "";
        int Number(int i) => int.Parse(Word(i), CultureInfo.InvariantCulture);
        // Called for every command: it spawns the current board if it is new and puts the player
        // back at the walked distance.
        var board = Current();
        var chest = board.GetComponent<Container>();
        var view = board.GetComponent<ZNetView>();
        var face = Child<BoardFace>(board);
        switch (words[0])
        {
            case "give":
                var given = Stack(Word(1), Number(2));
                // AddItem adds all or nothing, so a full inventory keeps its items unchanged.
                if (!player.GetInventory().AddItem(given)) Engine.Print("Inventory full.");
                break;
            case "inventory": Engine.Print("Inventory: " + Describe(player.GetInventory())); break;
            case "put": Put(Word(1), Number(2), chest.GetInventory()); break;
            case "chest":
                var inventory = chest.GetInventory();
                // Width and height stored by WantedExtensions on the board's ZDO print as 0 when
                // absent.
                Engine.Print("Chest " + inventory.GetWidth() + "x" + inventory.GetHeight() + " (stored " + view.GetZDO().GetInt("WantedExtensions.width", 0) + "x" +
                    view.GetZDO().GetInt("WantedExtensions.height", 0) + (chest.IsInUse() ? ", open" : "") + "): " + Describe(inventory));
                break;
            case "notices":
                // Paid slots are a comma list; e.g. 0,2 marks notices 0 and 2.
                var paid = view.GetZDO().GetString("Wanted.paid", "").Split(',');
                var shown = board.GetComponent<NoticeBoard>().Shown;
                // Slots for which Contract.Read gives null are not printed.
                for (int slot = 0; slot < shown.Length; slot++)
                    if (Contract.Read(shown[slot]) is { } contract)
                        Engine.Print("Notice " + slot + ": " + contract + (paid.Contains(slot.ToString()) ? " (paid)" : ""));
                if (view.GetZDO().GetString("Wanted.pouch", "") is { Length: > 0 } pouch) Engine.Print("Pouch: " + pouch);
                break;
            case "hover": Engine.Print(face.GetHoverText()); break;
            // reroll and open differ only in the alt flag passed to Interact.
            case "reroll": face.Interact(player, false, true); break;
            case "open": face.Interact(player, false, false); break;
            case "close": chest.Close(); break;
            case "take": board.GetComponent<NoticeBoard>().RequestTake(Number(1)); break;
            // The slot number also seeds the random source given to Contracts.Make.
            case "post": board.GetComponent<NoticeBoard>().Post(Number(1), Contracts.Make(new System.Random(Number(1))).Write()); break;
            case "handin": HandIn.Process(chest); break;
            case "look":
                // Any other word clears m_hovering to null.
                player.m_hovering = Word(1) == "face" ? face.gameObject : Word(1) == "paper" ? Child<NoticePaper>(board).gameObject
                    : Word(1) == "chest" ? board : null;
                break;
            case "preview": Engine.Print("Preview: " + (SeneaLUI.Hud.HoverView.Previewable(chest) ? "yes" : "no")); break;
            case "walk": distance = Number(1); Current(); break;
            case "board": current = Number(1); Current(); break;
            case "wait": Frames((int)Math.Round(double.Parse(Word(1), CultureInfo.InvariantCulture) / FrameSeconds)); break;
            // Moves the net time to the start of the next day, e.g. from day 2 to 3 * DayLength.
            case "dawn": ZNet.instance.m_netTime = (EnvMan.instance.GetDay() + 1) * EnvMan.DayLength; break;
            case "lag": ZRoutedRpc.instance.m_lag = double.Parse(Word(1), CultureInfo.InvariantCulture); break;
            case "remote":
                // Any second word but open is a take, whose slot is the third word: remote take 1
                // sends Wanted_Take with 1 from RemotePeer. open passes RemotePeer * 1000 = 2000.
                if (Word(1) == "open") view.Receive(RemotePeer, "RequestOpen", RemotePeer * 1000);
                else view.Receive(RemotePeer, "Wanted_Take", Number(2));
                break;
            case "from":
                // A fourth word, if present, is passed on as the payload; otherwise the message
                // goes without one.
                if (words.Length > 3) ZRoutedRpc.instance.Receive(long.Parse(words[1], CultureInfo.InvariantCulture), words[2], words[3]);
                else ZRoutedRpc.instance.Receive(long.Parse(words[1], CultureInfo.InvariantCulture), words[2]);
                break;
            // The value is everything after the second word, spaces included, and an empty string
            // when absent.
            case "config": Configure(Word(1), line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? ""); break;
            default: Engine.Print("Unknown command: " + words[0]); break;
        }
        Frames(1);
    }

    /// <summary>
    /// Searches only active scene objects for a T whose transform's parent is the board; First
    /// throws when none is found.
    /// </summary>
    static T Child<T>(GameObject board) where T : Component
        => UnityEngine.Object.FindObjectsOfType<T>().First(c => c.transform.parent == board.transform);

    /// <summary>
    /// Unknown names throw ArgumentException. The clone leaves the prefab's own item data
    /// unchanged.
    /// </summary>
    static ItemDrop.ItemData Stack(string name, int amount)
    {
        var prefab = ZNetScene.instance.GetPrefab(name) ?? throw new ArgumentException("No item " + name);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return item;
    }

    void Put(string name, int amount, Inventory chest)
    {
        var stacks = player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == name).ToList();
        // Both checks come before anything moves, so a failed put changes neither inventory.
        if (stacks.Sum(i => i.m_stack) < amount || !chest.CanAddItem(Stack(name, amount))) { Engine.Print("Cannot put " + amount + " " + name + "."); return; }
        int left = amount;
        // Takes from the player's stacks in list order: with stacks of 20 and 15 Wood, put Wood 25
        // removes 20 then 5.
        foreach (var stack in stacks)
        {
            int moved = Math.Min(left, stack.m_stack);
            player.GetInventory().RemoveItem(stack, moved);
            if ((left -= moved) == 0) break;
        }
        // The chest gets a fresh item of the whole amount, which AddItem spreads over partial
        // stacks and empty slots.
        chest.AddItem(Stack(name, amount));
    }

    /// <summary>
    /// Lists one entry per stack, so two Wood stacks print twice.
    /// </summary>
    static string Describe(Inventory inventory)
        => inventory.GetAllItems().Count == 0 ? "empty" : string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab?.name + " " + i.m_stack));

    /// <summary>Rewrites one "Key = value" line of the plug-in's config file, as an admin would.</summary>
    static void Configure(string setting, string value)
    {
        var path = Path.Combine(Paths.ConfigPath, WantedExtensions.Plugin.Guid + ".cfg");
        var lines = File.ReadAllLines(path);
        string section = "";
        // Tracks the current [Section] while scanning and matches Section.Key against the setting,
        // e.g. General.Limit inside [General] matches Limit = 3.
        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[")) section = trimmed.Trim('[', ']');
            else if (trimmed.Contains('=') && section + "." + trimmed.Substring(0, trimmed.IndexOf('=')).Trim() == setting)
            {
                // Keeps only the key part after the section and writes the whole file back with
                // newline line ends; only the first match changes.
                lines[i] = setting.Substring(section.Length + 1) + " = " + value;
                File.WriteAllText(path, string.Join("\n", lines) + "\n");
                return;
            }
        }
        // Reached only when no line matched.
        Engine.Print("No setting " + setting + ".");
    }

    /// <summary>Leaves the world: the plug-ins' OnDestroy runs and every scene object is destroyed.</summary>
    public void Quit()
    {
        // Destroying the host first runs the plug-ins' OnDestroy while the singletons are still
        // set. Engine.Reset then destroys the rest and drops the BeforeUpdate handler.
        UnityEngine.Object.Destroy(host);
        Engine.Reset();
        // Cleared so the next world's plug-ins are listed afresh.
        Chainloader.PluginInfos.Clear();
        ZNet.instance = null; ZRoutedRpc.instance = null; ZDOMan.instance = null; ZNetScene.instance = null;
        EnvMan.instance = null; MessageHud.instance = null; Player.m_localPlayer = null;
    }
}
