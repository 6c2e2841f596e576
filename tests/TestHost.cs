using System;
using System.IO;
using System.Linq;
using BepInEx;
using DeepModTools;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using TabsTeamfightTactics.Next;
using UnityEngine;
using UnityEngine.SceneManagement;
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

    /// <summary>Places a roster card as the player does: its tier selected, then the game's placement at a ground point.</summary>
    public static Unit Place(CardStack card, float x = -10f, float z = 0f)
    {
        Game.Bridge.SelectTier(card.UnitId, card.Stars);
        return Brush.PlaceUnit(GameDatabase.Find(card.UnitId).Blueprint, new Vector3(x, 0f, z), Team.Red);
    }

    /// <summary>Presses start and runs the battle until the run is settled.</summary>
    public static void Battle(float maxSeconds = 90f)
    {
        ServiceLocator.GetService<GameStateManager>().EnterBattleState();
        Until(() => Run.Settled, maxSeconds, "battle settlement");
    }

    public static UnitState[] Units(bool player) =>
        Resources.FindObjectsOfTypeAll<UnitState>().Where(s => s.Player == player && s.Unit != null).ToArray();
}
