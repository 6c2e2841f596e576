using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using TabsTeamfightTactics.Next;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The plug-in as MainPlugin joins it to the host: the menu, the encounter and the host's events.</summary>
public class StartTests
{
    static RunData Run => TestHost.Run;

    /// <summary>Gives the run exactly these cards and lets the game's roster redraw them.</summary>
    static void Cards(params CardStack[] cards)
    {
        Run.Roster.Clear(); Run.Roster.AddRange(cards);
        TestHost.Game.Bridge.RefreshRoster();
    }

    /// <summary>Places the first card with a component equipped by the game's drop point.</summary>
    static Unit PlaceGeared()
    {
        TestHost.Game.GrantGear(GearCatalog.All.First(g => g.Component).Id);
        var placed = TestHost.Place(Run.Roster[0]);
        Assert.True(TestHost.Game.Bridge.Equip(Run.Gear[0], TestHost.ScreenOf(placed)));
        return placed;
    }

    [Fact]
    public void ModeButtonJoinsTheMainMenuOnceAndOpensThePanel()
    {
        TestHost.Start();
        var button = GameObject.Find("TabsTacticsNextButton");
        Assert.Equal(GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton").transform.GetSiblingIndex() + 1, button.transform.GetSiblingIndex());
        Assert.Equal("自走棋模式", button.GetComponentInChildren<TMP_Text>().text);
        button.GetComponent<Button>().onClick.Invoke();
        Assert.True(TestHost.Game.MenuOpen);
        Assert.Contains("新游戏", TestHost.Texts());
        // While the panel covers the menu the game's own buttons take no input.
        Assert.False(GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton").GetComponent<Button>().interactable);
        TestHost.Game.CloseMode();
        Assert.DoesNotContain("新游戏", TestHost.Texts());
        Assert.True(GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton").GetComponent<Button>().interactable);
        SceneManager.LoadScene("MainMenu");
        TestHost.Frames(2);
        Assert.Single(GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group").transform.Cast<Transform>(), t => t.name == "TabsTacticsNextButton");
    }

    [Fact]
    public void NewRunLoadsAnEncounterWithTheEnemyArmy()
    {
        TestHost.NewRun();
        var level = CampaignPlayerDataHolder.GetCurrentLevel();
        Assert.True(TestHost.Game.Bridge.OwnsLevel(level));
        Assert.Equal(level.MapAsset.MapName, SceneManager.GetActiveScene().name);
        Assert.Equal(GameState.PlacementState, TestHost.State.GameState);
        // 1-1 is the novice round: one tribal clubber.
        Assert.Equal("UNIT_TRIBAL_CLUBBER", Assert.Single(TestHost.Units(false)).Definition.Blueprint.Entity.Name);
    }

    [Fact]
    public void RosterShowsEachTierAndPlacingUsesTheClickedOne()
    {
        TestHost.NewRun();
        var clubber = TestHost.Kind("TRIBAL_CLUBBER");
        Cards(new CardStack { UnitId = clubber.Id, Count = 3 }, new CardStack { UnitId = clubber.Id, Stars = 2 });
        var cards = PlacementUI.Instance.GetComponentsInChildren<StarRosterTag>().OrderBy(t => t.Stars).ToArray();
        Assert.Equal(new[] { "1星", "2星" }, cards.Select(t => t.StarLabel.text));
        Assert.Equal(new[] { "×3", "×1" }, cards.Select(t => t.CountLabel.text));
        // Hovering a card shows its traits.
        ExecuteEvents.Execute(cards[1].gameObject, new PointerEventData(null), ExecuteEvents.pointerEnterHandler);
        var tip = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().First(t => t.name == "Text" && t.transform.parent.parent.name == "Tactics card tip");
        Assert.Contains(GameDatabase.FactionName("tribal"), tip.text);
        // The game's click selects the blueprint; the card's tier goes with it.
        cards[1].GetComponent<Button>().onClick.Invoke();
        // The selected tier's label reads white; the other keeps its tier colour.
        Assert.Equal(Color.white, cards[1].StarLabel.color); Assert.NotEqual(Color.white, cards[0].StarLabel.color);
        var brush = TestHost.Brush;
        Assert.Equal(clubber.Blueprint, brush.selected);
        Assert.Equal(2, brush.PlaceUnit(brush.selected, new Vector3(-10, 0, 0), Team.Red).GetComponent<UnitState>().Stars);
        TestHost.Game.Bridge.RefreshRoster();
        Assert.Equal("×0", cards[1].CountLabel.text);
        // The population limit (3 at level 1) and an open choice refuse the game's placement.
        Assert.NotNull(TestHost.Place(Run.Roster[0], -10, 3));
        Run.ChoiceKind = "augment";
        Assert.Null(TestHost.Place(Run.Roster[0], -10, 6));
        Run.ChoiceKind = null;
        Assert.NotNull(TestHost.Place(Run.Roster[0], -10, 6));
        Assert.Null(TestHost.Place(Run.Roster[0], -10, 9));
        Assert.Equal(3, TestHost.Units(true).Length);
        TestHost.Frames(1);
        Assert.Contains("人数 3 / 3", TestHost.Texts());
        // A removed unit gives its card back at once, and the HUD counts one unit less.
        brush.RemoveUnitInternal(TestHost.Units(true).First(u => u.Stars == 2).Unit, Team.Red);
        Assert.Equal(1, TestHost.Game.Bridge.Remaining(clubber.Id, 2));
        TestHost.Frames(1);
        Assert.Contains("人数 2 / 3", TestHost.Texts());
    }

    [Fact]
    public void WonBattleSettlesAndContinueLoadsTheNextRound()
    {
        TestHost.NewRun();
        Cards(new CardStack { UnitId = TestHost.Kind("MEDIEVAL_KNIGHT").Id, Stars = 3 });
        // Start with nobody placed is refused: placement stays.
        TestHost.State.EnterBattleState();
        Assert.Equal(GameState.PlacementState, TestHost.State.GameState);
        TestHost.Place(Run.Roster[0]);
        string first = Run.EncounterId; int gold = Run.Gold;
        TestHost.Battle();
        Assert.True(Run.LastWon);
        Assert.Equal(1, Run.WinStreak);
        Assert.Equal(100, Run.Health);
        TestHost.Press("继续");
        TestHost.UntilPlacement();
        Assert.Equal(2, Run.Round);
        Assert.NotEqual(first, Run.EncounterId);
        Assert.True(Run.Gold > gold);
        Assert.Equal(2, TestHost.Units(false).Length);
    }

    [Fact]
    public void LostBattleTakesHealthAndTheLastOneEndsTheRun()
    {
        TestHost.NewRun();
        Cards(new CardStack { UnitId = TestHost.Kind("SECRET_CHICKEN").Id });
        TestHost.Place(Run.Roster[0]);
        TestHost.Battle();
        Assert.False(Run.LastWon);
        Assert.Equal(100 - Rules.LossDamage(1, false), Run.Health);
        Assert.Equal(0, Run.WinStreak);
        // A loss goes back to the main menu; the run continues until its health is gone, then it is over.
        TestHost.Game.ContinueFromResult();
        TestHost.UntilMainMenu();
        Run.Health = 1;
        TestHost.Game.ContinueGame(); TestHost.UntilPlacement();
        TestHost.Place(Run.Roster[0]);
        TestHost.Battle();
        Assert.Equal(0, Run.Health); Assert.True(Run.Dead);
        TestHost.Game.ContinueFromResult();
        TestHost.UntilMainMenu();
        TestHost.Game.ContinueGame(); TestHost.Frames(5);
        Assert.False(TestHost.Game.InEncounter);
    }

    [Fact]
    public void BackToPlacementRestoresCardsStarsAndGear()
    {
        TestHost.NewRun();
        var knight = TestHost.Kind("MEDIEVAL_KNIGHT");
        Cards(new CardStack { UnitId = knight.Id, Stars = 2, Count = 2 }, new CardStack { UnitId = knight.Id });
        // Both bodies of the two-card stack hold its card, so the second one's gear comes back too.
        TestHost.Place(Run.Roster[0], -10, 6);
        PlaceGeared();
        TestHost.State.EnterBattleState();
        TestHost.Seconds(0.5f);
        Assert.True(TestHost.Game.InBattle);
        TestHost.State.EnterPlacementState();
        TestHost.Frames(2);
        var back = TestHost.Units(true);
        Assert.Equal(2, back.Length);
        Assert.All(back, s => { Assert.Equal(2, s.Stars); Assert.Equal(Run.Roster[0].Token, s.InstanceKey); });
        Assert.Equal(Run.Gear[0].Token, Assert.Single(back.SelectMany(s => s.Equipped)).Token);
        Assert.False(TestHost.Game.InBattle);
        Assert.True(TestHost.Game.Bridge.Ready);
        // The 1-star card stays free to place.
        Assert.NotNull(TestHost.Place(Run.Roster[1], -10, 3));
    }

    [Fact]
    public void ATransformedBodyKeepsItsCardStarsAndGear()
    {
        TestHost.NewRun();
        Cards(new CardStack { UnitId = TestHost.Kind("SPOOKY_SKELETON_WARRIOR").Id, Stars = 2 });
        var skeleton = PlaceGeared();
        // A knight of the level's army hits hard enough to bring the skeleton to its second form.
        TestHost.Enemy("MEDIEVAL_KNIGHT", 8, 3);
        TestHost.State.EnterBattleState();
        TestHost.Until(() => TestHost.Units(true).Any(s => s.Unit != skeleton), 20f, "the second form");
        var form = TestHost.Units(true).Single(s => s.Unit != skeleton);
        Assert.Equal(2, form.Stars);
        Assert.Equal(Run.Roster[0].Token, form.InstanceKey);
        Assert.Equal(Run.Gear[0].Token, Assert.Single(form.Equipped).Token);
    }
}
