/*
 * Connects a custom auto-battler run to the native campaign placement and battle flow.
 * LoadEncounter builds a private copy of a native level, installs it as a one-level campaign and
 * loads the scene. WaitForPlacement then polls until the placement state is live, hooks state
 * changes and refreshes the roster, gold and population UI. Spawn, transformation and removal
 * callbacks keep a list of UnitState records that feeds remaining-card, trait and population
 * counts; mutations bump a version so those counts rebuild lazily at most once per frame. At
 * battle start, placed player units are snapshotted, and PrepareReplay turns that snapshot into
 * the lookup that restores cards, stars and gear on the next placement.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Landfall.TABS.GameState;
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using DeepModTools;
using GamepadUI;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using System.Reflection;
using TMPro;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    public sealed class GameBridge
    {
        private readonly GameController c;
        /// <summary>
        /// Private clone made by LoadEncounter. OwnsLevel and CurrentCampaign compare by reference,
        /// so only this clone, never the native asset it was copied from, counts as the bridge's
        /// level.
        /// </summary>
        private TABSCampaignLevelAsset level;
        private TABSCampaignAsset campaign;
        private GameStateManager gsm;
        private RectTransform rosterRect;
        /// <summary>
        /// Roster local position captured before any lift; Leave writes it back.
        /// </summary>
        private Vector3 rosterPosition;
        /// <summary>
        /// Animation endpoints as found on the roster, kept so LiftRoster can offset from them and
        /// Leave can restore them.
        /// </summary>
        private Vector3 animStart;
        private Vector3 animEnd;
        /// <summary>
        /// Offset currently applied to the roster. LiftRoster moves it only by the difference to a
        /// new offset, so repeated calls do not accumulate.
        /// </summary>
        private Vector3 rosterLift;
        private SimpleStateAnimation rosterAnimation;
        private float elapsed;

        /// <summary>
        /// Signature of the owned unit:star pairs used for the last faction rebuild. Null forces
        /// the next RefreshRoster to rebuild.
        /// </summary>
        private string factionRosterKey;
        private string selectedUnitId;
        private int selectedStars;
        /// <summary>
        /// Together with the three ints on the next field line, the keys that decide when
        /// remainingCounts must be rebuilt.
        /// </summary>
        private RunData remainingRun;
        private bool loading;
        /// <summary>
        /// Incremented by Leave. A WaitForPlacement coroutine stops as soon as this differs from
        /// the value it captured at its start.
        /// </summary>
        private int generation;
        /// <summary>
        /// Runtime reference key of the unit now being placed. When it names a replay entry,
        /// CanPlace admits it during pending placement and the star counts come from that entry.
        /// </summary>
        [ThreadStatic] public static string PlacementReference;
        /// <summary>
        /// True only inside SpawnExtra. It makes SpawnStar return ExtraStars and makes Spawned mark
        /// the new unit as summoned.
        /// </summary>
        public static bool SpawningExtra;
        /// <summary>
        /// One record per tracked unit on either team. Entries are added in Spawned and
        /// RegisterTransformation and dropped by Removed, the reclaim methods, PrepareReplay and
        /// Leave.
        /// </summary>
        private readonly List<UnitState> states = new List<UnitState>();
        /// <summary>
        /// True from LoadEncounter or PrepareReplay until PlacementCompleted. While set, Ready is
        /// false and CanPlace only admits units restored from replay.
        /// </summary>
        private bool placementPending = true;
        /// <summary>
        /// These two generation markers keep more than one WaitForPlacement from running, or
        /// finishing twice, for the same generation. -1 means none.
        /// </summary>
        private int waitingGeneration = -1;
        private int completedGeneration = -1;
        /// <summary>
        /// Cards left per (unit id, stars) pair: stack counts summed, minus one for each placed,
        /// non-summoned player unit.
        /// </summary>
        private readonly Dictionary<KeyValuePair<string, int>, int> remainingCounts = new Dictionary<KeyValuePair<string, int>, int>();
        private int remainingFrame = -1, remainingVersion = -1, remainingRosterCount = -1;
        /// <summary>
        /// Native UI objects hidden by HideExpandedFactions, mapped to their activeSelf before
        /// hiding, so Leave can restore each one once.
        /// </summary>
        private readonly Dictionary<GameObject, bool> suppressedNativeUi = new Dictionary<GameObject, bool>();
        private static PlacementUI menuOwner;
        private static UIStateManager.InterfaceStateManager nativeStateManager;
        private static EscapeMenuComponent nativeEscape;
        private static SettingsHandler nativeSettings;
        /// <summary>
        /// Unscaled time before which a failed menu lookup is not retried.
        /// </summary>
        private static float nextMenuProbe;
        /// <summary>
        /// Reflected handle to the native roster root. RefreshGeometry reads it each frame to
        /// notice when that root object is replaced.
        /// </summary>
        private static readonly FieldInfo legacyRootField = AccessTools.Field(
            typeof(PlacementUI), "m_LegacyUnitSelect");
        private static PlacementUI geometryOwner;
        private static GameObject geometryRoot;
        /// <summary>
        /// Screen size and PlacementUI instance seen at the last measurement; a change to either
        /// forces a remeasure.
        /// </summary>
        private static int geometryWidth, geometryHeight, geometryProbeFrame = -1;
        private static float nextGeometry;
        private static float? cachedRosterTop;
        private static float? cachedUnitRowTop;
        private static float? cachedObjectiveBottom;
        private static Vector2? cachedStartRight;
        /// <summary>
        /// Indices into the cost-sorted enemy layout already matched to a spawned enemy, so two
        /// enemies of the same blueprint never claim the same slot.
        /// </summary>
        private readonly HashSet<int> enemySpawned = new HashSet<int>();
        /// <summary>
        /// Keyed by runtime reference GUID. Used while the next placement restores units, then
        /// consumed by Spawned or discarded by PlacementCompleted.
        /// </summary>
        private readonly Dictionary<string, ReplayUnit> replay = new Dictionary<string, ReplayUnit>();
        /// <summary>
        /// Snapshot of placed player units taken by BeginEffects, copied into replay by
        /// PrepareReplay.
        /// </summary>
        private readonly Dictionary<string, ReplayUnit> battlePlacement = new Dictionary<string, ReplayUnit>();
        private int countsFrame = -1;
        /// <summary>
        /// countsVersion is bumped on every change; the cached version and hearts hash record what
        /// the trait counts were last built from.
        /// </summary>
        private int countsVersion, countsCachedVersion, countsHeartsHash;
        private Dictionary<string, int> playerTraits = new Dictionary<string, int>();
        private Dictionary<string, int> enemyTraits = new Dictionary<string, int>();
        private HashSet<string> playerUnitIds = new HashSet<string>();
        /// <summary>
        /// Count last drawn on each roster card tag, so NativeStarRoster.Update runs only when it
        /// changes.
        /// </summary>
        private readonly Dictionary<StarRosterTag, int> rosterVisualCounts =
            new Dictionary<StarRosterTag, int>();
        /// <summary>
        /// Starts at int.MinValue so the first RefreshPopulation always formats text.
        /// </summary>
        private int populationCount = int.MinValue;
        private int cachedPlayerPopulation;
        private RunData countsRun;
        private PlacementUI populationOwner;
        private MoneyUI populationMoney;
        private int? populationLimit;
        private string populationText;
        /// <summary>
        /// Set by InvalidateCounts or a hearts change; Tick clears it after refreshing the HUD.
        /// </summary>
        private bool populationDirty = true;
        private static readonly FieldInfo redMoneyField = AccessTools.Field(typeof(PlacementUI), "redMoney");
        private PlacementUI goldOwner;
        private MoneyUI goldMoney;
        /// <summary>
        /// Null forces the next RefreshGold to push the value even if it looks unchanged.
        /// </summary>
        private int? goldValue;
        private bool goldInfinite;

        public GameBridge(GameController controller) { c = controller; }

        /// <summary>
        /// Records the tier the player picked. AvailableStar passes these stars to
        /// StarTierSelection only when the queried unit id matches.
        /// </summary>
        public void SelectTier(string id, int stars)
        {
            selectedUnitId = id;
            selectedStars = stars;
        }

        public bool IsSelectedTier(string id, int stars)
        {
            return selectedUnitId == id && selectedStars == stars;
        }

        /// <summary>
        /// Result is the number of unused cards of that id and star tier. The whole table is
        /// rebuilt when the frame, counts version, roster length or run object differs from the
        /// last build, so many calls in one UI pass share one scan.
        /// </summary>
        public int Remaining(string id, int stars)
        {
            if (c.Run == null) return 0;
            if (remainingFrame != Time.frameCount || remainingVersion != countsVersion ||
                remainingRosterCount != c.Run.Roster.Count || !ReferenceEquals(remainingRun, c.Run))
            {
                remainingCounts.Clear();
                remainingFrame = Time.frameCount;
                remainingVersion = countsVersion;
                remainingRosterCount = c.Run.Roster.Count;
                remainingRun = c.Run;
                // Example: stacks (knight,2)×2 and (knight,2)×1 give 3; two placed 2-star knights
                // then bring it to 1.
                foreach (CardStack stack in c.Run.Roster)
                {
                    var key = new KeyValuePair<string, int>(stack.UnitId, stack.Stars);
                    remainingCounts.TryGetValue(key, out int total);
                    remainingCounts[key] = total + stack.Count;
                }
                // Summoned units and enemies never consume a card. A record whose Unit is
                // destroyed compares equal to null in Unity and is skipped too.
                foreach (UnitState state in states)
                {
                    if (state == null || state.Unit == null || !state.Player || state.Summoned || state.Definition == null) continue;
                    var key = new KeyValuePair<string, int>(state.Definition.Id, state.Stars);
                    remainingCounts.TryGetValue(key, out int total);
                    remainingCounts[key] = total - 1;
                }
            }

            // A missing key reads as 0. More placed units than cards would give a negative total,
            // which is clamped to 0.
            remainingCounts.TryGetValue(new KeyValuePair<string, int>(id, stars), out int result);
            return Math.Max(0, result);
        }




        // ------------------------------------------------------------- identity
        public BaseGameMode Mode { get { var service = ServiceLocator.GetService<GameModeService>(); return service != null ? service.CurrentGameMode : null; } }
        /// <summary>
        /// Placement is usable only after loading ends, PlacementCompleted has run and the hooked
        /// state manager reports the placement state.
        /// </summary>
        public bool Ready { get { return !loading && !placementPending && gsm != null && gsm.GameState == GameState.PlacementState; } }
        public bool Loading { get { return loading; } }
        public float BattleTime { get { return elapsed; } }
        /// <summary>
        /// Card keys that carry gear, from live units and from replay entries awaiting restore. A
        /// new set is built on every read.
        /// </summary>
        public HashSet<string> ProtectedCards { get {
            return new HashSet<string>(states.Where(s => s != null && s.Equipped.Count > 0 && !string.IsNullOrEmpty(s.InstanceKey)).Select(s => s.InstanceKey)
                .Concat(replay.Values.Where(x => x.GearTokens.Count > 0).Select(x => x.CardToken)));
        }}


        // ----------------------------------------------------------- population
        public int PlayerCount { get { EnsureTraitCounts(); return cachedPlayerPopulation; } }
        /// <summary>
        /// Without a run the limit is 3; free mode with unlimited placement removes the limit.
        /// Otherwise it is the level's base limit plus 4 with cursed_crown plus the secret and
        /// colossus bonuses for the current player trait counts.
        /// </summary>
        public int UnitLimit { get {
            if (c.Run == null) return 3;
            if (c.Run.FreeMode && c.Run.FreeUnlimitedPlacement) return int.MaxValue;
            var traits = TraitCounts(true);
            traits.TryGetValue("secret", out int secret);
            traits.TryGetValue("colossus", out int colossus);
            return Rules.UnitLimit(c.Run.Level) + (c.Has("cursed_crown") ? 4 : 0) +
                TraitRules.SecretCapacityBonus(secret) + ClassRules.ColossusCapacityBonus(colossus);
        }}

        // ------------------------------------------------------------ integration
        public bool OwnsLevel(TABSCampaignLevelAsset asset)
        { return c.InEncounter && asset == level; }

        /// <summary>
        /// True only while the native campaign holder points at this bridge's cloned level.
        /// </summary>
        public bool CurrentCampaign {
            get { return level != null && CampaignPlayerDataHolder.GetCurrentLevel() == level; }
        }

        /// <summary>
        /// Clears encounter state through Leave before the flags change, and loads the main menu
        /// only if that scene is not already loaded.
        /// </summary>
        public void CancelLoad()
        {
            Leave();
            c.InEncounter = false;
            c.InBattle = false;
            c.MenuOpen = true;
            if (!SceneManager.GetSceneByName("MainMenu").isLoaded) TABSSceneManager.LoadMainMenu();
        }

        /// <summary>
        /// Reflected menu objects are looked up again when PlacementUI is replaced, or at most once
        /// per second while the state manager is still missing. Each part of the menu state is then
        /// passed to NativeMenuState.ShouldHide.
        /// </summary>
        public static bool NativeMenuOpen { get {
            var ui = PlacementUI.Instance; if (ui == null) return false;
            if (menuOwner != ui || (nativeStateManager == null && Time.unscaledTime >= nextMenuProbe))
            {
                menuOwner = ui; nextMenuProbe = Time.unscaledTime + 1f;
                nativeEscape = AccessTools.Field(typeof(PlacementUI), "m_escapeMenuComponent")?.GetValue(ui) as EscapeMenuComponent;
                nativeStateManager = nativeEscape == null ? null : AccessTools.Field(typeof(UIComponent), "stateManager")?.GetValue(nativeEscape) as UIStateManager.InterfaceStateManager;
                nativeSettings = nativeStateManager == null ? null : nativeStateManager.GetUIComponent<SettingsHandler>();
            }
            var globalOverlay = EscapeMenuHandler.Instance;
            var overlayActive = globalOverlay != null && globalOverlay.isActiveAndEnabled;
            return NativeMenuState.ShouldHide(true, ui.IsEscapeMenuOpen, overlayActive,
                overlayActive && EscapeMenuHandler.InMenu, overlayActive && EscapeMenuHandler.InSettings,
                nativeEscape != null && nativeEscape.IsActive, nativeSettings != null && nativeSettings.IsActive);
        } }

        // Every caller asks for multiple anchors in the same UI pass. Reuse one
        // correctness probe until the real reference size/native owner changes.
        private static void RefreshGeometry()
        {
            // Only the PlacementUI instance and screen size count as a change here; the roster
            // root is read at most once per frame and compared next.
            var ui = PlacementUI.Instance;
            bool changed = geometryOwner != ui || geometryWidth != Screen.width ||
                geometryHeight != Screen.height;
            if (geometryProbeFrame != Time.frameCount || changed)
            {
                geometryProbeFrame = Time.frameCount;
                var live = ui == null ? null : legacyRootField?.GetValue(ui) as GameObject;
                changed |= geometryRoot != live;
                geometryRoot = live;
            }
            // Without a change, measurements are reused for 0.2 s of unscaled time. Example: three
            // anchor getters in one frame trigger one measurement.
            if (!changed && Time.unscaledTime < nextGeometry) return;
            geometryOwner = ui; geometryWidth = Screen.width; geometryHeight = Screen.height;
            nextGeometry = Time.unscaledTime + 0.20f;
            cachedRosterTop = MeasureRosterTopScreenY(out cachedUnitRowTop);
            cachedStartRight = MeasureStartButtonRightScreen();
            cachedObjectiveBottom = MeasureObjectiveBottomScreenY();
        }
        /// <summary>
        /// Zeroing the deadline makes the next RefreshGeometry remeasure even when nothing else
        /// changed.
        /// </summary>
        private static void InvalidateNativeGeometry() { nextGeometry = 0f; }

        /// <summary>
        /// Drops every static reference to native UI, so the next getter call probes again.
        /// </summary>
        public static void ResetNativeUiCache()
        {
            nextGeometry = 0f; geometryProbeFrame = -1; geometryOwner = null; geometryRoot = null;
            menuOwner = null; nativeStateManager = null; nativeEscape = null;
            nativeSettings = null; nextMenuProbe = 0f;
        }

        // A tier anchor is only meaningful for the card list that actually
        // supplied both its centre and its header. Bare card crests must never
        // masquerade as the whole recruitment panel.
        public static float? RosterTopScreenY { get { RefreshGeometry(); return cachedRosterTop; } }

        /// <summary>
        /// Top of the unit card row alone, measured in the same pass as RosterTopScreenY; null when
        /// no unit card is visible.
        /// </summary>
        public static float? UnitRowTopScreenY { get { RefreshGeometry(); return cachedUnitRowTop; } }

        /// <summary>
        /// Scans visible faction and unit buttons under the native roster and returns the highest
        /// screen-space top edge, clamped to Screen.height. Null when the root is missing or
        /// inactive, or no button qualifies.
        /// </summary>
        private static float? MeasureRosterTopScreenY(out float? unitRowTop)
        {
            unitRowTop = null;
            var ui = PlacementUI.Instance; if (ui == null) return null;
            var root = AccessTools.Field(typeof(PlacementUI), "m_LegacyUnitSelect")
                ?.GetValue(ui) as GameObject; if (root == null || !root.activeInHierarchy) return null;

            float topY = float.NegativeInfinity;
            float unitTopY = float.NegativeInfinity;
            var worldCorners = new Vector3[4];
            foreach (var selector in root.GetComponentsInChildren<SimpleButton>(false))
            {
                if (!(selector is FactionButton) && !(selector is UnitButton)) continue;
                if (!selector.isActiveAndEnabled) continue;
                // A button under any enabled CanvasGroup with alpha at or below .01 is invisible
                // and is not measured.
                if (selector.GetComponentsInParent<CanvasGroup>().Any(group => group.enabled && group.alpha <= .01f)) continue;
                var rect = selector.transform as RectTransform;
                if (rect == null || rect.rect.width <= 0f || rect.rect.height <= 0f) continue;
                var canvas = rect.GetComponentInParent<Canvas>();
                // Screen-space overlay canvases convert world corners with a null camera; other
                // modes use the canvas camera or Camera.main.
                var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera ?? Camera.main
                    : null;
                rect.GetWorldCorners(worldCorners);
                float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
                float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
                for (int i = 0; i < worldCorners.Length; i++)
                {
                    Vector2 p = RectTransformUtility.WorldToScreenPoint(
                        camera, worldCorners[i]);
                    minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                    minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                }
                // Rectangles lying wholly outside the screen are ignored.
                if (maxX < 0f || minX > Screen.width || maxY < 0f || minY > Screen.height)
                    continue;
                topY = Mathf.Max(topY, Mathf.Min(Screen.height, maxY));
                if (selector is UnitButton)
                    unitTopY = Mathf.Max(unitTopY, Mathf.Min(Screen.height, maxY));
            }
            // Infinity here means no UnitButton passed the filters.
            unitRowTop = float.IsInfinity(unitTopY) ? (float?)null : unitTopY;

            if (!float.IsInfinity(topY)) return topY;
            return null;
        }

        public static Vector2? StartButtonRightScreen { get { RefreshGeometry(); return cachedStartRight; } }

        /// <summary>
        /// Returns the midpoint of the start button's right edge in screen pixels. The button is
        /// found from the start label's parent chain; without a Button, the label's parent rect is
        /// used.
        /// </summary>
        private static Vector2? MeasureStartButtonRightScreen()
        {
            var ui = PlacementUI.Instance; if (ui == null) return null;
            var text = AccessTools.Field(typeof(PlacementUI), "startButtonLabel")
                ?.GetValue(ui) as TMP_Text;
            if (text == null || !text.gameObject.activeInHierarchy) return null;
            var button = text.GetComponentInParent<Button>();
            var rect = button != null ? button.transform as RectTransform
                : text.transform.parent as RectTransform;
            if (rect == null || !rect.gameObject.activeInHierarchy) return null;
            var canvas = rect.GetComponentInParent<Canvas>();
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera ?? Camera.main : null;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 3 and
            // index 2 are the two right-hand corners.
            var bottomRight = RectTransformUtility.WorldToScreenPoint(camera, corners[3]);
            var topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            return (bottomRight + topRight) * 0.5f;
        }

        // Native objective/narrative text lies below the familiar top-right
        // metadata block. Measure only visible TMP text, never layout
        // containers.
        public static float? ObjectiveBottomScreenY {
            get { RefreshGeometry(); return cachedObjectiveBottom; }
        }

        /// <summary>
        /// Returns the lowest screen Y of visible text inside the win-condition presenter, or null
        /// when no label qualifies.
        /// </summary>
        private static float? MeasureObjectiveBottomScreenY()
        {
            var ui = PlacementUI.Instance;
            if (ui == null) return null;
            var presenter = AccessTools.Field(typeof(PlacementUI), "m_WinConditionPresenterAnimator")
                ?.GetValue(ui) as Component;
            if (presenter == null || !presenter.gameObject.activeInHierarchy) return null;
            float bottom = float.PositiveInfinity;
            foreach (var label in presenter.GetComponentsInChildren<TMP_Text>(false))
            {
                // Empty text, transparent colour, zero visible characters or a near-invisible
                // CanvasGroup each exclude a label.
                if (!label.isActiveAndEnabled || string.IsNullOrWhiteSpace(label.text) ||
                    label.color.a <= .01f || label.maxVisibleCharacters == 0 ||
                    label.GetComponentsInParent<CanvasGroup>().Any(group => group.enabled && group.alpha <= .01f)) continue;
                // TextMeshProUGUI exposes its CanvasRenderer alpha separately
                // from the label colour. Honour it here.
                var tmpUi = label as TextMeshProUGUI;
                if (tmpUi != null && tmpUi.canvasRenderer.GetAlpha() <= .01f) continue;
                // Rebuilds the mesh first so textBounds matches the current text rather than the
                // previous layout.
                if (label.havePropertiesChanged) label.ForceMeshUpdate();
                var bounds = label.textBounds;
                if (bounds.size.x <= 0f || bounds.size.y <= 0f) continue;

                var canvas = label.GetComponentInParent<Canvas>();
                var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera ?? Camera.main : null;
                float minY = float.PositiveInfinity;
                float maxY = float.NegativeInfinity;
                float minX = float.PositiveInfinity;
                float maxX = float.NegativeInfinity;
                for (int corner = 0; corner < 4; corner++)
                {
                    // Bit 0 of corner picks min or max X and bit 1 picks min or max Y, so corners
                    // 0 to 3 are (minX,minY), (maxX,minY), (minX,maxY), (maxX,maxY).
                    var point = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        bounds.center.z);
                    var screen = RectTransformUtility.WorldToScreenPoint(
                        camera, label.transform.TransformPoint(point));
                    minY = Mathf.Min(minY, screen.y); maxY = Mathf.Max(maxY, screen.y);
                    minX = Mathf.Min(minX, screen.x); maxX = Mathf.Max(maxX, screen.x);
                }
                if (maxY < 0f || minY > Screen.height || maxX < 0f || minX > Screen.width) continue;
                // Labels less than half a pixel tall on screen are ignored.
                if (maxY - minY < .5f) continue;
                // Negative bottoms are clamped to 0 so text partly below the screen reports the
                // screen edge.
                bottom = Mathf.Min(bottom, Mathf.Max(0f, minY));
            }
            return float.IsInfinity(bottom) ? (float?)null : bottom;
        }

        // ---------------------------------------------------------------- menu
        public void InjectMenu()
        {
            // Clones the native campaign button as the mode entry. A second call finds the clone
            // by name and only refreshes its caption.
            var source = GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton");
            if (source == null) { MainPlugin.Log.LogDebug("Native campaign menu not ready."); return; }
            var existing = source.transform.parent.Find("TabsTacticsNextButton");
            if (existing != null) { RefreshMenuCaption(existing.gameObject); return; }
            var button = UnityEngine.Object.Instantiate(source, source.transform.parent);
            button.name = "TabsTacticsNextButton";
            button.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
            // A fresh click event drops every listener copied from the campaign button, leaving
            // only OpenMode.
            var b = button.GetComponent<Button>(); b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(c.OpenMode);
            RefreshMenuCaption(button);
            var buttons = MainMenuButtons.Instance;

            // Menu navigation is rebuilt by reflection so controller navigation includes the
            // clone; skipped when the method is not found.
            if (buttons != null)
                AccessTools.Method(buttons.GetType(), "RebuildNavigation")?.Invoke(buttons, null);
        }

        private static void RefreshMenuCaption(GameObject entry)
        {
            // The caption replaces the localisation key and the label text, with auto-sizing down
            // to 16 so it fits the cloned button.
            string caption = UiText.Text("自走棋模式");
            var localized = entry.GetComponentInChildren<LocalizeText>(true);
            if (localized != null) { localized.Localized = false; localized.LocaleID = caption; }
            var label = entry.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = caption; label.enableAutoSizing = true; label.fontSizeMin = 16f; }
        }

        public IEnumerator RetryMenu()
        {
            // Up to 30 attempts every 0.5 s of real time (15 s). It stops on success, when an
            // encounter starts, or when the main menu scene is unloaded; only the last attempt's
            // exception is logged.
            for (int i = 0; i < 30; i++)
            {
                yield return new WaitForSecondsRealtime(.5f);
                if (c.InEncounter || !SceneManager.GetSceneByName("MainMenu").isLoaded) yield break;
                try { GameDatabase.Load(); InjectMenu(); if (GameObject.Find("TabsTacticsNextButton") != null) yield break; }
                catch (Exception ex) { if (i == 29) MainPlugin.Log.LogError(ex); }
            }
        }

        // -------------------------------------------------------------- loading
        public void LoadEncounter()
        {
            // A load already in progress is ignored. Otherwise Leave clears the previous encounter
            // before placement is marked pending again.
            if (loading) return; Leave(); loading = true; placementPending = true;
            states.Clear(); InvalidateCounts();
            enemySpawned.Clear(); GameDatabase.Load();
            var run = c.Run; bool neutral = Rules.IsNeutral(run.Stage, run.Round);
            if (run.UsedEncounterIds == null) run.UsedEncounterIds = new List<string>();
            // A stored EncounterId is reused, so reloading the same round keeps the same native
            // level; a new one is chosen only when it is missing or unresolved.
            var nativeLevel = !string.IsNullOrEmpty(run.EncounterId)
                ? GameDatabase.Levels.FirstOrDefault(l => GameDatabase.Id(l.Entity.GUID) == run.EncounterId) : null;
            if (nativeLevel == null)
            {
                int budget = Rules.CampaignBudgetTarget(run.Stage, run.Round);
                int chosen = Rules.CampaignEncounterIndex(GameDatabase.Levels.Select(l => GameDatabase.Id(l.Entity.GUID)).ToArray(),
                    GameDatabase.Levels.Select(l => GameDatabase.Budget(l)).ToArray(), run.UsedEncounterIds, budget);
                // A negative index means no level is left within the rules for this budget and the
                // ids already used; the run stops with an exception rather than repeating a level.
                if (chosen < 0)
                    throw new InvalidOperationException("所有可用的原版战役关卡均已挑战，本局不会重复关卡。添加新的原版关卡后可继续。");
                if (GameDatabase.Levels.Count == 0) throw new InvalidOperationException("没有可用的原版战役关卡。");
                nativeLevel = GameDatabase.Levels[chosen];
                run.EncounterId = GameDatabase.Id(nativeLevel.Entity.GUID);
            }
            // The copy is edited, leaving the native asset alone: red layout cleared and budget
            // made effectively unlimited so the native budget never limits placement.
            level = UnityEngine.Object.Instantiate(nativeLevel);
            level.RedUnits = new TABSCampaignLevelAsset.TABSLayoutUnit[0];
            level.m_budget = 10000000;
            // Neutral rounds replace the map with the medieval battlefield and the enemies with
            // NeutralArmy.
            if (neutral)
            {
                var battlefield = DM.ContentDatabase.Instance().GetAllMapAssetsOrdered()
                    .FirstOrDefault(m => m != null && m.MapName == "05_Lvl1_Medieval_VC");
                if (battlefield == null) throw new InvalidOperationException("没有找到原版中世纪1地图。");
                level.MapAsset = battlefield; level.CustomMap = default(DatabaseID);
                level.BlueUnits = NeutralArmy(nativeLevel);
            }
            // Native levels often contain bosses, summons or free multi-unit
            // armies. Campaign mode retains that authored world, but every
            // AI-controlled blueprint is filtered and budget-trimmed.
            if (run.Stage >= 2 && !neutral)
            {
                // Layouts with no blueprint are dropped first, and the indices returned by
                // Rules.CampaignArmyIndices select from that filtered array, not from the original
                // one.
                var blue = level.BlueUnits.Where(x => x != null && x.m_unitBlueprint != null).ToArray();
                level.BlueUnits = Rules.CampaignArmyIndices(blue.Select(x => (int)x.m_unitBlueprint.GetUnitCost(true)).ToArray(),
                        Rules.CampaignBudgetTarget(run.Stage, run.Round), run.Stage, run.Round)
                        .Select(i => blue[i]).ToArray();
            }
            RefreshAllowed();
            // A campaign asset is built around the single cloned level and registered as the
            // campaign being played before the scene loads.
            campaign = ScriptableObject.CreateInstance<TABSCampaignAsset>();
            campaign.SetData("Tabs Tactics " + run.Stage + "-" + run.Round, new[] { level });
            CampaignPlayerDataHolder.StartedPlayingNewCampaign(campaign, 0, false, false);
            c.InEncounter = true;
            var state = ServiceLocator.GetService<GameStateManager>();
            // The game state is set to none before the scene loads, and InEncounter is already
            // set, so StateChanged ignores nothing from this load.
            if (state != null) state.EnterNoneState();
            MainPlugin.Log.LogInfo("Load " + run.Stage + '-' + run.Round + " native=" + nativeLevel.Entity.Name
                + " originalBudget=" + GameDatabase.Budget(nativeLevel) + " targetBudget=" + Rules.CampaignBudgetTarget(run.Stage, run.Round)
                + " neutral=" + neutral + " enemies=" + level.BlueUnits.Length);
            TABSSceneManager.LoadCampaign();
        }

        private TABSCampaignLevelAsset.TABSLayoutUnit[] NeutralArmy(TABSCampaignLevelAsset template)
        {
            // Seeded from the run seed and serial, so the same run state reproduces the same
            // picks.
            var run = c.Run; var r = new System.Random(run.Seed + run.Serial * 7919);
            var picks = new List<NativeUnit>();
            if (run.Stage == 1)
            {
                // Tribal, secret and spooky maps must display their own monster.
                // A generic class can inherit a misleading name from another map.
                var boss = run.Round == 1 ? GameDatabase.Match("UNIT_TRIBAL_CLUB", "CLUBBER")
                    : run.Round == 2 ? GameDatabase.Match("UNIT_RENAISSANCE_PAINTER")
                    : GameDatabase.Match("SKELETON_WARRIOR", "SKELETONWARRIOR", "SKELETON");
                if (boss == null) throw new InvalidOperationException("新手关原版单位未找到：第" + run.Round + "关；候选=" +
                    string.Join(",", GameDatabase.Units.Where(x => x.HasFaction(run.Round == 1 ? "tribal" : run.Round == 2 ? "secret" : "spooky")).Select(x => x.Blueprint.Entity.Name)));
                MainPlugin.Log.LogInfo("Novice encounter " + run.Round + " resolved " + boss.Blueprint.Entity.Name + " (" + boss.Id + ")");
                // Stage 1 fields as many copies of the round's boss as the round number: one in
                // round 1, three in round 3.
                for (int i = 0; i < run.Round; i++) picks.Add(boss);
            }
            else
            {
                // Native cost bands per stage: 2 → [0,500), 3 → [500,1001), 4 → [1001,2000), 5 and
                // later → 2000 and up.
                int min = run.Stage == 2 ? 0 : run.Stage == 3 ? 500 : run.Stage == 4 ? 1001 : 2000;
                int max = run.Stage == 2 ? 500 : run.Stage == 3 ? 1001 : run.Stage == 4 ? 2000 : int.MaxValue;
                var monsterTags = new[] { "RAPTOR", "RIDER", "RAPTOR", "MAMMOTH", "SKELETON", "SPOOKY", "HALLOWEEN", "DRAGON", "WITCH", "ELEPHANT", "BANSHEE", "NECROMANCER", "REAPER", "GIANT", "CAVALRY", "HORSE" };
                var allMythics = GameDatabase.Units.Where(u => u.NativeCost >= min && u.NativeCost < max && monsterTags.Any(tag => u.Blueprint.Entity.Name.ToUpperInvariant().Contains(tag))).ToList();
                if (allMythics.Count == 0) throw new InvalidOperationException("野怪池为空：" + run.Stage);
                // Example: stage 2 gives max(500,1400)=1400, stage 3 gives 2100, stage 5 gives
                // 5000.
                int budget = run.Stage >= 5 ? run.Stage * 1000 : Math.Max(500, run.Stage * 700);
                var eligible = allMythics.Where(u => u.NativeCost <= budget).ToList();
                // When nothing in the band fits the budget, the single cheapest unit of the band
                // is used, which can drive the budget negative and end the loop at once.
                if (eligible.Count == 0) eligible = allMythics.OrderBy(u => u.NativeCost).Take(1).ToList();
                var first = eligible[r.Next(eligible.Count)]; picks.Add(first); budget -= first.NativeCost;
                // From stage 5 on, the remaining budget is filled from the
                // cheaper tagged units instead of the stage's own cost band.
                var ordinary = GameDatabase.Units.Where(u => u.NativeCost < 2000 && monsterTags.Any(tag => u.Blueprint.Entity.Name.ToUpperInvariant().Contains(tag))).ToList();
                // Random affordable picks until the budget is spent, no candidate fits or 30 units
                // are chosen.
                while (budget > 0 && picks.Count < 30)
                {
                    var pool = run.Stage >= 5 ? ordinary : allMythics;
                    var affordable = pool.Where(u => u.NativeCost <= budget).ToList();
                    if (affordable.Count == 0) break;
                    var p = affordable[r.Next(affordable.Count)]; picks.Add(p); budget -= p.NativeCost;
                }
            }
            var medieval = GameDatabase.Medieval();
            var visible = medieval != null ? medieval.BlueUnits : template.BlueUnits;
            // The first medieval layout position anchors the formation, falling back to (10,0,0)
            // when no layout is available.
            var center = visible != null && visible.Length > 0 ? visible[0].m_position : new Vector3(10f, 0f, 0f);
            // Units form columns of five, 3 apart. Example: i=7 sits at column 1 (x+3) and row 2
            // (z+0).
            return picks.Select((u, i) => new TABSCampaignLevelAsset.TABSLayoutUnit {
                m_unitBlueprint = u.Blueprint, m_position = center + new Vector3((i / 5) * 3, 0f, ((i % 5) - 2) * 3),
                Rotation = 270f, CampaignUnit = true }).ToArray();
        }

        public IEnumerator WaitForPlacement()
        {
            int current = generation;
            // A second start for the same generation, while waiting or after success, exits at
            // once.
            if (waitingGeneration == current || completedGeneration == current) yield break;
            waitingGeneration = current;
            // Polls 120 times at 0.1 s real time, about 12 s, before reporting a timeout.
            for (int i = 0; i < 120; i++)
            {
                yield return new WaitForSecondsRealtime(.1f);
                if (current != generation || !c.InEncounter) yield break;
                var mode = Mode; var state = ServiceLocator.GetService<GameStateManager>();
                if (!(mode is CampaignGameMode) || !CurrentCampaign || placementPending || state == null ||
                    PlacementUI.Instance == null || state.GameState != GameState.PlacementState) continue;
                // The state handler moves to the new manager, removed from the old one first so it
                // never fires twice.
                if (!ReferenceEquals(gsm, state))
                { if (gsm != null) gsm.GameStateChanged -= StateChanged; gsm = state;
                  gsm.GameStateChanged += StateChanged; }
                loading = false; completedGeneration = current; waitingGeneration = -1;
                // The level joins the used list only once placement is actually ready, so a load
                // that fails does not use up a level.
                if (!string.IsNullOrEmpty(c.Run.EncounterId) && !c.Run.UsedEncounterIds.Contains(c.Run.EncounterId))
                {
                    c.Run.UsedEncounterIds.Add(c.Run.EncounterId); c.Save();
                }
                // The lift happens before the roster refresh, so refreshed geometry is measured at
                // the lifted position.
                LiftRoster(); RefreshRoster(); RefreshGold(); c.PlacementReady(); yield break;
            }
            // On timeout loading ends without setting completedGeneration, so a new wait for this
            // generation may still run.
            loading = false; waitingGeneration = -1;
            MainPlugin.Log.LogError("Placement UI was not ready after 12 seconds.");
            c.Notice("关卡准备超时，请返回主菜单后继续。");
        }

        private void StateChanged(GameState state)
        {
            // Only the switch to the running state during this bridge's encounter starts a battle.
            if (!c.InEncounter) return;
            if (state == GameState.RunningState) c.BattleStarted();
        }

        public void PlacementCompleted()
        {
            // A return to placement must use the player's edited formation,
            // never a stale battle snapshot from the previous fight.
            placementPending = false;
            // Replay entries still present were never matched to a spawned unit; their gear stays
            // in run gear and only the references are dropped.
            if (replay.Count > 0)
            {
                MainPlugin.Log.LogWarning("Unrestored equipment returned to bench: " + replay.Count + " layout references.");
                replay.Clear();
            }
        }



        // ----------------------------------------------------------- permissions
        public void RefreshAllowed()
        {
            // Forces the next Remaining call to rebuild.
            remainingFrame = -1;
            if (level == null || c.Run == null) return;
            // Allowed units are the distinct blueprints of stacks with cards left. Allowed
            // factions are every faction key those units carry.
            level.AllowedUnits = c.Run.Roster.Where(s => s.Count > 0)
                .Select(s => GameDatabase.Find(s.UnitId)?.Blueprint).Where(b => b != null).Distinct().ToArray();
            var ownedFactions = new HashSet<string>(c.Run.Roster.Where(s => s.Count > 0)
                .Select(s => GameDatabase.Find(s.UnitId)).Where(u => u != null).SelectMany(u => u.FactionKeys));
            level.AllowedFactions = GameDatabase.Factions.Where(p => ownedFactions.Contains(p.Key)).Select(p => p.Value).ToArray();
        }

        public bool CanPlace(UnitBlueprint blueprint, Team team, bool campaignUnit)
        {
            // Only non-campaign red placements inside an encounter are restricted; everything else
            // is allowed.
            if (!c.InEncounter || team != Team.Red || campaignUnit) return true;
            // While placement is pending, only units being restored from replay may be placed.
            if (placementPending && (PlacementReference == null || !replay.ContainsKey(PlacementReference)))
                return false;
            // Battles, settled runs and open choices block placement.
            if (c.InBattle || c.Run.Settled || !string.IsNullOrEmpty(c.Run.ChoiceKind) || blueprint == null) return false;
            if (AvailableStar(blueprint) <= 0) return false;
            // The blueprint must map back to a catalogue unit and fit the population limit with
            // that unit added.
            var candidate = blueprint.Entity == null ? null : GameDatabase.Find(GameDatabase.Id(blueprint.Entity.GUID));
            return candidate != null && FitsPopulation(candidate);
        }

        public int AvailableStar(UnitBlueprint bp)
        {
            if (c.Run == null || bp == null || bp.Entity == null) return 0;
            string id = GameDatabase.Id(bp.Entity.GUID);
            // Restored stars come from the replay entry named by PlacementReference, else 0.
            int restoredStars = PlacementReference != null && replay.TryGetValue(
                PlacementReference, out ReplayUnit expected) ? expected.Stars : 0;
            return StarTierSelection.Resolve(id == selectedUnitId ? selectedStars : 0,
                restoredStars, stars => Remaining(id, stars));
        }

        // ------------------------------------------------------------ callbacks
        public int SpawnStar(UnitBlueprint bp, Team team, Vector3? position = null)
        {
            // Order matters: extra spawns, then restored player units, then ordinary player
            // placement, then enemies.
            if (SpawningExtra) return ExtraStars;
            if (team == Team.Red && PlacementReference != null &&
                replay.TryGetValue(PlacementReference, out ReplayUnit expected)) return expected.Stars;
            if (team == Team.Red) return Math.Max(1, AvailableStar(bp));
            if (team != Team.Blue || c.Run == null) return 1;
            // Enemy layouts are sorted by cost, ascending, so the first three-star slots go to the
            // cheapest units.
            var layouts = level.BlueUnits.Where(x => x != null && x.m_unitBlueprint != null).OrderBy(x => x.m_unitBlueprint.GetUnitCost(true)).ToList();
            int three = Rules.EnemyThreeStarCount(c.Run.Stage, c.Run.Round, layouts.Count);
            var candidates = Enumerable.Range(0, layouts.Count)
                .Where(i => layouts[i].m_unitBlueprint == bp && !enemySpawned.Contains(i));
            // With a position, the nearest unclaimed layout of the same blueprint is chosen;
            // otherwise the first one. -1 means no slot matched.
            int index = (position.HasValue ? candidates.OrderBy(i => (layouts[i].m_position - position.Value).sqrMagnitude) : candidates)
                .DefaultIfEmpty(-1).First();
            if (index >= 0) enemySpawned.Add(index);
            // Example: three=2 and layouts costing 100, 200, 300; an enemy matched to index 1 gets
            // 3 stars and one matched to index 2 gets 1.
            return index >= 0 && index < three ? 3 : 1;
        }

        public void Spawned(Unit unit, Team team)
        {
            if (!c.InEncounter || unit == null || unit.unitBlueprint == null) return;
            // Native battles can emit Unit.Spawn more than once while animation,
            // reinforcements and inventory materialise. AI placement still registers
            // a transient marker, but an already-owned combatant must not re-enter
            // the ledger or its synchronous star/equipment payload is lost.
            var owned = unit.GetComponent<UnitState>();
            // The early return keeps the current stars and gear of a unit already in the list.
            if (owned != null && states.Contains(owned)) { return; }
            var def = GameDatabase.Find(GameDatabase.Id(unit.unitBlueprint.Entity.GUID));
            if (def == null) return;
            var marker = unit.GetComponent<SpawnMarker>();
            // An existing UnitState is reused and wiped so no values from an earlier registration
            // survive.
            var state = owned ?? unit.gameObject.AddComponent<UnitState>();
            state.Captured = false;
            state.NativeStats.Clear();
            state.Equipped.Clear(); state.InstanceKey = null; state.ReinforcementsCalled = false; state.DeathTriggered = false;
            state.Unit = unit; state.Definition = def; state.Player = team == Team.Red;
            // A spawn marker's stars win over the computed tier.
            state.Stars = marker != null ? marker.Stars : SpawnStar(unit.unitBlueprint, team);
            state.Summoned = SpawningExtra || (marker != null && marker.Summon);
            if (state.Player && !state.Summoned)
            {
                // Restored units are matched to their replay entry by runtime reference GUID.
                string runtimeKey = unit.RuntimeReference == null ? null : ((RuntimeReference)unit.RuntimeReference).Guid.ToString();
                if (runtimeKey != null && replay.TryGetValue(runtimeKey, out ReplayUnit saved))
                {
                    // Stars and gear come back only if the card token is still in the roster. The
                    // entry is removed either way, so it cannot be applied twice.
                    if (c.Run.Roster.Any(x => x.Token == saved.CardToken))
                    {
                        state.InstanceKey = saved.CardToken;
                        state.Stars = saved.Stars;
                        state.Equipped.AddRange(c.Run.Gear.Where(g => saved.GearTokens.Contains(g.Token)));
                    }
                    replay.Remove(runtimeKey);
                }
                else
                {
                    // Reserve uncommitted card instances in birth order; a stack serves as many bodies as its Count.
                    state.InstanceKey = c.Run.Roster.FirstOrDefault(x => x.UnitId == def.Id && x.Stars == state.Stars &&
                        states.Count(s => s != null && s.Unit != null && s.InstanceKey == x.Token) < x.Count)?.Token;
                }
            }
            if (unit.data != null)
            {
                // Example: health 50 with ratio 0.5 becomes 100, and maxHealth then equals that
                // value, so the unit starts at full health.
                if (marker != null && marker.NativeHealthRatio > 0f) unit.data.health = unit.data.health / marker.NativeHealthRatio;
                unit.data.maxHealth = unit.data.health;
            }
            states.Add(state); InvalidateCounts();
            // Base effects apply with empty traits first; trait-based battle effects apply only
            // when the spawn happens during a battle.
            BattleEffects.Apply(state, c.Run, new Dictionary<string, int>(), false);
            if (c.InBattle) BattleEffects.Apply(state, c.Run, TraitCounts(state.Player), true);
            if (!c.InBattle && Ready) RefreshPopulation();
        }

        // Native units such as the neutral skeleton transform through
        // UnitBlueprint.CreateUnitTransform. The replacement is healed to full
        // on synchronous Start(), so old HP/cooldown state must never leak into
        // a newly purchased body. View-equivalent refreshes keep their state.
        public void RegisterTransformation(UnitState original, Unit replacement)
        {
            if (!c.InEncounter || original == null || replacement == null) return;
            // Unity GameObject equality honours destroyed references. Native
            // skeleton transformation has already destroyed the old body when
            // this hook fires, so the original-state lookup must be exact.
            var existing = replacement.GetComponent<UnitState>();
            // BattleEffects decides which record survives; null means the transformation needs no
            // ledger change.
            var state = BattleEffects.RegisterTransformation(original, replacement);
            if (state == null)
                return;
            // Old, replacement and resulting records are all removed before the resulting one is
            // added, leaving exactly one entry.
            states.Remove(original);
            if (existing != null) states.Remove(existing);
            states.Remove(state);
            state.Summoned = false;
            states.Add(state); InvalidateCounts();
            remainingFrame = -1; // an existing roster unit consumed its own card
            if (!c.InBattle && Ready) RefreshPopulation();
        }

        public void Removed(Unit unit)
        {
            // Units without a UnitState were never tracked and are ignored.
            UnitState s = unit == null ? null : unit.GetComponent<UnitState>();
            if (s == null) return;
            s.Equipped.Clear(); BattleEffects.ClearIcons(s);
            StarOutline.Clear(unit);
            states.Remove(s);
            InvalidateCounts();
        }

        /// <summary>
        /// Returns every fielded unit of a catalog id to the player's unused
        /// inventory.
        /// </summary>
        public void ReclaimBlueprint(string id)
        {
            if (c.InBattle) return;
            // Iterates a copy because each match is removed from states inside the loop; does
            // nothing during battle.
            foreach (var state in states.Where(s => s != null && s.Unit != null && s.Player && !s.Summoned && s.Definition?.Id == id).ToArray())
            {
                state.Equipped.Clear();
                Mode?.Brush?.RemoveUnitInternal(state.Unit, Team.Red);
                states.Remove(state);
                InvalidateCounts();
            }
        }

        /// <summary>
        /// Removes only fielded copies of specific owned card stacks before the
        /// roster ledger is consumed. Other copies of the same catalogue unit
        /// remain untouched.
        /// </summary>
        public void ReclaimCards(IEnumerable<string> tokens)
        {
            // The Remaining cache is reset before the battle check, so it rebuilds even when no
            // unit is removed.
            remainingFrame = -1;
            if (c.InBattle) return;
            var ids = new HashSet<string>(tokens);
            foreach (var state in states.Where(s => s != null && s.Unit != null && s.Player && ids.Contains(s.InstanceKey)).ToArray())
            {
                state.Equipped.Clear();
                Mode?.Brush?.RemoveUnitInternal(state.Unit, Team.Red);
                states.Remove(state);
                InvalidateCounts();
            }
        }

        // --------------------------------------------------------- equipment UI
        public void Unequip(string instanceKey)
        {
            // Every live unit carrying that card key loses its gear, icons and gear-based effects.
            foreach (var s in states.Where(s => s != null && s.InstanceKey == instanceKey))
            {
                s.Equipped.Clear(); BattleEffects.ClearIcons(s);
                BattleEffects.Apply(s, c.Run, new Dictionary<string, int>(), false);
            }
        }

        // Recompute every placed player unit so equipment changes take effect
        // immediately instead of waiting for battle.
        public void RefreshEquipment()
        {
            // Reapplies with each unit's own Traits field, outside battle mode.
            foreach (UnitState state in states)
            {
                if (state != null && state.Unit != null && state.Player)
                    BattleEffects.Apply(state, c.Run, state.Traits, false);
            }
        }

        public IEnumerable<SlotView> EquippedViews()
        {
            // Only units that carry gear and a card key are listed; the id prefix lets the caller
            // tell instance entries apart.
            foreach (UnitState state in states.Where(s => s != null && s.Unit != null && s.Equipped.Count > 0 && !string.IsNullOrEmpty(s.InstanceKey)))
            {
                yield return new SlotView { Id = "instance:" + state.InstanceKey,
                    Name = state.Definition.Name, Icon = state.Definition.Icon, Subtitle = state.Stars + "星 · " +
                        string.Join(" / ", state.Equipped.Select(g => GearCatalog.Find(g.DefId)?.Name)) + " · 点击卸装" };
            }
        }

        public bool IsEquipped(string token)
        {
            // Gear waiting in replay for restore counts as equipped too.
            return states.Any(s => s != null && s.Equipped.Any(g => g.Token == token))
                || replay.Values.Any(r => r.GearTokens.Contains(token));
        }

        public bool Equip(GearInstance item, Vector2 point)
        {
            var cam = Camera.main; if (cam == null) return false;
            // Hits are tried nearest first; the first placed, non-summoned player unit receives
            // the item.
            foreach (var hit in Physics.RaycastAll(cam.ScreenPointToRay(point), 10000f).OrderBy(h => h.distance))
            {
                var unit = hit.collider.GetComponentInParent<Unit>();
                var state = unit == null ? null : unit.GetComponent<UnitState>();
                if (state == null || !state.Player || state.Summoned) continue;
                // When the new item combines with one already worn, that piece becomes the
                // combined recipe and the new item leaves run gear, so the slot count does not
                // change.
                var duplicate = state.Equipped.FirstOrDefault(g => GearCatalog.Combine(g.DefId, item.DefId) != null);
                if (duplicate != null) { string recipe = GearCatalog.Combine(duplicate.DefId, item.DefId); duplicate.DefId = recipe; c.Run.Gear.Remove(item); }
                else { if (state.Equipped.Count >= 3) { c.Notice("该单位已有三件装备。"); return false; } state.Equipped.Add(item); }
                BattleEffects.Apply(state, c.Run, new Dictionary<string, int>(), false); BattleEffects.AddIcons(state);
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------- counting
        private void InvalidateCounts()
        {
            // Bumping the version and clearing the frame makes the next count read rebuild even
            // within the same frame.
            countsVersion++;
            countsFrame = -1;
            populationDirty = true;
        }

        // Heart removals occur on the map/save path, not through this bridge.
        // The cheap counter hash keeps this cache coherent without a tracker.
        private void EnsureTraitCounts()
        {
            // Hearts are mixed into a cheap hash so hearts changed elsewhere still invalidate the
            // cache.
            int heartsHash = 0;
            if (c.Run != null)
                foreach (var heart in c.Run.Hearts) heartsHash = unchecked(heartsHash * 31 ^ heart.Key.GetHashCode() ^ heart.Value);
            if (countsFrame == Time.frameCount && countsCachedVersion == countsVersion &&
                countsHeartsHash == heartsHash && ReferenceEquals(countsRun, c.Run)) return;
            // A hearts change also alters population and traits shown in the HUD.
            if (countsHeartsHash != heartsHash) populationDirty = true;

            countsFrame = Time.frameCount;
            countsCachedVersion = countsVersion;
            countsHeartsHash = heartsHash;
            countsRun = c.Run;
            var player = new Dictionary<string, int>();
            var enemy = new Dictionary<string, int>();
            var playerIds = new HashSet<string>();
            var enemyIds = new HashSet<string>();
            int playerUnits = 0, playerColossi = 0;
            foreach (UnitState state in states)
            {
                // Summoned units and records with destroyed units add neither population nor
                // traits.
                if (state == null || state.Unit == null || state.Summoned || state.Definition == null) continue;
                if (state.Player) { playerUnits++; if (state.Definition.HasFaction("colossus")) playerColossi++; }
                var seen = state.Player ? playerIds : enemyIds;
                var counts = state.Player ? player : enemy;
                // Each unit id adds its traits once per side. Example: two archers of the same id
                // count once toward their factions.
                if (!seen.Add(state.Definition.Id)) continue;
                // A unit's faction set is shared immutable/deduplicated data. Iterate
                // the exact set without allocating a catalogue-wide query per battler.
                foreach (string key in state.Definition.TraitKeys)
                {
                    if (string.IsNullOrEmpty(key)) continue;
                    counts.TryGetValue(key, out int count);
                    counts[key] = count + 1;
                }
            }
            // Hearts add straight onto player trait counts, even for traits no placed unit has.
            if (c.Run != null) foreach (var heart in c.Run.Hearts)
            {
                player.TryGetValue(heart.Key, out int count);
                player[heart.Key] = count + heart.Value;
            }
            player.TryGetValue("colossus", out int activeColossi);
            // Population counts every placed unit, not unique ids, adjusted by the colossus rules.
            cachedPlayerPopulation = ClassRules.PopulationUsage(playerUnits, playerColossi, activeColossi);
            playerTraits = player; enemyTraits = enemy; playerUnitIds = playerIds;
        }

        public bool IsDeployed(string unitId)
        { EnsureTraitCounts(); return unitId != null && playerUnitIds.Contains(unitId); }

        /// <summary>
        /// Each unit id contributes once; the player's counts also include
        /// granted hearts.
        /// </summary>
        public Dictionary<string, int> TraitCounts(bool player)
        { EnsureTraitCounts(); return player ? playerTraits : enemyTraits; }

        private bool FitsPopulation(NativeUnit candidate)
        {
            if (c.Run.FreeMode && c.Run.FreeUnlimitedPlacement) return true;
            EnsureTraitCounts();
            // Simulates adding the candidate: population plus one, and its traits counted only
            // when its id is not already placed.
            bool alreadyDeployed = false;
            int population = 0, colossi = 0;
            foreach (UnitState state in states)
            {
                if (state == null || state.Unit == null || !state.Player || state.Summoned || state.Definition == null) continue;
                population++;
                if (state.Definition.HasFaction("colossus")) colossi++;
                if (state.Definition.Id == candidate.Id) alreadyDeployed = true;
            }
            playerTraits.TryGetValue("colossus", out int colossusCount);
            playerTraits.TryGetValue("secret", out int secretCount);
            // Example: a second copy of a placed secret unit adds no secret count, so the secret
            // bonus stays the same.
            if (!alreadyDeployed)
            {
                if (candidate.HasFaction("colossus")) colossusCount++;
                if (candidate.HasFaction("secret")) secretCount++;
            }
            if (candidate.HasFaction("colossus")) colossi++;
            // Same formula as UnitLimit, but with the candidate's secret and colossus counts
            // included.
            int usage = ClassRules.PopulationUsage(population + 1, colossi, colossusCount);
            int limit = Rules.UnitLimit(c.Run.Level) + (c.Has("cursed_crown") ? 4 : 0) +
                TraitRules.SecretCapacityBonus(secretCount) + ClassRules.ColossusCapacityBonus(colossusCount);
            return usage <= limit;
        }

        /// <summary>Human-readable Renaissance class state, read from live battlers.</summary>
        public string RenaissanceDetails()
        {
            // Collect each unit-defined class once. Multi-faction units can
            // contribute through either faction id, but never stack twice.
            int mask = states.Where(s => s != null && s.Unit != null && s.Player && !s.Summoned && s.Definition != null)
                .Aggregate(0, (bits, s) => bits | UnitFactionRules.RenaissanceEffectMask(s.Definition.Faction, s.Definition.Blueprint.Entity.Name));
            // Bit masks listed in display order; each index matches the effect text at the same
            // position.
            int[] keys = { 1 << 0, 1 << 7, 1 << 8, 1 << 1, 1 << 2, 1 << 9, 1 << 3, 1 << 10, 1 << 4, 1 << 5, 1 << 6 };
            string[] effects = { "画家：伤害 +5%", "气球人：生命 +50", "偷猎者：远程伤害 +5%",
                "击剑手：近战伤害 +7%", "热气球弓箭手：攻速 +30%", "教师：吸血 +2%",
                "火枪手：远程武器射程 +10%", "长矛兵：伤害 +15%", "长戟兵：伤害 +6%",
                "马上长矛骑士：移速 +30%", "达芬奇坦克：生命 +8%" };
            // Active effects show white, inactive ones grey.
            return "不同兵种各触发一次；所有友军受益，文艺复兴单位效果翻倍。\n" +
                string.Join("\n", keys.Select((k, i) => "<color=" + ((mask & k) != 0 ? "#FFFFFF" : "#858B96") + ">" + effects[i] + "</color>"));
        }

        public void BeginEffects()
        {
            // Resets the clock and per-battle state before effects are applied.
            InvalidateCounts();
            elapsed = 0f;
            BattleEffects.ResetBattle();
            battlePlacement.Clear();
            // Only placed, non-summoned player units with a card key and runtime reference are
            // snapshotted for the next placement.
            foreach (var state in states.Where(s => s != null && s.Unit != null && s.Player && !s.Summoned &&
                s.Unit.RuntimeReference != null && !string.IsNullOrEmpty(s.InstanceKey)))
            {
                battlePlacement[((RuntimeReference)state.Unit.RuntimeReference).Guid.ToString()] = new ReplayUnit
                { CardToken = state.InstanceKey, Stars = state.Stars,
                    GearTokens = state.Equipped.Select(g => g.Token).ToList() };
            }
            // Iterates a copy, so units added to states while effects apply cannot break the loop.
            foreach (var state in states.ToArray())
                if (state != null && state.Unit != null) BattleEffects.Apply(state, c.Run, TraitCounts(state.Player), true);
            BattleEffects.PrepareBattle(states, c.Run);
        }

        public void PrepareReplay()
        {
            // Placement is pending again until PlacementCompleted, and the snapshot becomes the
            // restore table.
            placementPending = true;
            replay.Clear();
            foreach (var placement in battlePlacement) replay[placement.Key] = placement.Value;
            foreach (var state in states) if (state != null) BattleEffects.ClearIcons(state);
            // Records are dropped because the scene respawns units; Spawned rebuilds them from
            // replay.
            states.Clear(); InvalidateCounts();
            enemySpawned.Clear(); BattleEffects.ResetBattle();
            c.InBattle = false; c.Run.EncounterStarted = false; c.Save(); c.UpdateHud();
        }

        public void Tick(float dt)
        {
            // During battle it advances battle time and effects. Outside battle it refreshes
            // population and HUD only when counts changed and placement is ready.
            if (c.InBattle) {
                elapsed += Time.deltaTime;
                BattleEffects.Tick(states, c.Run, elapsed, Time.deltaTime); return;
            }
            // A placed, removed or re-placed unit changes the HUD's population and traits as well.
            if (populationDirty && Ready) { RefreshPopulation(); populationDirty = false; c.UpdateHud(); }
        }

        public void RecoverAll(bool salvage)
        {
            // Gear is gathered once per token, even when two records share an item.
            var gear = states.Where(s => s != null).SelectMany(s => s.Equipped)
                .GroupBy(g => g.Token).Select(g => g.First()).ToArray();
            // With salvage and salvage_bin, gear that splits into parts leaves run gear and each
            // part is granted anew.
            if (salvage && c.Has("salvage_bin"))
                foreach (var g in gear)
                {
                    string[] parts = GearCatalog.Split(g.DefId);
                    if (parts != null)
                    {
                        c.Run.Gear.RemoveAll(x => x.Token == g.Token);
                        foreach (string part in parts) c.GrantGear(part);
                    }
                }
            foreach (var s in states)
                if (s != null) { s.Equipped.Clear(); BattleEffects.ClearIcons(s); }
            // All restore data is dropped and the run saved, so no gear stays tied to a unit.
            replay.Clear(); battlePlacement.Clear(); BattleEffects.ResetBattle(); c.Save();
        }

        // ------------------------------------------------------------------- UI
        public void RefreshRoster()
        {
            // Lifts the roster, hides the expanded faction UI and refreshes population on every
            // call.
            if (!c.InEncounter || !Ready) return; var ui = PlacementUI.Instance; if (ui == null) return;
            LiftRoster();
            HideExpandedFactions(); RefreshPopulation();
            // Only an owned unit/star change can alter the allowed faction set;
            // avoid a full faction/row rebuild on every placement/mouse frame.
            string key = string.Join("|", c.Run.Roster.Where(x => x.Count > 0).Select(x => x.UnitId + ":" + x.Stars).Distinct().OrderBy(x => x));
            if (key != factionRosterKey)
            {
                factionRosterKey = key; RefreshAllowed();
                rosterVisualCounts.Clear();
                // Keep the empty-row invariant with the same redraw the native
                // faction callback uses, while changing state only when truth does.
                ui.RedrawFactions();
                // With no allowed units, the faction unit list is redrawn with null.
                if (level.AllowedUnits.Length == 0) ui.RedrawFactionUnits(null);
                // The rebuild moves cards, so geometry is remeasured.
                InvalidateNativeGeometry();
            }
            // Bind every card independently; refresh only visual counts.
            foreach (var button in ui.GetComponentsInChildren<UnitButton>(false))
            {
                NativeCardHover.Bind(button);
                var tag = button.GetComponent<StarRosterTag>();
                if (tag == null) continue;
                // Redraws a card only when its remaining count changes or its labels are missing.
                int count = Remaining(tag.UnitId, tag.Stars);
                if (!rosterVisualCounts.TryGetValue(tag, out int last) ||
                    last != count || tag.StarLabel == null || tag.CountLabel == null)
                {
                    rosterVisualCounts[tag] = count;
                    NativeStarRoster.Update(button);
                }
            }
        }

        public void RefreshGold()
        {
            if (!c.InEncounter || c.Run == null || PlacementUI.Instance == null || !CurrentCampaign) return;
            var ui = PlacementUI.Instance;
            // The money widget is read again by reflection when PlacementUI is replaced, and a
            // null value forces the next push.
            if (goldOwner != ui)
            {
                goldOwner = ui;
                goldMoney = redMoneyField?.GetValue(ui) as MoneyUI;
                goldValue = null;
            }
            if (goldMoney == null || goldMoney.moneyText == null) return;
            bool unlimited = c.Run.FreeMode && c.Run.FreeInfiniteGold;
            // SetMoney runs only when the gold value or the unlimited flag changed.
            if (goldValue == c.Run.Gold && goldInfinite == unlimited) return;
            goldMoney.SetMoney(c.Run.Gold);
            goldValue = c.Run.Gold;
            goldInfinite = unlimited;
        }

        // Native populationTick(0, count) is already called by every player
        // unit spawn/removal and would overwrite a custom string each time.
        public void RefreshPopulation()
        {
            if (!c.InEncounter || PlacementUI.Instance == null || !CurrentCampaign) return;
            var ui = PlacementUI.Instance;
            // A new PlacementUI resets the cached count so the text is rebuilt.
            if (populationOwner != ui)
            {
                populationOwner = ui;
                populationMoney = redMoneyField?.GetValue(ui) as MoneyUI;
                populationCount = int.MinValue;
            }
            int count = PlayerCount;
            // Null limit means unlimited; the counter then shows only the count.
            int? limit = c.Run.FreeMode && c.Run.FreeUnlimitedPlacement ? (int?)null : UnitLimit;
            // Example: 5 units with limit 7 format as "5/7"; unlimited shows "5".
            if (count != populationCount || limit != populationLimit)
            {
                populationCount = count;
                populationLimit = limit;
                populationText = limit.HasValue ? count + "/" + limit.Value : count.ToString();
            }
            // Native spawn/removal ticks can overwrite the formatted counter.
            if (populationMoney == null || populationMoney.unitCountText == null ||
                populationMoney.unitCountText.text != populationText)
                ui.SetCountText(Team.Red, count, limit);
        }


        private void HideExpandedFactions()
        {
            var ui = PlacementUI.Instance; if (ui == null) return;
            // Both named fields are hidden each call; only the first sighting of each object
            // records its original state.
            foreach (string field in new[] { "expandedFactionUI", "openExpandedFactionUIButton" })
            {
                var component = AccessTools.Field(typeof(PlacementUI), field)?.GetValue(ui) as Component;
                if (component == null) continue;
                var gameObject = component.gameObject;
                // The faction drawer and its toggle stay hidden; their original
                // state is restored on leave.
                if (!suppressedNativeUi.ContainsKey(gameObject)) suppressedNativeUi[gameObject] = gameObject.activeSelf;
                gameObject.SetActive(false);
            }
        }

        private void LiftRoster()
        {
            var ui = PlacementUI.Instance; if (ui == null) return;
            // Caches the roster rect and its untouched positions the first time it appears or when
            // it is replaced.
            var selector = AccessTools.Field(typeof(PlacementUI), "m_LegacyUnitSelect")?.GetValue(ui) as GameObject;
            if (selector == null) return;
            var rect = selector.GetComponent<RectTransform>(); if (rect == null) return;
            if (rosterRect != rect) { rosterRect = rect; rosterPosition = rect.localPosition;
                rosterLift = Vector3.zero; rosterAnimation = selector.GetComponent<SimpleStateAnimation>();
                if (rosterAnimation != null) { animStart = rosterAnimation.m_State01LocalPosistion; animEnd = rosterAnimation.m_State02LocalPosistion; } }
            float scale = c.Hud != null ? c.Hud.ReferenceScale : 1f;
            // The lift is converted from reference pixels to the parent's local units. Example:
            // 200 px, scale 1.5, parent scale 2 → 150 units up. The parent scale is floored at
            // .01.
            float parentY = Mathf.Max(.01f, rect.parent.lossyScale.y);
            // Pending vault uses the vault shop height, otherwise the normal height.
            float pixels = c.Run.PendingVault ? UiPalette.VaultShopHeight : UiPalette.NormalShopHeight;
            var offset = Vector3.up * (pixels * scale / parentY);
            // Shift the animation endpoints too, so the roster keeps its lifted
            // position whenever it animates.
            if (rosterAnimation != null)
            { rosterAnimation.m_State01LocalPosistion = animStart + offset;
              rosterAnimation.m_State02LocalPosistion = animEnd + offset; }
            // A lift change moves the roster, so anchors are remeasured.
            if ((offset - rosterLift).sqrMagnitude > .01f) InvalidateNativeGeometry();
            // Only the difference from the lift already applied is added.
            rect.localPosition += offset - rosterLift; rosterLift = offset;
        }

        public void Leave()
        {
            // Also drops static UI caches, which every encounter shares.
            ResetNativeUiCache();
            rosterVisualCounts.Clear();
            populationOwner = null; populationMoney = null; goldOwner = null; goldMoney = null; goldValue = null;
            // The generation bump stops any running WaitForPlacement.
            generation++; waitingGeneration = -1; completedGeneration = -1;
            loading = false; placementPending = true;
            if (gsm != null) { gsm.GameStateChanged -= StateChanged; gsm = null; }
            NativeStarRoster.ClearAll();
            // Roster position and animation endpoints go back to their values from before the
            // lift.
            if (rosterRect != null) rosterRect.localPosition = rosterPosition;
            if (rosterAnimation != null)
            { rosterAnimation.m_State01LocalPosistion = animStart; rosterAnimation.m_State02LocalPosistion = animEnd; }
            // Hidden native objects regain their recorded active state; destroyed ones are
            // skipped.
            foreach (var hidden in suppressedNativeUi)
                if (hidden.Key != null) hidden.Key.SetActive(hidden.Value);
            suppressedNativeUi.Clear();
            foreach (var state in states) if (state != null && state.Unit != null) StarOutline.Clear(state.Unit);
            rosterRect = null; rosterAnimation = null; factionRosterKey = null;
            // Clears selection, states and restore data; unlike RecoverAll, gear is not collected
            // here.
            selectedUnitId = null; selectedStars = 0; states.Clear(); InvalidateCounts();
            replay.Clear(); battlePlacement.Clear(); BattleEffects.ResetBattle();
        }

        // Abandoning the climb also abandons the battle scene. This must never
        // merely drop the live form and equipment records; always recover owned
        // inventory into the persisted roster before returning to the menu.
        public void ReturnToMenu()
        {
            // Gear is recovered before Leave clears the records that hold it.
            RecoverAll(false);
            Leave();
            TABSSceneManager.LoadMainMenu();
        }

        /// <summary>
        /// Star tier returned by SpawnStar while SpawningExtra is set.
        /// </summary>
        public static int ExtraStars = 1;

        // A caller (skeleton reinforcement, printer, essence) already owns the
        // resulting position/rotation/star intent, even while preparation is open.
        // SpawningExtra only lets the existing fall-through bypass placement
        // permission; it must still register the unit, since pre-battle tokens
        // otherwise arrive without a ledger record or gain effects.
        public static Unit SpawnExtra(UnitBlueprint bp, Team team, Vector3 pos, int stars)
        {
            if (bp == null) return null;
            // Old values are restored in finally, so a nested or failing spawn leaves the outer
            // flag and stars intact.
            bool old = SpawningExtra; int oldStars = ExtraStars;
            SpawningExtra = true; ExtraStars = stars;
            try
            {
                // Red units face 90 degrees and others 270, matching the rotation NeutralArmy
                // gives enemy layouts.
                bp.Spawn(pos, Quaternion.Euler(0f, team == Team.Red ? 90 : 270, 0), team, out Unit u);
                if (u != null) { MainPlugin.Instance.Controller.Bridge.Spawned(u, team);
                    // Marks the unit summoned even when Spawned returned early for a record it
                    // already tracked, so the extra never consumes a card or population.
                    var st = u.GetComponent<UnitState>(); if (st != null) st.Summoned = true; }
                return u;
            }
            finally { SpawningExtra = old; ExtraStars = oldStars; }
        }

        /// <summary>
        /// One unit's restore data: its card token, star tier and gear tokens.
        /// </summary>
        private sealed class ReplayUnit
        {
            public string CardToken;
            public int Stars;
            public List<string> GearTokens = new List<string>();
        }
    }
}
