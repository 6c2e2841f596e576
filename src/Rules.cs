using System;
using System.Collections.Generic;
using System.Linq;
namespace TabsTeamfightTactics.Next;
/// <summary>
/// The numbers of a run. Stage 1 is three novice rounds; every later stage has six rounds, the sixth
/// a neutral monster round (Serial allows seven). Augments come at 2-1, 3-2 and 4-2, free picks at
/// round 4 of every stage from 2 on, so neither ever falls on a neutral round or on each other.
/// </summary>
public static class Rules {
 static int Rounds(int stage) => stage <= 1 ? 3 : 6;
 public static int Price(int nativeCost) => nativeCost <= 100 ? 1 : nativeCost <= 200 ? 2 : nativeCost <= 350 ? 3 : nativeCost <= 550 ? 4 : nativeCost <= 800 ? 5 : nativeCost <= 1200 ? 6 : nativeCost <= 2500 ? 10 : nativeCost <= 6000 ? 20 : 999;
 /// <summary>
 /// A bell over ShopDraw's nine tiers whose centre moves one tier every six levels: level 1 is
 /// 72% one-cost, level 40 sits between the 10- and 20-cost tiers. Weights are normalised to 1.
 /// </summary>
 public static double[] ShopWeights(int level) { double c = (Math.Max(1, Math.Min(40, level)) - 1) / 6.0;
  var w = Enumerable.Range(0, 9).Select(i => Math.Exp(-(i - c) * (i - c))).ToArray(); double sum = w.Sum();
  return w.Select(x => x / sum).ToArray(); }
 public static int UnitLimit(int level) => level + 2;
 public static int XpNeeded(int level) => 4 * Math.Max(1, level) - 2;
 /// <summary>
 /// Experience left over after a level carries into the next; at 40 there is nothing left to
 /// buy, so the rest is dropped and the bar reads 0.
 /// </summary>
 public static int[] GrantXp(int level, int xp, int amount) { xp += Math.Max(0, amount);
  while (level < 40 && xp >= XpNeeded(level)) { xp -= XpNeeded(level); level++; }
  return new[] { level, level >= 40 ? 0 : xp }; }
 public static int GoldAfterSpend(int gold, int amount, bool infinite) => infinite ? gold : Math.Max(0, gold - amount);
 /// <summary>A star-n card was three cards of star n-1, so it sells for 3^(n-1) one-star cards.</summary>
 public static int SalePrice(int cost, int stars) { int price = cost; for (int s = 1; s < stars; s++) price *= 3; return price; }
 public static int LossDamage(int stage, bool cursedCrown) => 3 * Math.Max(1, stage) * (cursedCrown ? 2 : 1);
 public static bool IsNeutral(int stage, int round) => stage <= 1 || round >= Rounds(stage);
 public static bool NeedAugment(int stage, int round) => stage == 2 ? round == 1 : (stage == 3 || stage == 4) && round == 2;
 public static bool NeedFreePick(int stage, int round) => stage >= 2 && round == 4;
 public static int[] Advance(int stage, int round) => round < Rounds(stage) ? new[] { stage, round + 1 } : new[] { stage + 1, 1 };
 /// <summary>
 /// Grows by the same factor each round: 300 at 2-1, 15000 at 7-1 (fifty times over thirty
 /// rounds). The novice stage falls below 300, so it takes up the cheapest levels.
 /// </summary>
 public static int CampaignBudgetTarget(int stage, int round) => (int)Math.Min(1e9, Math.Round(300 * Math.Pow(50, ((stage - 2) * 6 + round - 1) / 30.0)));
 /// <summary>The unused level with the budget nearest the target; on a tie the first (cheaper, as Levels is sorted).</summary>
 public static int CampaignEncounterIndex(string[] ids, int[] budgets, ICollection<string> used, int target) { int best = -1; long gap = long.MaxValue;
  for (int i = 0; i < ids.Length; i++) { if (used != null && used.Contains(ids[i])) continue; long d = Math.Abs((long)budgets[i] - target); if (d < gap) { gap = d; best = i; } }
  return best; }
 /// <summary>
 /// Keeps the authored units in order while they fit the target, and at most 3 + 2*stage + round/2
 /// of them, so a level of many free or cheap units cannot bury the player's few early units.
 /// When not even one fits, the cheapest alone stays: an encounter always has an enemy.
 /// </summary>
 public static int[] CampaignArmyIndices(int[] costs, int target, int stage, int round) { var kept = new List<int>(); long spent = 0; int cap = 3 + 2 * stage + round / 2;
  for (int i = 0; i < costs.Length && kept.Count < cap; i++) if (spent + costs[i] <= target) { spent += costs[i]; kept.Add(i); }
  if (kept.Count == 0 && costs.Length > 0) kept.Add(Array.IndexOf(costs, costs.Min()));
  return kept.ToArray(); }
 /// <summary>None before stage 4; one at 4-1, then one more every two rounds.</summary>
 public static int EnemyThreeStarCount(int stage, int round, int count) => stage < 4 ? 0 : Math.Min(count, 1 + ((stage - 4) * 6 + round - 1) / 2);
 /// <summary>"unit" is NoviceLoot's third branch: a single 3-cost card.</summary>
 public static string NoviceReward(double roll) => roll < .4 ? "gear" : roll < .8 ? "cards" : "unit";
 static readonly string[] Buckets = { "completed", "gold99", "twoStar56", "fiveBonus", "highCost", "augment", "radiant", "fiveGear", "twoStarHigh", "threeStar56", "white" };
 static readonly double[] BucketOdds = { .14, .10, .10, .08, .08, .06, .05, .04, .03, .015, .005 };
 /// <summary>The first 30% of rolls give the default bundle; the rest walk the buckets from common to rare.</summary>
 public static string RollTreasury(double roll) { roll -= .30; if (roll < 0) return "bundle";
  for (int i = 0; i < Buckets.Length; i++) { roll -= BucketOdds[i]; if (roll < 0) return Buckets[i]; } return Buckets[Buckets.Length - 1]; }
 /// <summary>wise_spending pays 1 experience for a refresh that cost gold; a free roll pays none.</summary>
 public static int RefreshExperience(bool wiseSpending, bool freeRoll) => wiseSpending && !freeRoll ? 1 : 0;
}
public static class AugmentRules {
 public static bool CanBuyExperience(int gold, int health, bool cruelPact) => cruelPact ? health > 6 : gold >= 4;
 /// <summary>cruel_pact changes only the price (6 health instead of 4 gold), not what is bought; level_up adds 2.</summary>
 public static int PurchasedExperience(bool cruelPact, bool levelUp) => levelUp ? 6 : 4;
 /// <summary>cruel_pact gives back one purchase's 6 health per settlement; a health already at or above max is left alone.</summary>
 public static int HealAfterSettlement(int health, int max, bool cruelPact) => cruelPact && health < max ? Math.Min(max, health + 6) : health;
 /// <summary>explosive_growth: 4 experience on each new round serial while rounds remain.</summary>
 public static int GrowthExperience(int serial, ref int remaining, ref int lastPaid) { if (remaining <= 0 || serial <= lastPaid) return 0; remaining--; lastPaid = serial; return 4; }
 /// <summary>dd_block: one free roll per new round serial.</summary>
 public static int RoundFreeRoll(int serial, ref int lastPaid) { if (serial <= lastPaid) return 0; lastPaid = serial; return 1; }
 public static int ShopLevel(int level, bool highEnd) => Math.Min(40, level + (highEnd ? 1 : 0));
 /// <summary>prismatic_ticket: 40% of shop rolls hand back a free roll.</summary>
 public static bool TicketAward(double roll) => roll < .4;
}
public static class AugmentRerollRules {
 const int PerOption = 2;
 public static int Remaining(int count) => Math.Max(0, PerOption - count);
 /// <summary>Older saves kept only a rerolled flag per option, which counts as one reroll spent.</summary>
 public static List<int> Restore(List<int> counts, List<bool> rerolled, int n) => Enumerable.Range(0, n).Select(i =>
  Math.Max(counts != null && i < counts.Count ? counts[i] : 0, rerolled != null && i < rerolled.Count && rerolled[i] ? 1 : 0)).ToList();
}
public static class AugmentCombatRules {
 /// <summary>double_trouble: +20% damage and health when exactly two copies of a unit fight.</summary>
 public static float DoubleTrouble(IEnumerable<string> augments, int copies) => copies == 2 && augments != null && augments.Contains("double_trouble") ? .2f : 0f;
}
