/*
 * Exercises the settings pipeline end to end and in isolation. The early facts run a fresh world
 * folder through Start with scripted console commands, then check the printed output and the
 * settings file on disk. They read the output after a named command with Start.After, passing 1 or
 * 2 to reach a later repeat of that command. The last facts call SettingsFile.Parse and LiveConfig
 * directly to pin down parsing, the settle delay and the rejection rules without a running world.
 */
using System;
using System.IO;
using System.Linq;
using WantedExtensions.Core;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// This is a Config payload as a server would send it. Its Same value is the field the client
    /// test later swaps by plain string replacement.
    /// </summary>
    const string Settings = "{\"Columns\":5,\"Rows\":8,\"Enabled\":true,\"CostItem\":\"Coins\",\"CostAmount\":70,\"Same\":70,\"Minus\":15,\"Plus\":15,\"CooldownSeconds\":2.0,\"BoardDailyLimit\":5,\"PlayerDailyLimit\":3}";

    [Fact]
    public void WithoutAFileTheFullSchemaIsWritten()
    {
        var folder = Start.NewFolder();
        var output = Start.Run(folder, "quit");
        var text = File.ReadAllText(Start.Settings(folder));
        Assert.Contains("Config ready.", output);
        // The schema has 13 keys. Each is written as "Key = value" under its own "## " comment
        // line, so both counts must be 13.
        Assert.Equal(13, Start.Count(text, " = "));
        Assert.Equal(13, Start.Count(text, "\n## "));
        Assert.Contains("## Percent; three chances must total 100.\nSameChance = 70\n", text);
    }

    [Fact]
    public void AFileMissingKeysIsRewrittenKeepingItsValues()
    {
        var folder = Start.NewFolder();
        // Only 2 of the 13 keys are present. Loading must keep 6 and 50 and add the rest, so the
        // rewritten file again has 13 assignments and the game output reflects the kept values.
        File.WriteAllText(Start.Settings(folder), "[Chest]\nColumns = 6\n[Reroll]\nCostAmount = 50\n");
        var output = Start.Run(folder, "hover", "chest");
        var text = File.ReadAllText(Start.Settings(folder));
        Assert.Equal(13, Start.Count(text, " = "));
        Assert.Contains("Columns = 6\n", text);
        Assert.Contains("CostAmount = 50\n", text);
        Assert.Contains("(50 Coins)", Start.After(output, "hover"));
        Assert.StartsWith("Chest 6x8", Start.After(output, "chest"));
    }

    [Fact]
    public void AnInvalidFileIsLeftAsItWasAndRerollsWait()
    {
        var folder = Start.NewFolder();
        // SameChance 50 breaks the rule that the chances total 100. The byte comparison below
        // proves the file is not rewritten in any form, line endings included.
        File.WriteAllText(Start.Settings(folder), "[Reroll]\r\nSameChance = 50\r\n");
        var before = File.ReadAllBytes(Start.Settings(folder));
        var output = Start.Run(folder, "hover", "give Coins 100", "reroll");
        Assert.Equal(before, File.ReadAllBytes(Start.Settings(folder)));
        Assert.Contains("Config is invalid; new rerolls unavailable until corrected: Reroll chances must be non-negative and total 100.", output);
        Assert.Contains("waiting for server settings", Start.After(output, "hover"));
        Assert.Contains("Waiting for Wanted Extensions on the server.", Start.After(output, "reroll"));
    }

    [Fact]
    public void TheServerReloadsEditsAndKeepsTheLastValidSettings()
    {
        // 70000 characters is more than the 64 KiB limit named in the expected message, so reading
        // fails on size.
        var huge = new string('x', 70000);
        // A valid cost edit reloads, and SameChance 1 is rejected while 40 stays in force.
        // Restoring 70 reloads again, the oversized CostItem is refused, and Coins is then written
        // back.
        var output = Start.Run(Start.NewFolder(),
            "config Reroll.CostAmount 40", "wait 3", "hover",
            "config Reroll.SameChance 1", "wait 5", "hover",
            "config Reroll.SameChance 70", "wait 3", "hover",
            "config Reroll.CostItem " + huge, "wait 5", "config Reroll.CostItem Coins", "wait 3");
        Assert.Contains("Server config reloaded", Start.After(output, "wait 3"));
        Assert.Contains("(40 Coins)", Start.After(output, "hover"));
        // The bad text stays in the file for the whole wait, yet the rejection must be reported
        // exactly once.
        Assert.Equal(1, Start.Count(output, "Config edit rejected; last valid settings retained: Reroll chances"));
        Assert.Contains("(40 Coins)", Start.After(output, "hover", 1));
        Assert.Contains("Server config reloaded", Start.After(output, "wait 3", 1));
        Assert.Equal(1, Start.Count(output, "Cannot read config; last valid settings retained: Config exceeds 64 KiB."));
    }

    [Fact]
    public void TheServerAnswersAPeerAskingForSettings()
    {
        // Peer 2 asks and gets a Config reply addressed to it. CostAmount 100 is the untouched
        // default, unlike the 70 in the Settings constant.
        var output = Start.Run(Start.NewFolder(), "from 2 friends.valheim.wantedextensions.AskConfig");
        Assert.Contains("-> peer 2: friends.valheim.wantedextensions.Config {\"Columns\":5,\"Rows\":8,", output);
        Assert.Contains("\"CostAmount\":100,", output);
    }

    [Fact]
    public void AClientTakesSettingsOnlyFromItsServer()
    {
        // The {0} placeholder is the sending peer. A message from peer 3 is ignored, because the
        // client asks peer 1. Peer 1's settings give the 70 Coins prompt. A Same of 5 breaks the
        // chance total, so sync is reported unavailable and rerolls wait again.
        const string send = "from {0} friends.valheim.wantedextensions.Config ";
        var output = new Start(Start.NewFolder(), client: true).Send("wait 6",
            string.Format(send, 3) + Settings, "hover",
            string.Format(send, 1) + Settings, "hover",
            string.Format(send, 1) + Settings.Replace("\"Same\":70", "\"Same\":5"), "hover", "give Coins 100", "reroll").Finish();
        Assert.True(Start.Count(output, "-> peer 1: friends.valheim.wantedextensions.AskConfig") >= 2);
        Assert.Contains("waiting for server settings", Start.After(output, "hover"));
        Assert.Contains("[Shift + Use] Reroll notices (70 Coins)", Start.After(output, "hover", 1));
        Assert.Contains("Server settings sync unavailable", output);
        Assert.Contains("waiting for server settings", Start.After(output, "hover", 2));
        Assert.Contains("Waiting for Wanted Extensions on the server.", Start.After(output, "reroll"));
    }

    /// <summary>
    /// Complete sets every key to a value that differs from the defaults. It also holds a blank
    /// line and a "## comment = ignored" line, which must not be read as an assignment.
    /// </summary>
    const string Complete = "[Chest]\n## comment = ignored\nColumns = 6\nRows = 9\n\n[Reroll]\nEnabled = false\nCostItem = Wood\nCostAmount = 25\n" +
        "SameChance = 50\nMinusChance = 25\nPlusChance = 25\nCooldownSeconds = 2.5\n[DailyLimits]\nBoardEnabled = true\nBoardLimit = 4\n" +
        "PlayerEnabled = true\nPlayerLimit = 7\n";

    [Fact]
    public void SettingsFileReadsEveryKeyInInvariantCulture()
    {
        // CooldownSeconds 2.5 is written with a dot decimal, and the assertions check that it
        // parses to 2.5.
        var s = SettingsFile.Parse(Complete, true);
        Assert.Equal((6, 9, false, "Wood", 25), (s.Columns, s.Rows, s.Enabled, s.CostItem, s.CostAmount));
        Assert.Equal((50, 25, 25, 2.5), (s.Same, s.Minus, s.Plus, s.CooldownSeconds));
        Assert.Equal((true, 4, true, 7), (s.BoardDailyLimitEnabled, s.BoardDailyLimit, s.PlayerDailyLimitEnabled, s.PlayerDailyLimit));
    }

    [Fact]
    public void SettingsFileRejectsMissingKeysOnlyWhenCompleteAndBadValuesAlways()
    {
        // Dropping Rows makes the text incomplete. With true this is an error naming Chest.Rows,
        // and with false the default 8 fills in.
        var partial = Complete.Replace("Rows = 9\n", "");
        Assert.Contains("Chest.Rows", Assert.ThrowsAny<Exception>(() => SettingsFile.Parse(partial, true)).Message);
        Assert.Equal(8, SettingsFile.Parse(partial, false).Rows);
        // A malformed number such as 2x fails even when partial text is allowed, and the error
        // names the key. Columns 9 parses but is refused with an ArgumentException.
        Assert.Contains("Reroll.CostAmount", Assert.ThrowsAny<Exception>(() => SettingsFile.Parse(Complete.Replace("25\nSame", "2x\nSame"), false)).Message);
        Assert.Throws<ArgumentException>(() => SettingsFile.Parse(Complete.Replace("Columns = 6", "Columns = 9"), false));
    }

    [Fact]
    public void LiveConfigAppliesASettledTextAndReportsARejectedOneOnce()
    {
        // A changed text applies only once it has been seen unchanged for 0.75. It is seen at 2,
        // still pending at 2.5 (0.5 elapsed) and applied at 2.75.
        var live = new LiveConfig(0.75);
        Assert.Equal(ReloadResult.Applied, live.Prime("[Reroll]\nCostAmount = 30\n", true));
        Assert.Equal(30, live.LastGood.CostAmount);
        Assert.Equal(ReloadResult.Unchanged, live.Observe("[Reroll]\nCostAmount = 30\n", 1));
        Assert.Equal(ReloadResult.Pending, live.Observe(Complete, 2));
        Assert.Equal(ReloadResult.Pending, live.Observe(Complete, 2.5));
        Assert.Equal(ReloadResult.Applied, live.Observe(Complete, 2.75));
        Assert.Equal(25, live.LastGood.CostAmount);
        var incomplete = Complete.Replace("PlayerLimit = 7\n", "");
        // Observed edits must be complete. The text missing PlayerLimit is rejected once settled
        // at 4 while LastGood keeps 25, and at 5 it reads Unchanged so the error is not repeated.
        Assert.Equal(ReloadResult.Pending, live.Observe(incomplete, 3));
        Assert.Equal(ReloadResult.Rejected, live.Observe(incomplete, 4));
        Assert.Contains("DailyLimits.PlayerLimit", live.Error);
        Assert.Equal(25, live.LastGood.CostAmount);
        Assert.Equal(ReloadResult.Unchanged, live.Observe(incomplete, 5));
    }

    [Fact]
    public void PrimeRejectsAnInvalidTextAndKeepsTheLastGood()
    {
        var live = new LiveConfig(1);
        // Prime applies or rejects at once, with no settle wait. Nothing has been applied yet, so
        // a rejected CostAmount 0 leaves LastGood null. Rows = x is rejected later while the Rows
        // 9 from Complete survives.
        Assert.Equal(ReloadResult.Rejected, live.Prime("[Reroll]\nCostAmount = 0\n", true));
        Assert.Null(live.LastGood);
        Assert.Equal(ReloadResult.Rejected, live.Prime(Complete.Replace("Rows = 9\n", ""), false));
        Assert.Equal(ReloadResult.Applied, live.Prime(Complete, false));
        Assert.Equal(ReloadResult.Rejected, live.Prime("[Chest]\nRows = x\n", true));
        Assert.Equal(9, live.LastGood.Rows);
    }
}
