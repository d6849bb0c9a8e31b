/*
 * Drives a paid reroll of a board's notices through Start and checks three things: what the player
 * sees, what is left in the inventory and what the receipt journal records. The inventory line
 * lists coin stacks, so their sum shows whether the 100-coin payment was taken, kept or returned.
 * Further tests cover refusals and refunds after a cancelled or interrupted reroll. Others cover
 * the lock a reroll puts on the board, the face's hover text, chest resizing and the chest
 * preview.
 */
using System.IO;
using System.Linq;
using Xunit;

public class RerollTests
{
    /// <summary>
    /// The asserts below expect "State": "committed" with a space after the colon, so the journal
    /// is read as written, without parsing.
    /// </summary>
    static string Journal(string folder) => File.ReadAllText(Path.Combine(Start.Config(folder), "friends.valheim.wantedextensions.receipts.json"));

    [Fact]
    public void APaidRerollReplacesTheNoticesAndKeepsAReceipt()
    {
        var folder = Start.NewFolder();
        // The board starts with four notices. The reroll pays 100 of 300 coins, leaving 200 as 20
        // + 40 + 40 + 40 + 40 + 20, and the pattern allows three, four or five new notices.
        var output = Start.Run(folder, "give Coins 300", "notices", "reroll", "wait 1", "notices", "inventory");
        Assert.Contains("[Screen] Reroll requested. Please wait.", Start.After(output, "reroll"));
        Assert.Matches(@"\[Screen\] Board rerolled: 4 → [345] notices\. Paid 100 Coins\.", Start.After(output, "wait 1"));
        Assert.NotEqual(Start.After(output, "notices"), Start.After(output, "notices", 1));
        Assert.Equal("Inventory: Coins 20, Coins 40, Coins 40, Coins 40, Coins 40, Coins 20", Start.After(output, "inventory"));
        Assert.Contains("\"State\": \"committed\"", Journal(folder));
    }

    [Fact]
    public void ARerollIsRefusedWithoutPayment()
    {
        // The first reroll, with only 50 coins, is refused outright. The final inventory still
        // holds 150 (40 + 40 + 40 + 30), so no later refusal took payment: not after walking away,
        // not with the chest open, not while rerolls were disabled, and not once all four notices
        // were taken.
        var output = Start.Run(Start.NewFolder(), "give Coins 50", "reroll", "give Coins 100", "walk 10", "reroll", "wait 12",
            "walk 2", "open", "wait 0.5", "reroll", "close", "config Reroll.Enabled false", "wait 3", "reroll",
            "config Reroll.Enabled true", "wait 3", "take 0", "take 1", "take 2", "take 3", "wait 1", "reroll", "inventory");
        Assert.Contains("Need 100 Coins in your inventory (equipped items excluded).", Start.After(output, "reroll"));
        Assert.Contains("Reroll request was not recorded. No payment taken; try again.", Start.After(output, "wait 12"));
        Assert.Contains("Someone is using this board's chest. Please wait.", Start.After(output, "reroll", 2));
        Assert.Contains("Paid rerolls are disabled by the server.", Start.After(output, "reroll", 3));
        // The four take commands empty a board that started with four notices, so the fifth reroll
        // has nothing to replace.
        Assert.Contains("This board is empty. Wait for dawn restocking. No payment taken.", Start.After(output, "reroll", 4));
        Assert.Equal("Inventory: Coins 40, Coins 40, Coins 40, Coins 30", Start.After(output, "inventory"));
    }

    [Fact]
    public void ACancelledRerollRefundsThePayment()
    {
        var folder = Start.NewFolder();
        // Under lag 10 the reroll is cancelled within the 60 seconds waited, the 100 coins come
        // back as 40 + 40 + 20 and the receipt is marked refunded.
        var output = Start.Run(folder, "give Coins 100", "lag 10", "reroll", "wait 60", "inventory");
        Assert.Contains("[Screen] Reroll cancelled. Your payment was returned.", Start.After(output, "wait 60"));
        Assert.Equal("Inventory: Coins 40, Coins 40, Coins 20", Start.After(output, "inventory"));
        Assert.Contains("\"State\": \"refunded\"", Journal(folder));
    }

    [Fact]
    public void ARefundWaitsForRoomAndCompletesByItself()
    {
        // The inventory is packed with stone before the refund is due, so the refund waits and
        // asks for room. Once 90 stone go into the chest the refund lands by itself, ending as 40
        // + 40 + 20 coins.
        var output = Start.Run(Start.NewFolder(), "give Coins 100", "give Stone 870", "lag 10", "reroll", "wait 25",
            "give Stone 90", "wait 30", "put Stone 90", "wait 10", "inventory");
        Assert.Contains("Make room in your inventory for the pending refund; it will retry automatically.", Start.After(output, "wait 30"));
        Assert.Contains("Reroll cancelled. Your payment was returned.", Start.After(output, "wait 10"));
        Assert.EndsWith("Stone 30, Coins 40, Coins 40, Coins 20", Start.After(output, "inventory"));
    }

    [Fact]
    public void AJournalFromAnEarlierRunIsRefundedOrHeldForReview()
    {
        var folder = Start.NewFolder();
        // A string.Format template in which doubled braces are literal JSON braces, {0} is the
        // 32-character id and {1} the state.
        const string receipt = "{{\"Id\":\"{0}\",\"Character\":\"431226\",\"CostItem\":\"Coins\",\"State\":\"{1}\",\"World\":7260151021,\"BoardUser\":1,\"BoardObject\":101,\"CostAmount\":100,\"Items\":[{{\"Prefab\":\"Coins\",\"Amount\":100}}]}}";
        File.WriteAllText(Path.Combine(Start.Config(folder), "friends.valheim.wantedextensions.receipts.json"), "[" + string.Join(",",
            string.Format(receipt, new string('a', 32), "refunding"), string.Format(receipt, new string('b', 32), "charging"),
            string.Format(receipt, new string('c', 32), "refund-writing")) + "]");
        // Only the refunding receipt is paid back, and only once, as 100 coins. The charging and
        // refund-writing receipts are each reported once for an admin and not replayed, and the
        // refund-writing one stays in the journal.
        var output = Start.Run(folder, "wait 12", "inventory");
        Assert.Equal(1, Start.Count(output, "[Screen] Reroll cancelled. Your payment was returned."));
        Assert.Equal("Inventory: Coins 40, Coins 40, Coins 20", Start.After(output, "inventory"));
        foreach (var id in new[] { 'b', 'c' })
            Assert.Equal(1, Start.Count(output, "[Screen] Interrupted inventory operation; automatic replay disabled. Ask an admin to reconcile the receipt and inventory. Transaction: " + new string(id, 32)));
        Assert.Contains("\"State\": \"refund-writing\"", Journal(folder));
    }

    [Fact]
    public void ABoardBeingRerolledRefusesOpeningTakingAndPosting()
    {
        // Posts go to all ten slots, so at least one empty slot is tried whatever the board holds.
        string[] posts = Enumerable.Range(0, 10).Select(slot => "post " + slot).ToArray();
        // With a 10-second cooldown the board stays busy after the reroll. Opening and taking are
        // refused locally, and a remote opener gets OpenRespons False followed by a Board.v1
        // warning. No post lands, and after wait 10 all of these work again.
        var output = Start.Run(Start.NewFolder(), new[] { "config Reroll.CooldownSeconds 10", "wait 3", "give Coins 100", "reroll", "wait 1",
            "open", "take 0", "remote open", "remote take 0", "notices" }.Concat(posts).Concat(new[] { "notices", "wait 10",
            "open", "wait 0.5", "close", "remote open", "remote take 0" }).Concat(posts).ToArray());
        const string busy = "Someone is rerolling this board. Please wait.";
        Assert.Contains("[Screen] " + busy, Start.After(output, "open"));
        Assert.Contains("[Screen] " + busy, Start.After(output, "take 0"));
        Assert.Contains("-> peer 2: OpenRespons False\n-> peer 2: friends.valheim.wantedextensions.Board.v1 {\"Action\":\"warning\"", Start.After(output, "remote open"));
        Assert.Contains("\"Message\":\"" + busy, Start.After(output, "remote take 0"));
        // Equal notice lists before and after the posts show that neither the take nor any post
        // changed the board.
        Assert.Equal(Start.After(output, "notices"), Start.After(output, "notices", 1));
        // The output is split at the cooldown wait so posting can be checked on each side of it.
        int cooled = output.IndexOf("> wait 10");
        Assert.DoesNotContain("Posted a notice", output.Substring(0, cooled));
        Assert.Contains("Posted a notice", output.Substring(cooled));
        Assert.Contains("[Screen] Wanted chest opened.", Start.After(output, "wait 0.5"));
        Assert.Equal("-> peer 2: OpenRespons True", Start.After(output, "remote open", 1));
        Assert.DoesNotContain(busy, Start.After(output, "remote take 0", 1));
    }

    [Fact]
    public void TheBoardFaceShowsThePriceTheLimitsOrWhyNot()
    {
        var folder = Start.NewFolder();
        // Wood is the cost, with amount 7, and both limits are switched on without values, so the
        // hover shows the defaults of 5 per board and 3 per player.
        File.WriteAllText(Start.Settings(folder),
            "[Reroll]\nCostItem = Wood\nCostAmount = 7\n[DailyLimits]\nBoardEnabled = true\nPlayerEnabled = true\n");
        // Once the four notices are taken, the reroll line gives way to the reason it is
        // unavailable.
        var output = Start.Run(folder, "hover", "take 0", "take 1", "take 2", "take 3", "wait 1", "hover");
        Assert.Equal("Wanted board\n[Use] Open the chest\n[Shift + Use] Reroll notices (7 Wood)\nBoard limit: 5 successful rerolls per day.\n" +
            "Your limit: 3 per day across all boards.", Start.After(output, "hover"));
        Assert.Equal("Wanted board\n[Use] Open the chest\nReroll unavailable: This board is empty. Wait for dawn restocking.", Start.After(output, "hover", 1));
    }

    [Fact]
    public void TheChestTakesTheConfiguredSizeButNeverDropsItemsOrChangesWhileOpen()
    {
        // 180 wood makes six stacks of 30 in a 5x8 chest. After Rows is set to 1 the chest stays
        // 5x8. A Columns change made while the chest is open waits until it closes, and then the
        // chest is 7x8, still holding all six stacks.
        var output = Start.Run(Start.NewFolder(), "chest", "give Wood 180", "put Wood 180", "config Chest.Rows 1", "wait 3", "chest",
            "open", "wait 0.5", "config Chest.Columns 7", "wait 3", "chest", "close", "wait 6", "chest");
        Assert.Equal("Chest 5x8 (stored 5x8): empty", Start.After(output, "chest"));
        Assert.StartsWith("Chest 5x8 (stored 5x8): Wood 30, Wood 30, Wood 30, Wood 30, Wood 30, Wood 30", Start.After(output, "chest", 1));
        Assert.StartsWith("Chest 5x8 (stored 5x8, open)", Start.After(output, "chest", 2));
        Assert.StartsWith("Chest 7x8 (stored 7x8): Wood 30, Wood 30, Wood 30, Wood 30, Wood 30, Wood 30", Start.After(output, "chest", 3));
    }

    [Fact]
    public void TheHudDoesNotPreviewTheChestWhileTheFaceOrANoticeIsLookedAt()
    {
        // The chest preview is off while the board face or a notice is looked at, and on for the
        // chest itself or for nothing.
        var output = Start.Run(Start.NewFolder(), "look face", "preview", "look paper", "preview", "look chest", "preview", "look none", "preview");
        Assert.Equal(new[] { "no", "no", "yes", "yes" }, Enumerable.Range(0, 4).Select(i => Start.After(output, "preview", i).Replace("Preview: ", "")));
    }
}
