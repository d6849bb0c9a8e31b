/*
 * Holds and checks the reroll configuration, and supplies the rules a notice board reroll is
 * decided by: counting notices, rejecting bad counts, rolling a new count and testing chest slots.
 * A Transaction records one reroll's before and after notice strings and counts. Its Decide method
 * moves it from prepared to committed or cancelled, reusing the count rules. Maintenance runs
 * settings, board-resize and payment-retry work in a fixed order, with each step's failure kept
 * apart. The remaining classes find and call game methods by reflection: a message display method,
 * a method with optional trailing parameters, and the registered name of a chest's open-response
 * RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace WantedExtensions.Core
{
    /// <summary>
    /// Plain field bag whose values are not checked until Validate runs; RollCount calls Validate
    /// on every roll.
    /// </summary>
    public sealed class RerollSettings
    {
        public int Columns = 5, Rows = 8;
        public bool Enabled = true, BoardDailyLimitEnabled, PlayerDailyLimitEnabled;
        public string CostItem = "Coins";
        /// <summary>
        /// Same, Minus and Plus are percentages of a 0–99 roll: keep the count, lower it by one, or
        /// raise it by one.
        /// </summary>
        public int CostAmount = 100, Same = 70, Minus = 15, Plus = 15;
        public double CooldownSeconds = 2;
        public int BoardDailyLimit = 5, PlayerDailyLimit = 3;

        public void Validate()
        {
            if (Columns < 1 || Columns > 8 || Rows < 1 || Rows > 12) throw new ArgumentException("Chest dimensions must be 1–8 columns and 1–12 rows.");
            if (string.IsNullOrWhiteSpace(CostItem) || CostItem.Length > 128 || CostAmount < 1 || CostAmount > 100000) throw new ArgumentException("Use an item prefab name and a cost between 1 and 100000.");
            // Summed as long so that very large values cannot wrap around to exactly 100.
            if (Same < 0 || Minus < 0 || Plus < 0 || (long)Same + Minus + Plus != 100) throw new ArgumentException("Reroll chances must be non-negative and total 100.");
            // NaN is tested first because every comparison with NaN is false, so it would
            // otherwise slip past the 2–60 range check.
            if (double.IsNaN(CooldownSeconds) || double.IsInfinity(CooldownSeconds) || CooldownSeconds < 2 || CooldownSeconds > 60) throw new ArgumentException("Cooldown must be 2–60 seconds.");
            // Both limits must be in range even when their toggles are off.
            if (BoardDailyLimit < 1 || BoardDailyLimit > 1000 || PlayerDailyLimit < 1 || PlayerDailyLimit > 1000) throw new ArgumentException("Daily limits must be between 1 and 1000; disable their toggles for unlimited rerolls.");
        }
    }

    public static class Rules
    {
        public const int NoticeSlots = 10;
        /// <summary>
        /// Only the first NoticeSlots semicolon-separated entries are inspected, and empty entries
        /// are skipped without calling the predicate; a null string counts as zero. For example
        /// "a;;b;c" with a predicate accepting a and c gives 2, and an eleventh entry is never
        /// counted.
        /// </summary>
        public static int CountNotices(string notices, Func<string, bool> isContract)
        {
            var slots = (notices ?? "").Split(';');
            int result = 0;
            for (int i = 0; i < Math.Min(slots.Length, NoticeSlots); i++)
                if (!string.IsNullOrEmpty(slots[i]) && isContract(slots[i])) result++;
            return result;
        }
        /// <summary>
        /// Returns a player-facing message for the first failed check, or null when a reroll may be
        /// requested; the maximum is checked first so a bad configuration is reported before the
        /// board's contents.
        /// </summary>
        public static string RequestProblem(int current, int maximum)
        {
            if (maximum < 1 || maximum > NoticeSlots) return "The board's notice limit is invalid. Check Wanted's settings.";
            if (current < 1) return "This board is empty. Wait for dawn restocking.";
            if (current > maximum) return "The board exceeds its configured maximum. Take notices before rerolling.";
            return null;
        }
        /// <summary>
        /// Checks both sides of a reroll: the before count must be requestable, and the after count
        /// must stay within 1..maximum and differ from before by at most one.
        /// </summary>
        public static string CountChangeProblem(int before, int after, int maximum)
        {
            string requestProblem = RequestProblem(before, maximum);
            if (requestProblem != null) return requestProblem;
            if (after < 1 || after > maximum || Math.Abs(after - before) > 1) return "The reroll would exceed the allowed notice counts. Please try again.";
            return null;
        }
        /// <summary>
        /// Maps a roll in 0..99 onto cumulative chance bands. With Same 70, Minus 15, Plus 15 and
        /// current 4 of maximum 10, rolls 0–69 keep 4, 70–84 give 3 and 85–99 give 5. At the edges
        /// the count is held instead: a current of 1 stays 1 in the minus band, and a current equal
        /// to maximum stays put in the plus band. The result therefore always passes
        /// CountChangeProblem.
        /// </summary>
        public static int RollCount(int current, int maximum, RerollSettings settings, int roll)
        {
            // Throws ArgumentException for invalid settings before any roll is interpreted.
            settings.Validate();
            if (RequestProblem(current, maximum) != null || roll < 0 || roll >= 100) throw new ArgumentOutOfRangeException();
            if (roll < settings.Same) return current;
            if (roll < settings.Same + settings.Minus) return current <= 1 ? current : current - 1;
            return current >= maximum ? current : current + 1;
        }
        /// <summary>
        /// True when every position lies inside a columns-by-rows grid with zero-based coordinates;
        /// an empty sequence fits.
        /// </summary>
        public static bool Fits(int columns, int rows, IEnumerable<(int X, int Y)> positions)
        { foreach (var p in positions) if (p.X < 0 || p.Y < 0 || p.X >= columns || p.Y >= rows) return false; return true; }
    }

    /// <summary>
    /// One reroll attempt whose State moves from "prepared" to "committed" or "cancelled" in
    /// Decide; "reserving" and "committing" are only read here, in Busy.
    /// </summary>
    public sealed class Transaction
    {
        public string Id = "", PlayerId = "", Before = "", After = "", CostItem = "", State = "prepared", Reason = "";
        public long PlayerPeer;
        public int BeforeCount, AfterCount, CostAmount;
        /// <summary>
        /// Expires and CooldownUntil use the same clock as the now values passed to Busy and
        /// Decide.
        /// </summary>
        public double Expires, CooldownUntil;
        public bool NeedsDailyQuota, QuotaSettled;
        public long PlayerObjectUser;
        public uint PlayerObjectId;
        /// <summary>
        /// A committing transaction is always busy, a prepared or reserving one only until Expires,
        /// and any state, including finished ones, until CooldownUntil.
        /// </summary>
        public bool Busy(double now) { return State == "committing" || ((State == "prepared" || State == "reserving") && now < Expires) || now < CooldownUntil; }
        /// <summary>
        /// Decides once: any state other than prepared is returned unchanged, so repeated calls
        /// cannot flip a finished result.
        /// </summary>
        public string Decide(double now, string currentNotices, bool paid, bool chestInUse, int maximum = Rules.NoticeSlots, Func<string, int> countNotices = null)
        {
            if (State != "prepared") return State;
            // Cancellation reasons are checked in priority order, so an unpaid reservation that
            // has also expired reports the payment; the board text must equal Before exactly.
            if (!paid || now >= Expires || chestInUse || currentNotices != Before) { State = "cancelled"; Reason = !paid ? "Payment unavailable." : now >= Expires ? "Reroll reservation expired." : chestInUse ? "Someone is using this board's chest." : "The board changed; please try again."; return State; }
            string problem = Rules.CountChangeProblem(BeforeCount, AfterCount, maximum);
            // When a counter is supplied, the stored strings must really hold the recorded counts,
            // catching a Before or After that disagrees with BeforeCount or AfterCount.
            if (problem == null && countNotices != null && (countNotices(Before) != BeforeCount || countNotices(After) != AfterCount)) problem = "The reroll's notice data does not match its count. Please try again.";
            if (problem != null) { State = "cancelled"; Reason = problem; }
            else State = "committed";
            return State;
        }
    }

    public static class Maintenance
    {
        /// <summary>
        /// Runs the settings refresh, then each board resize, then payment retries; each call has
        /// its own handler, so one failing resize stops neither the other resizes nor the retries.
        /// </summary>
        public static void Run(Action refreshSettings, IEnumerable<Action> resizeBoards, Action retryPayments,
            Action<Exception> settingsError, Action<Exception> resizeError, Action<Exception> paymentError)
        {
            try { refreshSettings(); } catch (Exception error) { settingsError(error); }
            foreach (var resize in resizeBoards)
                try { resize(); } catch (Exception error) { resizeError(error); }
            try { retryPayments(); } catch (Exception error) { paymentError(error); }
        }
    }

    // Calls a message method by reflection, matching the message type and text and
    // filling any further parameters with defaults.
    public static class Notification
    {
        /// <summary>
        /// Returns false with no error when target is null. Any other failure, including a null
        /// messageType, lands in error, and a TargetInvocationException is unwrapped to the
        /// exception the called method threw.
        /// </summary>
        public static bool TryShow(object target, string methodName, object messageType, string text, out Exception error)
        {
            error = null;
            if (target == null) return false;
            try
            {
                // The first parameter must have exactly the runtime type of messageType, not a
                // base type; among all matches the one with the fewest parameters is chosen.
                var candidate = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(m => m.Name == methodName && !m.ContainsGenericParameters)
                    .Where(m => { var p = m.GetParameters(); return p.Length >= 2 && p[0].ParameterType == messageType.GetType() &&
                        p[1].ParameterType == typeof(string) && p.Skip(2).All(CanSupply); })
                    .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
                if (candidate == null) { error = new MissingMethodException(target.GetType().FullName, methodName); return false; }
                var parameters = candidate.GetParameters();
                var arguments = new object[parameters.Length];
                arguments[0] = messageType; arguments[1] = text;
                for (int i = 2; i < arguments.Length; i++)
                {
                    var p = parameters[i];
                    // Trailing arguments take the declared default when optional, otherwise 0 for
                    // int, false for bool and null for anything else, which covers the Sprite case
                    // accepted by CanSupply.
                    arguments[i] = p.IsOptional ? p.DefaultValue : p.ParameterType == typeof(int) ? 0 : p.ParameterType == typeof(bool) ? false : null;
                }
                candidate.Invoke(target, arguments);
                return true;
            }
            catch (Exception invocation) { error = invocation is TargetInvocationException t && t.InnerException != null ? t.InnerException : invocation; return false; }
        }
        /// <summary>
        /// The Sprite type is compared by full name rather than by a type reference, and by-ref
        /// parameters are rejected.
        /// </summary>
        static bool CanSupply(ParameterInfo p) { return !p.ParameterType.IsByRef && (p.IsOptional || p.ParameterType == typeof(int) || p.ParameterType == typeof(bool) || p.ParameterType.FullName == "UnityEngine.Sprite"); }
    }

    /// <summary>
    /// Wraps a public instance method whose leading parameters are fixed and whose remaining
    /// parameters are all optional, so callers pass only the leading values.
    /// </summary>
    public sealed class OptionalMethod
    {
        readonly MethodInfo method;
        readonly int suppliedCount;
        OptionalMethod(MethodInfo method, int suppliedCount) { this.method = method; this.suppliedCount = suppliedCount; }
        public static OptionalMethod Bind(Type type, string name, Type result, params Type[] supplied)
        {
            // Requires an exact return type and exact leading parameter types; when several
            // overloads qualify, the one with the fewest parameters wins.
            var candidate = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == name && !m.ContainsGenericParameters && m.ReturnType == result)
                .Where(m => { var p = m.GetParameters(); return p.Length >= supplied.Length && supplied.Select((t, i) => p[i].ParameterType == t).All(x => x) && p.Skip(supplied.Length).All(x => x.IsOptional && !x.ParameterType.IsByRef); })
                .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            // The exception message spells out the wanted signature, for example
            // "AddItem(GameObject, Int32) -> Boolean".
            return candidate == null ? throw new MissingMethodException(type.FullName, name + "(" + string.Join(", ", supplied.Select(t => t.Name)) + ") -> " + result.Name) : new OptionalMethod(candidate, supplied.Length);
        }
        public object Invoke(object target, params object[] supplied)
        {
            // The count must match the bound leading parameters exactly; omitted optional values
            // come from the parameter defaults.
            if (supplied.Length != suppliedCount) throw new ArgumentException("Incorrect argument count.");
            var p = method.GetParameters(); var supply = new object[p.Length]; Array.Copy(supplied, supply, supplied.Length);
            for (int i = supplied.Length; i < supply.Length; i++) supply[i] = p[i].DefaultValue;
            // Exceptions thrown by the target are rethrown as themselves with their original stack
            // trace rather than wrapped in TargetInvocationException; the trailing throw is never
            // reached.
            try { return method.Invoke(target, supply); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }

    public static class ChestReply
    {
        /// <summary>
        /// Tried in this order, and the first name whose registered handler belongs to the
        /// container is returned.
        /// </summary>
        static readonly string[] Names = { "RPC_OpenResponse", "OpenRespons", "RPC_OpenRespons", "OpenResponse" };
        /// <summary>
        /// Each name is hashed with the supplied function and looked up as a key in registered;
        /// returns null when registered is null or no name matches.
        /// </summary>
        public static string Resolve(object container, IDictionary registered, Func<string, int> hash)
        {
            if (registered == null) return null;
            foreach (string n in Names)
            { int h = hash(n); if (registered.Contains(h) && HandlesResponse(registered[h], container)) return n; }
            return null;
        }
        /// <summary>
        /// Accepts a delegate directly. Otherwise it searches the handler object's instance fields,
        /// walking up its base types, for a matching delegate; DeclaredOnly stops each level's
        /// fields from being visited twice.
        /// </summary>
        static bool HandlesResponse(object handler, object container)
        {
            if (handler is Delegate action) return Matches(action, container);
            if (handler == null) return false;
            for (Type type = handler.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && field.GetValue(handler) is Delegate nested && Matches(nested, container)) return true;
            return false;
        }
        // Accepts only the container's own open-response handler taking (long, bool).
        static bool Matches(Delegate action, object container)
        {
            // Any entry of a multicast delegate may match, and its target must be this same
            // container instance, compared by reference.
            return action.GetInvocationList().Any(callback =>
            {
                MethodInfo method = callback.Method;
                ParameterInfo[] parameters = method.GetParameters();
                return callback.Target == container && (method.Name == "RPC_OpenResponse" || method.Name == "RPC_OpenRespons") &&
                    method.ReturnType == typeof(void) && parameters.Length == 2 && parameters[0].ParameterType == typeof(long) &&
                    parameters[1].ParameterType == typeof(bool);
            });
        }
    }
}
