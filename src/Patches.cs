/*
 * Holds Harmony patch bodies that turn matching containers into reroll boards. They size each
 * board, attach a BoardAgent, add a Shift+Use reroll and hover text, and block opening, taking or
 * posting while a BoardAgent is busy. The bool-returning methods return false to skip the patched
 * method and true to let it run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WantedExtensions.Core;

namespace WantedExtensions;

internal static class Patches
{
    internal static void BeforeContainer(Container __instance)
    {
        if (!Compatibility.IsBoard(__instance.gameObject)) return;
        RerollSettings? settings = Plugin.Effective;
        ZDO? zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
        // A board never becomes smaller than the size stored in its ZDO; with Columns 4 and a
        // stored width of 6, the width is 6, and with no settings and no ZDO it is 5 by 2.
        __instance.m_width = Math.Max(settings?.Columns ?? 5, zdo?.GetInt(BoardAgent.WidthKey, 5) ?? 5);
        __instance.m_height = Math.Max(settings?.Rows ?? 2, zdo?.GetInt(BoardAgent.HeightKey, 2) ?? 2);
    }

    internal static void AfterContainer(Container __instance)
    {
        if (!Compatibility.IsBoard(__instance.gameObject)) return;
        if (__instance.GetComponent<BoardAgent>() == null) __instance.gameObject.AddComponent<BoardAgent>();
    }

    /// <summary>
    /// Resizes the board prefab to the effective settings when the prefab field exists and settings
    /// are known, then, if a scene is loaded, attaches an agent to each existing board that lacks
    /// one.
    /// </summary>
    internal static void AfterRegister()
    {
        FieldInfo? prefabField = AccessTools.Field(Compatibility.PrefabType, "Prefab");
        if (prefabField?.GetValue(null) is GameObject prefab && Plugin.Effective != null &&
            prefab.GetComponent<Container>() is { } prefabContainer)
        {
            prefabContainer.m_width = Plugin.Effective.Columns;
            prefabContainer.m_height = Plugin.Effective.Rows;
        }

        if (ZNetScene.instance == null) return;
        foreach (Container container in UnityEngine.Object.FindObjectsOfType<Container>())
            if (Compatibility.IsBoard(container.gameObject) && container.GetComponent<BoardAgent>() == null)
                container.gameObject.AddComponent<BoardAgent>();
    }

    internal static bool FaceInteract(Component __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        // Only a non-held alternate use by the local player is taken over; every other interaction
        // reaches the patched method.
        if (!alt || hold || user != Player.m_localPlayer) return true;
        BoardAgent? board = __instance.GetComponentInParent<BoardAgent>();
        if (board == null) return true;
        board.Request();
        __result = true;
        return false;
    }

    internal static void Hover(Component __instance, ref string __result)
    {
        if (__instance.GetComponentInParent<BoardAgent>() == null) return;
        RerollSettings? settings = Plugin.Effective;
        // Without effective settings, only a waiting line is shown, since limits and cost are
        // unknown.
        if (settings == null)
        {
            __result += "\nWanted Extensions: waiting for server settings.";
            return;
        }
        if (!settings.Enabled) return;
        if (!__instance.GetComponentInParent<BoardAgent>().CanPurchase(out string reason))
        {
            __result += "\nReroll unavailable: " + reason;
            return;
        }
        // Cost and limit lines are shown only when a purchase is currently possible.
        __result += $"\n[Shift + Use] Reroll notices ({settings.CostAmount} {settings.CostItem})";
        if (settings.BoardDailyLimitEnabled)
            __result += $"\nBoard limit: {settings.BoardDailyLimit} successful rerolls per day.";
        if (settings.PlayerDailyLimitEnabled)
            __result += $"\nYour limit: {settings.PlayerDailyLimit} per day across all boards.";
    }

    internal static bool ContainerInteract(Container __instance, ref bool __result)
    {
        BoardAgent? board = __instance.GetComponent<BoardAgent>();
        // A busy board refuses to open and reports failure through __result.
        if (board is not { Busy: true }) return true;
        Plugin.Tell("Someone is rerolling this board. Please wait.");
        __result = false;
        return false;
    }

    internal static bool Take(Component __instance)
    {
        if (__instance.GetComponent<BoardAgent>() is not { Busy: true }) return true;
        Plugin.Tell("Someone is rerolling this board. Please wait.");
        return false;
    }

    /// <summary>
    /// __0 binds the patched method's first argument, which is used as the id of the peer asking to
    /// open.
    /// </summary>
    internal static bool OpenOnOwner(Container __instance, long __0)
    {
        BoardAgent? board = __instance.GetComponent<BoardAgent>();
        ZNetView? view = __instance.GetComponent<ZNetView>();
        // This runs only on the owner of a busy board. If TryOpenReply cannot name the open reply,
        // the original open handler runs.
        if (board is not { Busy: true } || view == null || !view.IsOwner()) return true;
        if (!board.TryOpenReply(out string reply)) return true;
        // The requester gets a refused open reply instead of the board contents.
        view.InvokeRPC(__0, reply, false);
        // The requesting peer is also warned that the board is busy.
        board.WarnPeer(__0);
        return false;
    }

    internal static bool TakeOnOwner(Component __instance, long sender, int slot)
    {
        BoardAgent? board = __instance.GetComponent<BoardAgent>();
        if (board is not { Busy: true }) return true;
        ZNetView? view = __instance.GetComponent<ZNetView>();
        // Only the owner replies with an empty take for the slot. Every peer skips the original
        // while the board is busy, so nothing is removed.
        if (view!.IsOwner())
        {
            view.InvokeRPC(sender, "Wanted_Taken", slot, "");
            board.WarnPeer(sender);
        }
        return false;
    }

    /// <summary>
    /// The original posting code runs unless the board is busy.
    /// </summary>
    internal static bool Post(Component __instance)
        => __instance.GetComponent<BoardAgent>() is not { Busy: true };
}
