/*
 * Starts a fresh host, loads the game database and checks that it is ready, that units have unique
 * ids and non-empty faction keys, that no mod content is read, that levels are in ascending budget
 * order and that a medieval entry exists.
 */
using System.Linq;
using TabsTeamfightTactics.Next;
using Xunit;

public class DatabaseTests
{
    [Fact]
    public void LoadReadsBaseGameFactionsUnitsAndLevelsSortedByBudget()
    {
        TestHost.Start();
        GameDatabase.Load();
        Assert.True(GameDatabase.Ready);
        // Every unit sits under a known faction key.
        Assert.All(GameDatabase.Units, u => Assert.True(GameDatabase.Factions.ContainsKey(u.Faction), u.Id));
        Assert.DoesNotContain("", GameDatabase.Factions.Keys);
        Assert.Equal(GameDatabase.Units.Count, GameDatabase.Units.Select(u => u.Id).Distinct().Count());
        // Mod content (a positive mod id) is never read.
        Assert.All(GameDatabase.Units, u => Assert.True(u.Blueprint.Entity.GUID.m_modID <= 0));
        var budgets = GameDatabase.Levels.Select(GameDatabase.Budget).ToList();
        // A sorted copy equal to the loaded order means Levels is never out of budget order; equal
        // budgets still pass.
        Assert.Equal(budgets.OrderBy(b => b), budgets);
        Assert.NotNull(GameDatabase.Medieval());
    }
}
