// Stand-in for the game's networking and world types: the session, routed messages, network
// views, shared object data, the prefab scene, packages, the day clock and the message HUD.
// Messages to this peer are queued and handed on by a later frame; messages to any other peer
// are printed as "-> peer N: <name> <arguments>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public sealed class ZNetPeer
{
    public long m_uid;
}

public sealed class ZNet
{
    public static ZNet instance;
    public bool m_isServer;
    public long m_uid, m_worldUID;
    public double m_netTime;
    public ZNetPeer m_serverPeer;

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
}

/// <summary>A registered handler: the delegate is held in a field of this wrapper.</summary>
public sealed class RoutedMethod
{
    readonly Delegate m_action;
    public RoutedMethod(Delegate action) { m_action = action; }
    public void Invoke(long sender, object[] args) => m_action.DynamicInvoke(new object[] { sender }.Concat(args).ToArray());
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>Seconds every message to this peer takes to arrive.</summary>
    public double m_lag;
    readonly Dictionary<string, RoutedMethod> functions = new Dictionary<string, RoutedMethod>();
    readonly List<(double Due, Action Deliver)> queue = new List<(double, Action)>();

    public void Register(string name, Action<long> f) => functions[name] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => functions[name] = new RoutedMethod(f);

    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        if (target == ZNet.instance.GetUID()) Receive(target, name, args);
        else Print(target, name, args);
    }

    /// <summary>A routed message arriving from a peer, handed on by a later frame.</summary>
    public void Receive(long sender, string name, params object[] args)
        => Post(() => { if (functions.TryGetValue(name, out var f)) f.Invoke(sender, args); });

    internal void Post(Action deliver) => queue.Add((Time.unscaledTime + m_lag, deliver));

    /// <summary>Hands on the messages that are due and were queued before this frame.</summary>
    public void Deliver()
    {
        var due = queue.Where(m => m.Due <= Time.unscaledTime).ToList();
        queue.RemoveAll(due.Contains);
        foreach (var m in due)
            try { m.Deliver(); } catch (Exception e) { Engine.Print("[Error  :Network] " + (e.InnerException ?? e)); }
    }

    internal static void Print(long target, string name, object[] args)
        => Engine.Print("-> peer " + target + ": " + name + string.Concat(args.Select(a => " " + a)));
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>The data the next woken view takes, set by whoever spawns the object.</summary>
    public static ZDO m_initZDO;
    ZDO m_zdo;
    readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    void Awake() { m_zdo = m_initZDO; m_initZDO = null; }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == ZNet.instance.GetUID();
    public ZDO GetZDO() => m_zdo;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(m_zdo.GetOwner(), method, args);

    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (target == ZNet.instance.GetUID()) Receive(target, method, args);
        else ZRoutedRpc.Print(target, method, args);
    }

    /// <summary>A message for this object arriving from a peer, handed on by a later frame.</summary>
    public void Receive(long sender, string method, params object[] args)
        => ZRoutedRpc.instance.Post(() => { if (this != null && m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f.Invoke(sender, args); });
}

public readonly struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
}

public sealed class ZDO
{
    public ZDOID m_uid;
    long owner;
    Vector3 position;
    readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public ZDO(ZDOID id, long owner, Vector3 position) { m_uid = id; this.owner = owner; this.position = position; }
    public long GetOwner() => owner;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public long GetLong(string key, long defaultValue = 0) => values.TryGetValue(key, out var v) && v is long l ? l : defaultValue;
    public void Set(string key, string value) => values[key] = value;
    public void Set(string key, int value) => values[key] = value;
    public void Set(string key, long value) => values[key] = value;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDO CreateNewZDO(ZDOID id, long owner, Vector3 position) => objects[id] = new ZDO(id, owner, position);
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var zdo) ? zdo : null;
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    public GameObject GetPrefab(string name) => name != null && m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;
}

public sealed class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() { stream = new MemoryStream(); writer = new BinaryWriter(stream); }
    public ZPackage(byte[] data) { stream = new MemoryStream(data); reader = new BinaryReader(stream); }
    public byte[] GetArray() { writer?.Flush(); return stream.ToArray(); }

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public sealed class EnvMan
{
    public const double DayLength = 1800;
    public static EnvMan instance;
    /// <summary>The in-game day from game time; a day begins at dawn.</summary>
    public int GetDay() => (int)(ZNet.instance.m_netTime / DayLength);
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Engine.Print("[Screen] " + text);
}
