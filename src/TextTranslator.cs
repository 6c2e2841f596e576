/*
 * Rewrites text by turning every key of a phrase dictionary into one alternation regex and
 * replacing each match with its mapped phrase in a single left-to-right pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TabsTeamfightTactics.Next
{
    // Replaces only complete known source substrings. Matching is ordinal and
    // case-sensitive; longest keys win, so no fuzzy or regex input is exposed.
    public sealed class TextTranslator
    {
        private readonly Dictionary<string, string> entries;
        private readonly Regex pattern;

        public TextTranslator(IDictionary<string, string> values)
        {
            // Null or empty keys and values are dropped, so an empty key can never match at every
            // position.
            entries = values
                .Where(p => !string.IsNullOrEmpty(p.Key) && !string.IsNullOrEmpty(p.Value))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            if (entries.Count > 0)
            {
                // Keys of equal length are ordered ordinally, so the same entries always build the
                // same pattern text.
                string alternatives = string.Join("|", entries.Keys.OrderByDescending(k => k.Length)
                    .ThenBy(k => k, StringComparer.Ordinal).Select(Regex.Escape));
                pattern = new Regex(alternatives, RegexOptions.CultureInvariant | RegexOptions.Compiled);
            }
        }

        public string Translate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? "";
            }
            // With no entries the pattern stays null and text comes back unchanged; each match is
            // exactly a key, so the dictionary lookup succeeds.
            return pattern == null ? text : pattern.Replace(text, m => entries[m.Value]);
        }
    }
}
