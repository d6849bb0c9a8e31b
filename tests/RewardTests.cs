/*
 * Checks that handing in a fulfilled notice pays its reward into the board's chest in full stacks,
 * marks the notice paid and records the materials in the pouch. When the reward does not fit,
 * everything is undone. The last two tests call RewardStacks.Deliver directly, with a plain
 * counter as the held amount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WantedExtensions.Core;
using Xunit;

public class RewardTests
{
    [Fact]
    public void AFulfilledNoticePaysItsWholeRewardInFullStacks()
    {
        // Notice 1 asks for 25 wood and pays 175 coins, which the chest holds as 40 + 40 + 40 + 40
        // + 15. The pouch records Item*Amount as Wood*25;.
        var output = Start.Run(Start.NewFolder(), "notices", "give Wood 25", "put Wood 25", "handin", "chest", "notices");
        Assert.Contains("Notice 1: bring 25 Wood for 175 Coins", Start.After(output, "notices"));
        Assert.Equal("Chest 5x8 (stored 5x8): Coins 40, Coins 40, Coins 40, Coins 40, Coins 15", Start.After(output, "chest"));
        Assert.Contains("Notice 1: bring 25 Wood for 175 Coins (paid)", Start.After(output, "notices", 1));
        Assert.EndsWith("\nPouch: Wood*25;", Start.After(output, "notices", 1));
    }

    [Fact]
    public void ARewardTheChestCannotHoldIsRolledBack()
    {
        var folder = Start.NewFolder();
        File.WriteAllText(Start.Settings(folder), "[Chest]\nColumns = 1\nRows = 2\n");
        // A 1x2 chest has two slots and the 25 wood takes one, too few for five coin stacks, so
        // the hand-in is rolled back. At 5x2 the same hand-in succeeds.
        var output = Start.Run(folder, "give Wood 25", "put Wood 25", "handin", "chest", "notices",
            "config Chest.Columns 5", "wait 3", "handin", "chest", "notices");
        Assert.Contains("[Screen] Wanted reward could not be fully added. Chest, notices and requirements restored", Start.After(output, "handin"));
        Assert.Equal("Chest 1x2 (stored 1x2): Wood 25", Start.After(output, "chest"));
        Assert.DoesNotContain("paid", Start.After(output, "notices"));
        Assert.DoesNotContain("Pouch", Start.After(output, "notices"));
        Assert.Equal("Chest 5x2 (stored 5x2): Coins 40, Coins 40, Coins 40, Coins 40, Coins 15", Start.After(output, "chest", 1));
        Assert.Contains("Notice 1: bring 25 Wood for 175 Coins (paid)", Start.After(output, "notices", 1));
        Assert.EndsWith("\nPouch: Wood*25;", Start.After(output, "notices", 1));
    }

    [Fact]
    public void DeliverAddsInChunksOfAtMostOneStack()
    {
        long held = 0;
        var chunks = new List<int>();
        // Deliver adds at most one stack per call, so 250 with a stack size of 100 goes in as 100,
        // 100, 50; a stack size of 0 is treated as 1.
        RewardStacks.Deliver(250, 100, () => held, chunk => { chunks.Add(chunk); held += chunk; return true; });
        Assert.Equal(new[] { 100, 100, 50 }, chunks);
        chunks.Clear();
        RewardStacks.Deliver(3, 0, () => held, chunk => { chunks.Add(chunk); held += chunk; return true; });
        Assert.Equal(new[] { 1, 1, 1 }, chunks);
    }

    [Fact]
    public void DeliverThrowsWhenAChunkIsRefusedOrMiscounted()
    {
        long held = 0;
        // The first add returns false once held reaches 50, on the chunk of 10 after 40, so
        // Deliver throws with held at 50. The second add puts in 39 for a chunk of 40, taking held
        // from 50 to 89. That fails the count check, and Deliver stops there.
        Assert.Throws<RewardDeliveryException>(() => RewardStacks.Deliver(50, 40, () => held, chunk => { held += chunk; return held < 50; }));
        Assert.Equal(50, held);
        Assert.Throws<RewardDeliveryException>(() => RewardStacks.Deliver(50, 40, () => held, chunk => { held += chunk - 1; return true; }));
        Assert.Equal(89, held);
    }
}
