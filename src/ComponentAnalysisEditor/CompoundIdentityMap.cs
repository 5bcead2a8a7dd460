/*
 * Gives chromatograms an identity made of their trimmed compound name and normalized Q1, Q2 and Q3
 * values, so a selection captured against one list can be found again in a rebuilt list. Capture
 * records the member, its identity and whether it was the only member with that identity. Resolve
 * on a map built from the new list returns the same object if it is still present with an
 * unchanged identity; otherwise it returns the single member now holding that identity, or null
 * when it is missing, ambiguous or was not unique at capture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ComponentAnalysisEditor
{
    internal sealed class CompoundIdentityMap
    {
        private readonly Dictionary<Identity, CompoundData> unique = new Dictionary<Identity, CompoundData>();
        private readonly Dictionary<CompoundData, Identity> members = new Dictionary<CompoundData, Identity>();

        internal CompoundIdentityMap(IEnumerable<CompoundData> data)
        {
            if (data == null) return;
            foreach (var item in data)
            {
                if (item == null) continue;
                var id = new Identity(item);
                members[item] = id;
                // A second member with the same identity sets the entry to null; later duplicates
                // keep it null, marking the identity ambiguous.
                if (unique.ContainsKey(id)) unique[id] = null; else unique.Add(id, item);
            }
        }

        internal Selection Capture(CompoundData member)
        {
            Identity id;
            if (member == null || !members.TryGetValue(member, out id)) return null;
            // Unique needs a non-blank name and this member as the identity's only holder.
            return new Selection { Source = member, Key = id, IsUnique = id.IsUsable && ReferenceEquals(unique[id], member) };
        }

        internal CompoundData Resolve(Selection selection)
        {
            if (selection == null) return null;
            Identity current;
            if (members.TryGetValue(selection.Source, out current) && current.Equals(selection.Key)) return selection.Source;
            if (!selection.IsUnique) return null;
            CompoundData match;
            // An identity that is ambiguous in this map yields null.
            return unique.TryGetValue(selection.Key, out match) ? match : null;
        }

        internal sealed class Selection
        {
            internal CompoundData Source;
            internal Identity Key;
            internal bool IsUnique;
        }

        internal struct Identity : IEquatable<Identity>
        {
            private readonly string name;
            private readonly string q1;
            private readonly string q2;
            private readonly string q3;

            internal Identity(CompoundData data)
            {
                name = (data?.Compound?.Name ?? "").Trim();
                q1 = NormalizeMethodValue(data?.Q1);
                q2 = NormalizeMethodValue(data?.Q2);
                q3 = NormalizeMethodValue(data?.Q3);
            }

            internal bool IsUsable => !string.IsNullOrEmpty(name);
            public bool Equals(Identity other)
            {
                return name == other.name && q1 == other.q1 && q2 == other.q2 && q3 == other.q3;
            }
            public override bool Equals(object value) { return value is Identity && Equals((Identity)value); }
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = name?.GetHashCode() ?? 0;
                    // Each field's hash is mixed in by multiplying the running hash by 397 and
                    // XORing.
                    hash = hash * 397 ^ (q1?.GetHashCode() ?? 0);
                    hash = hash * 397 ^ (q2?.GetHashCode() ?? 0);
                    return hash * 397 ^ (q3?.GetHashCode() ?? 0);
                }
            }
            private static string NormalizeMethodValue(string value)
            {
                var trimmed = (value ?? "").Trim();
                decimal number;
                // Numbers are rewritten to one canonical text, so "1.50" and "1.5" both give "1.5"
                // and "1e2" gives "100"; other text stays as trimmed.
                return decimal.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number.ToString("G29", CultureInfo.InvariantCulture) : trimmed;
            }
        }
    }
}
