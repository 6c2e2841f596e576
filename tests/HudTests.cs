/*
 * Drives the HUD through TestHost, which supplies Start, NewRun, Press, Find and Texts through the
 * static import: buttons are found and pressed by their exact visible label, and cards get pointer
 * events through ExecuteEvents. Each test then checks both the run's state and the texts the HUD
 * shows, so a label changed in the HUD, down to its spacing or middle dot, breaks these tests.
 */
using System;
using System.Linq;
using Landfall.TABS;
using TabsTeamfightTactics.Next;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static TestHost;

/// <summary>The HUD as the player meets it: its own buttons pressed, its cards clicked and dragged.</summary>
public class HudTests
{
    /// <summary>
    /// Read through TestHost.Game on every use, so it always follows the current controller.
    /// </summary>
    static TacticsHud Hud => TestHost.Game.Hud;

    /// <summary>
    /// ExecuteEvents.Execute returns false when no handler of T is on the target, so a card that
    /// loses its drag or click handler fails here rather than silently doing nothing.
    /// </summary>
    static void Pointer<T>(Component target, ExecuteEvents.EventFunction<T> f, PointerEventData e) where T : IEventSystemHandler
        => Assert.True(ExecuteEvents.Execute(target.gameObject, e, f));
    /// <summary>
    /// Only the button is set; the event has no event system.
    /// </summary>
    static PointerEventData Click(PointerEventData.InputButton b) => new PointerEventData(null) { button = b };

    [Fact]
    public void ModePanelStartsNewRun()
    {
        TestHost.Start();
        // No mode panel is open before the entry button is pressed.
        Assert.Null(Find("新游戏"));
        // TabsTacticsNextButton opens the mode panel.
        GameObject.Find("TabsTacticsNextButton").GetComponent<Button>().onClick.Invoke();
        Press("新游戏");
        TestHost.UntilPlacement();
        Assert.Null(Find("新游戏"));
        // The header shows stage-round and current and maximum health in this exact spacing.
        Assert.Contains("回合 1-1    生命 100 / 100", TestHost.Texts());
        Assert.NotNull(Find("锁定商店"));
        // Back to the main menu mid-run, the panel offers the saved run under its label and continues it.
        var tokens = TestHost.Run.Roster.Select(c => c.Token).ToList();
        Press("返回主菜单");
        // The continue label carries the saved run's health and stage-round, and the mode panel
        // may take up to 10 seconds to offer it.
        TestHost.Until(() => Find("继续 · 100血 · 1-1") != null, 10f, "continue on the mode panel");
        Press("继续 · 100血 · 1-1");
        TestHost.UntilPlacement();
        // The same tokens prove that the saved run was loaded and not a new one dealt.
        Assert.Equal(tokens, TestHost.Run.Roster.Select(c => c.Token));
    }

    [Fact]
    public void FreeSetupTogglesShapeTheRunItStarts()
    {
        TestHost.Start();
        TestHost.Game.OpenMode();
        // Opening free mode, backing out and opening it again must leave the setup usable.
        Press("自由模式"); Press("返回"); Press("自由模式");
        // Each press flips a toggle labelled as off, turning on all units and 2-star cards.
        Press("全部单位：关"); Press("2星：关");
        Press("开始");
        TestHost.UntilPlacement();
        Assert.True(TestHost.Run.FreeMode);
        // Every unit once per chosen star: 1 (on by default) and 2.
        Assert.Equal(GameDatabase.Units.Count * 2, TestHost.Run.Roster.Count);
        Assert.Equal(new[] { 1, 2 }, TestHost.Run.Roster.Select(c => c.Stars).Distinct().OrderBy(s => s));
    }

    [Fact]
    public void VaultShowsItsRewardsRerollsAndClaims()
    {
        TestHost.NewRun();
        // Five gold and a pending vault; PlacementReady then shows the vault in place of the shop.
        TestHost.Run.Gold = 5; TestHost.Run.PendingVault = true;
        TestHost.Game.PlacementReady();
        // The vault opens with a 60-second countdown.
        Assert.Contains("宝库 · 剩余 60 秒", TestHost.Texts());
        // While the vault shows, the claim button's parent panel has the vault height.
        Assert.Equal(UiPalette.VaultShopHeight, ((RectTransform)Find("领取宝库").transform.parent).sizeDelta.y);
        Assert.Null(Find("锁定商店"));
        // A vault reroll costs 1 gold: 5 becomes 4.
        Press("重抽宝库 · 1金币");
        Assert.Equal(4, TestHost.Run.Gold);
        var rewards = TestHost.Run.Vault.ToList();
        // Each reward appears on screen, gear by its catalogue name and anything else by its
        // label.
        Assert.All(rewards, r => Assert.Contains(r.Kind == "gear" ? GearCatalog.Find(r.Id).Name : r.Label, TestHost.Texts()));
        int gear = TestHost.Run.Gear.Count;
        Press("领取宝库");
        Assert.False(TestHost.Run.PendingVault);
        // Claiming adds every gold reward to the 4 left after the reroll, and each gear reward to
        // the gear list.
        Assert.Equal(4 + rewards.Where(r => r.Kind == "gold").Sum(r => r.Amount), TestHost.Run.Gold);
        Assert.Equal(gear + rewards.Count(r => r.Kind == "gear"), TestHost.Run.Gear.Count);
        Assert.NotNull(Find("锁定商店"));
        // A vault left past its deadline is claimed by the timer (an augment the claim may have offered would hold it).
        TestHost.Run.ChoiceKind = null; TestHost.Run.PendingVault = true; TestHost.Game.PlacementReady();
        // One tick past the deadline, so the next frame's timer check claims the vault.
        TestHost.Run.VaultDeadlineUtc = DateTime.UtcNow.Ticks - 1;
        TestHost.Frames(1);
        Assert.False(TestHost.Run.PendingVault);
    }

    [Fact]
    public void ShopBuysRefreshesLocksAndBuysExperience()
    {
        TestHost.NewRun();
        // UpdateHud is needed so the HUD shows the gold set directly on the run.
        TestHost.Run.Gold = 30; TestHost.Game.UpdateHud();
        Offer offer = TestHost.Run.Shop[0];
        // Shop buttons are labelled by unit name; this presses the first offer's.
        Press(GameDatabase.Find(offer.UnitId).Name);
        Assert.True(offer.Bought);
        Assert.Contains(TestHost.Run.Roster, c => c.UnitId == offer.UnitId);
        Assert.Contains("已购买", TestHost.Texts());
        // The gold text ends with the balance, e.g. "金币 27" after a 3-cost buy from 30.
        Assert.Contains(TestHost.Texts(), t => t.EndsWith("金币 " + (30 - offer.Cost)));

        // A refresh costs 2 gold and clears the bought marks, leaving 28 less the unit's cost.
        Press("刷新 · 2金币");
        Assert.DoesNotContain("已购买", TestHost.Texts());
        Assert.Contains(TestHost.Texts(), t => t.EndsWith("金币 " + (28 - offer.Cost)));
        Press("锁定商店");
        Assert.True(TestHost.Run.Locked);
        Press("解锁商店");
        Assert.False(TestHost.Run.Locked);
        int xp = TestHost.Run.Experience, level = TestHost.Run.Level;
        Press("购买经验 · 4金币");
        // Either value may change, since enough experience levels up and carries the remainder
        // over.
        Assert.True(TestHost.Run.Experience != xp || TestHost.Run.Level != level);
        Assert.Contains(TestHost.Texts(), t => t.StartsWith("等级 " + TestHost.Run.Level + "  经验 " + TestHost.Run.Experience + "/"));
        // With too little gold the button stays but is off, and a press does nothing.
        TestHost.Run.Gold = 1; TestHost.Game.UpdateHud();
        // The button stays on screen but is not interactable with 1 gold.
        Assert.False(Find("购买经验 · 4金币").interactable);
        Press("购买经验 · 4金币");
        Assert.Equal(1, TestHost.Run.Gold);
    }

    [Fact]
    public void GearCardsCombineEquipAndUnequip()
    {
        TestHost.NewRun();
        var parts = GearCatalog.All.Where(g => g.Component).ToArray();
        // The first ordered pair of component parts that Combine turns into an item; a part paired
        // with itself counts.
        var pair = parts.SelectMany(a => parts.Select(b => (a, b))).First(p => GearCatalog.Combine(p.a.Id, p.b.Id) != null);
        // The pair plus parts[0] give three cards, so merging the pair leaves two items.
        TestHost.Game.GrantGear(pair.a.Id); TestHost.Game.GrantGear(pair.b.Id); TestHost.Game.GrantGear(parts[0].Id);
        TestHost.Game.UpdateHud();
        var cards = Hud.GetComponentsInChildren<TacticsHud.GearCard>();
        Assert.Equal(3, cards.Length);
        // Dropped on the second card's name: the card is found from the part under the pointer.
        var drop = new PointerEventData(null) { pointerEnter = cards[1].GetComponentInChildren<TMP_Text>().gameObject };
        // The same event carries begin, drag and end, so the drop target is card 1 throughout.
        Pointer(cards[0], ExecuteEvents.beginDragHandler, drop);
        Pointer(cards[0], ExecuteEvents.dragHandler, drop);
        Pointer(cards[0], ExecuteEvents.endDragHandler, drop);
        string combined = GearCatalog.Combine(pair.a.Id, pair.b.Id);
        // The two parts become one combined item, placed first in the gear list.
        Assert.Equal(2, TestHost.Run.Gear.Count);
        Assert.Equal(combined, TestHost.Run.Gear[0].DefId);
        Assert.Contains(GearCatalog.Find(combined).Name, TestHost.Texts());

        // Dropped on nothing of the HUD: the screen point on the field picks the placed unit.
        Unit unit = TestHost.Place(TestHost.Run.Roster[0]);
        TestHost.Frames(2);
        var card = Hud.GetComponentsInChildren<TacticsHud.GearCard>()[0];
        // The drop lands on the placed unit's screen position rather than on any HUD card.
        var field = new PointerEventData(null) { position = TestHost.ScreenOf(unit) };
        Pointer(card, ExecuteEvents.beginDragHandler, field);
        Pointer(card, ExecuteEvents.endDragHandler, field);
        // Some gear of the run is now equipped on the unit.
        Assert.Contains(TestHost.Run.Gear, g => TestHost.Game.Bridge.IsEquipped(g.Token));

        // The sales view lists the equipped card; a plain click takes its gear off.
        Press("出售单位");
        // The card whose texts include the equipped mark.
        var equipped = Hud.GetComponentsInChildren<TacticsHud.CardClick>()
            .First(c => c.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Contains("已装备")));
        Pointer(equipped, ExecuteEvents.pointerClickHandler, Click(PointerEventData.InputButton.Left));
        Assert.DoesNotContain(TestHost.Run.Gear, g => TestHost.Game.Bridge.IsEquipped(g.Token));
    }

    [Fact]
    public void SaleByRightClickPaysItsPrice()
    {
        TestHost.NewRun();
        Press("出售单位");
        var card = Hud.GetComponentsInChildren<TacticsHud.CardClick>()[0];
        // The price is read before the sale, since a sold card leaves the view.
        string price = card.GetComponentsInChildren<TMP_Text>().Select(t => t.text).First(t => t.StartsWith("售价 "));
        int count = TestHost.Run.Roster.Count, gold = TestHost.Run.Gold;
        // A plain click on an unequipped card sells nothing.
        Pointer(card, ExecuteEvents.pointerClickHandler, Click(PointerEventData.InputButton.Left));
        Assert.Equal(count, TestHost.Run.Roster.Count);
        // A right click sells the card.
        Pointer(card, ExecuteEvents.pointerClickHandler, Click(PointerEventData.InputButton.Right));
        Assert.Equal(count - 1, TestHost.Run.Roster.Count);
        // The label names exactly the gold gained, e.g. "售价 1金币" when gold rises by 1.
        Assert.Equal("售价 " + (TestHost.Run.Gold - gold) + "金币", price);
        Press("关闭出售");
        // Closing the sales view removes every card.
        Assert.Empty(Hud.GetComponentsInChildren<TacticsHud.CardClick>());
    }

    [Fact]
    public void AugmentChoiceRerollsAndChooses()
    {
        TestHost.NewRun();
        TestHost.AugmentRound();
        Assert.Contains("选择海克斯强化", TestHost.Texts());
        string first = TestHost.Run.PendingChoices[0];
        // The reroll button's label begins with this text, followed by the rerolls left.
        Press(Find(t => t.StartsWith("重随 · 剩余 ")));
        Assert.NotEqual(first, TestHost.Run.PendingChoices[0]);
        // Only the rerolled option carries the tag.
        Assert.Single(TestHost.Texts(), t => t.EndsWith(" · 已重随"));
        string chosen = TestHost.Run.PendingChoices[0];
        // The first choose button belongs to option 0, which the test expects to be taken.
        Press("选择");
        Assert.Contains(chosen, TestHost.Run.Augments);
        // Once a choice is made, no choose button is left.
        Assert.Null(Find("选择"));
        // The augment now stands in the list with its description.
        Assert.Contains(AugmentCatalog.Find(chosen).Description, TestHost.Texts());
    }

    [Fact]
    public void HiddenWhileTheGamesMenuIsOpen()
    {
        TestHost.NewRun();
        // Searches inactive children too, since the game's resume button is hidden until its menu
        // opens.
        Button native(string name) => PlacementUI.Instance.GetComponentsInChildren<Button>(true).First(b => b.name == name);
        // Opening the game's own menu hides the HUD after a frame, and resuming shows it again.
        native("MenuButton").onClick.Invoke();
        TestHost.Frames(1);
        Assert.Null(Find("锁定商店"));
        native("Resume").onClick.Invoke();
        TestHost.Frames(1);
        Assert.NotNull(Find("锁定商店"));
    }
}
