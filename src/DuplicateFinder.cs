/*
 * Finds review rows that describe the same contact and proposes their merge. PhoneKey and MailKey
 * turn one phone number or e-mail address, however written, into one key; Find joins rows that
 * share the key of any phone or e-mail entry into DuplicateGroups, transitively; Suggest builds
 * the contact that the merge dialog offers first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Wizytownik
{
    /// <summary>
    /// One group of duplicate rows in the order they were passed to Find; ToString is the text of
    /// the merge dialog's group list.
    /// </summary>
    public sealed class DuplicateGroup
    {
        internal readonly List<ReviewRow> Rows = new List<ReviewRow>();

        public override string ToString()
        {
            var first = Rows[0].Data;
            string name = (first.First + " " + first.Last).Trim();
            return (name.Length > 0 ? name : first.Company.Length > 0 ? first.Company : first.Phone + " " + first.Email).Trim() +
                   " (" + Rows.Count + ")";
        }
    }

    internal static class DuplicateFinder
    {
        /// <summary>
        /// Digits with plus signs, brackets, dots, slashes, hyphens and spaces between them, then an
        /// optional extension, such as "(+48) 22 123 45 67 wew. 12".
        /// </summary>
        private static readonly Regex Phone = new Regex(
            @"^(?<number>[+\d\s()./-]*\d[+\d\s()./-]*?)\s*(?:(?:wew|ext|w)\.?\s*(?<extension>\d+))?$", RegexOptions.IgnoreCase);
        private static readonly Regex Mail = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>
        /// Keeps the digits and drops an international prefix 00 and the Polish country code 48
        /// before nine digits, so "+48 600 123 456", "0048 600-123-456" and "600123456" give one
        /// key. An extension is kept after a "w". Returns null when the text is not a phone number.
        /// </summary>
        internal static string PhoneKey(string value)
        {
            Match match = Phone.Match(value.Trim());
            if (!match.Success) return null;
            string digits = new string(match.Groups["number"].Value.Where(char.IsDigit).ToArray());
            if (digits.Length < 7) return null;
            if (digits.StartsWith("00")) digits = digits.Substring(2);
            if (digits.Length == 11 && digits.StartsWith("48")) digits = digits.Substring(2);
            return match.Groups["extension"].Success ? digits + "w" + match.Groups["extension"].Value : digits;
        }

        /// <summary>
        /// The address trimmed and lower-cased, or null when the text is not an e-mail address.
        /// </summary>
        internal static string MailKey(string value)
        {
            value = value.Trim();
            return Mail.IsMatch(value) ? value.ToLowerInvariant() : null;
        }

        private static IEnumerable<string> Keys(ReviewRow row)
        {
            return VCardFile.Entries(row.Data.Phone).Select(PhoneKey).Where(k => k != null).Select(k => "T" + k)
                .Concat(VCardFile.Entries(row.Data.Email).Select(MailKey).Where(k => k != null).Select(k => "E" + k));
        }

        /// <summary>
        /// Returns the groups of two or more rows joined by shared keys, each group's rows and the
        /// groups themselves in the order of the rows given.
        /// </summary>
        internal static List<DuplicateGroup> Find(List<ReviewRow> rows)
        {
            // Union-find over row indexes: each key remembers the first row that had it.
            var parent = Enumerable.Range(0, rows.Count).ToArray();
            Func<int, int> root = null;
            root = i => parent[i] == i ? i : parent[i] = root(parent[i]);
            var owner = new Dictionary<string, int>();
            for (int i = 0; i < rows.Count; i++)
                foreach (string key in Keys(rows[i]))
                {
                    int other;
                    if (!owner.TryGetValue(key, out other)) owner[key] = i;
                    else parent[root(i)] = root(other);
                }
            var groups = new Dictionary<int, DuplicateGroup>();
            var result = new List<DuplicateGroup>();
            for (int i = 0; i < rows.Count; i++)
            {
                DuplicateGroup group;
                if (!groups.TryGetValue(root(i), out group)) { group = groups[root(i)] = new DuplicateGroup(); result.Add(group); }
                group.Rows.Add(rows[i]);
            }
            return result.Where(g => g.Rows.Count > 1).ToList();
        }

        /// <summary>
        /// Takes the first non-empty name, company and address in row order, and every distinct
        /// phone and e-mail entry of all rows, compared by key, joined with ", ".
        /// </summary>
        internal static Contact Suggest(List<ReviewRow> rows)
        {
            Func<Func<Contact, string>, string> first = field =>
                rows.Select(r => field(r.Data).Trim()).FirstOrDefault(v => v.Length > 0) ?? "";
            Func<Func<Contact, string>, Func<string, string>, string> all = (field, key) =>
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                return string.Join(", ", rows.SelectMany(r => VCardFile.Entries(field(r.Data))).Where(v => seen.Add(key(v) ?? v)));
            };
            return new Contact
            {
                First = first(c => c.First), Last = first(c => c.Last), Company = first(c => c.Company),
                Address = first(c => c.Address), Phone = all(c => c.Phone, PhoneKey), Email = all(c => c.Email, MailKey)
            };
        }
    }
}
