/*
 * Builds the rich-text strings shown for a trait: a compact threshold progress line and a
 * multi-line effect description. Both clamp the count to at least 0 and defer class keys to
 * ClassRules or ClassCatalog. Each tier line is wrapped in Color, so reached tiers show white and
 * the rest grey. Most factions read their lines from Expanded and their thresholds from
 * TraitRules, while renaissance, legacy and secret are written by hand.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TabsTeamfightTactics.Next
{
    public static class TraitText
    {
        private static readonly int[] Standard = {3, 5, 7};
        /// <summary>
        /// Matches the secret thresholds in TraitRules and pairs index by index with the rows in
        /// SecretDescription.
        /// </summary>
        private static readonly int[] Secret = {3, 5, 7, 9, 12, 15, 18, 21, 24, 27, 30, 33, 36, 40};
        /// <summary>
        /// Each array holds a heading followed by one line per threshold of that key in TraitRules,
        /// so its length must be the threshold count plus one.
        /// </summary>
        private static readonly Dictionary<string, string[]> Expanded = new Dictionary<string, string[]>
        {
            {"tribal", new[] {"部落单位获得属性加成。", "生命 +20%", "生命 +50%，移速 +10%", "生命 +100%，移速 +30%，伤害 +10%", "生命 +200%，移速 +40%，伤害 +30%", "生命 +350%，移速 +50%，伤害 +80%"}},
            {"farmer", new[] {"所有友军每 3 秒恢复最大生命，并获得攻速加成。", "恢复 3% 最大生命", "恢复 6% 最大生命，攻速 +10%", "恢复 9% 最大生命，攻速 +35%", "恢复 15% 最大生命，攻速 +50%", "恢复 30% 最大生命，攻速 +100%"}},
            {"medieval", new[] {"战斗开始时，为你最强大的一名中世纪单位加冕。生命值提高10%，加成随每种中世纪兵种的星级提升，每颗星+5%。", "生命 +200，伤害 +10%", "生命 +400，伤害 +20%", "生命 +800，伤害 +30%", "生命 +1200，伤害 +50%", "生命 +1600，伤害 +70%", "生命 +2250，伤害 +100%"}},
            {"ancient", new[] {"古代单位获得属性加成。", "伤害 +3%，攻速 +6%，生命 +5%", "伤害 +5%，攻速 +10%，生命 +9%", "伤害 +7%，攻速 +14%，生命 +13%", "伤害 +12%，攻速 +20%，生命 +18%", "伤害 +16%，攻速 +40%，生命 +30%", "伤害 +32%，攻速 +60%，生命 +40%"}},
            {"viking", new[] {"寒潮：对局开始时，对所有敌军施加寒冷效果。", "施加 1 次", "施加 3 次", "施加 7 次", "施加 9 次", "施加 15 次"}},
            {"dynasty", new[] {"王朝单位造成伤害时，按实际伤害恢复自身生命。", "吸血 5%", "吸血 15%", "吸血 25%", "吸血 40%", "吸血 60%"}},
            {"pirate", new[] {"上场海盗单位阵亡或击杀敌军时获得金币。", "25% 概率获得 1 金币", "50% 概率获得 1 金币", "100% 概率获得 1 金币", "100% 概率获得 2 金币；利息 +1", "100% 概率获得 3 金币；利息 +2", "100% 概率获得 6 金币；利息 +3"}},
            {"spooky", new[] {"非召唤的亡灵单位阵亡时，召唤骷髅兵（最高 5 星）。", "1 名 2 星骷髅兵", "3 名 2 星骷髅兵", "3 名 3 星骷髅兵", "2 名 4 星骷髅兵", "1 名 5 星骷髅兵", "3 名 5 星骷髅兵"}},
            {"wildwest", new[] {"每名上场西部单位阵亡时，其余西部单位获得生命、伤害和攻速加成；每次阵亡的加成累加。", "每次阵亡各 +1%", "每次阵亡各 +2%", "每次阵亡各 +5%", "每次阵亡各 +7%", "每次阵亡各 +12%"}},
            {"good", new[] {"善阵营单位的生命、伤害、攻速、移速获得加成。", "各 +2%", "各 +5%", "各 +10%", "各 +15%"}},
            {"evil", new[] {"所有友军获得攻速，恶阵营单位获得双倍加成。", "友军 +20%，恶 +40%", "友军 +50%，恶 +100%", "友军 +80%，恶 +160%", "友军 +100%，恶 +200%"}}
        };

        internal static string Color(string text, bool active)
        {
            // Wraps text in a Unity rich-text color tag: white when active, grey otherwise.
            return "<color=" + (active ? "#FFFFFF" : "#858B96") + ">" + text + "</color>";
        }

        public static string Progress(string key, int count)
        {
            // Negative counts are treated as 0 before any comparison.
            count = Math.Max(0, count);
            // Renaissance has no thresholds; it shows the number of kinds and is lit whenever at
            // least one kind is present.
            if (key == "renaissance") return Color(count + " 种 · 按种类生效", count > 0);
            int[] thresholds = ClassRules.IsClass(key) ? ClassRules.Thresholds(key) : TraitRules.Thresholds(key);
            // Secret returns the bare threshold list with no color tags.
            if (key == "secret") return string.Join("/", thresholds);
            // Below the first threshold only count/first is shown, dimmed, for example 2/3.
            if (count < thresholds[0]) return Color(count + "/" + thresholds[0], false);
            var text = new StringBuilder();
            for (int index = 0; index < thresholds.Length; index++)
            {
                if (index > 0) text.Append(" / ");
                int level = thresholds[index];
                // Each threshold is lit once reached, so tribal count 6 lights 3 and 5 only;
                // legacy lights a threshold only on an exact match.
                text.Append(Color(level.ToString(), key == "legacy" ? count == level : count >= level));
            }
            return text.ToString();
        }

        private static string Tiers(int count, string scope, string first, string second, string third,
            int lastThreshold = 7)
        {
            return scope + "\n" +
                   Color("(3) " + first, count >= 3) + "\n" +
                   Color("(5) " + second, count >= 5) + "\n" +
                   Color("(" + lastThreshold + ") " + third, count >= lastThreshold);
        }

        public static string Description(string key, int count)
        {
            count = Math.Max(0, count);
            // Class descriptions come entirely from ClassCatalog.
            if (ClassRules.IsClass(key)) return ClassCatalog.Description(key, count);
            if (Expanded.TryGetValue(key, out string[] rows))
            {
                var text = new StringBuilder(rows[0]);
                int[] thresholds = TraitRules.Thresholds(key);
                for (int index = 0; index < thresholds.Length; index++)
                {
                    // Thresholds come from TraitRules, so the lit lines follow the same rules as
                    // the bonuses; rows[index + 1] skips the heading.
                    text.Append("\n").Append(Color("(" + thresholds[index] + ") " + rows[index + 1], count >= thresholds[index]));
                }
                return text.ToString();
            }
            switch (key)
            {
                case "renaissance":
                    return "按上场的文艺复兴兵种独立触发，无需凑齐人数；同种不叠加。所有友军受益，文艺复兴单位效果翻倍。\n以下为兵种效果对照，仅已上场种类生效：\n" +
                           Color("画家：伤害 +5%\n击剑手：近战伤害 +7%\n热气球弓箭手：攻速 +30%\n火枪手：远程武器射程 +10%\n长戟兵：伤害 +6%\n马上长矛骑士：移速 +30%\n达芬奇坦克：生命 +8%", count > 0);
                case "legacy":
                    return "仅在传奇数量恰好为 1 或 16 时生效，只强化传奇单位。\n" +
                           Color("(1) 生命 +200、生命 +200%，伤害 +50%，攻速 +100%，移速 +50%", count == 1)
                           + "\n" +
                           Color("(16) 生命 +1000，生命、伤害、攻速、移速各 +1600%", count == 16)
                           + "\n2 费及以下传奇单位的百分比加成翻倍；其他数量无加成。";
                case "secret":
                    return SecretDescription(count);
                default:
                    // Any key not handled above gets a generic placeholder description.
                    return "暂无羁绊效果说明。";
            }
        }

        private static string SecretDescription(int count)
        {
            // A crossed threshold has an established permanent effect;
            // dimming it would claim the reward had disappeared.
            var rows = new[]
            {
                "神秘单位移速 +20%；敌军移速 -20%",
                "人口上限 +3",
                "所有 3 费及以下友军：生命、伤害、攻速、移速各 +8%",
                "胜利推进后，获得 2 次免费刷新",
                "敌军伤害 -20%",
                "神秘单位近战伤害 +25%",
                "神秘单位生命 +100、攻速 +20%",
                "胜利推进后，额外获得 20 经验",
                "人口上限再 +3（合计 +6）",
                "神秘单位伤害 +25%",
                "胜利推进后，额外获得 15 金币",
                "人口上限再 +3（合计 +9）",
                "神秘单位攻速 +200%，移速倍率额外 +1",
                "神秘单位生命、伤害、攻速、移速倍率 ×41"
            };
            var text = new StringBuilder("已达到的档位效果累积生效。\n");
            for (int index = 0; index < Secret.Length; index++)
            {
                if (index > 0) text.Append('\n');
                // Count 24 lights the first nine rows, through the 24 threshold.
                text.Append(Color("(" + Secret[index] + ") " + rows[index], count >= Secret[index]));
            }
            return text.ToString();
        }
    }
}
