/*
 * Tests the rules behind a run. Some drive a full run through TestHost: merging card copies while
 * a geared card is kept out, and saving to RunStore across free mode and a new controller. The
 * rest call static rule functions with fixed numbers, so no host is needed: unit draws,
 * experience, encounter choice, gold spending, the round schedule and star tier choice.
 */
using System.Collections.Generic;
using System.Linq;
using TabsTeamfightTactics.Next;
using Xunit;

public class RulesTests
{
    [Fact]
    public void ThreeGrantedCopiesMergeIntoATwoStarCardWhileAGearedCardStaysOut()
    {
        TestHost.NewRun();
        var game = TestHost.Game; var run = TestHost.Run;
        // A one-cost unit the starting hand lacks, so only the copies granted here count.
        string id = GameDatabase.Units.First(u => u.Cost == 1 && run.Roster.All(c => c.UnitId != u.Id)).Id;
        // Re-reads the roster on each call, since a merge replaces cards.
        List<CardStack> Copies() => run.Roster.Where(c => c.UnitId == id).ToList();

        // The first copy is placed and given gear, which protects its card from merging.
        game.GrantCard(id, 1);
        var geared = Copies().Single();
        var unit = TestHost.Place(geared);
        TestHost.Equip(GearCatalog.All.First(g => g.Component).Id, unit);
        // The geared card is reported as protected, which keeps it out of merges.
        Assert.Contains(geared.Token, game.Bridge.ProtectedCards);

        // Three copies now, but the geared one does not count, so they stay three 1-star cards.
        game.GrantCard(id, 1); game.GrantCard(id, 1);
        Assert.Equal(new[] { 1, 1, 1 }, Copies().Select(c => c.Stars));
        // The first unprotected copy.
        string keeper = Copies()[1].Token;

        // A fourth grant makes three unprotected copies, which merge into one 2-star card, leaving
        // two cards in all.
        game.GrantCard(id, 1);
        var cards = Copies();
        Assert.Equal(2, cards.Count);
        Assert.Equal(1, cards.Single(c => c.Token == geared.Token).Stars);
        // The first of the three merged copies carries on as the 2-star card.
        Assert.Equal(2, cards.Single(c => c.Token == keeper).Stars);
    }

    [Fact]
    public void SavedRunReloadsInANewControllerAndFreeModeNeverOverwritesIt()
    {
        TestHost.NewRun();
        var game = TestHost.Game;
        // Seven extra gold make the saved gold differ from a fresh run's.
        game.AddGold(7);
        var tokens = TestHost.Run.Roster.Select(c => c.Token).ToList(); int gold = TestHost.Run.Gold;

        game.CloseMode();
        TestHost.UntilMainMenu();
        // A free-mode run with infinite gold replaces the current run.
        game.StartFreeMode(new FreeModeOptions { InfiniteGold = true });
        TestHost.UntilPlacement();
        Assert.True(TestHost.Run.FreeMode);
        // The store still holds the earlier run: not free mode, with the same tokens.
        var stored = RunStore.Load();
        Assert.False(stored.FreeMode);
        Assert.Equal(tokens, stored.Roster.Select(c => c.Token));

        // Back on the main menu the run saved before free mode is the current one again.
        game.CloseMode();
        TestHost.UntilMainMenu();
        Assert.False(TestHost.Run.FreeMode);

        // A restart: a new controller reads the same run from the config folder.
        var restarted = new GameController(game.Plugin).Run;
        Assert.Equal(tokens, restarted.Roster.Select(c => c.Token));
        Assert.Equal(gold, restarted.Gold);
        Assert.Equal(TestHost.Run.EncounterId, restarted.EncounterId);
    }

    [Fact]
    public void NothingSavedLoadsAsNoRun()
    {
        // Only Start, so no run has been saved.
        TestHost.Start();
        Assert.Null(RunStore.Load());
        Assert.Null(TestHost.Game.Run);
    }

    [Fact]
    public void DrawGivesNullForAnEmptyTierAndLeansTowardsTheLastBattlesTraits()
    {
        TestHost.Start(); GameDatabase.Load();
        // A fixed seed makes the draws repeat from run to run.
        var rng = new System.Random(7);
        // The lowest cost from 1 to 1000 that no unit has; First throws if every cost is taken.
        int empty = Enumerable.Range(1, 1000).First(c => GameDatabase.Units.All(u => u.Cost != c));
        Assert.Null(GameDatabase.Draw(rng, empty));

        var tier = GameDatabase.Units.Where(u => u.Cost == 1).ToList();
        // The rarest faction of the tier, where a lean shows most.
        string faction = tier.GroupBy(u => u.Faction).OrderBy(g => g.Count()).First().Key;
        double share = tier.Count(u => u.HasFaction(faction)) / (double)tier.Count;
        int hits = Enumerable.Range(0, 600).Count(_ => GameDatabase.Draw(rng, 1, new List<string> { faction }).HasFaction(faction));
        // The lean must beat the plain share by ten points, e.g. a share of 0.2 needs more than
        // 180 hits out of 600.
        Assert.True(hits / 600.0 > share + .1, hits + " of 600 against a plain share of " + share);
    }

    [Fact]
    public void ExperienceCarriesIntoTheNextLevelAndStopsAtForty()
    {
        // Enough for two levels and one more point: the point is kept on level 3.
        Assert.Equal(new[] { 3, 1 }, Rules.GrantXp(1, 0, Rules.XpNeeded(1) + Rules.XpNeeded(2) + 1));
        // Two points short of level 3 plus two more leaves one short: level 2 with XpNeeded(2) -
        // 1.
        Assert.Equal(new[] { 2, Rules.XpNeeded(2) - 1 }, Rules.GrantXp(2, Rules.XpNeeded(2) - 3, 2));
        // Capped at level 40, with experience at 0.
        Assert.Equal(new[] { 40, 0 }, Rules.GrantXp(39, 0, 100000));
        // At level 40, extra experience is dropped.
        Assert.Equal(new[] { 40, 0 }, Rules.GrantXp(40, 0, 5));
    }

    [Fact]
    public void EncounterChoiceSkipsUsedLevelsAndGivesMinusOneWhenAllAreUsed()
    {
        var ids = new[] { "a", "b", "c" }; var budgets = new[] { 100, 300, 900 };
        // Budget 320 with nothing used gives index 1, whose budget is 300.
        Assert.Equal(1, Rules.CampaignEncounterIndex(ids, budgets, new List<string>(), 320));
        // With "b" used, the expected level is "a" at 100, not "c" at 900.
        Assert.Equal(0, Rules.CampaignEncounterIndex(ids, budgets, new List<string> { "b" }, 320));
        Assert.Equal(-1, Rules.CampaignEncounterIndex(ids, budgets, new List<string> { "a", "b", "c" }, 320));
    }

    [Fact]
    public void GoldNeverGoesBelowZeroAndInfiniteGoldIsNotSpent()
    {
        Assert.Equal(1, Rules.GoldAfterSpend(5, 4, false));
        // A shortfall is not an error: 3 less 4 gives 0.
        Assert.Equal(0, Rules.GoldAfterSpend(3, 4, false));
        // Infinite gold leaves the balance at 3.
        Assert.Equal(3, Rules.GoldAfterSpend(3, 4, true));
    }

    [Fact]
    public void RoundScheduleKeepsAugmentsPicksAndNeutralRoundsApart()
    {
        // Walks 60 rounds from 1-1, keeping the last serial to check that it rises.
        int stage = 1, round = 1, serial = 0;
        var neutralPerStage = new Dictionary<int, int>();
        for (int i = 0; i < 60; i++)
        {
            var run = new RunData { Stage = stage, Round = round };
            // Serial comes from stage and round and must rise strictly at each step; no round
            // number may pass 7.
            Assert.True(run.Serial > serial && round <= 7, stage + "-" + round);
            serial = run.Serial;
            bool neutral = Rules.IsNeutral(stage, round), augment = Rules.NeedAugment(stage, round), pick = Rules.NeedFreePick(stage, round);
            // No round is both neutral and an augment or free-pick round, nor both augment and
            // free pick.
            Assert.False(neutral && (augment || pick) || augment && pick, stage + "-" + round);
            if (neutral) neutralPerStage[stage] = neutralPerStage.GetValueOrDefault(stage) + 1;
            // Advance returns the next stage and round as a pair.
            var next = Rules.Advance(stage, round); stage = next[0]; round = next[1];
        }
        // The novice stage is three neutral rounds; every later stage has one monster round.
        Assert.Equal(3, neutralPerStage[1]);
        Assert.All(neutralPerStage.Where(p => p.Key > 1), p => Assert.Equal(1, p.Value));
    }

    [Fact]
    public void StarTierPrefersTheRestoredTierThenTheSelectedOneThenTheLowestLeft()
    {
        // Only tiers 2 and 3 have a card left.
        int Left(int stars) => stars == 2 || stars == 3 ? 1 : 0;
        // A restored tier of 4 is returned although Left(4) is 0, so the restored tier is not
        // checked against what is left.
        Assert.Equal(4, StarTierSelection.Resolve(3, 4, Left));
        Assert.Equal(3, StarTierSelection.Resolve(3, 0, Left));
        // Selected tier 1 has nothing left, so the lowest tier with something left, 2, is chosen.
        Assert.Equal(2, StarTierSelection.Resolve(1, 0, Left));
        // With nothing left in any tier, the result is 0.
        Assert.Equal(0, StarTierSelection.Resolve(1, 0, _ => 0));
    }
}
