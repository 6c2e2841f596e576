using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The start: BepInEx loads this component, which builds the controller and its HUD, hooks the
    /// host's events and forwards scene loads and frames.
    /// </summary>
    [BepInPlugin(Id, "TABS Teamfight Tactics Next", "1.0.0")]
    public sealed class MainPlugin : BaseUnityPlugin
    {
        public const string Id = "tabs.teamfight.tactics.next";
        public static ManualLogSource Log;
        public static MainPlugin Instance;
        public GameController Controller;

        private void Awake()
        {
            Log = Logger; Instance = this;
            Controller = new GameController(this);
            Controller.Hud = TacticsHud.Create(Controller);
            new Harmony(Id).PatchAll(typeof(MainPlugin).Assembly);
            SceneManager.sceneLoaded += (scene, mode) => Controller.SceneLoaded(scene.name);
        }

        private void Update() { Controller.Tick(Time.deltaTime); }
    }
}
