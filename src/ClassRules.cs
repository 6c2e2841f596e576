using System;
using System.Linq;
using System.Text;

namespace TabsTeamfightTactics.Next
{
    public static class ClassRules
    {
        public static readonly string[] Keys = { "assassin", "rapidfire", "brawler", "arcanist", "guardian", "gunner", "vanguard", "cavalier", "colossus", "shapeshifter" };

        // Name tokens of each class, parallel to Keys, matched inside the unit's kind (its name
        // without the UNIT and faction prefix, so VIKING does not read as KING). The first token
        // names the unit whose icon stands for the class.
        internal static readonly string[][] Tokens =
        {
            new[] {"NINJA", "ASSASSIN", "FENCER", "THIEF", "ROBBER", "REAPER", "SHADOW"},
            new[] {"ARCHER", "BOW", "HWACHA", "CROSSBOW", "REPEATER", "QUICKDRAW", "THROWER"},
            new[] {"BRAWLER", "CLUBBER", "HEADBUTTER", "BERSERKER", "BOXER", "SUMO", "MINOTAUR", "BARBARIAN"},
            new[] {"MAGE", "WIZARD", "SORCER", "WITCH", "SHAMAN", "NECROMANCER", "PRIEST", "MONK", "ZEUS", "CASTER", "ALCHEMIST", "POTION", "BARD"},
            new[] {"SHIELD", "PROTECTOR", "HOPLITE", "GUARD", "PALADIN", "SQUIRE", "HEALER"},
            new[] {"MUSKET", "FLINTLOCK", "BLUNDERBUSS", "GUNSLINGER", "DEADEYE", "CANNON", "PISTOL", "RIFLE", "GUN"},
            new[] {"KNIGHT", "SAMURAI", "HALBERD", "SARISSA", "SPEAR", "JARL", "KING", "CHIEFTAIN", "CAPTAIN", "VALKYRIE"},
            new[] {"JOUSTER", "CAVALRY", "HORSE", "RIDER", "CHARIOT", "CENTAUR", "WHEELBARROW"},
            new[] {"GIANT", "MAMMOTH", "TANK", "DRAGON", "LONGSHIP", "CATAPULT", "GOLEM", "TREE"},
            new[] {"SKELETON", "WEREWOLF", "MONKEYKING", "VAMPIRE", "SCARECROW", "BALLOON", "PUMPKIN"}
        };

        private static readonly int[][] Levels = { new[] {2, 4, 6}, new[] {2, 4, 6}, new[] {2, 4, 6}, new[] {2, 4, 6}, new[] {2, 4}, new[] {2, 4, 6}, new[] {2, 4, 6}, new[] {2, 4}, new[] {2, 4}, new[] {2, 4} };

        public static bool IsClass(string key) { return Array.IndexOf(Keys, key) >= 0; }

        /// <summary>The unit's kind: "UNIT_VIKING_JARL" gives "JARL". The last part always stays, so "UNIT_FARMER_FARMER" gives "FARMER".</summary>
        internal static string Kind(string entityName)
        {
            string[] parts = (entityName ?? "").ToUpperInvariant().Split(new[] {'_', ' '}, StringSplitOptions.RemoveEmptyEntries);
            int first = 0;
            while (first < parts.Length - 1 && (parts[first] == "UNIT" || GameDatabase.FactionKey(parts[first]) != "")) first++;
            return string.Concat(parts.Skip(first));
        }

        public static string[] Resolve(string entityName)
        {
            string kind = Kind(entityName);
            return Keys.Where((key, i) => Tokens[i].Any(kind.Contains)).ToArray();
        }

        /// <summary>Class keys only (callers test IsClass first); the shared table, not a copy.</summary>
        public static int[] Thresholds(string key) { return Levels[Array.IndexOf(Keys, key)]; }
        public static int FirstThreshold(string key) { return Thresholds(key)[0]; }

        /// <summary>0 below the first threshold, else the rank of the highest threshold reached.</summary>
        internal static int Tier(string key, int count) { return Thresholds(key).Count(level => count >= level); }

        /// <summary>The colossus trait's second level raises the population limit by one.</summary>
        public static int ColossusCapacityBonus(int count) { return Tier("colossus", count) >= 2 ? 1 : 0; }

        /// <summary>
        /// A colossus body takes two slots until the colossus trait is active, then one. Example:
        /// 5 units with 1 colossus use 6; with the trait at 2 they use 5.
        /// </summary>
        public static int PopulationUsage(int units, int colossi, int activeColossi)
        {
            return units + (Tier("colossus", activeColossi) > 0 ? 0 : Math.Max(0, colossi));
        }
    }

    public static class ClassCatalog
    {
        // Name, summary and one row per threshold, parallel to ClassRules.Keys. Rows read their
        // numbers from ClassEffects, so the text says what the battle does.
        private static readonly string[] Names = { "刺客", "速射", "斗士", "秘术师", "守护者", "枪手", "先锋", "骑兵", "巨像", "变形者" };
        private static readonly string[] Summaries =
        {
            "战斗开始时，刺客跃至离自己最远的敌军身后，并获得伤害加成。",
            "战斗中速射单位每秒获得一层攻速，最多 " + ClassEffects.RapidfireCap + " 层。",
            "斗士获得生命加成。",
            "每 " + ClassEffects.ArcanistInterval + " 秒，每名秘术师对最近的敌军造成其最大生命一定比例的伤害。",
            "所有友军获得生命加成，守护者获得双倍加成。",
            "枪手获得伤害加成。",
            "先锋获得额外生命，并在战斗中每秒恢复最大生命。",
            "骑兵获得移速和伤害加成。",
            "巨像体型庞大，未激活时每名占用 2 个人口。",
            "变形者（非召唤）生命首次低于 " + P(ClassEffects.ShiftAt) + " 时变身：最大生命与伤害提高，并恢复生命。"
        };

        private static string P(float value) { return Math.Round(value * 100f) + "%"; }

        private static string Row(string key, int i)
        {
            switch (key)
            {
                case "assassin": return "伤害 +" + P(ClassEffects.AssassinDamage[i]);
                case "rapidfire": return "每层攻速 +" + P(ClassEffects.RapidfireStack[i]);
                case "brawler": return "生命 +" + P(ClassEffects.BrawlerHealth[i]);
                case "arcanist": return "造成目标最大生命 " + P(ClassEffects.ArcanistBurn[i]) + " 的伤害";
                case "guardian": return "友军生命 +" + P(ClassEffects.GuardianHealth[i]) + "，守护者 +" + P(2 * ClassEffects.GuardianHealth[i]);
                case "gunner": return "伤害 +" + P(ClassEffects.GunnerDamage[i]);
                case "vanguard": return "生命 +" + ClassEffects.VanguardHealth[i] + "，每秒恢复 " + P(ClassEffects.VanguardRegen[i]) + " 最大生命";
                case "cavalier": return "移速 +" + P(ClassEffects.CavalierSpeed[i]) + "，伤害 +" + P(ClassEffects.CavalierDamage[i]);
                case "colossus": return (i == 0 ? "巨像只占用 1 个人口" : "人口上限 +1") + "，巨像生命 +" + P(ClassEffects.ColossusHealth[i]) +
                    (ClassEffects.ColossusDamage[i] > 0 ? "，伤害 +" + P(ClassEffects.ColossusDamage[i]) : "");
                default: return "最大生命、伤害各 +" + P(ClassEffects.ShiftBonus[i]) + "，恢复 " + P(ClassEffects.ShiftBonus[i]) + " 最大生命";
            }
        }

        public static string Name(string key) { int i = Array.IndexOf(ClassRules.Keys, key); return i >= 0 ? Names[i] : key; }

        /// <summary>Summary row, then one row per threshold: white once reached, grey before, as TraitText draws them.</summary>
        public static string Description(string key, int count)
        {
            int index = Array.IndexOf(ClassRules.Keys, key);
            if (index < 0) return "暂无羁绊效果说明。";
            var text = new StringBuilder(Summaries[index]);
            int[] levels = ClassRules.Thresholds(key);
            for (int i = 0; i < levels.Length; i++)
                text.Append("\n").Append(TraitText.Color("(" + levels[i] + ") " + Row(key, i), count >= levels[i]));
            return text.ToString();
        }

        public static bool IsIconSource(string key, string entityName)
        {
            int index = Array.IndexOf(ClassRules.Keys, key);
            return index >= 0 && ClassRules.Kind(entityName).Contains(ClassRules.Tokens[index][0]);
        }
    }
}
