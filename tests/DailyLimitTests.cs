/*
 * Checks the daily reroll caps both end to end and at unit level. The end-to-end tests write a
 * [DailyLimits] section into a fresh folder's settings and drive the program through Start with
 * scripted commands, then read its screen output. The ledger test reruns one folder to see the
 * count persist, then damages and deletes the JSON ledger. The client test plays the server by
 * hand, sending the quota requests back with their action changed. The last tests call
 * DailyQuota.Apply directly with small day and time numbers.
 */
using System;
using System.IO;
using WantedExtensions.Core;
using Xunit;

public class DailyLimitTests
{
    /// <summary>
    /// Each call makes a new folder, so no ledger or settings carry over between tests; the limits
    /// text follows the section header as key = value lines.
    /// </summary>
    static string Folder(string limits)
    {
        var folder = Start.NewFolder();
        File.WriteAllText(Start.Settings(folder), "[DailyLimits]\n" + limits);
        return folder;
    }

    /// <summary>
    /// The ledger sits in the folder's config directory next to its .bak copy; the tests damage it,
    /// delete it and compare the backup byte for byte.
    /// </summary>
    static string Ledger(string folder) => Path.Combine(Start.Config(folder), "friends.valheim.wantedextensions.limits.7260151021.json");

    [Fact]
    public void TheBoardLimitRefusesTheThirdRerollWithoutPayment()
    {
        // BoardLimit 2 lets the first two rerolls through and denies the third. 400 coins less two
        // payments of 100 leaves 200, shown as five stacks of 40, so the denied attempt took
        // nothing.
        var output = Start.Run(Folder("BoardEnabled = true\nBoardLimit = 2\n"), "hover", "give Coins 400",
            "reroll", "wait 3", "reroll", "wait 3", "reroll", "wait 3", "inventory");
        Assert.Contains("Board limit: 2 successful rerolls per day.", Start.After(output, "hover"));
        // The index counts from zero, so this reads the text after the second wait, where the
        // second reroll still succeeds.
        Assert.Contains("Board rerolled", Start.After(output, "wait 3", 1));
        Assert.Contains("This board's daily limit of 2 rerolls is reached. No payment taken.", Start.After(output, "wait 3", 2));
        Assert.Equal("Inventory: Coins 40, Coins 40, Coins 40, Coins 40, Coins 40", Start.After(output, "inventory"));
    }

    [Fact]
    public void ThePlayerLimitCountsAcrossBoards()
    {
        // Reroll one is on board 1, rerolls two and three on board 2, and reroll four back on
        // board 1. Only two may succeed, and the third and fourth are denied, so the count follows
        // the player rather than the board.
        var output = Start.Run(Folder("PlayerEnabled = true\nPlayerLimit = 2\n"), "give Coins 400",
            "reroll", "wait 3", "board 2", "hover", "reroll", "wait 3", "reroll", "wait 3", "board 1", "reroll", "wait 3");
        Assert.Contains("Your limit: 2 per day across all boards.", Start.After(output, "hover"));
        Assert.Equal(2, Start.Count(output, "[Screen] Board rerolled"));
        Assert.Contains("Your daily limit of 2 rerolls is reached.", Start.After(output, "wait 3", 2));
        Assert.Contains("Your daily limit of 2 rerolls is reached.", Start.After(output, "wait 3", 3));
    }

    [Fact]
    public void TheCountsResetAtDawn()
    {
        // Both limits are 1, so the second reroll is denied; after dawn the same board and player
        // may reroll again, so both counts start over.
        var output = Start.Run(Folder("BoardEnabled = true\nBoardLimit = 1\nPlayerEnabled = true\nPlayerLimit = 1\n"), "give Coins 400",
            "reroll", "wait 3", "reroll", "wait 3", "dawn", "reroll", "wait 3");
        Assert.Contains("limit of 1 rerolls is reached", Start.After(output, "wait 3", 1));
        Assert.Contains("Board rerolled", Start.After(output, "wait 3", 2));
    }

    [Fact]
    public void TheLedgerPersistsAndADamagedOneIsLeftForRecovery()
    {
        // The same folder is used across several Start.Run calls, so the denial in the second run
        // can only come from the ledger written by the first.
        var folder = Folder("BoardEnabled = true\nBoardLimit = 1\n");
        Assert.Contains("Board rerolled", Start.Run(folder, "give Coins 200", "reroll", "wait 3"));
        Assert.Contains("This board's daily limit of 1 rerolls is reached.", Start.Run(folder, "give Coins 100", "reroll", "wait 3"));

        // A ledger that cannot be parsed makes the limits unavailable. The request is kept pending
        // rather than charged, and it expires within the 20 seconds waited. The 100 coins given in
        // that run remain as 40 + 40 + 20, and the damaged file is left exactly as written.
        File.WriteAllText(Ledger(folder), "{bad");
        var output = Start.Run(folder, "give Coins 100", "reroll", "wait 20", "inventory");
        Assert.Equal(1, Start.Count(output, "Daily reroll limits unavailable; pending requests are retained."));
        Assert.Contains("Reroll reservation expired.", output);
        Assert.Contains("Coins 40, Coins 40, Coins 20", output);
        Assert.Equal("{bad", File.ReadAllText(Ledger(folder)));

        // With the ledger gone but its .bak present, the program reports recovery files and
        // neither recreates the ledger nor alters the backup.
        File.Delete(Ledger(folder));
        var backup = File.ReadAllBytes(Ledger(folder) + ".bak");
        output = Start.Run(folder, "give Coins 100", "reroll", "wait 6");
        Assert.Equal(1, Start.Count(output, "Daily quota ledger is missing but recovery files exist."));
        Assert.False(File.Exists(Ledger(folder)));
        Assert.Equal(backup, File.ReadAllBytes(Ledger(folder) + ".bak"));
    }

    [Fact]
    public void AClientAsksItsServerAndTakesOnlyItsReplies()
    {
        // Settings the client receives from its server, peer 1, as JSON using the RerollSettings
        // field names.
        const string settings = "{\"BoardDailyLimitEnabled\":true,\"BoardDailyLimit\":5}";
        const string ask = "-> peer 1: friends.valheim.wantedextensions.DailyQuota.v1 ", reply = "friends.valheim.wantedextensions.DailyQuota.v1.Reply ";
        var start = new Start(Start.NewFolder(), client: true);
        start.Send("from 1 friends.valheim.wantedextensions.Config " + settings, "give Coins 100", "reroll");
        // The returned text begins with the ask prefix, so cutting it off leaves the JSON payload
        // of the reserve request.
        var reserve = start.Until(ask).Substring(ask.Length);
        Assert.Contains("\"Action\":\"reserve\"", reserve);
        // The forged reply echoes the request with its action turned to reserved, keeping the id
        // and every other field.
        var reserved = reserve.Replace("\"reserve\"", "\"reserved\"");
        // The same reply first comes from peer 2, which is not the server. The inventory read in
        // between still shows the full 100 coins, so that reply was ignored, and only peer 1's
        // copy moves the client on to commit.
        start.Send("from 2 " + reply + reserved, "wait 1", "inventory", "from 1 " + reply + reserved, "wait 1");
        var commit = start.Until(ask + "{\"Action\":\"commit\"").Substring(ask.Length);
        start.Send("from 1 " + reply + commit.Replace("\"commit\"", "\"committed\""), "wait 1");
        var output = start.Finish();
        Assert.Equal("Inventory: Coins 40, Coins 40, Coins 20", Start.After(output, "inventory"));
        // Index 2 is the third wait 1, sent after the committed reply.
        Assert.Contains("Board rerolled", Start.After(output, "wait 1", 2));
    }

    /// <summary>
    /// Shared limits for the unit tests: two per board and three per player.
    /// </summary>
    static readonly RerollSettings Limits = new RerollSettings { BoardDailyLimitEnabled = true, BoardDailyLimit = 2, PlayerDailyLimitEnabled = true, PlayerDailyLimit = 3 };
    /// <summary>
    /// Ids are 32-digit zero-padded numbers, the same length as the transaction ids in the receipt
    /// journal.
    /// </summary>
    static string Id(int n) => n.ToString("D32");

    [Fact]
    public void AnExpiredReservationNoLongerCounts()
    {
        var quota = new DailyQuota();
        // Two reservations at time 10 that last until 25 fill board b's limit of 2, so a third at
        // time 20 is denied. At time 30 both have expired, the third is reserved, and the expired
        // ones are dropped, which leaves one entry.
        quota.Apply("reserve", Id(1), "b", "p", 3, 10, 25, Limits);
        quota.Apply("reserve", Id(2), "b", "p", 3, 10, 25, Limits);
        Assert.Equal("denied", quota.Apply("reserve", Id(3), "b", "p", 3, 20, 35, Limits).State);
        var later = quota.Apply("reserve", Id(3), "b", "p", 3, 30, 45, Limits);
        Assert.Equal(("reserved", true), (later.State, later.Changed));
        Assert.Single(quota.Entries);
    }

    [Fact]
    public void RepeatedStepsAnswerTheSameWithoutChange()
    {
        var quota = new DailyQuota();
        // Repeating a step for the same id gives the same state with Changed false. This holds for
        // a second reserve and for a second commit at time 40, past the expiry of 25. It also
        // holds for the release of id 9, which was never seen.
        Assert.True(quota.Apply("reserve", Id(1), "b", "p", 3, 10, 25, Limits).Changed);
        var again = quota.Apply("reserve", Id(1), "b", "p", 3, 11, 25, Limits);
        Assert.Equal(("reserved", false), (again.State, again.Changed));
        Assert.True(quota.Apply("commit", Id(1), "b", "p", 3, 12, 25, Limits).Changed);
        var twice = quota.Apply("commit", Id(1), "b", "p", 3, 40, 25, Limits);
        Assert.Equal(("committed", false), (twice.State, twice.Changed));
        var release = quota.Apply("release", Id(9), "b", "p", 3, 41, 25, Limits);
        Assert.Equal(("released", false), (release.State, release.Changed));
        Assert.Equal(("released", false), (quota.Apply("release", Id(1), "b", "p", 3, 41, 25, Limits).State, false));
        Assert.Single(quota.Entries);
    }

    [Fact]
    public void CommitOfAnUnknownIdIsCheckedAgainstTheLimits()
    {
        var quota = new DailyQuota();
        // A commit with no reservation is checked like a reserve. After two commits on board b, a
        // third there is denied even for another player, q, and nothing changes.
        Assert.Equal("committed", quota.Apply("commit", Id(1), "b", "p", 3, 10, 25, Limits).State);
        Assert.Equal("committed", quota.Apply("commit", Id(2), "b", "p", 3, 10, 25, Limits).State);
        var denied = quota.Apply("commit", Id(3), "b", "q", 3, 10, 25, Limits);
        Assert.Equal(("denied", false), (denied.State, denied.Changed));
        Assert.EndsWith("No payment taken.", denied.Message);
        // Board c is free and player p has two, so this commit is allowed and p reaches the player
        // limit of 3. A reserve on day 3 is then denied, the same reserve on day 4 goes through,
        // and Copy shows only that one entry left.
        Assert.Equal("committed", quota.Apply("commit", Id(3), "c", "p", 3, 10, 25, Limits).State);
        Assert.Equal("denied", quota.Apply("reserve", Id(4), "d", "p", 3, 10, 25, Limits).State);
        Assert.Equal("reserved", quota.Apply("reserve", Id(4), "d", "p", 4, 10, 25, Limits).State);
        Assert.Single(quota.Copy().Entries);
    }

    [Fact]
    public void ValidateRejectsAMalformedLedger()
    {
        var quota = new DailyQuota();
        quota.Apply("reserve", Id(1), "b", "p", 3, 10, 25, Limits);
        // Validate accepts a ledger built by Apply. It rejects a duplicated entry, a null entry
        // list, or an entry with only Id and Player set.
        quota.Validate();
        quota.Entries.Add(quota.Copy().Entries[0]);
        Assert.ThrowsAny<Exception>(() => quota.Validate());
        Assert.ThrowsAny<Exception>(() => new DailyQuota { Entries = null }.Validate());
        Assert.ThrowsAny<Exception>(() => new DailyQuota { Entries = { new DailyQuota.Entry { Id = Id(1), Player = "p" } } }.Validate());
    }
}
