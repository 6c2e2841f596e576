/*
 * Holds the persistent state of one run, a set of plain display models, and small stateless
 * calculations. RunData is marked serializable and gathers counters, flags and lists of cards,
 * gear, shop offers and choice bookkeeping; Serial folds stage and round into one running count.
 * HudModel nests lists of SlotView, ChoiceView, FactionBadgeView and TraitMemberView, which carry
 * names, sprites and colours ready to draw. EconomyRules and EquipmentLayout are static helpers
 * with no shared state, and FreeModeOptions turns a star bitmask into a list of star levels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    [Serializable]
    public class RunData
    {
        public int Version = 1;
        public int Gold;
        public int Experience;
        public int Health = 100;
        public int MaxHealth = 100;
        public int Wins;
        public int WinStreak;
        public int Level = 1;
        public int Stage = 1;
        public int Round = 1;
        public int FreeRolls;
        public int HiddenRolls;
        /// <summary>
        /// The default seed is the system tick count when the object is constructed, so runs
        /// created at different moments usually start from different seeds.
        /// </summary>
        public int Seed = Environment.TickCount;
        /// <summary>
        /// With the default stage and round, Serial starts at 1, so -1 equals no round's Serial.
        /// </summary>
        public int LastPaidXpRound = -1;
        public int GrowthRoundsRemaining;
        public int GrowthLastPaidSerial = -1;
        public int DdLastPaidSerial = -1;
        /// <summary>
        /// Seven rounds per stage: stage 2, round 3 gives 7 + 3 = 10, and stage 1, round 1 gives 1.
        /// </summary>
        public int Serial { get { return (Stage - 1) * 7 + Round; } }
        public bool Locked;
        public bool EncounterStarted;
        public bool Settled;
        public bool Dead;
        public bool PendingVault;
        public bool LastWon;
        public bool FreeMode;
        public bool FreeInfiniteGold;
        public bool FreeUnlimitedPlacement;
        public long VaultDeadlineUtc;
        public string EncounterId;
        public string ChoiceKind;
        public string ChoiceTier;
        public List<CardStack> Roster = new List<CardStack>();
        public List<GearInstance> Gear = new List<GearInstance>();
        public List<Offer> Shop = new List<Offer>();
        public List<string> Augments = new List<string>();
        public List<string> UsedEncounterIds = new List<string>();
        public Dictionary<string, int> Hearts = new Dictionary<string, int>();
        public Dictionary<string, int> Bonuses = new Dictionary<string, int>();
        public Dictionary<string, int> LastTraits = new Dictionary<string, int>();
        public List<string> LastFactions = new List<string>();
        public List<Reward> Vault = new List<Reward>();
        public List<string> PendingChoices = new List<string>();
        public List<int> AugmentRounds = new List<int>();
        public List<int> PickRounds = new List<int>();
        public List<bool> ChoiceRerolled = new List<bool>();
        public List<int> ChoiceRerollCounts = new List<int>();
        public List<string> ChoiceSeen = new List<string>();
    }
    public class FactionBadgeView
    {
        public string Id;
        public string Name;
        public string Description;
        public Sprite Icon;
        public List<TraitMemberView> Members = new List<TraitMemberView>();
        public Color Color = Color.gray;
    }
    public class ChoiceView
    {
        public string Id;
        public string Name;
        public string Description;
        public string Tier;
        public string FactionName;
        public bool CanReroll;
        public bool Rerolled;
        public bool UnitCard;
        public int RerollsRemaining;
        public int Stars = 1;
        public Sprite Icon;
        public Sprite FactionIcon;
        public Color Color = Color.white;
        public Color FactionColor = Color.gray;
        public List<FactionBadgeView> FactionBadges = new List<FactionBadgeView>();
    }
    public class TraitMemberView
    {
        public string Id;
        public string Name;
        public Sprite Icon;
        public bool Active;
        public Color Color = Color.gray;
    }
    public class SlotView
    {
        public string Id;
        public string Name;
        public string Subtitle;
        public string Description;
        public string Category;
        public string FactionName;
        public int Count;
        public int Stars = 1;
        public int Price;
        public int ActivationCount = 3;
        public bool UnitCard;
        public bool ItemCard;
        public bool Purchased;
        public bool Radiant;
        public bool Maxed;
        public bool GearComponent;
        public bool Enabled = true;
        public Sprite Icon;
        public Sprite FactionIcon;
        public Sprite RecipeA;
        public Sprite RecipeB;
        public Sprite ResultIcon;
        public Color Color = Color.white;
        public Color FactionColor = Color.gray;
        public List<FactionBadgeView> FactionBadges = new List<FactionBadgeView>();
        public List<TraitMemberView> Members = new List<TraitMemberView>();
    }
    public class HudModel
    {
        public bool Visible;
        public bool InBattle;
        public bool Fighting;
        public bool Vault;
        public bool Menu;
        public bool HasRun;
        public bool Selling;
        public bool FreeSetup;
        public string Header;
        public string Economy;
        public string Odds;
        public string Status;
        public string ContinueLabel;

        public string LevelInfo;
        public string PopulationInfo;
        public Sprite CoinIcon;
        public string GoldText;
        public string RoundText;
        public int Health;
        public int MaxHealth = 100;
        public int XpCost = 4;
        public bool XpUsesHealth;
        public int FreeRolls;
        public bool CanBuyXp;
        public bool Locked;
        public float VaultSeconds;
        public List<SlotView> Offers = new List<SlotView>();
        public List<SlotView> Gear = new List<SlotView>();
        public List<SlotView> Owned = new List<SlotView>();
        public List<SlotView> Traits = new List<SlotView>();
        public List<SlotView> Augments = new List<SlotView>();
        public List<SlotView> SaleFactions = new List<SlotView>();
        public List<SlotView> SaleCards = new List<SlotView>();
        public List<ChoiceView> Choices = new List<ChoiceView>();
        public string ChoiceTitle;
    }
    public static class EconomyRules
    {
        /// <summary>
        /// Clamps the streak to 0..5, so a streak of 7 pays 5 and a negative streak pays 0.
        /// </summary>
        public static int WinStreakGold(int streak) { return Math.Min(5, Math.Max(0, streak)); }
        /// <summary>
        /// A loss resets to zero. A win adds one to the current streak, counting a negative streak
        /// as 0. The sum is computed as a long, so int.MaxValue stays at int.MaxValue instead of
        /// wrapping.
        /// </summary>
        public static int NextWinStreak(int current, bool won)
        {
            if (!won) return 0;
            return (int)Math.Min(int.MaxValue, Math.Max(0, current) + 1L);
        }
        /// <summary>
        /// tierRoll picks the band and bucketRoll the offset within it: below 0.80 gives 1..29,
        /// below 0.95 gives 30..49, otherwise 50..99. For tierRoll 0.9 and bucketRoll 45, the
        /// result is 30 + 45 % 20 = 35; a negative bucketRoll gives the band's lowest value.
        /// </summary>
        public static int TreasuryGold(double tierRoll, int bucketRoll)
        {
            var low = tierRoll < .80 ? 1 : tierRoll < .95 ? 30 : 50;
            var range = tierRoll < .80 ? 29 : tierRoll < .95 ? 20 : 50;
            return low + Math.Max(0, bucketRoll) % range;
        }
        /// <summary>
        /// The key "legacy" is active only at exactly 1 or 16; any other key is active once count
        /// reaches TraitRules.FirstThreshold for that key.
        /// </summary>
        public static bool TraitActive(string key, int count)
        {
            return key == "legacy" ? count == 1 || count == 16 : count >= TraitRules.FirstThreshold(key);
        }
        /// <summary>
        /// True only for non-null gear that is neither a component nor already radiant, and whose
        /// id prefixed with "radiant_" is found in GearCatalog.
        /// </summary>
        public static bool CanUpgrade(GearDef gear)
        {
            return gear != null && !gear.Component && !gear.Radiant && GearCatalog.Find("radiant_" + gear.Id) != null;
        }
    }
    public static class EquipmentLayout
    {
        public const float Header = 34f, Footer = 30f, Gap = 4f;
        /// <summary>
        /// Splits the height left after header, footer and three gaps among four cards, clamped to
        /// 72..112; height 500 gives (500 - 64 - 12) / 4 = 106.
        /// </summary>
        public static float CardHeight(float height) { return Math.Max(72f, Math.Min(112f, (height - Header - Footer - 3f * Gap) / 4f)); }
        /// <summary>
        /// Counts how many card-plus-gap steps fit, adding one Gap back because the last card has
        /// none, plus .001 so an exact fit is not floored down; the result is kept in 1..4. Height
        /// 300 gives a card height of 72 and (300 - 64 + 4 + .001) / 76 ≈ 3.16, so 3.
        /// </summary>
        public static int Capacity(float height) { return Math.Max(1, Math.Min(4, (int)Math.Floor((height - Header - Footer + Gap + .001f) / (CardHeight(height) + Gap)))); }
    }

    [Serializable]
    public sealed class FreeModeOptions
    {
        public bool InfiniteGold;
        public bool AllUnits;
        public bool UnlimitedPlacement;
        public bool AllEquipment;
        /// <summary>
        /// Bit n (counting from 0) selects star n + 1; only the low four bits are read.
        /// </summary>
        public int StarMask = 1;
        /// <summary>
        /// StarMask 5 (binary 101) yields {1, 3}; a mask with none of the low four bits set falls
        /// back to {1}.
        /// </summary>
        public int[] SelectedStars()
        {
            var stars = new List<int>();
            for (var star = 1; star <= 4; star++) if ((StarMask & (1 << (star - 1))) != 0) stars.Add(star);
            return stars.Count == 0 ? new[] { 1 } : stars.ToArray();
        }
    }
}
