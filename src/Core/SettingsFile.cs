using System;
using System.Collections.Generic;
using System.Globalization;

namespace WantedExtensions.Core
{
    /// <summary>
    /// Reads the config text the mod loader writes: "[Section]" headers, "Key = Value" lines, "#"
    /// comments and blank lines, with values in invariant culture.
    /// </summary>
    public static class SettingsFile
    {
        public static RerollSettings Parse(string text, bool complete)
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            // A missing key keeps the default unless every key is required; a value that does not
            // parse always throws, naming its key.
            T Read<T>(string key, T fallback)
            {
                if (!values.TryGetValue(key, out var value)) return complete ? throw new FormatException("Missing config key " + key + ".") : fallback;
                try { return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) { throw new FormatException("Invalid value for " + key + ": " + value, e); }
            }
            var s = new RerollSettings();
            s.Columns = Read("Chest.Columns", s.Columns);
            s.Rows = Read("Chest.Rows", s.Rows);
            s.Enabled = Read("Reroll.Enabled", s.Enabled);
            s.CostItem = Read("Reroll.CostItem", s.CostItem);
            s.CostAmount = Read("Reroll.CostAmount", s.CostAmount);
            s.Same = Read("Reroll.SameChance", s.Same);
            s.Minus = Read("Reroll.MinusChance", s.Minus);
            s.Plus = Read("Reroll.PlusChance", s.Plus);
            s.CooldownSeconds = Read("Reroll.CooldownSeconds", s.CooldownSeconds);
            s.BoardDailyLimitEnabled = Read("DailyLimits.BoardEnabled", s.BoardDailyLimitEnabled);
            s.BoardDailyLimit = Read("DailyLimits.BoardLimit", s.BoardDailyLimit);
            s.PlayerDailyLimitEnabled = Read("DailyLimits.PlayerEnabled", s.PlayerDailyLimitEnabled);
            s.PlayerDailyLimit = Read("DailyLimits.PlayerLimit", s.PlayerDailyLimit);
            s.Validate();
            return s;
        }
    }

    public enum ReloadResult { Unchanged, Pending, Applied, Rejected }

    /// <summary>
    /// Watches the config text: a new text is applied only after it has stayed the same for the
    /// settle time, and a rejected text becomes the baseline so it is reported once.
    /// </summary>
    public sealed class LiveConfig
    {
        readonly double settleSeconds;
        string baseline, candidate;
        double candidateSince;
        public RerollSettings LastGood { get; private set; }
        public string Error { get; private set; }

        public LiveConfig(double settleSeconds) { this.settleSeconds = settleSeconds; }

        public ReloadResult Prime(string text, bool allowMissing)
        {
            baseline = text; candidate = null;
            return Accept(text, !allowMissing);
        }

        public ReloadResult Observe(string text, double now)
        {
            if (text == baseline) { candidate = null; return ReloadResult.Unchanged; }
            if (text != candidate) { candidate = text; candidateSince = now; return ReloadResult.Pending; }
            if (now - candidateSince < settleSeconds) return ReloadResult.Pending;
            baseline = text; candidate = null;
            return Accept(text, true);
        }

        ReloadResult Accept(string text, bool complete)
        {
            try { LastGood = SettingsFile.Parse(text, complete); return ReloadResult.Applied; }
            catch (Exception e) { Error = e.Message; return ReloadResult.Rejected; }
        }
    }
}
