/*
 * Parses the text arguments of assistant plans into values and into objects of the loaded data. It
 * throws InvalidOperationException with a user-facing message whenever an argument does not fit.
 * SupportOperationFeedback keeps one shared record of the latest operation result under a lock,
 * and the planner reads it as a copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ComponentAnalysisEditor
{
    // Arguments of assistant plans: pick mode, sample and compound selectors, RT range, on/off.
    internal static partial class SupportOperationArguments
    {
        internal static string PickMode(string value)
        {
            // Case and surrounding spaces are ignored, and the lower-case form is returned.
            string mode = (value ?? "").Trim().ToLowerInvariant();
            if (mode == "auto" || mode == "ai" || mode == "meta" || mode == "ai_meta") return mode;
            throw new InvalidOperationException("Specify the peak-picking mode: auto, ai, meta, or ai_meta.");
        }

        // "all", "selected", or exact sample names separated by newlines; the result keeps the sample-list order.
        internal static List<Sample> Samples(List<Sample> order, List<Sample> selected, string selector)
        {
            selector = (selector ?? "").Trim();
            // An empty selector means all samples. A new list is returned each time.
            if (selector.Length == 0 || selector.Equals("all", StringComparison.OrdinalIgnoreCase)) return order.ToList();
            if (selector.Equals("selected", StringComparison.OrdinalIgnoreCase))
            {
                // Filtering runs over order, so the result follows the sample-list order rather
                // than the selection order. A null selection counts as empty.
                var chosen = order.Where(s => selected != null && selected.Contains(s)).ToList();
                if (chosen.Count == 0) throw new InvalidOperationException("Select at least one sample in MCAT first.");
                return chosen;
            }
            var names = selector.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            foreach (string name in names)
                if (!order.Any(s => string.Equals(s.Name, name, StringComparison.Ordinal)))
                    throw new InvalidOperationException("The sample '" + name + "' is not loaded.");
            // Every name was checked above, so one unknown name aborts the whole selection.
            // Repeated names in the selector do not repeat samples.
            return order.Where(s => names.Contains(s.Name, StringComparer.Ordinal)).ToList();
        }

        // "id:N" (compound ID) or an exact compound name; throws when nothing matches.
        internal static List<CompoundData> Compounds(List<CompoundData> available, string selector)
        {
            selector = (selector ?? "").Trim();
            int id;
            // Example: "id: 12" parses 12 after the prefix, while "id:x" throws. Name matching
            // here ignores case, unlike sample names.
            var matches = selector.StartsWith("id:", StringComparison.OrdinalIgnoreCase)
                ? (int.TryParse(selector.Substring(3).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    ? available.Where(d => d?.Compound != null && d.Compound.Id == id).ToList()
                    : throw new InvalidOperationException("Specify a compound ID as id:number."))
                : available.Where(d => d?.Compound != null && string.Equals(d.Compound.Name, selector, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) throw new InvalidOperationException("The specified compound was not found. Check its name or ID.");
            // Several entries can share an id or a name and are all returned. Distinct only
            // removes the same object listed twice.
            return matches.Distinct().ToList();
        }

        // "from-to" (or "from,to") in minutes.
        internal static void Range(string value, out double from, out double to)
        {
            // '-', ',', '~' and space all act as separators, so "1.5-3", "1.5, 3" and "1.5 ~ 3"
            // each give 1.5 and 3.
            var parts = (value ?? "").Split(new[] { '-', ',', '~', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Requires exactly two numbers with 0 <= from < to and a finite end. The !(to > from)
            // test also rejects NaN.
            if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out from)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out to) || from < 0 || !(to > from) || double.IsInfinity(to))
                throw new InvalidOperationException("Specify the retention-time range in minutes as from-to, for example 1.5-3.");
        }

        internal static bool OnOff(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                // Accepts on/true/1/yes and off/false/0/no in any case; anything else throws.
                case "on": case "true": case "1": case "yes": return true;
                case "off": case "false": case "0": case "no": return false;
                default: throw new InvalidOperationException("Specify on or off.");
            }
        }
    }

    // The last result of an assistant operation, handed to the planner with the next request.
    internal sealed class SupportOperationFeedback
    {
        internal static readonly SupportOperationFeedback Shared = new SupportOperationFeedback();
        private readonly object gate = new object();
        /// <summary>
        /// Null until the first Publish, and each Publish replaces the whole dictionary.
        /// </summary>
        private Dictionary<string, object> last;

        /// <summary>
        /// The time is stored as local time in round-trip ("o") format.
        /// </summary>
        internal void Publish(string action, string status, int matched, int processed, int remaining)
        {
            lock (gate)
                last = new Dictionary<string, object>
                {
                    { "action", action ?? "" }, { "status", status ?? "" }, { "matched", matched }, { "processed", processed },
                    { "remaining", remaining }, { "time", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) }
                };
        }

        internal object CapturePlanningValue()
        {
            // Returns a copy, so a later Publish does not change what the caller holds, or null
            // before anything has been published.
            lock (gate) return last == null ? null : new Dictionary<string, object>(last);
        }
    }
}
