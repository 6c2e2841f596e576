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
        private UnityEngine.Events.UnityAction<Scene, LoadSceneMode> loaded;

        private void Awake()
        {
            Log = Logger; Instance = this;
            Controller = new GameController(this);
            Controller.Hud = TacticsHud.Create(Controller);
            // Patches live for the process; a reloaded plug-in must not hook the same call twice.
            if (!Harmony.HasAnyPatches(Id)) new Harmony(Id).PatchAll(typeof(MainPlugin).Assembly);
            loaded = (scene, mode) => Controller.SceneLoaded(scene.name);
            SceneManager.sceneLoaded += loaded;
        }

        private void Update() { Controller.Tick(Time.deltaTime); }

        // A destroyed plug-in stops hearing scene loads, so only the live controller reacts.
        private void OnDestroy() { SceneManager.sceneLoaded -= loaded; if (Instance == this) Instance = null; }
    }
}
