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
自走棋模式|Auto Chess
新游戏|New game
自由模式|Free mode
关闭|Close
返回|Back
返回主菜单|Main menu
继续|Continue
血 · | HP · 
：开|: On
：关|: Off
无限金币|Infinite gold
全部|All
全部单位|All units
无限人口|Unlimited population
全部装备|All gear
全部单位的星级|Star levels for all units
星|★
费|-cost
金币|Gold
金币 |Gold 
 金币| gold
 金币 | Gold 
0金币|0 gold
1金币|1 gold
2金币|2 gold
3金币|3 gold
4金币|4 gold
5金币|5 gold
6金币|6 gold
7金币|7 gold
8金币|8 gold
9金币|9 gold
6生命|6 health
生命 |Health 
回合 |Round 
等级 |Level 
经验 |XP 
人数 |Units 
满级|Max
单位|Unit
已购买|Bought
免费领取|Free
 · 右键出售| · right-click to sell
 · 已装备| · equipped
 · 点击卸装| · click to unequip
 · 已满| · max
羁绊|Traits
羁绊：|Traits: 
海克斯强化|Augments
选择海克斯强化|Choose an augment
海克斯三选一|Augment: pick 1 of 3
免费卡牌 · 五选一|Free card · pick 1 of 5
棱彩强化|Prismatic augment
黄金强化|Gold augment
白银强化|Silver augment
 · 已重随| · rerolled
选择|Choose
重随 · 剩余 |Reroll · left: 
领取宝库|Claim vault
重抽宝库 · 1金币|Reroll vault · 1 gold
宝库 · 剩余 |Vault · 
 秒|s left
免费刷新 ×|Free refresh ×
刷新 · 2金币|Refresh · 2 gold
解锁商店|Unlock shop
锁定商店|Lock shop
收起出售|Hide sales
出售单位|Sell units
购买经验 · |Buy XP · 
装备 · |Gear · 
拖到单位上装备，拖到散件上合成|Drag onto a unit to equip, onto a component to combine
出售单位 · 右键出售，左键点已装备的单位卸装|Sell units · right-click sells, left-click an equipped unit unequips it
关闭出售|Close sales
售价 |Sells for 
生命耗尽 · 本局结束|Out of health · run over
胜利|Victory
失败|Defeat
发薪日＋1金币|Payday +1 gold
生命＋10%|Health +10%
伤害＋10%|Damage +10%
攻速＋10%|Attack speed +10%
明智消费：经验 +|Wise Spending: XP +
无法开始：|Cannot start: 
自由模式加载失败：|Free mode failed to load: 
关卡加载失败：|Level failed to load: 
原版战役尚未加载，请返回后重试。|The game's campaigns are not loaded yet; go back and try again.
原版数据库尚未加载。|The game's database is not loaded yet.
没有可用的一费单位。|No 1-cost unit is available.
正在恢复布阵，请稍候。|Restoring the formation, please wait.
请先完成当前选择。|Finish the current choice first.
请先放置至少一个单位。|Place at least one unit first.
队伍人数超过上限，请先移除单位。|Too many units; remove some first.
这两件装备不能合成。|These two items cannot be combined.
把装备拖到己方场上单位，或拖到另一件散件上。|Drag the item onto one of your units on the field, or onto another component.
该单位已有三件装备。|This unit already holds three items.
关卡准备超时，请返回主菜单后继续。|The level took too long to prepare; return to the main menu and continue.
所有可用的原版战役关卡均已挑战，本局不会重复关卡。添加新的原版关卡后可继续。|Every available campaign level has been played and a run never repeats one. Add new campaign levels to continue.
没有可用的原版战役关卡。|No campaign level is available.
没有找到原版中世纪1地图。|The game's Medieval 1 map was not found.
新手关原版单位未找到：第|Novice encounter unit not found: round 
关；候选=|; candidates=
野怪池为空：|Monster pool is empty: 
部落|Tribal
农夫|Farmer
中世纪|Medieval
古代|Ancient
维京|Viking
王朝|Dynasty
文艺复兴|Renaissance
海盗|Pirate
亡灵|Spooky
西部|Wild West
传奇|Legacy
善|Good
恶|Evil
神秘|Secret
刺客|Assassin
速射|Rapidfire
斗士|Brawler
秘术师|Arcanist
守护者|Guardian
枪手|Gunner
先锋|Vanguard
骑兵|Cavalier
巨像|Colossus
变形者|Shapeshifter
，|, 
、|, 
。|.
：|: 
；|; 
（| (
）|)
生命 +|Health +
伤害 +|Damage +
攻速 +|Attack speed +
移速 +|Move speed +
射程 +|Range +
攻击力 +|Damage +
吸血 |Lifesteal 
近战伤害 +|Melee damage +
远程伤害 +|Ranged damage +
远程武器射程 +|Ranged weapon range +
恢复 |Heal 
，恢复 |, heals 
% 最大生命|% of max health
最大生命| of max health
友军 +|Allies +
各 +|Each +
生命、伤害、攻速、移速各 +|Health, damage, attack speed and move speed each +
每次阵亡各 +|Per death, each +
施加 |Chill 
 次| times
施加 1 次|Chill once
% 概率获得 |% chance to gain 
利息 +|interest +
 名 |× 
 星骷髅兵|★ skeletons
 种 · 按种类生效| kinds · per kind
部落单位获得属性加成。|Tribal units gain stat bonuses.
所有友军每 3 秒恢复最大生命，并获得攻速加成。|Every 3 seconds all allies heal part of their max health; they also gain attack speed.
战斗开始时，为你最强大的一名中世纪单位加冕。生命值提高10%，加成随每种中世纪兵种的星级提升，每颗星+5%。|At the start of battle, your strongest Medieval unit is crowned. Its health rises by 10%, plus 5% per star of each Medieval unit kind.
古代单位获得属性加成。|Ancient units gain stat bonuses.
寒潮：对局开始时，对所有敌军施加寒冷效果。|Cold snap: at the start of a match, every enemy is chilled.
王朝单位造成伤害时，按实际伤害恢复自身生命。|Dynasty units heal themselves for part of the damage they deal.
上场海盗单位阵亡或击杀敌军时获得金币。|Fielded Pirate units earn gold when they die or kill an enemy.
非召唤的亡灵单位阵亡时，召唤骷髅兵（最高 5 星）。|When a Spooky unit that was not summoned dies, skeletons rise (up to 5 stars).
每名上场西部单位阵亡时，其余西部单位获得生命、伤害和攻速加成；每次阵亡的加成累加。|Each time a fielded Wild West unit dies, the other Wild West units gain health, damage and attack speed; the bonus stacks per death.
善阵营单位的生命、伤害、攻速、移速获得加成。|Good units gain health, damage, attack speed and move speed.
所有友军获得攻速，恶阵营单位获得双倍加成。|All allies gain attack speed; Evil units gain double.
按上场的文艺复兴兵种独立触发，无需凑齐人数；同种不叠加。所有友军受益，文艺复兴单位效果翻倍。|Each fielded Renaissance unit kind triggers on its own, with no count to reach; the same kind does not stack. All allies benefit and Renaissance units get double.
以下为兵种效果对照，仅已上场种类生效：|Effects by unit kind; only fielded kinds apply:
不同兵种各触发一次；所有友军受益，文艺复兴单位效果翻倍。|Each unit kind triggers once; all allies benefit and Renaissance units get double.
画家：|Painter: 
气球人：|Balloon: 
偷猎者：|Poacher: 
击剑手：|Fencer: 
热气球弓箭手：|Balloon Archer: 
教师：|Teacher: 
火枪手：|Musketeer: 
长矛兵：|Spearman: 
长戟兵：|Halberd: 
马上长矛骑士：|Jouster: 
达芬奇坦克：|Da Vinci Tank: 
仅在传奇数量恰好为 1 或 16 时生效，只强化传奇单位。|Active only with exactly 1 or 16 Legacy units; it strengthens Legacy units only.
 费及以下传奇单位的百分比加成翻倍；其他数量无加成。|-cost and cheaper Legacy units get double percentage bonuses; other counts give nothing.
暂无羁绊效果说明。|No description for this trait yet.
已达到的档位效果累积生效。|Every level reached adds its effect.
神秘单位移速 +20%；敌军移速 -20%|Secret units move speed +20%; enemies move speed -20%
人口上限 +|Population limit +
所有 |All 
 费及以下友军：|-cost and cheaper allies: 
胜利推进后，获得 2 次免费刷新|After a won round, 2 free refreshes
敌军伤害 -20%|Enemy damage -20%
神秘单位近战伤害 +25%|Secret units melee damage +25%
神秘单位生命 +100、攻速 +20%|Secret units health +100, attack speed +20%
胜利推进后，额外获得 20 经验|After a won round, 20 extra XP
人口上限再 +|Population limit another +
（合计 +| (total +
神秘单位伤害 +25%|Secret units damage +25%
胜利推进后，额外获得 15 金币|After a won round, 15 extra gold
神秘单位攻速 +200%，移速倍率额外 +1|Secret units attack speed +200%, move speed multiplier +1 more
神秘单位生命、伤害、攻速、移速倍率 ×41|Secret units health, damage, attack speed and move speed multipliers ×41
战斗开始时，刺客跃至离自己最远的敌军身后，并获得伤害加成。|At the start of battle, Assassins leap behind the farthest enemy and gain damage.
战斗中速射单位每秒获得一层攻速，最多 |In battle, Rapidfire units gain a stack of attack speed each second, up to 
 层。| stacks.
斗士获得生命加成。|Brawlers gain health.
每 |Every 
 秒，每名秘术师对最近的敌军造成其最大生命一定比例的伤害。| seconds, each Arcanist deals damage to the nearest enemy equal to a share of that enemy's max health.
所有友军获得生命加成，守护者获得双倍加成。|All allies gain health; Guardians gain double.
枪手获得伤害加成。|Gunners gain damage.
先锋获得额外生命，并在战斗中每秒恢复最大生命。|Vanguards gain extra health and heal part of their max health each second in battle.
骑兵获得移速和伤害加成。|Cavaliers gain move speed and damage.
巨像体型庞大，未激活时每名占用 2 个人口。|Colossi are huge: while the trait is inactive each takes 2 population slots.
变形者（非召唤）生命首次低于 |The first time a Shapeshifter (not summoned) drops below 
 时变身：最大生命与伤害提高，并恢复生命。| health, it transforms: max health and damage rise and it heals.
每层攻速 +|Attack speed per stack +
造成目标最大生命 |Deals 
 的伤害| of the target's max health as damage
友军生命 +|Allies' health +
，守护者 +|, Guardians +
，每秒恢复 |, heals each second 
巨像只占用 1 个人口|Colossi take 1 population slot
，巨像生命 +|, Colossus health +
最大生命、伤害各 +|Max health and damage each +
十字弩|Crossbow
镰刀|Scythe
冲锋旗|Charge Flag
超级拳套|Super Boxing Glove
暴风大剑|B.F. Sword
反曲之弓|Recurve Bow
巨人腰带|Giant's Belt
拳套|Sparring Gloves
死亡之刃|Deathblade
巨人杀手|Giant Slayer
基克的先驱|Zeke's Herald
饮血剑|Bloodthirster
疾射火炮|Rapid Firecannon
救赎|Redemption
收割之镰|Reaper's Scythe
狂徒铠甲|Warmog's Armor
石像鬼石板甲|Gargoyle Stoneplate
龙拳|Dragon Fist
光辉·|Radiant 
每|Every 
秒回复|s: heal 
秒为全体友军回复|s: heal all allies 
造成伤害的|Heals other allies for 
治疗其他友军| of damage dealt
每次命中攻速 +|Each hit: attack speed +
（最多| (up to 
层）| stacks)
次命中对最近的敌人追加一次同等伤害| hits: strike the nearest enemy again for the same damage
携带|Carries 
参战| into battle
之心| Heart
「|“
」羁绊计数永久 +1。|” trait count +1 for good.
」职业计数永久 +1。|” class count +1 for good.
小小巨人|Tiny Titans
立即获得 20 点生命和 20 点生命上限。|Gain 20 health and 20 max health now.
金铲铲|Golden Spatula
立即获得 10 点经验。|Gain 10 XP now.
小有横财|Windfall
立即获得 20 金币。|Gain 20 gold now.
百宝袋|Grab Bag
立即获得 2 件随机基础散件。|Gain 2 random components now.
二十一点|Twenty-One
立即获得 21 金币。|Gain 21 gold now.
一个不落|Don't Miss
立即获得每种 1 费单位各 1 张 1 星卡牌。|Gain one 1-star card of every 1-cost unit now.
贸易区|Trade Sector
立即获得 1 次免费刷新；此后每赢下一回合再得 1 次。|Gain 1 free refresh now, and 1 more for every round won.
四费援军|Four-Cost Reinforcements
立即获得 1 张随机 4 费 2 星卡牌。|Gain a random 4-cost 2-star card now.
刷新街区|Refresh Block
立即获得 4 金币；此后每个新回合获得 1 次免费刷新。|Gain 4 gold now, and 1 free refresh every new round.
一二二三|One, Two, Two, Three
立即获得 1 费、2 费、2 费、3 费的随机 1 星卡牌各 1 张。|Gain random 1-star cards now: one 1-cost, two 2-cost and one 3-cost.
故意输掉|Intentional Loss
战败后若仍存活，获得 5 金币和 1 次免费刷新。|After a lost battle you survive, gain 5 gold and 1 free refresh.
残酷契约|Cruel Pact
购买经验改为消耗 6 点生命（生命须高于 6）而非 4 金币；每次结算后若仍存活，回复 6 点生命（不超过上限）。|Buying XP costs 6 health (health must be above 6) instead of 4 gold; after every settlement you survive, heal 6 health (up to the maximum).
明智消费|Wise Spending
每次刷新商店（含免费刷新）获得 1 点经验。|Gain 1 XP each time you refresh the shop (free refreshes too).
升星好运|Star-Up Luck
每次三张卡牌合成升星时获得 1 次免费刷新。|Gain 1 free refresh whenever three cards merge into a star-up.
回收站|Salvage Bin
每场战斗结束后，己方单位身上的成装（含光辉装备）拆回为散件。|After every battle, completed items on your units (radiant ones too) break back into components.
吸血习性|Vampiric Habits
战斗中己方上场单位（召唤物除外）获得 20% 吸血。|In battle your fielded units (not summons) gain 20% lifesteal.
复苏之风|Second Wind
战斗满 10 秒时，每个己方单位回复已损失生命的 50%（每场一次）。|After 10 seconds of battle, each of your units heals 50% of its missing health (once per battle).
富者愈富|Rich Get Richer
立即获得 10 金币；胜利利息上限由 5 提高到 7。|Gain 10 gold now; the interest cap after a win rises from 5 to 7.
大发横财|Big Windfall
立即获得 30 金币。|Gain 30 gold now.
三人成众|Three's Company
立即获得 3 张随机 3 费 2 星卡牌。|Gain 3 random 3-cost 2-star cards now.
五费二星|Five-Cost Two-Star
立即获得 1 张随机 5 费 2 星卡牌。|Gain a random 5-cost 2-star card now.
双心|Two Hearts
随机为游戏中已有的 2 个不同阵营各加 1 颗心（羁绊计数 +1）。|Give a heart (trait count +1) to 2 different random factions in the game.
大剑泛滥|Sword Overflow
立即获得 4 件暴风大剑（散件）。|Gain 4 B.F. Swords (components) now.
腰带泛滥|Belt Overflow
立即获得 4 件巨人腰带（散件）。|Gain 4 Giant's Belts (components) now.
拳套泛滥|Glove Overflow
立即获得 4 件拳套（散件）。|Gain 4 Sparring Gloves (components) now.
爆发成长|Explosive Growth
接下来 6 个新回合，每回合获得 4 点经验。|Gain 4 XP in each of the next 6 new rounds.
刷个痛快|Roll for Days
立即获得 15 次免费刷新。|Gain 15 free refreshes now.
重组器|Recombobulator
所有卡牌先从场上收回，每张变为费用 +1 的随机单位，星级不变；没有该费用单位的卡牌保持原样。|All cards leave the field, then each becomes a random unit costing 1 more with the same stars; cards with no unit at that cost stay as they are.
高端购物|High-End Shopping
商店按比当前等级高 1 级的概率出卡。|The shop deals cards at the odds of one level higher.
升级啦|Level Up!
每次购买经验获得 6 点而非 4 点经验。|Buying XP gives 6 XP instead of 4.
赛博强化|Cybernetic Implants
装备至少 1 件装备的己方单位获得 300 生命和 20% 伤害。|Your units holding at least 1 item gain 300 health and 20% damage.
成双成对|Double Trouble
同一单位恰好上场 2 个时，它们获得 20% 伤害和 20% 生命。|When exactly 2 copies of a unit are fielded, they gain 20% damage and 20% health.
横财无边|Endless Windfall
立即获得 40 金币。|Gain 40 gold now.
心之棱镜|Prismatic Heart
随机为 3 个不同的阵营或职业各加 1 颗心（羁绊计数 +1）。|Give a heart (trait count +1) to 3 different random factions or classes.
宁缺毋滥|Quality Over Quantity
持有的每件有光辉版本的成装都升级为光辉版本；若一件也没有，改为获得 1 件随机光辉装备。|Every completed item you hold that has a radiant version becomes radiant; if you hold none, gain 1 random radiant item instead.
不惜代价|At What Cost
等级低于 6 时立即升到 6 级并清空经验，再获得 4 点经验；此后每次海克斯选择都会随机自动选取一项。|Below level 6, jump to level 6 with XP cleared, then gain 4 XP; from now on every augment choice is picked at random.
光辉遗物|Radiant Relics
立即获得 2 件随机光辉装备。|Gain 2 random radiant items now.
诅咒王冠|Cursed Crown
人口上限 +4；但战败时损失的生命翻倍。|Population limit +4, but lost battles cost double health.
棱彩门票|Prismatic Ticket
每次商店刷新时有 40% 几率获得 1 次免费刷新。|Each shop refresh has a 40% chance to give 1 free refresh.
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
