using System;
using System.Collections.Generic;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The plug-in's own texts in the game's languages. Each row is the Chinese text, then one cell
    /// per language in UiText's order (English first), split by '|'; later languages may be left out.
    /// Rows may be phrases: the translator replaces the longest known pieces first, so composed
    /// texts such as "生命 +20%" are covered by their parts.
    /// </summary>
    public static class LocalizedTextCatalog
    {
        public static readonly Dictionary<string, string[]> Entries = Parse(@"
开始|Start
");

        private static Dictionary<string, string[]> Parse(string rows)
        {
            var entries = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string line in rows.Split('\n'))
            {
                string[] cells = line.TrimEnd('\r').Split('|');
                if (cells.Length < 2 || cells[0].Length == 0) continue;
                var values = new string[cells.Length - 1];
                Array.Copy(cells, 1, values, 0, values.Length);
                entries[cells[0]] = values;
            }
            return entries;
        }
    }
}
