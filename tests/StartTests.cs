/*
 * Checks plugin startup and teardown. One fact runs a scripted world and reads the load banner and
 * board prompt. InProcessTests builds World objects in this process with Engine.Print captured. It
 * checks that a missing Wanted mod disables the extension, and that quitting removes every Harmony
 * patch and BoardAgent so a second world starts clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginLoadsAndTheBoardOffersAReroll()
    {
        var output = Start.Run(Start.NewFolder(), "hover", "quit");
        Assert.Contains("[Info   :Wanted Extensions] Wanted Extensions 0.1.9 preview loaded for Wanted 1.0.2.", output);
        Assert.Contains("Wanted board\n[Use] Open the chest\n[Shift + Use] Reroll notices (100 Coins)", Start.After(output, "hover"));
    }
}

/// <summary>Worlds started inside this process, one after another.</summary>
public class InProcessTests
{
    /// <summary>
    /// Only methods with at least one patch owner count, so a method whose patches were all removed
    /// does not keep the result non-empty.
    /// </summary>
    static IEnumerable<System.Reflection.MethodBase> Patched() => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Count > 0);
    /// <summary>
    /// Engine.Print is replaced so every printed line lands in the returned list. Each test calls
    /// this before building its world.
    /// </summary>
    static List<string> Capture() { var printed = new List<string>(); Engine.Print = printed.Add; return printed; }

    [Fact]
    public void WithoutTheModTheExtensionIsDisabledAndUnpatched()
    {
        var printed = Capture();
        // Without the Wanted mod the extension must log an error, skip its banner and apply no
        // patches.
        var world = new World(Start.NewFolder(), false, withWanted: false);
        world.Frames(20);
        world.Quit();
        Assert.Contains(printed, l => l.StartsWith("[Error  :Wanted Extensions] Extension disabled: "));
        Assert.DoesNotContain(printed, l => l.Contains("preview loaded"));
        Assert.Empty(Patched());
    }

    [Fact]
    public void QuitUnpatchesAndANewWorldStartsClean()
    {
        var folder = Start.NewFolder();
        var printed = Capture();
        var first = new World(folder, false);
        first.Run("give Coins 100");
        first.Run("reroll");
        first.Run("wait 1");
        first.Quit();
        Assert.Empty(Patched());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<WantedExtensions.BoardAgent>());

        // Clearing the list means the single prompt counted below comes from the second world
        // alone.
        printed.Clear();
        var second = new World(folder, false);
        second.Run("hover");
        Assert.Single(UnityEngine.Object.FindObjectsOfType<WantedExtensions.BoardAgent>());
        Assert.Equal(1, Start.Count(string.Join("\n", printed), "[Shift + Use] Reroll notices (100 Coins)"));
        second.Quit();
    }
}
