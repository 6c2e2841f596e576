// Stand-in for the host (TABS): plain replacement so the plug-in runs; not the real API.
// Scenes: the main menu and the campaign scene with its placement UI, services and escape menu.
using System;
using System.Collections.Generic;
using System.Linq;
using DeepModTools;
using GamepadUI;
using GamepadUI.StateManager.Core;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using State = Landfall.TABS.GameState.GameState;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] internal sealed class ModuleInitializerAttribute : Attribute { } }

namespace Landfall.TABS
{
    public static class TABSSceneManager
    {
        public static void LoadCampaign() => SceneManager.LoadScene(CampaignPlayerDataHolder.GetCurrentLevel().MapAsset.MapName);
        public static void LoadMainMenu() => SceneManager.LoadScene("MainMenu");

        // The scenes are known as soon as the host assembly loads; a host reset clears the game's statics but keeps its content.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            StandIn.SceneBuilders["MainMenu"] = BuildMainMenu;
            foreach (var map in TabsContent.Maps) StandIn.SceneBuilders[map.MapName] = BuildCampaign;
            // The escape-menu flags already go with the menu's OnDestroy.
            StandIn.OnReset += () => { PlacementUI.Instance = null; MainMenuButtons.Instance = null; EscapeMenuHandler.Instance = null;
                CampaignPlayerDataHolder.Clear(); ServiceLocator.services.Clear(); UnitBlueprint.Board.Clear(); };
        }

        static void BuildMainMenu()
        {
            new GameObject("Main Camera", typeof(Camera));
            var node = Ui.Node("Canvas", null, Vector2.zero, Vector2.zero, typeof(Canvas), typeof(GraphicRaycaster)).transform;
            foreach (var name in new[] { "TitleSafe", "SafeSpace", "Main" }) node = Ui.Node(name, node, Vector2.zero, new Vector2(1920, 1080)).transform;
            var group = Ui.Node("Group", node, new Vector2(-600, 0), new Vector2(400, 600), typeof(MainMenuButtons)).transform;
            // The game's own campaign: the first campaign from its first level.
            Ui.Button("CampaignButton", group, new Vector2(.5f, .5f), new Vector2(0, 100), new Vector2(360, 80), "CAMPAIGN", () => {
                CampaignPlayerDataHolder.StartedPlayingNewCampaign(TabsContent.Campaigns[0], 0, false, false); LoadCampaign(); });
        }

        static void BuildCampaign()
        {
            var level = CampaignPlayerDataHolder.GetCurrentLevel();
            var cam = new GameObject("Main Camera", typeof(Camera)); cam.transform.position = new Vector3(0, 100, 0); cam.transform.rotation = Quaternion.Euler(90, 0, 0);
            var manager = new GameObject("GameManager", typeof(GameStateManager), typeof(GameModeService), typeof(WinConditionHandler), typeof(BattleRunner));
            var mode = new CampaignGameMode(); manager.GetComponent<GameModeService>().CurrentGameMode = mode;
            ServiceLocator.Register(manager.GetComponent<GameStateManager>()); ServiceLocator.Register(manager.GetComponent<GameModeService>());
            var canvas = Ui.Node("PlacementUI", null, Vector2.zero, Vector2.zero, typeof(Canvas), typeof(GraphicRaycaster), typeof(PlacementUI));
            canvas.GetComponent<PlacementUI>().Build(level);
            mode.PlaceLevelUnits(level); mode.PlacementLayoutReady(); manager.GetComponent<GameStateManager>().Set(State.PlacementState);
        }
    }

    internal static class Ui
    {
        public static GameObject Node(string name, Transform parent, Vector2 pos, Vector2 size, params Type[] parts) => Node(name, parent, new Vector2(.5f, .5f), pos, size, parts);
        // A rect anchored and pivoted at the same point of its parent.
        public static GameObject Node(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, params Type[] parts)
        {
            var go = new GameObject(name, typeof(RectTransform)); var rt = (RectTransform)go.transform;
            if (parent) rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor; rt.anchoredPosition = pos; rt.sizeDelta = size;
            foreach (var t in parts) go.AddComponent(t);
            return go;
        }
        // A label whose text is the phrase for the key in the current language.
        public static TMP_Text Label(Transform parent, string key, bool phrase = true)
        {
            var t = Node("Label", parent, Vector2.zero, ((RectTransform)parent).sizeDelta, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            t.alignment = TextAlignmentOptions.Center; t.fontSize = 24; t.text = phrase ? Localizer.GetSinglePhrase(key) : key;
            if (phrase) t.gameObject.AddComponent<LocalizeText>().LocaleID = key;
            return t;
        }
        public static GameObject Button(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string key, UnityAction click, params Type[] parts)
        {
            var go = Node(name, parent, anchor, pos, size, new[] { typeof(Image), typeof(Button) }.Concat(parts).ToArray());
            go.GetComponent<Button>().onClick.AddListener(click); Label(go.transform, key); return go;
        }
    }

    public static class CampaignPlayerDataHolder
    {
        static TABSCampaignAsset campaign; static int index;
        public static void StartedPlayingNewCampaign(TABSCampaignAsset newCampaign, int levelIndex, bool fromSave, bool skipIntro) { campaign = newCampaign; index = levelIndex; }
        public static TABSCampaignLevelAsset GetCurrentLevel() => campaign != null && index < campaign.LevelsInCampaign.Length ? campaign.LevelsInCampaign[index] : null;
        internal static void Clear() => campaign = null;
    }

    public class LocalizeText : MonoBehaviour
    {
        public string LocaleID; public bool Localized = true;
        // Follows the current language; an unlocalized label shows LocaleID as it is.
        void LateUpdate() { var t = GetComponent<TMP_Text>(); var s = Localized ? Localizer.GetSinglePhrase(LocaleID) : LocaleID; if (t && t.text != s) t.text = s; }
    }

    public class SoundPlayer
    {
        public static SoundPlayer Instance = new SoundPlayer();
        // No audio here: a played sound has nothing to reach.
        public void PlaySoundEffect(string key) { }
    }

    // Slides between a hidden (01) and a shown (02) local position.
    public class SimpleStateAnimation : MonoBehaviour
    {
        public Vector3 m_State01LocalPosistion, m_State02LocalPosistion; internal bool shown = true;
        void LateUpdate() => transform.localPosition = shown ? m_State02LocalPosistion : m_State01LocalPosistion;
    }

    public class SimpleButton : MonoBehaviour { }
    public class FactionButton : SimpleButton { }
    public class UnitButton : SimpleButton { public UnitBlueprint unitBlueprint; }

    public class MoneyUI : MonoBehaviour
    {
        public TMP_Text moneyText, unitCountText;
        public void SetMoney(int money) => moneyText.text = money.ToString();
    }

    public class EscapeMenuHandler : MonoBehaviour
    {
        public static EscapeMenuHandler Instance; public static bool InMenu, InSettings;
        void Awake() => Instance = this;
        // The menu closes with its scene.
        void OnDestroy() => InMenu = InSettings = false;
    }

    public class PlacementUI : MonoBehaviour
    {
        public static PlacementUI Instance;
        private GameObject m_LegacyUnitSelect; private MoneyUI redMoney; private TMP_Text startButtonLabel; private SimpleStateAnimation m_WinConditionPresenterAnimator;
        private RectTransform expandedFactionUI; private Button openExpandedFactionUIButton; private EscapeMenuComponent m_escapeMenuComponent;
        Transform factionRow, unitRow; Faction shown;
        void Awake() => Instance = this;
        public bool IsEscapeMenuOpen => m_escapeMenuComponent && m_escapeMenuComponent.IsActive;
        static TABSCampaignLevelAsset Level => CampaignPlayerDataHolder.GetCurrentLevel();

        internal void Build(TABSCampaignLevelAsset level)
        {
            var t = transform; var bottom = new Vector2(.5f, 0);
            m_LegacyUnitSelect = Ui.Node("UnitSelect", t, bottom, new Vector2(0, 20), new Vector2(1700, 250), typeof(SimpleStateAnimation));
            factionRow = Ui.Node("Factions", m_LegacyUnitSelect.transform, new Vector2(.5f, 1), Vector2.zero, new Vector2(1700, 90)).transform;
            unitRow = Ui.Node("Units", m_LegacyUnitSelect.transform, bottom, Vector2.zero, new Vector2(1700, 140)).transform;
            var money = Ui.Node("Money", t, new Vector2(0, 1), new Vector2(20, -20), new Vector2(300, 100), typeof(MoneyUI));
            redMoney = money.GetComponent<MoneyUI>(); redMoney.moneyText = Ui.Label(money.transform, "", false); redMoney.unitCountText = Ui.Label(money.transform, "", false);
            redMoney.unitCountText.rectTransform.anchoredPosition = new Vector2(0, -40); redMoney.SetMoney(level.m_budget);
            startButtonLabel = Ui.Button("StartButton", t, new Vector2(1, 0), new Vector2(-40, 300), new Vector2(260, 90), "START_BATTLE", () => ServiceLocator.GetService<GameStateManager>()?.EnterBattleState()).GetComponentInChildren<TMP_Text>();
            var presenter = Ui.Node("WinCondition", t, new Vector2(1, 1), new Vector2(-20, -20), new Vector2(420, 120), typeof(SimpleStateAnimation)); Ui.Label(presenter.transform, "OBJECTIVE_DEFEAT_ALL");
            m_WinConditionPresenterAnimator = presenter.GetComponent<SimpleStateAnimation>();
            foreach (var anim in new[] { m_WinConditionPresenterAnimator, m_LegacyUnitSelect.GetComponent<SimpleStateAnimation>() })
            { anim.m_State02LocalPosistion = anim.transform.localPosition; anim.m_State01LocalPosistion = anim.transform.localPosition + new Vector3(0, anim == m_WinConditionPresenterAnimator ? 300 : -300, 0); }
            expandedFactionUI = (RectTransform)Ui.Node("ExpandedFactions", t, Vector2.zero, new Vector2(1200, 700), typeof(Image)).transform; expandedFactionUI.gameObject.SetActive(false);
            openExpandedFactionUIButton = Ui.Button("OpenExpandedFactions", t, bottom, new Vector2(0, 280), new Vector2(60, 40), "+", () => expandedFactionUI.gameObject.SetActive(!expandedFactionUI.gameObject.activeSelf)).GetComponent<Button>();
            // The escape menu: a menu and its settings page, one open at a time through their shared state manager.
            var overlay = Ui.Node("EscapeMenu", t, Vector2.zero, new Vector2(1920, 1080), typeof(EscapeMenuHandler)).transform;
            var menu = Ui.Node("Menu", overlay, Vector2.zero, new Vector2(600, 400), typeof(Image), typeof(EscapeMenuComponent)).GetComponent<EscapeMenuComponent>();
            var settings = Ui.Node("Settings", overlay, Vector2.zero, new Vector2(600, 400), typeof(Image), typeof(SettingsHandler)).GetComponent<SettingsHandler>();
            var states = new UIStateManager.InterfaceStateManager(menu, settings); m_escapeMenuComponent = menu;
            Ui.Button("Resume", menu.transform, new Vector2(.5f, .5f), new Vector2(0, 60), new Vector2(300, 70), "RESUME", () => states.Show(null));
            Ui.Button("Settings", menu.transform, new Vector2(.5f, .5f), new Vector2(0, -40), new Vector2(300, 70), "SETTINGS", () => states.Show(settings));
            Ui.Button("Back", settings.transform, new Vector2(.5f, .5f), new Vector2(0, -120), new Vector2(300, 70), "BACK", () => states.Show(menu));
            Ui.Button("MenuButton", t, new Vector2(0, 1), new Vector2(20, -140), new Vector2(140, 50), "MENU", () => states.Show(menu));
            states.Show(null);
        }

        void LateUpdate()
        {
            // The roster, objective and start button show only while placing.
            var state = ServiceLocator.GetService<GameStateManager>(); bool placing = state && state.GameState == State.PlacementState;
            m_LegacyUnitSelect.GetComponent<SimpleStateAnimation>().shown = m_WinConditionPresenterAnimator.shown = placing;
            var start = startButtonLabel.transform.parent.gameObject; if (start.activeSelf != placing) start.SetActive(placing);
        }

        public void RedrawFactions()
        {
            Clear(factionRow); var factions = Level?.AllowedFactions ?? new Faction[0];
            for (int i = 0; i < factions.Length; i++) { var f = factions[i]; Card<FactionButton>(factionRow, i, factions.Length, 100, f.Entity, () => RedrawFactionUnits(f)); }
            RedrawFactionUnits(factions.Contains(shown) ? shown : factions.FirstOrDefault());
        }

        // The cards of the faction's units that the level allows.
        public void RedrawFactionUnits(Faction faction)
        {
            shown = faction; Clear(unitRow);
            var units = faction == null ? new UnitBlueprint[0] : (Level?.AllowedUnits ?? new UnitBlueprint[0]).Where(faction.Units.Contains).ToArray();
            for (int i = 0; i < units.Length; i++) { var bp = units[i]; Card<UnitButton>(unitRow, i, units.Length, 130, bp.Entity, () => SelectUnit(bp)).unitBlueprint = bp; }
        }

        public void SelectUnit(UnitBlueprint blueprint) { var brush = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode?.Brush; if (brush != null) brush.selected = blueprint; }
        public void SetCountText(Team team, int count, int? max) { if (team == Team.Red) redMoney.unitCountText.text = max.HasValue ? count + "/" + max.Value : count.ToString(); }

        static void Clear(Transform row) { foreach (Transform c in row) { c.gameObject.SetActive(false); Destroy(c.gameObject); } }
        static T Card<T>(Transform row, int i, int n, float step, DatabaseEntity entity, UnityAction click) where T : SimpleButton
        {
            var go = Ui.Button(entity.Name, row, new Vector2(.5f, .5f), new Vector2((i - (n - 1) / 2f) * step, 0), new Vector2(step - 10, step - 10), entity.Name, click, typeof(T));
            entity.GetSpriteIconAsync(s => { if (go) go.GetComponent<Image>().sprite = s; });
            return go.GetComponent<T>();
        }
    }
}

namespace DeepModTools
{
    public static class ServiceLocator
    {
        internal static readonly Dictionary<Type, object> services = new();
        internal static void Register(object service) => services[service.GetType()] = service;
        // A service whose object went with its scene is gone.
        public static T GetService<T>() where T : class => services.TryGetValue(typeof(T), out var s) && !(s is UnityEngine.Object o && !o) ? (T)s : null;
    }
}

namespace GamepadUI.StateManager.Core
{
    public abstract class UIComponent : MonoBehaviour
    {
        private UIStateManager.InterfaceStateManager stateManager;
        internal UIStateManager.InterfaceStateManager States { set => stateManager = value; }
        public bool IsActive => stateManager != null && isActiveAndEnabled;
    }

    public static class UIStateManager
    {
        public class InterfaceStateManager
        {
            readonly UIComponent[] components;
            internal InterfaceStateManager(params UIComponent[] parts) { components = parts; foreach (var c in parts) c.States = this; }
            public T GetUIComponent<T>() where T : UIComponent => components.OfType<T>().FirstOrDefault();
            // One component is open at a time (none for null); the escape-menu flags follow.
            internal void Show(UIComponent open)
            {
                foreach (var c in components) c.gameObject.SetActive(c == open);
                EscapeMenuHandler.InMenu = open is EscapeMenuComponent; EscapeMenuHandler.InSettings = open is SettingsHandler;
            }
        }
    }
}

namespace GamepadUI
{
    public class EscapeMenuComponent : UIComponent { }
    public class SettingsHandler : UIComponent { }
}

public class MainMenuButtons : MonoBehaviour
{
    public static MainMenuButtons Instance;
    void Awake() => Instance = this;
    // While the plug-in's panel covers the menu its buttons take no input.
    public void DisableNavigation() => Navigate(false);
    public void EnableNavigation() => Navigate(true);
    void Navigate(bool on) { foreach (var b in GetComponentsInChildren<UnityEngine.UI.Button>(true)) b.interactable = on; }
}
