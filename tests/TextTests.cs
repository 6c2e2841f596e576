using System.Linq;
using System.Text.RegularExpressions;
using TabsTeamfightTactics.Next;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>The plug-in's Chinese texts shown in the game's language (UiText over LocalizedTextCatalog and the game's phrases).</summary>
public class TextTests : System.IDisposable
{
    // Later tests may reuse this host (TestHost.NewRun), so the default language comes back after each test.
    public void Dispose() => Localizer.m_locale = Localizer.Language.LANG_ZH_CN;

    // CJK punctuation, ideographs and full-width forms: what a missing row leaves behind.
    static readonly Regex Chinese = new Regex(@"[\u3000-\u303F\u3400-\u9FFF\uFF00-\uFFEF]");

    [Theory]
    // The column is the language's cell in each catalogue row, in UiText's order.
    [InlineData(Localizer.Language.LANG_EN_US, 0)]
    [InlineData(Localizer.Language.LANG_FR, 1)]
    public void EncounterShowsNoChinese(Localizer.Language language, int column)
    {
        TestHost.Start(language);
        TestHost.NewRun();
        var game = TestHost.Game; var run = TestHost.Run;
        TestHost.Place(run.Roster[0]);
        foreach (var gear in GearCatalog.All.Take(4)) game.GrantGear(gear.Id);
        run.Augments.Add("cruel_pact"); run.Augments.Add("heart_assassin");
        game.OpenSales();
        var shown = TestHost.Texts();
        Assert.Contains(shown, t => t.StartsWith(LocalizedTextCatalog.Entries["售价 "][column]));
        // An augment round offers its choice through placement; starting now is refused with a notice.
        TestHost.AugmentRound();
        Assert.False(game.CanStart());
        // Every tip (traits, badges, augments) as hovering shows it.
        foreach (var hover in TestHost.Game.Hud.GetComponentsInChildren<TacticsHud.TipHover>())
        {
            ExecuteEvents.Execute(hover.gameObject, new PointerEventData(null), ExecuteEvents.pointerEnterHandler);
            shown.AddRange(TestHost.Texts());
        }
        Assert.Empty(shown.Where(t => Chinese.IsMatch(t)).Distinct());
    }

    [Fact]
    public void EveryCatalogueTextTranslatesFully()
    {
        TestHost.Start(Localizer.Language.LANG_EN_US);
        var texts = GearCatalog.All.SelectMany(g => new[] { g.Name, g.Description }).ToList();
        foreach (string tier in new[] { "silver", "gold", "prismatic" })
            texts.AddRange(AugmentCatalog.Eligible(new string[0], AugmentCatalog.HeartFactions, tier, null).SelectMany(a => new[] { a.Name, a.Description }));
        foreach (string key in AugmentCatalog.HeartFactions.Append("legacy").Concat(ClassRules.Keys))
            for (int count = 0; count <= 41; count++)
                texts.AddRange(new[] { GameDatabase.FactionName(key), TraitText.Description(key, count), TraitText.Progress(key, count) });
        Assert.Empty(texts.Select(UiText.Text).Where(t => Chinese.IsMatch(t)).Distinct());
    }

    [Fact]
    public void LanguageSwitchRebuildsAndUnknownLanguagesPassThrough()
    {
        TestHost.Start(Localizer.Language.LANG_EN_US);
        TestHost.Game.OpenMode();
        Assert.Contains("New game", TestHost.Texts());
        string englishName = GameDatabase.Units[0].Name;
        int revision = UiText.Revision;
        // French reads its own column of the catalogue.
        Localizer.m_locale = Localizer.Language.LANG_FR;
        TestHost.Game.UpdateHud();
        Assert.True(UiText.Revision > revision);
        Assert.Contains(LocalizedTextCatalog.Entries["新游戏"][1], TestHost.Texts());
        // Chinese is not in UiText's list at all: everything passes through, and unit names follow the game.
        Localizer.m_locale = Localizer.Language.LANG_ZH_CN;
        Assert.Equal("部落", GameDatabase.FactionName("tribal"));
        Assert.NotEqual(englishName, GameDatabase.Units[0].Name);
        Localizer.m_locale = Localizer.Language.LANG_EN_US;
        Assert.Equal("Tribal", GameDatabase.FactionName("tribal"));
        Assert.Equal(englishName, GameDatabase.Units[0].Name);
    }
}
