/*
 * Turns a trait key and a count of fielded units into a tier rank, and that rank into bonus
 * values. Tier scans a per-key threshold table, falling back to 3/5/7 for unlisted keys. Select
 * uses the rank to index one of the parallel value arrays, so each numeric getter depends on the
 * threshold entry for its key. Crown, western and pirate rules combine these values with
 * caller-supplied stars, deaths or a random roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class TraitRules
    {
        // Per-trait badge levels. Unlisted traits keep the safe default.
        private static readonly Dictionary<string, int[]> Levels = new Dictionary<string, int[]>
        {
            {"tribal", new[] {3, 5, 7, 9, 12}},
            {"farmer", new[] {3, 5, 7, 9, 12}},
            {"medieval", new[] {3, 5, 7, 9, 11, 14}},
            {"ancient", new[] {3, 5, 7, 9, 11, 14}},
            {"viking", new[] {3, 5, 7, 9, 11}},
            {"dynasty", new[] {3, 5, 7, 9, 13}},
            {"pirate", new[] {3, 5, 7, 9, 11, 13}},
            {"spooky", new[] {3, 5, 7, 9, 11, 13}},
            {"wildwest", new[] {3, 5, 7, 9, 12}},
            {"good", new[] {3, 5, 7, 10}},
            {"evil", new[] {2, 4, 6, 8}},
            {"renaissance", new[] {1, 11}},
            {"legacy", new[] {1, 16}},
            {"secret", new[] {3, 5, 7, 9, 12, 15, 18, 21, 24, 27, 30, 33, 36, 40}}
        };

        /// <summary>
        /// Used for any key with no entry in Levels.
        /// </summary>
        private static readonly int[] DefaultLevels = {3, 5, 7};
        /// <summary>
        /// Each value array is indexed by tier minus one, so entry 0 is the bonus at the first
        /// threshold; tribal count 8 reaches tier 3 and gets health 1.00.
        /// </summary>
        private static readonly float[] TribalHealthValues = {.20f, .50f, 1.00f, 2.00f, 3.50f};
        private static readonly float[] TribalSpeedValues = {0f, .10f, .30f, .40f, .50f};
        private static readonly float[] TribalDamageValues = {0f, 0f, .10f, .30f, .80f};
        private static readonly float[] FarmerHealValues = {.03f, .06f, .09f, .15f, .30f};
        private static readonly float[] FarmerHasteValues = {0f, .10f, .35f, .50f, 1.00f};
        private static readonly float[] AncientDamageValues = {.03f, .05f, .07f, .12f, .16f, .32f};
        private static readonly float[] AncientHasteValues = {.06f, .10f, .14f, .20f, .40f, .60f};
        private static readonly float[] AncientHealthValues = {.05f, .09f, .13f, .18f, .30f, .40f};
        /// <summary>
        /// Whole-number counts are stored as floats so Select can serve them, and the int getters
        /// truncate them back.
        /// </summary>
        private static readonly float[] VikingStacksValues = {1, 3, 7, 9, 15};
        private static readonly float[] DynastyLifestealValues = {.05f, .15f, .25f, .40f, .60f};
        private static readonly float[] GoodBonusValues = {.02f, .05f, .10f, .15f};
        private static readonly float[] EvilHasteValues = {.20f, .50f, .80f, 1.00f};
        private static readonly float[] SpookyCountValues = {1, 3, 3, 2, 1, 3};
        private static readonly float[] SpookyStarsValues = {2, 2, 3, 4, 5, 5};
        private static readonly float[] CrownFlatHealthValues = {200, 400, 800, 1200, 1600, 2250};
        private static readonly float[] CrownFlatDamageValues = {.10f, .20f, .30f, .50f, .70f, 1.00f};
        private static readonly float[] WesternPerDeathValues = {.01f, .02f, .05f, .07f, .12f};
        private static readonly float[] PirateChanceValues = {.25f, .50f, 1.00f, 1.00f, 1.00f, 1.00f};
        private static readonly float[] PirateAmountValues = {1, 1, 1, 2, 3, 6};
        private static readonly float[] PirateInterestValues = {0, 0, 0, 1, 2, 3};

        /// <summary>
        /// A null or unlisted key yields the shared DefaultLevels array; the returned array is the
        /// table entry itself, so callers must not modify it.
        /// </summary>
        public static int[] Thresholds(string key)
        {
            return key != null && Levels.TryGetValue(key, out int[] values) ? values : DefaultLevels;
        }

        /// <summary>
        /// Class keys take their first threshold from ClassRules; all other keys read entry 0 of
        /// Thresholds.
        /// </summary>
        public static int FirstThreshold(string key) { return ClassRules.IsClass(key) ? ClassRules.FirstThreshold(key) : Thresholds(key)[0]; }

        // 0 locked; 1..n active tier rank
        public static int Tier(string key, int count)
        {
            int[] thresholds = Thresholds(key);
            int tier = 0;
            // The loop never stops early; with ascending thresholds the last crossed one sets the
            // rank, so count 8 on 3/5/7/9/12 gives 3 and count 2 gives 0.
            for (int index = 0; index < thresholds.Length; index++)
            {
                if (count >= thresholds[index]) tier = index + 1;
            }
            return tier;
        }

        public static bool Maxed(string key, int count)
        {
            // Legacy only counts as maxed at exactly 16, matching its all-or-nothing bonus at 1 or
            // 16.
            if (key == "legacy") return count == 16;
            int[] values = ClassRules.IsClass(key) ? ClassRules.Thresholds(key) : Thresholds(key);
            // Other keys are maxed at or above their last threshold, using class thresholds when
            // the key is a class.
            return count >= values[values.Length - 1];
        }

        private static float Select(string key, int count, float[] values)
        {
            int tier = Tier(key, count);
            // Min clamps the rank to the array length, so a value array shorter than the threshold
            // list repeats its last entry instead of reading past the end.
            return tier == 0 ? 0f : values[Math.Min(tier, values.Length) - 1];
        }

        public static int MedievalTier(int count) { return Tier("medieval", count); }
        public static float TribalHealth(int count) { return Select("tribal", count, TribalHealthValues); }
        public static float TribalSpeed(int count) { return Select("tribal", count, TribalSpeedValues); }
        public static float TribalDamage(int count) { return Select("tribal", count, TribalDamageValues); }
        public static float FarmerHeal(int count) { return Select("farmer", count, FarmerHealValues); }
        public static float FarmerHaste(int count) { return Select("farmer", count, FarmerHasteValues); }
        public static float AncientDamage(int count) { return Select("ancient", count, AncientDamageValues); }
        public static float AncientHaste(int count) { return Select("ancient", count, AncientHasteValues); }
        public static float AncientHealth(int count) { return Select("ancient", count, AncientHealthValues); }
        public static int VikingStacks(int count) { return (int)Select("viking", count, VikingStacksValues); }
        public static float DynastyLifesteal(int count) { return Select("dynasty", count, DynastyLifestealValues); }
        public static float GoodBonus(int count) { return Select("good", count, GoodBonusValues); }
        public static float EvilHaste(int count) { return Select("evil", count, EvilHasteValues); }
        public static int SpookyCount(int count) { return (int)Select("spooky", count, SpookyCountValues); }
        public static int SpookyStars(int count) { return (int)Select("spooky", count, SpookyStarsValues); }
        public static float CrownFlatHealth(int count) { return Select("medieval", count, CrownFlatHealthValues); }
        public static float CrownFlatDamage(int count) { return Select("medieval", count, CrownFlatDamageValues); }
        public static float WesternPerDeath(int count) { return Select("wildwest", count, WesternPerDeathValues); }
        public static float PirateChance(int count) { return Select("pirate", count, PirateChanceValues); }
        public static int PirateAmount(int count) { return (int)Select("pirate", count, PirateAmountValues); }
        public static int PirateInterest(int count) { return (int)Select("pirate", count, PirateInterestValues); }

        public static int SecretCapacityBonus(int count)
        {
            // Capacity rises by 3 at each of 5, 24 and 33 units: 5 gives 3, 24 gives 6, and 33 or
            // more gives 9.
            return (count >= 5 ? 3 : 0) + (count >= 24 ? 3 : 0) + (count >= 33 ? 3 : 0);
        }

        /// <summary>
        /// Legacy ignores the threshold table here: only exactly 1 or 16 units give flat health,
        /// and any other count gives 0.
        /// </summary>
        public static float LegacyFlatHealth(int count) { return count == 1 ? 200f : count == 16 ? 1000f : 0f; }

        /// <summary>
        /// Any active medieval tier, from 3 units upward, gives a flat 10%.
        /// </summary>
        public static float CrownHealthPercent(int count) { return MedievalTier(count) > 0 ? .10f : 0f; }

        // Each bonus star adds 5% to the crown bonus.
        public static float CrownHealth(int count, int extraStars)
        {
            // Negative star counts are treated as 0. Medieval count 5 gives 400 flat health, and 4
            // extra stars raise it to 400 * 1.2 = 480.
            return CrownFlatHealth(count) * (1f + .05f * Math.Max(0, extraStars));
        }

        public static float CrownDamage(int count, int extraStars)
        {
            return CrownFlatDamage(count) * (1f + .05f * Math.Max(0, extraStars));
        }

        public static int HighestExtraStars(IEnumerable<KeyValuePair<string, int>> units)
        {
            // The crown eligibility is deliberately name-level. Two copies of
            // the same unit must not receive, or upgrade, two equal crowns.
            var highest = new Dictionary<string, int>(StringComparer.Ordinal);
            // A null sequence contributes nothing, and entries with null or empty names are
            // skipped.
            if (units != null)
            {
                foreach (KeyValuePair<string, int> unit in units)
                {
                    if (string.IsNullOrEmpty(unit.Key)) continue;
                    // Stars are clamped to 1..5 and only the highest per name is kept, so entries
                    // (A,3), (A,5), (B,1) give 4 + 0 = 4 extra stars.
                    int stars = Math.Max(1, Math.Min(5, unit.Value));
                    if (!highest.TryGetValue(unit.Key, out int current) || stars > current)
                    {
                        highest[unit.Key] = stars;
                    }
                }
            }
            int total = 0;
            foreach (int stars in highest.Values) total += stars - 1;
            return total;
        }

        public static float WesternBonus(int count, int deadCount)
        {
            // Negative death counts are treated as 0; wildwest count 7 with 4 deaths gives .05 * 4
            // = .20.
            return WesternPerDeath(count) * Math.Max(0, deadCount);
        }

        // The caller supplies the random value in [0,1). Keeping randomness
        // outside the rule makes the thresholds deterministic and testable.
        public static int PirateGold(int count, double roll)
        {
            // A roll outside [0,1), including NaN, pays nothing; with 3 pirates the chance is .25,
            // so a roll of .2 pays 1 gold and .3 pays 0.
            return roll >= 0 && roll < 1 && roll < PirateChance(count) ? PirateAmount(count) : 0;
        }
    }
}
