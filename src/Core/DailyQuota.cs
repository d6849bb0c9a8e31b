/*
 * Keeps a per-world list of reroll entries and uses Apply to decide whether a reserve or commit
 * for one id fits the enabled board and player limits of the given day. Each Apply first drops
 * entries from earlier days and expired uncommitted reservations. It then reserves, commits or
 * releases the id, and its Changed flag tells whether the list now differs. Copy builds new
 * entries, so changing the copy leaves this list alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WantedExtensions.Core
{
    /// <summary>
    /// The per-world ledger of daily rerolls. Counts are per in-game day, and an unexpired
    /// reservation counts like a success.
    /// </summary>
    public sealed class DailyQuota
    {
        public sealed class Entry
        {
            public string Id = "", Board = "", Player = "";
            public int Day;
            public bool Committed;
            public double Expires;
        }

        public List<Entry> Entries = new List<Entry>();

        public static bool Enabled(RerollSettings settings) => settings.BoardDailyLimitEnabled || settings.PlayerDailyLimitEnabled;

        public DailyQuota Copy() => new DailyQuota
        {
            Entries = Entries.Select(e => new Entry { Id = e.Id, Board = e.Board, Player = e.Player, Day = e.Day, Committed = e.Committed, Expires = e.Expires }).ToList()
        };

        /// <summary>
        /// Throws on a null list, a null entry, an empty id, board or player, a negative day, a NaN
        /// expiry or a repeated id.
        /// </summary>
        public void Validate()
        {
            if (Entries == null) throw new InvalidDataException("Daily quota ledger has no entries.");
            var ids = new HashSet<string>();
            foreach (var e in Entries)
                if (e == null || string.IsNullOrEmpty(e.Id) || string.IsNullOrEmpty(e.Board) || string.IsNullOrEmpty(e.Player) ||
                    e.Day < 0 || double.IsNaN(e.Expires) || !ids.Add(e.Id))
                    throw new InvalidDataException("Malformed daily quota ledger entry.");
        }

        public QuotaResult Apply(string action, string id, string board, string player, int day, double now, double expires, RerollSettings settings)
        {
            // Earlier days are dropped (the reset at dawn), and so are expired reservations.
            bool changed = Entries.RemoveAll(e => e.Day < day || (!e.Committed && now >= e.Expires)) > 0;
            var held = Entries.FirstOrDefault(e => e.Id == id);
            switch (action)
            {
                case "reserve":
                    // An id already held, even a committed one, takes no second slot.
                    if (held != null) return new QuotaResult { Changed = changed, State = "reserved" };
                    return Add(false) ?? new QuotaResult { Changed = true, State = "reserved" };
                case "commit":
                    if (held != null)
                    {
                        // Committing an existing reservation counts as a change only the first
                        // time.
                        bool commits = !held.Committed;
                        held.Committed = true;
                        return new QuotaResult { Changed = changed || commits, State = "committed" };
                    }
                    return Add(true) ?? new QuotaResult { Changed = true, State = "committed" };
                case "release":
                    // A committed entry stays, so it keeps counting against the limits.
                    if (held != null && !held.Committed) { Entries.Remove(held); changed = true; }
                    return new QuotaResult { Changed = changed, State = "released" };
                default:
                    throw new ArgumentOutOfRangeException(nameof(action));
            }

            // Adds the id when no enabled limit is reached, else answers denied naming the limit.
            QuotaResult Add(bool committed)
            {
                // Reservations and commits count alike. With a board limit of 3 and three entries
                // today on this board, a fourth id is denied and nothing is added; the board limit
                // is checked first, so only its message shows when both are reached.
                var today = Entries.Where(e => e.Day == day).ToList();
                string limit = null;
                if (settings.BoardDailyLimitEnabled && today.Count(e => e.Board == board) >= settings.BoardDailyLimit)
                    limit = "This board's daily limit of " + settings.BoardDailyLimit + " rerolls is reached.";
                else if (settings.PlayerDailyLimitEnabled && today.Count(e => e.Player == player) >= settings.PlayerDailyLimit)
                    limit = "Your daily limit of " + settings.PlayerDailyLimit + " rerolls is reached.";
                if (limit != null) return new QuotaResult { Changed = changed, State = "denied", Message = limit + " No payment taken." };
                Entries.Add(new Entry { Id = id, Board = board, Player = player, Day = day, Committed = committed, Expires = expires });
                // Null tells the caller that the id was added.
                return null;
            }
        }
    }

    public sealed class QuotaResult
    {
        public bool Changed;
        public string State = "", Message = "";
    }
}
