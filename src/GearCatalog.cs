/*
 * Holds the fixed item catalogue for the tactics mode: four components, ten completed items each
 * made from an unordered pair of components, and a radiant copy of each completed item with
 * doubled numbers. Build runs once during static initialisation and writes every definition's
 * description from its own numbers. The list it returns backs All, the id lookup and RandomId.
 * Combine and Split turn component pairs into completed ids and back, so any change to Build
 * reaches all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Four components, the ten completed items every pair of them makes (in either order), and a
    /// "radiant_" copy of each completed item with doubled numbers. Descriptions are written from
    /// the numbers, so the cards always say what the item really does.
    /// </summary>
    public static class GearCatalog
    {
        /// <summary>
        /// The stack cap quoted in the per-hit haste clause. Describe reads it, so the card text
        /// follows any change here.
        /// </summary>
        internal const int MaxHasteStacks = 10;
        // The native weapons that items carry into battle (GearDef.Ability), and their Chinese names.
        private const string Crossbow = "WEAPON_RENAISSANCE_CROSSBOW", Scythe = "WEAPON_FARMER_SCYTHE",
            Flag = "WEAPON_LEGACY_LEG_FLAG_RUN", SuperBoxer = "WEAPON_LEGACY_LEG_SUPERBOXER_W";
        /// <summary>
        /// Describe indexes this table directly. Every Ability value a definition carries needs an
        /// entry here, or building the catalogue throws inside the static initialiser.
        /// </summary>
        private static readonly Dictionary<string, string> AbilityNames = new Dictionary<string, string> {
            [Crossbow] = "十字弩", [Scythe] = "镰刀", [Flag] = "冲锋旗", [SuperBoxer] = "超级拳套" };
        /// <summary>
        /// Static fields initialise in textual order. all must be filled before byId reads it, so
        /// these two lines cannot swap places.
        /// </summary>
        private static readonly List<GearDef> all = Build();
        /// <summary>
        /// ToDictionary throws on a repeated Id. Ids stay unique because every radiant copy gets a
        /// prefix that no base id has.
        /// </summary>
        private static readonly Dictionary<string, GearDef> byId = all.ToDictionary(d => d.Id);

        public static IReadOnlyList<GearDef> All => all;
        /// <summary>
        /// A null id returns null here instead of reaching TryGetValue, which throws on a null key.
        /// </summary>
        public static GearDef Find(string id) => id != null && byId.TryGetValue(id, out GearDef def) ? def : null;

        /// <summary>The plain completed item two components make; null for anything else, so a completed or radiant item never combines.</summary>
        public static string Combine(string a, string b) =>
            all.FirstOrDefault(d => !d.Component && !d.Radiant && (d.RecipeA == a && d.RecipeB == b || d.RecipeA == b && d.RecipeB == a))?.Id;

        /// <summary>The two components of a completed (or radiant) item; null for a component or an unknown id.</summary>
        public static string[] Split(string id)
        {
            // A radiant item returns the same pair as its plain item, because Build copies the
            // recipe into it.
            GearDef def = Find(id);
            return def == null || def.Component ? null : new[] { def.RecipeA, def.RecipeB };
        }

        /// <summary>
        /// Picks uniformly from the matching definitions. With this catalogue the pool holds four
        /// components, ten plain completed items or ten radiant ones, so it is never empty.
        /// </summary>
        public static string RandomId(System.Random random, bool component, bool radiant = false)
        {
            // Components have no radiant version, so the flag only narrows completed items.
            var pool = all.Where(d => d.Component == component && (component || d.Radiant == radiant)).ToList();
            return pool[random.Next(pool.Count)].Id;
        }

        private static List<GearDef> Build()
        {
            // Completed items name their two components in RecipeA and RecipeB, and Combine
            // accepts them in either order, so each unordered pair appears once. The radiant step
            // snapshots the completed items with ToList before selecting, because otherwise
            // AddRange would enumerate the list it is growing. A radiant ProcEvery is one lower
            // but at least 1: scythe's 4 becomes 3, and 0 stays 0, so an item without a proc gains
            // none.
            var list = new List<GearDef> {
                new GearDef { Id = "sword", Name = "暴风大剑", Component = true, DamagePercent = .1f },
                new GearDef { Id = "bow", Name = "反曲之弓", Component = true, HastePercent = .1f },
                new GearDef { Id = "belt", Name = "巨人腰带", Component = true, HealthFlat = 150 },
                new GearDef { Id = "glove", Name = "拳套", Component = true, MovePercent = .1f, Lifesteal = .05f },
                new GearDef { Id = "deathblade", Name = "死亡之刃", RecipeA = "sword", RecipeB = "sword", DamagePercent = .5f },
                new GearDef { Id = "giantslayer", Name = "巨人杀手", RecipeA = "sword", RecipeB = "bow", DamagePercent = .3f, HastePercent = .2f },
                new GearDef { Id = "zeke", Name = "基克的先驱", RecipeA = "sword", RecipeB = "belt", HealthFlat = 200, DamagePercent = .15f,
                    TeamHealPercent = .03f, TeamHealInterval = 4, Ability = Flag },
                new GearDef { Id = "bloodthirster", Name = "饮血剑", RecipeA = "sword", RecipeB = "glove", DamagePercent = .2f, Lifesteal = .25f },
                new GearDef { Id = "rfc", Name = "疾射火炮", RecipeA = "bow", RecipeB = "bow", HastePercent = .3f, RangePercent = .3f, RangeFlat = 1,
                    Ability = Crossbow },
                new GearDef { Id = "redemption", Name = "救赎", RecipeA = "bow", RecipeB = "belt", HealthFlat = 250, HastePercent = .1f,
                    TeamHealDamageRatio = .15f },
                new GearDef { Id = "scythe", Name = "收割之镰", RecipeA = "bow", RecipeB = "glove", HastePercent = .2f, ProcEvery = 4,
                    Effect = "strike", Ability = Scythe },
                new GearDef { Id = "warmog", Name = "狂徒铠甲", RecipeA = "belt", RecipeB = "belt", HealthFlat = 600, HealPercent = .04f },
                new GearDef { Id = "stoneplate", Name = "石像鬼石板甲", RecipeA = "belt", RecipeB = "glove", HealthFlat = 200, HealthPercent = .25f },
                new GearDef { Id = "dragonfist", Name = "龙拳", RecipeA = "glove", RecipeB = "glove", HastePercent = .1f, MovePercent = .15f,
                    AttackHastePerStack = .05f, Ability = SuperBoxer },
            };
            // Radiant copies double every bonus and proc one hit sooner; intervals stay.
            list.AddRange(list.Where(d => !d.Component).ToList().Select(d => new GearDef {
                Id = "radiant_" + d.Id, Name = "光辉·" + d.Name, RecipeA = d.RecipeA, RecipeB = d.RecipeB, Ability = d.Ability, Effect = d.Effect,
                Radiant = true, HealthFlat = d.HealthFlat * 2, DamagePercent = d.DamagePercent * 2, HastePercent = d.HastePercent * 2,
                Lifesteal = d.Lifesteal * 2, HealPercent = d.HealPercent * 2, MovePercent = d.MovePercent * 2, RangePercent = d.RangePercent * 2,
                HealthPercent = d.HealthPercent * 2, RangeFlat = d.RangeFlat * 2, TeamHealDamageRatio = d.TeamHealDamageRatio * 2,
                TeamHealPercent = d.TeamHealPercent * 2, TeamHealInterval = d.TeamHealInterval, AttackHastePerStack = d.AttackHastePerStack * 2,
                ProcEvery = d.ProcEvery > 0 ? Math.Max(1, d.ProcEvery - 1) : 0, SelfHealInterval = d.SelfHealInterval }));
            // Descriptions are written only after the radiant copies exist, so a radiant card
            // quotes its doubled numbers; for example warmog's 600 health becomes 1200.
            foreach (GearDef d in list) d.Description = Describe(d);
            return list;
        }

        /// <summary>
        /// Builds one clause per non-zero field in a fixed order, joins them with a full-width
        /// comma and ends with a full stop. Add skips zeros, so an item lists only what it changes.
        /// For example, giantslayer yields its damage clause at 30% and then its haste clause at
        /// 20%.
        /// </summary>
        private static string Describe(GearDef d)
        {
            var parts = new List<string>();
            void Add(float value, string text) { if (value != 0f) parts.Add(text); }
            Add(d.HealthFlat, "生命 +" + N(d.HealthFlat));
            Add(d.HealthPercent, "生命 +" + P(d.HealthPercent));
            Add(d.DamagePercent, "攻击力 +" + P(d.DamagePercent));
            Add(d.HastePercent, "攻速 +" + P(d.HastePercent));
            Add(d.MovePercent, "移速 +" + P(d.MovePercent));
            Add(d.RangeFlat, "射程 +" + N(d.RangeFlat));
            Add(d.RangePercent, "射程 +" + P(d.RangePercent));
            Add(d.Lifesteal, "吸血 " + P(d.Lifesteal));
            Add(d.HealPercent, "每" + N(d.SelfHealInterval) + "秒回复" + P(d.HealPercent) + "最大生命");
            Add(d.TeamHealPercent, "每" + N(d.TeamHealInterval) + "秒为全体友军回复" + P(d.TeamHealPercent) + "最大生命");
            Add(d.TeamHealDamageRatio, "造成伤害的" + P(d.TeamHealDamageRatio) + "治疗其他友军");
            Add(d.AttackHastePerStack, "每次命中攻速 +" + P(d.AttackHastePerStack) + "（最多" + MaxHasteStacks + "层）");
            Add(d.ProcEvery, "每" + d.ProcEvery + "次命中对最近的敌人追加一次同等伤害");
            // The ability clause always comes last and is added whenever Ability is set, whatever
            // the numeric fields hold.
            if (d.Ability != null) parts.Add("携带" + AbilityNames[d.Ability] + "参战");
            return string.Join("，", parts) + "。";
        }

        /// <summary>
        /// Invariant culture and the "0.#" format give at most one decimal with a dot separator:
        /// 150 prints as 150 and 1.5 as 1.5.
        /// </summary>
        private static string N(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        /// <summary>
        /// Rounds to the nearest whole percent before the int cast, so a float product just below a
        /// whole number is not cut down; for example .06 prints as 6%.
        /// </summary>
        private static string P(float v) => (int)Math.Round(v * 100f) + "%";
    }
}
