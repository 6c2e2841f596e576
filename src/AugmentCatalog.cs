using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// One augment. Tier is "silver", "gold" or "prismatic" (AugmentColor reads it); Faction names the
    /// faction or class that ApplyAugment also gives a heart.
    /// </summary>
    public class AugmentDef { public string Id, Name, Description, Tier, Faction; }

    /// <summary>
    /// Every augment the controller, bridge and battle effects check by id, each described by what its
    /// code does, plus one heart augment per heart faction and per class.
    /// </summary>
    public static class AugmentCatalog
    {
        /// <summary>
        /// Faction keys that can take hearts, in the order the sales view sorts its faction filters.
        /// Legacy takes none: the controller strips heart_legacy from saves.
        /// </summary>
        public static readonly string[] HeartFactions = { "tribal", "farmer", "medieval", "ancient", "viking", "dynasty", "renaissance", "pirate", "spooky", "wildwest", "good", "evil", "secret" };
        // Parallel to HeartFactions; kept in Chinese here because the HUD translates the whole name.
        private static readonly string[] HeartNames = { "部落", "农夫", "中世纪", "古代", "维京", "王朝", "文艺复兴", "海盗", "亡灵", "西部", "善", "恶", "神秘" };
        private static readonly string[] Tiers = { "silver", "gold", "prismatic" };
        // Prismatic offers are the rare ones; a tier that cannot fill three slots is skipped.
        private static readonly double[] TierWeights = { .45, .4, .15 };
        private static List<AugmentDef> all;
        // Built on first use, since class hearts need ClassRules and ClassCatalog.
        private static List<AugmentDef> All { get { return all ?? (all = Build()); } }

        private static AugmentDef A(string id, string tier, string name, string text, string faction = null)
        { return new AugmentDef { Id = id, Tier = tier, Name = name, Description = text, Faction = faction }; }

        private static List<AugmentDef> Build()
        {
            var list = new List<AugmentDef> {
                A("tiny_titans", "silver", "小小巨人", "立即获得 20 点生命和 20 点生命上限。"),
                A("spoon", "silver", "金铲铲", "立即获得 10 点经验。"),
                A("windfall_silver", "silver", "小有横财", "立即获得 20 金币。"),
                A("grab_bag", "silver", "百宝袋", "立即获得 2 件随机基础散件。"),
                A("gold_twenty_one", "silver", "二十一点", "立即获得 21 金币。"),
                A("dont_miss", "silver", "一个不落", "立即获得每种 1 费单位各 1 张 1 星卡牌。"),
                A("trade_sector", "silver", "贸易区", "立即获得 1 次免费刷新；此后每赢下一回合再得 1 次。"),
                A("four_cost_reinforcements", "silver", "四费援军", "立即获得 1 张随机 4 费 2 星卡牌。"),
                A("dd_block", "silver", "刷新街区", "立即获得 4 金币；此后每个新回合获得 1 次免费刷新。"),
                A("one_two_two_three", "silver", "一二二三", "立即获得 1 费、2 费、2 费、3 费的随机 1 星卡牌各 1 张。"),
                A("intentional_loss", "silver", "故意输掉", "战败后若仍存活，获得 5 金币和 1 次免费刷新。"),
                A("cruel_pact", "silver", "残酷契约", "购买经验改为消耗 6 点生命（生命须高于 6）而非 4 金币；每次结算后若仍存活，回复 6 点生命（不超过上限）。"),
                A("wise_spending", "silver", "明智消费", "每次刷新商店（含免费刷新）获得 1 点经验。"),
                A("star_up_luck", "silver", "升星好运", "每次三张卡牌合成升星时获得 1 次免费刷新。"),
                A("salvage_bin", "silver", "回收站", "每场战斗结束后，己方单位身上的成装（含光辉装备）拆回为散件。"),
                A("vampiric_habits", "silver", "吸血习性", "战斗中己方上场单位（召唤物除外）获得 20% 吸血。"),
                A("second_wind", "silver", "复苏之风", "战斗满 10 秒时，每个己方单位回复已损失生命的 50%（每场一次）。"),
                A("rich_get_richer", "gold", "富者愈富", "立即获得 10 金币；胜利利息上限由 5 提高到 7。"),
                A("windfall_gold", "gold", "大发横财", "立即获得 30 金币。"),
                A("threes_company", "gold", "三人成众", "立即获得 3 张随机 3 费 2 星卡牌。"),
                A("five_cost_two_star", "gold", "五费二星", "立即获得 1 张随机 5 费 2 星卡牌。"),
                A("hearts_gold", "gold", "双心", "随机为游戏中已有的 2 个不同阵营各加 1 颗心（羁绊计数 +1）。"),
                A("sword_overflow", "gold", "大剑泛滥", "立即获得 4 件暴风大剑（散件）。"),
                A("belt_overflow", "gold", "腰带泛滥", "立即获得 4 件巨人腰带（散件）。"),
                A("glove_overflow", "gold", "拳套泛滥", "立即获得 4 件拳套（散件）。"),
                A("explosive_growth", "gold", "爆发成长", "接下来 6 个新回合，每回合获得 4 点经验。"),
                A("roll_for_days", "gold", "刷个痛快", "立即获得 15 次免费刷新。"),
                A("recombobulator", "gold", "重组器", "所有卡牌先从场上收回，每张变为费用 +1 的随机单位，星级不变；没有该费用单位的卡牌保持原样。"),
                A("high_end_shopping", "gold", "高端购物", "商店按比当前等级高 1 级的概率出卡。"),
                A("level_up", "gold", "升级啦", "每次购买经验获得 6 点而非 4 点经验。"),
                A("cybernetic", "gold", "赛博强化", "装备至少 1 件装备的己方单位获得 300 生命和 20% 伤害。"),
                A("double_trouble", "gold", "成双成对", "同一单位恰好上场 2 个时，它们获得 20% 伤害和 20% 生命。"),
                A("windfall_prismatic", "prismatic", "横财无边", "立即获得 40 金币。"),
                A("hearts_prismatic", "prismatic", "心之棱镜", "随机为 3 个不同的阵营或职业各加 1 颗心（羁绊计数 +1）。"),
                A("quality_over_quantity", "prismatic", "宁缺毋滥", "持有的每件有光辉版本的成装都升级为光辉版本；若一件也没有，改为获得 1 件随机光辉装备。"),
                A("at_what_cost", "prismatic", "不惜代价", "等级低于 6 时立即升到 6 级并清空经验，再获得 4 点经验；此后每次海克斯选择都会随机自动选取一项。"),
                A("radiant_relics", "prismatic", "光辉遗物", "立即获得 2 件随机光辉装备。"),
                A("cursed_crown", "prismatic", "诅咒王冠", "人口上限 +4；但战败时损失的生命翻倍。"),
                A("prismatic_ticket", "prismatic", "棱彩门票", "每次商店刷新时有 40% 几率获得 1 次免费刷新。"),
            };
            for (int i = 0; i < HeartFactions.Length; i++)
                list.Add(A("heart_" + HeartFactions[i], "silver", HeartNames[i] + "之心", "「" + HeartNames[i] + "」羁绊计数永久 +1。", HeartFactions[i]));
            foreach (string key in ClassRules.Keys)
            {
                string name = ClassCatalog.Name(key);
                list.Add(A("heart_" + key, "gold", name + "之心", "「" + name + "」职业计数永久 +1。", key));
            }
            return list;
        }

        /// <summary>Null for an unknown id (old saves may carry one).</summary>
        public static AugmentDef Find(string id) { return All.FirstOrDefault(a => a.Id == id); }

        /// <summary>
        /// The augments of one tier neither owned nor excluded. Class hearts always fit; a faction heart
        /// only when the game has that faction.
        /// </summary>
        public static List<AugmentDef> Eligible(IEnumerable<string> owned, IEnumerable<string> factionKeys, string tier, IEnumerable<string> exclude)
        {
            var skip = new HashSet<string>(owned);
            if (exclude != null) skip.UnionWith(exclude);
            var present = new HashSet<string>(factionKeys);
            return All.Where(a => a.Tier == tier && !skip.Contains(a.Id)
                && (a.Faction == null || ClassRules.IsClass(a.Faction) || present.Contains(a.Faction))).ToList();
        }

        /// <summary>
        /// Three ids of one tier for an offer. The tier is rolled by weight among those that can supply
        /// three; when none can, the fullest tier offers what it has (empty when nothing is left).
        /// </summary>
        public static List<string> RollSameTier(Random random, IEnumerable<string> owned, IEnumerable<string> factionKeys)
        {
            var pools = Tiers.Select(t => Eligible(owned, factionKeys, t, null)).ToArray();
            var full = Enumerable.Range(0, Tiers.Length).Where(i => pools[i].Count >= 3).ToList();
            int pick = Enumerable.Range(0, Tiers.Length).OrderByDescending(i => pools[i].Count).First();
            if (full.Count > 0)
            {
                double roll = random.NextDouble() * full.Sum(i => TierWeights[i]);
                foreach (int i in full) { pick = i; if ((roll -= TierWeights[i]) < 0) break; }
            }
            return pools[pick].OrderBy(_ => random.Next()).Take(3).Select(a => a.Id).ToList();
        }

        /// <summary>
        /// The keys hearts_gold (two distinct factions among factionKeys) and hearts_prismatic (three
        /// distinct heart factions or classes) add a heart to.
        /// </summary>
        public static IEnumerable<string> RollHearts(Random random, bool prismatic, IEnumerable<string> factionKeys = null)
        {
            var pool = HeartFactions.Where(f => factionKeys == null || factionKeys.Contains(f)).ToList();
            if (prismatic) pool.AddRange(ClassRules.Keys);
            return pool.OrderBy(_ => random.Next()).Take(prismatic ? 3 : 2).ToList();
        }
    }
}
