/*
 * Unit tests for the rule helpers in WantedExtensions.Core. They cover when a reroll transaction
 * blocks the board, how it settles, how notices are counted and a new count is rolled, and whether
 * positions fit a chest grid. They also test the reflection helpers that find the chest's reply
 * handler and call optional methods. The nested classes give those helpers known members to find,
 * including overloads, defaults and throwing bodies that must be told apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WantedExtensions.Core;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// Prepared holds the board until time 10 and cools down until 5. Before and After are the
    /// notice strings around the reroll, with counts 2 and 3.
    /// </summary>
    static Transaction Prepared() => new Transaction { State = "prepared", Before = "a;b", After = "a;b;c", BeforeCount = 2, AfterCount = 3, Expires = 10, CooldownUntil = 5 };

    [Fact]
    public void TransactionIsBusyWhileHeldCommittingOrCooling()
    {
        // Expiry is exclusive: busy at 9 but not at 10. A committing transaction stays busy
        // whatever its expiry, a committed one only until CooldownUntil, and a cancelled one is
        // not busy.
        Assert.True(Prepared().Busy(9));
        Assert.False(Prepared().Busy(10));
        Assert.True(new Transaction { State = "committing", Expires = 1 }.Busy(100));
        Assert.True(new Transaction { State = "reserving", Expires = 10 }.Busy(9));
        Assert.True(new Transaction { State = "committed", CooldownUntil = 5 }.Busy(4));
        Assert.False(new Transaction { State = "cancelled", Expires = 10 }.Busy(4));
    }

    [Fact]
    public void DecideReportsTheFirstFailingCheckAndSettlesOnce()
    {
        // Each case runs on a fresh Prepared transaction, must cancel it, and returns its reason.
        string Reason(Func<Transaction, string> decide) { var t = Prepared(); Assert.Equal("cancelled", decide(t)); return t.Reason; }
        // Checks go in order: missing payment, then expiry at 10 or later, then the open chest,
        // then notices that differ from Before "a;b". After those comes an After count of 3 above
        // a limit of 2, and last a counter that finds 2 notices where 3 were expected.
        Assert.Equal("Payment unavailable.", Reason(t => t.Decide(20, "x", false, true)));
        Assert.Equal("Reroll reservation expired.", Reason(t => t.Decide(10, "x", true, true)));
        Assert.Equal("Someone is using this board's chest.", Reason(t => t.Decide(1, "x", true, true)));
        Assert.Equal("The board changed; please try again.", Reason(t => t.Decide(1, "x", true, false)));
        Assert.StartsWith("The reroll would exceed", Reason(t => t.Decide(1, "a;b", true, false, 2)));
        Assert.StartsWith("The reroll's notice data does not match", Reason(t => t.Decide(1, "a;b", true, false, 10, n => 2)));
        // Splitting "a;b;c" gives 3, so it commits. A later Decide with failing inputs still
        // answers committed, because a settled transaction is not decided again.
        var tx = Prepared();
        Assert.Equal("committed", tx.Decide(1, "a;b", true, false, 10, n => n.Split(';').Length));
        Assert.Equal("committed", tx.Decide(20, "x", false, true));
    }

    [Fact]
    public void RulesCountCheckAndRollNotices()
    {
        // A null string counts as zero. The second string splits into eleven parts, but only the
        // first ten slots count, so c is left out and bad fails the predicate, leaving a and b.
        Assert.Equal(0, Rules.CountNotices(null, n => true));
        Assert.Equal(2, Rules.CountNotices("a;;bad;b;;;;;;;c", n => n != "bad"));
        // A limit of 11 is above the ten slots, a count of 0 means an empty board, and a count
        // above the limit is refused. A change may move the count by one and must stay within the
        // limit: 3 to 4 passes, while 3 to 5 and 6 to 7 do not.
        Assert.StartsWith("The board's notice limit is invalid.", Rules.RequestProblem(0, 11));
        Assert.StartsWith("This board is empty.", Rules.RequestProblem(0, 6));
        Assert.StartsWith("The board exceeds", Rules.RequestProblem(7, 6));
        Assert.Null(Rules.CountChangeProblem(3, 4, 6));
        Assert.NotNull(Rules.CountChangeProblem(3, 5, 6));
        Assert.NotNull(Rules.CountChangeProblem(6, 7, 6));
        var settings = new RerollSettings();
        // With default settings, a roll of 0 to 69 keeps the count, 70 to 84 removes one and 85 to
        // 99 adds one. The result stays between 1 and the limit, so 1 stays 1 and 6 stays 6. A
        // roll of 100 is out of range, and a Plus of 16 is rejected.
        Assert.Equal(new[] { 3, 3, 2, 2, 4, 4 }, new[] { 0, 69, 70, 84, 85, 99 }.Select(roll => Rules.RollCount(3, 6, settings, roll)));
        Assert.Equal(1, Rules.RollCount(1, 6, settings, 80));
        Assert.Equal(6, Rules.RollCount(6, 6, settings, 90));
        Assert.Throws<ArgumentOutOfRangeException>(() => Rules.RollCount(3, 6, settings, 100));
        Assert.Throws<ArgumentException>(() => Rules.RollCount(3, 6, new RerollSettings { Plus = 16 }, 0));
        // The first value of each pair is checked against the width of 5, so 4 with 1 fits and 5
        // lies past the last column, 4.
        Assert.True(Rules.Fits(5, 2, new[] { (4, 1) }));
        Assert.False(Rules.Fits(5, 2, new[] { (0, 0), (5, 0) }));
    }

    [Fact]
    public void MaintenanceRunsEveryStepDespiteFailures()
    {
        var errors = new List<string>();
        var done = new List<int>();
        // The settings step and the first resize both throw, yet the second resize and the payment
        // step still run, and each error reaches its own handler.
        Maintenance.Run(() => throw new Exception("s"), new Action[] { () => throw new Exception("r"), () => done.Add(2) },
            () => done.Add(3), e => errors.Add("settings " + e.Message), e => errors.Add("resize " + e.Message), e => errors.Add("payment " + e.Message));
        Assert.Equal(new[] { 2, 3 }, done);
        Assert.Equal(new[] { "settings s", "resize r" }, errors);
    }

    /// <summary>
    /// Two handlers with nearly the same name and a bool or int second parameter, which the
    /// resolver must tell apart.
    /// </summary>
    sealed class Chest
    {
        public void RPC_OpenRespons(long uid, bool granted) { }
        public void RPC_OpenResponse(long uid, int granted) { }
    }
    /// <summary>
    /// Keeps a delegate in a private field, the way a registered RPC entry holds its handler.
    /// </summary>
    sealed class Wrapper { readonly Delegate handler; public Wrapper(Delegate handler) { this.handler = handler; } }

    [Fact]
    public void ChestReplyFindsTheContainersOwnOpenResponseHandler()
    {
        var chest = new Chest();
        // Names hash to their length here, so the keys are easy to predict.
        int Hash(string name) => name.Length;
        var registered = new Hashtable { [Hash("OpenRespons")] = new Wrapper(new Action<long, bool>(chest.RPC_OpenRespons)) };
        // A handler is found only when it is bound to this very chest. A different chest, a
        // handler taking int, or no table gives null. The name returned is the one whose hash
        // matched, even when the bound method has another name, and an unwrapped delegate is
        // accepted.
        Assert.Equal("OpenRespons", ChestReply.Resolve(chest, registered, Hash));
        Assert.Null(ChestReply.Resolve(new Chest(), registered, Hash));
        Assert.Null(ChestReply.Resolve(chest, new Hashtable { [Hash("OpenResponse")] = new Action<long, int>(chest.RPC_OpenResponse) }, Hash));
        Assert.Equal("RPC_OpenResponse", ChestReply.Resolve(chest, new Hashtable { [Hash("RPC_OpenResponse")] = new Action<long, bool>(chest.RPC_OpenRespons) }, Hash));
        Assert.Null(ChestReply.Resolve(chest, null, Hash));
    }

    /// <summary>
    /// Overloads with defaults, a ref parameter, a throwing body and message methods with extra
    /// parameters give the binders both matches and near misses.
    /// </summary>
    public sealed class Target
    {
        public readonly List<string> Calls = new List<string>();
        public bool Add(string item, int count = 7, string tag = "t") { Calls.Add(item + count + tag); return true; }
        public bool Add(string item, int count, ref int extra) => false;
        public bool Fail(string item) => throw new InvalidOperationException(item);
        public void Message(MessageHud.MessageType type, string text, int amount = 3, UnityEngine.Sprite icon = null) => Calls.Add(text + amount + (icon == null));
        public void Show(MessageHud.MessageType type, string text, bool flag, long user) { }
        public void Boom(MessageHud.MessageType type, string text) => throw new InvalidOperationException(text);
    }

    [Fact]
    public void OptionalMethodFillsDefaultsAndRethrowsTheMethodsOwnError()
    {
        var target = new Target();
        // Binding Add for a bool result and one string picks the overload whose other parameters
        // have defaults and fills them in, giving x7t. An extra argument throws ArgumentException,
        // and Fail's own exception comes through as thrown. A wrong return or parameter type finds
        // no method.
        var add = OptionalMethod.Bind(typeof(Target), "Add", typeof(bool), typeof(string));
        Assert.Equal(true, add.Invoke(target, "x"));
        Assert.Equal("x7t", target.Calls.Single());
        Assert.Throws<ArgumentException>(() => add.Invoke(target, "x", 1));
        Assert.Throws<InvalidOperationException>(() => OptionalMethod.Bind(typeof(Target), "Fail", typeof(bool), typeof(string)).Invoke(target, "y"));
        Assert.Throws<MissingMethodException>(() => OptionalMethod.Bind(typeof(Target), "Add", typeof(void), typeof(string)));
        Assert.Throws<MissingMethodException>(() => OptionalMethod.Bind(typeof(Target), "Add", typeof(bool), typeof(int)));
    }

    [Fact]
    public void NotificationCallsAMatchingMessageMethodOrReportsWhyNot()
    {
        var target = new Target();
        // A null target fails without an error. Message is called with its defaults, 3 and a null
        // icon. An int or null in place of the message type fails with an error, and so does a
        // method needing arguments without defaults. Boom's own exception is handed back as it was
        // thrown.
        Assert.False(Notification.TryShow(null, "Message", MessageHud.MessageType.Center, "a", out var error));
        Assert.Null(error);
        Assert.True(Notification.TryShow(target, "Message", MessageHud.MessageType.Center, "a", out error));
        Assert.Equal("a3True", target.Calls.Single());
        Assert.False(Notification.TryShow(target, "Message", 2, "a", out error));
        Assert.IsType<MissingMethodException>(error);
        Assert.False(Notification.TryShow(target, "Show", MessageHud.MessageType.Center, "b", out error));
        Assert.IsType<MissingMethodException>(error);
        Assert.False(Notification.TryShow(target, "Boom", MessageHud.MessageType.Center, "c", out error));
        Assert.Equal("c", Assert.IsType<InvalidOperationException>(error).Message);
        Assert.False(Notification.TryShow(target, "Message", null, "d", out error));
        Assert.NotNull(error);
    }
}
