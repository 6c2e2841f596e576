using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DeepModTools;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using TabsTeamfightTactics.Next;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The plug-in and the stand-in host keep static state, as the game does, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Does the host's part for a test: a fresh stand-in, the plug-in loaded as BepInEx loads it, frames driven by hand.</summary>
static class TestHost
{
    public static GameController Game => MainPlugin.Instance.Controller;
    public static RunData Run => Game.Run;

    public static MainPlugin Start(Localizer.Language language = Localizer.Language.LANG_ZH_CN)
    {
        // BepInEx loads the plug-in once a process; here the previous one's patches come off, and Reset drops its scene hook.
        new Harmony(MainPlugin.Id).UnpatchAll(MainPlugin.Id);
        StandIn.Reset();
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "tft-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        Localizer.m_locale = language;
        var plugin = new GameObject("BepInEx_Manager").AddComponent<MainPlugin>();
        UnityEngine.Object.DontDestroyOnLoad(plugin.gameObject);
        SceneManager.LoadScene("MainMenu");
        Until(() => GameObject.Find("TabsTacticsNextButton") != null, 5f, "mode button on the main menu");
        return plugin;
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) StandIn.Frame(); }
    public static void Seconds(float s) => StandIn.Run(s);

    public static void Until(Func<bool> done, float seconds, string what)
    {
        for (float t = 0; t < seconds; t += 1f / 30f) { if (done()) return; StandIn.Frame(); }
        Assert.True(done(), "timed out waiting for " + what);
    }

    /// <summary>A new run from the mode panel's action, run until placement is ready.</summary>
    public static void NewRun()
    {
        // A controller made by a test (a restart) takes over GameController.Current; a fresh host gives it back.
        if (MainPlugin.Instance == null || GameController.Current != Game) Start();
        Game.OpenMode(); Game.NewGame();
        UntilPlacement();
    }

    public static void UntilPlacement() => Until(() => Game.Bridge.Ready && Game.InEncounter, 20f, "placement");

    public static Brush Brush => ((CampaignGameMode)Game.Bridge.Mode).Brush;
    public static GameStateManager State => ServiceLocator.GetService<GameStateManager>();

    /// <summary>A new run with an empty roster, so granted cards never merge with the starting hand.</summary>
    public static void EmptyRun() { NewRun(); Run.Roster.Clear(); }

    /// <summary>Back on the main menu after the run's scene has gone.</summary>
    public static void UntilMainMenu() => Until(() => !Game.InEncounter && SceneManager.GetSceneByName("MainMenu").isLoaded, 10f, "main menu");

    /// <summary>The stand-in's unit whose blueprint is "UNIT_" + kind.</summary>
    public static NativeUnit Kind(string kind) => GameDatabase.Units.Single(u => u.Blueprint.Entity.Name == "UNIT_" + kind);

    /// <summary>Places a roster card as the player does: its tier selected, then the game's placement at a ground point.</summary>
    public static Unit Place(CardStack card, float x = -10f, float z = 0f)
    {
        Game.Bridge.SelectTier(card.UnitId, card.Stars);
        return Brush.PlaceUnit(GameDatabase.Find(card.UnitId).Blueprint, new Vector3(x, 0f, z), Team.Red);
    }

    /// <summary>Grants a card of the unit at this tier and places it as the player does; null when placement is refused.</summary>
    public static Unit Field(NativeUnit unit, int stars = 1, float x = -10f, float z = 0f)
    {
        Game.GrantCard(unit.Id, stars);
        return Place(Run.Roster.Last(c => c.UnitId == unit.Id && c.Stars == stars), x, z);
    }

    /// <summary>An enemy placed as the level places its own army.</summary>
    public static Unit Enemy(string kind, float x, float z) => Brush.PlaceUnit(Kind(kind).Blueprint, new Vector3(x, 0f, z), Team.Blue, true);

    public static Vector2 ScreenOf(Unit unit) { Vector3 p = Camera.main.WorldToScreenPoint(unit.transform.position); return new Vector2(p.x, p.y); }

    /// <summary>Grants the item and drops it on the placed unit through the controller, as the HUD's drag does.</summary>
    public static GearInstance Equip(string gearId, Unit unit)
    {
        Game.GrantGear(gearId);
        GearInstance gear = Run.Gear.Last();
        Game.DropGear(gear.Token, null, ScreenOf(unit));
        return gear;
    }

    /// <summary>The damage multiplier of the unit's own weapons (not those of units it carries).</summary>
    public static float Damage(Unit u) => u.GetComponentsInChildren<Weapon>().Where(w => w.GetComponentInParent<Unit>() == u).Sum(w => w.levelMultiplier);

    // Weapons do nothing from here on, so health changes only through other effects.
    public static void Silence() { foreach (var w in Resources.FindObjectsOfTypeAll<Weapon>()) w.levelMultiplier = 0f; }

    /// <summary>Stage 2's augment round with nothing pending, offered by placement as a new round's placement does.</summary>
    public static void AugmentRound()
    {
        Run.Stage = 2; Run.Round = Enumerable.Range(1, 7).First(r => Rules.NeedAugment(2, r));
        Run.ChoiceKind = null; Run.PendingChoices.Clear(); Run.AugmentRounds.Clear();
        Game.PlacementReady();
    }

    /// <summary>Offers the one id as a saved choice would carry it, then chooses it through the controller.</summary>
    public static void Choose(string id)
    {
        Run.ChoiceKind = "augment"; Run.PendingChoices = new() { id }; Run.ChoiceTier = AugmentCatalog.Find(id).Tier;
        Game.Choose(id);
        Assert.Null(Run.ChoiceKind);
        Assert.Contains(id, Run.Augments);
    }

    /// <summary>Presses start and runs the battle's first frame.</summary>
    public static void Fight()
    {
        State.EnterBattleState();
        Frames(1);
        Assert.True(Game.InBattle);
    }

    /// <summary>Presses start and runs the battle until the run is settled.</summary>
    public static void Battle(float maxSeconds = 90f)
    {
        State.EnterBattleState();
        Until(() => Run.Settled, maxSeconds, "battle settlement");
    }

    public static UnitState[] Units(bool player) =>
        Resources.FindObjectsOfTypeAll<UnitState>().Where(s => s.Player == player && s.Unit != null).ToArray();

    /// <summary>The shown HUD button whose own label matches.</summary>
    public static Button Find(Func<string, bool> label) => Game.Hud.GetComponentsInChildren<Button>()
        .FirstOrDefault(b => b.GetComponentsInChildren<TMP_Text>().Any(t => label(t.text)));
    public static Button Find(string label) => Find(t => t == label);

    /// <summary>Presses the button as a pointer does: the game's Button ignores a press while it takes no input.</summary>
    public static void Press(Button b) { Assert.True(b != null, "no such button");
        ExecuteEvents.Execute(b.gameObject, new PointerEventData(null) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler); }
    public static void Press(string label) => Press(Find(label));

    public static List<string> Texts() => Game.Hud.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
}
