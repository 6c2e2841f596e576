using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class UnitFactionRules
    {
        // A unit listed under one faction can still be of another faction's kind by name (a samurai
        // among the secret units); it then counts for both traits.
        private static readonly Dictionary<string, string[]> Kinds = new Dictionary<string, string[]>
        {
            {"spooky", new[] {"SKELETON", "VAMPIRE", "REAPER", "GHOST", "ZOMBIE", "MUMMY"}},
            {"dynasty", new[] {"SAMURAI", "NINJA", "SHOGUN", "MONKEYKING"}},
            {"viking", new[] {"VALKYRIE", "JARL"}},
            {"ancient", new[] {"ZEUS", "HOPLITE", "MINOTAUR", "CENTAUR"}},
            {"tribal", new[] {"MAMMOTH", "CHIEFTAIN"}},
            {"renaissance", new[] {"DAVINCI"}},
            {"wildwest", new[] {"COWBOY", "GUNSLINGER", "QUICKDRAW", "DEADEYE"}},
            {"pirate", new[] {"BLUNDERBUSS", "HARPOON"}}
        };

        // Renaissance kinds in bit order (painter 1 ... spearman 1024). The balloon archer is
        // tested before the balloon, which its name contains.
        private static readonly string[][] Arts =
        {
            new[] {"PAINTER"}, new[] {"FENCER"}, new[] {"BALLOONARCHER"}, new[] {"MUSKET"}, new[] {"HALBERD"},
            new[] {"JOUST"}, new[] {"DAVINCI", "TANK"}, new[] {"BALLOON"}, new[] {"POACHER"}, new[] {"TEACHER"}, new[] {"SPEAR"}
        };

        /// <summary>Upper case without separators, so raw ("UNIT_X_Y") and normalised names match alike.</summary>
        internal static string Normal(string name) { return (name ?? "").Replace("_", "").Replace(" ", "").ToUpperInvariant(); }

        /// <summary>Own faction first, then every faction that a marker in the name or the unit's kind names.</summary>
        public static string[] Resolve(string entityName, string factionKey)
        {
            var keys = new List<string>();
            if (!string.IsNullOrEmpty(factionKey)) keys.Add(factionKey);
            foreach (string part in (entityName ?? "").Split('_', ' '))
            {
                string key = GameDatabase.FactionKey(part);
                if (key != "" && !keys.Contains(key)) keys.Add(key);
            }
            string name = Normal(entityName);
            foreach (var kind in Kinds)
                if (!keys.Contains(kind.Key) && kind.Value.Any(name.Contains)) keys.Add(kind.Key);
            return keys.ToArray();
        }

        public static int RenaissanceEffectMask(string faction, string name)
        {
            if (Array.IndexOf(Resolve(name, faction), "renaissance") < 0) return 0;
            string normal = Normal(name);
            // Only the first kind found counts, so one unit lights one row.
            for (int bit = 0; bit < Arts.Length; bit++)
                if (Arts[bit].Any(normal.Contains)) return 1 << bit;
            return 0;
        }
    }
}
