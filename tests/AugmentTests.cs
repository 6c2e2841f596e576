/*
 * Exercises the augment offer flow through TestHost's shared run and game: an augment round offers
 * three distinct augments of one tier, a reroll swaps a single option within that tier until its
 * own reroll budget is spent, choosing applies the augment's effect once, and owned augments drop
 * out of later offers. Each test first calls NewRun, then opens a round with AugmentRound, because
 * the assertions read ChoiceKind, PendingChoices, ChoiceTier and ChoiceRerollCounts as that round
 * leaves them.
 */
using System.Linq;
using TabsTeamfightTactics.Next;
using Xunit;

public class AugmentTests
{
    /// <summary>
    /// Every tier name; OwnedAugmentsAreNeverOfferedAgain joins the pools of all three to mark the
    /// whole catalogue as owned.
    /// </summary>
    static readonly string[] TierNames = { "silver", "gold", "prismatic" };

    /// <summary>
    /// Serves as a tier's full pool: the call passes an empty array, every database faction key and
    /// null beside the tier, and only the ids are kept.
    /// </summary>
    static string[] TierIds(string tier) =>
        AugmentCatalog.Eligible(new string[0], GameDatabase.Factions.Keys, tier, null).Select(a => a.Id).ToArray();

    [Fact]
    public void AugmentRoundOffersThreeOfOneTierOnlyWithHeartsTheGameCanUse()
    {
        TestHost.NewRun(); TestHost.AugmentRound();
        var run = TestHost.Run;
        // Thirty fresh offers make a rare bad draw, such as a mixed tier or a duplicate, likely to
        // appear in at least one pass.
        for (int i = 0; i < 30; i++)
        {
            Assert.Equal("augment", run.ChoiceKind);
            var offered = run.PendingChoices.Select(AugmentCatalog.Find).ToList();
            Assert.Equal(3, offered.Select(a => a.Id).Distinct().Count());
            Assert.All(offered, a => Assert.Equal(run.ChoiceTier, a.Tier));
            // A heart augment names a faction, which must be a class known to ClassRules or a
            // faction of the database, so no offer raises a trait the game lacks.
            Assert.All(offered.Where(a => a.Faction != null),
                a => Assert.True(ClassRules.IsClass(a.Faction) || GameDatabase.Factions.ContainsKey(a.Faction)));
            // A fresh offer for the same round, as a save with no recorded round gets.
            TestHost.AugmentRound();
        }
        // An open choice blocks the battle from starting.
        Assert.False(TestHost.Game.CanStart());
    }

    [Fact]
    public void RerollReplacesOneOptionWithinItsTierUntilItsRerollsAreSpent()
    {
        TestHost.NewRun(); TestHost.AugmentRound();
        var run = TestHost.Run;
        // Only option 0 is rerolled; each pass checks that its new id was not in the previous
        // offer, that options 1 and 2 are untouched, that the tier holds, that the count rises by
        // exactly one and that the new id is recorded in ChoiceSeen.
        while (AugmentRerollRules.Remaining(run.ChoiceRerollCounts[0]) > 0)
        {
            var before = run.PendingChoices.ToArray(); int spent = run.ChoiceRerollCounts[0];
            TestHost.Game.RerollChoice(0);
            Assert.NotEqual(before[0], run.PendingChoices[0]);
            Assert.DoesNotContain(run.PendingChoices[0], before);
            Assert.Equal(before.Skip(1), run.PendingChoices.Skip(1));
            Assert.Equal(run.ChoiceTier, AugmentCatalog.Find(run.PendingChoices[0]).Tier);
            Assert.Equal(spent + 1, run.ChoiceRerollCounts[0]);
            Assert.Contains(run.PendingChoices[0], run.ChoiceSeen);
        }
        // Once option 0's rerolls are spent, a further reroll leaves the offer as it is.
        var spentOut = run.PendingChoices.ToArray();
        TestHost.Game.RerollChoice(0);
        Assert.Equal(spentOut, run.PendingChoices);
        // Reroll counts are kept per option, so option 1 still has its whole budget.
        Assert.Equal(0, run.ChoiceRerollCounts[1]);
    }

    [Fact]
    public void ChoosingAppliesGoldCardsGearAndHearts()
    {
        TestHost.NewRun();
        var run = TestHost.Run; var game = TestHost.Game;
        // windfall_gold adds 30 gold, e.g. 10 becomes 40.
        int gold = run.Gold; TestHost.Choose("windfall_gold");
        Assert.Equal(gold + 30, run.Gold);

        // Counts 2-star cards of five-cost units, so the augment's extra card shows as a rise of
        // one.
        int fives() => run.Roster.Count(c => c.Stars == 2 && GameDatabase.Find(c.UnitId).Cost == 5);
        int before5 = fives(); TestHost.Choose("five_cost_two_star");
        Assert.Equal(before5 + 1, fives());

        // sword_overflow adds four swords to the run's gear.
        int swords = run.Gear.Count(g => g.DefId == "sword");
        TestHost.Choose("sword_overflow");
        Assert.Equal(swords + 4, run.Gear.Count(g => g.DefId == "sword"));

        // The first heart faction that is also a database faction, so TraitCounts can report it;
        // TryGetValue leaves before at 0 when the trait is not yet counted.
        string faction = AugmentCatalog.HeartFactions.First(GameDatabase.Factions.ContainsKey);
        game.Bridge.TraitCounts(true).TryGetValue(faction, out int before);
        TestHost.Choose("heart_" + faction);
        Assert.Equal(before + 1, game.Bridge.TraitCounts(true)[faction]);

        // An id that is not offered, or one already owned, changes nothing.
        gold = run.Gold;
        // windfall_silver is not among the pending choices, so it is ignored.
        game.Choose("windfall_silver");
        // A forced offer of an augment already owned: the choice is ignored, so gold stays put and
        // Augments still holds windfall_gold once.
        run.ChoiceKind = "augment"; run.PendingChoices = new() { "windfall_gold" };
        game.Choose("windfall_gold");
        Assert.Equal(gold, run.Gold);
        Assert.Single(run.Augments, "windfall_gold");
    }

    [Fact]
    public void OwnedAugmentsAreNeverOfferedAgain()
    {
        TestHost.NewRun();
        var run = TestHost.Run;
        // Silver and gold all owned and only two prismatic left: the fullest tier offers its two.
        // at_what_cost stays unowned, since owning it makes the controller take an offer by itself.
        var left = TierIds("prismatic").Where(id => id != "at_what_cost").Take(1).Append("at_what_cost").ToArray();
        // Every id of every tier except the two kept, so only prismatic can still offer anything.
        run.Augments.AddRange(TierNames.SelectMany(TierIds).Except(left));
        TestHost.AugmentRound();
        // Compared unordered, since the offer's order is not fixed.
        Assert.Equal(left.OrderBy(x => x), run.PendingChoices.OrderBy(x => x));
        Assert.False(TestHost.Game.CanStart());

        // With everything owned no choice opens, and the round stays unrecorded for a later try.
        run.Augments.AddRange(left); run.ChoiceKind = null; run.PendingChoices.Clear();
        // PlacementReady is where a round's augment offer would open.
        TestHost.Game.PlacementReady();
        Assert.Null(run.ChoiceKind);
        Assert.DoesNotContain(run.Serial, run.AugmentRounds);
    }
}
