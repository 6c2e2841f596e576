/*
 * Runs the game-mode loop of an auto-battler over the host game's scenes: it owns the persisted
 * RunData, changes it in response to HUD actions and battle events, and passes on-field work to
 * GameBridge. Control flows from a menu start (NewGame, StartFreeMode or ContinueGame) through
 * Launch, which loads an encounter. PlacementReady then sets up the staging phase, the player
 * shops and places units, BattleStarted and BattleEnded settle the round, and ContinueFromResult
 * advances to the next round and launches it. Nearly every state change is followed by Save and
 * UpdateHud, and UpdateHud rebuilds a complete HudModel from Run on each call instead of patching
 * the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Acts as the single coordinator between persisted run state, the GameBridge scene layer and
    /// the TacticsHud view, exposing the player-facing actions through ITacticsActions.
    /// </summary>
    public sealed class GameController : ITacticsActions
    {
        /// <summary>
        /// Global handle to the most recently constructed controller; the constructor overwrites
        /// it, so only the latest instance is reachable here.
        /// </summary>
        public static GameController Current;
        public TacticsHud Hud;
        /// <summary>
        /// MenuOpen, InEncounter and InBattle together select the HUD mode, and many actions check
        /// them before changing anything. InEncounter becomes true only after Bridge.LoadEncounter
        /// returns, and InBattle covers only the span from BattleStarted to BattleEnded.
        /// </summary>
        public bool MenuOpen, InEncounter, InBattle;
        /// <summary>
        /// Augment check used throughout; it is false when no run is loaded, so callers may use it
        /// before a Run exists.
        /// </summary>
        public bool Has(string id) { return Run != null && Run.Augments.Contains(id); }
        /// <summary>
        /// True while the sell panel is open; it is reset on launch and when a battle starts.
        /// </summary>
        private bool selling;
        /// <summary>
        /// True while the free-mode setup panel is shown; set by OpenFreeMode and cleared by
        /// Launch, CloseFreeMode or a return to the main menu.
        /// </summary>
        private bool freeSetup;
        /// <summary>
        /// Next unscaled-time instant at which Tick may ask the bridge to refresh the roster.
        /// </summary>
        private float nextRosterRefresh;
        public readonly MainPlugin Plugin;
        public readonly GameBridge Bridge;
        private readonly System.Random random = new System.Random();
        /// <summary>
        /// Last notice text. Each HUD model carries it until another Notice replaces it or Launch
        /// clears it.
        /// </summary>
        private string status = "";
        /// <summary>
        /// Per-render caches for trait member lists and trait descriptions. UpdateHud clears both
        /// at the start of every rebuild, so each trait is computed at most once per render and is
        /// never stale across renders.
        /// </summary>
        private readonly Dictionary<string, List<TraitMemberView>> memberViews = new Dictionary<string, List<TraitMemberView>>();
        private readonly Dictionary<string, string> traitDetails = new Dictionary<string, string>();

        public GameController(MainPlugin plugin)
        {
            // Current is assigned first so that code reached from the GameBridge constructor can
            // already see this instance.
            Current = this;
            Plugin = plugin;
            Run = RunStore.Load();
            Bridge = new GameBridge(this);
            // The non-short-circuit | makes all three removals run even when an earlier one
            // succeeds, so the "legacy" heart, the "heart_legacy" augment and every pending choice
            // equal to it are removed in a single pass. The save is written only when at least one
            // of them changed.
            if (Run != null && (Run.Hearts.Remove("legacy") | Run.Augments.Remove("heart_legacy")
                | Run.PendingChoices.RemoveAll(x => x == "heart_legacy") > 0)) Save();
        }

        /// <summary>
        /// Null when no run exists. It is replaced wholesale by NewGame, StartFreeMode and a menu
        /// reload, and never edited into a different run in place.
        /// </summary>
        public RunData Run { get; private set; }

        public void Save() { RunStore.Save(Run); }
        /// <summary>
        /// Adds gold from outside the normal settlement flow. Negative amounts count as zero and
        /// the total is capped at one million; for example, 999,990 gold plus 50 gives 1,000,000,
        /// and plus -10 leaves it at 999,990.
        /// </summary>
        public void AddGold(int amount)
        {
            if (Run == null) return;
            Run.Gold = System.Math.Min(1000000, Run.Gold + System.Math.Max(0, amount));
            Save(); Bridge.RefreshGold();
        }

        public void SceneLoaded(string scene)
        {
            // On returning to the main menu, the encounter state is torn down before anything
            // else, so that later HUD rebuilds do not treat the menu as a live encounter.
            if (scene == "MainMenu")
            {
                Bridge.Leave();
                InEncounter = InBattle = false;
                freeSetup = false;
                // When a free-mode run is active, Run is replaced by whatever RunStore.Load
                // returns, so the menu does not keep working with the free-mode run held in
                // memory.
                if (Run != null && Run.FreeMode) Run = RunStore.Load();
                // Database loading and menu injection may fail while the menu scene is still
                // initialising; the failure is only logged, and the retry coroutine started below
                // runs in either case.
                try { GameDatabase.Load(); Bridge.InjectMenu(); }
                catch (System.Exception ex) { MainPlugin.Log.LogWarning("Menu database not ready: " + ex.Message); }
                Plugin.StartCoroutine(Bridge.RetryMenu());
            }
            else if (InEncounter)
            {
                // When a non-menu scene loads during an encounter, the bridge waits for its
                // placement phase before the controller can continue.
                Plugin.StartCoroutine(Bridge.WaitForPlacement());
            }
            UpdateHud();
        }

        public void OpenMode()
        {
            MenuOpen = true;
            MainMenuButtons.Instance?.DisableNavigation();
            UpdateHud();
        }

        public void CloseMode()
        {
            // Leaving mid-encounter first pulls all units back through the bridge (with false
            // rather than the true used after a settled battle), saves, and then returns to the
            // menu with the mode panel still open. Outside an encounter the panel just closes and
            // main-menu navigation resumes.
            if (InEncounter)
            {
                Bridge.RecoverAll(false);
                Save();
                InEncounter = InBattle = false;
                MenuOpen = true;
                Bridge.ReturnToMenu();
            }
            else
            {
                MenuOpen = false;
                MainMenuButtons.Instance?.EnableNavigation();
            }
            UpdateHud();
        }

        public void NewGame()
        {
            // Ignored while a scene load is already in progress, so that a repeated click cannot
            // start two runs.
            if (Bridge.Loading) return;
            try
            {
                GameDatabase.Load();
                if (!GameDatabase.Ready) throw new System.InvalidOperationException("原版战役尚未加载，请返回后重试。");
                // The existing save is archived before a fresh RunData replaces it. Any exception
                // after this point leaves the new, partly built run in Run.
                RunStore.Archive();
                Run = new RunData();
                // The new run starts with three random one-cost units at one star. A missing draw
                // aborts the whole start through the catch block below.
                for (int i = 0; i < 3; i++)
                {
                    NativeUnit u = GameDatabase.Draw(random, 1);
                    if (u == null) throw new System.InvalidOperationException("没有可用的一费单位。");
                    GrantCard(u.Id, 1);
                }
                RollShop();
                Save();
                Launch();
            }
            catch (System.Exception ex)
            {
                Bridge.CancelLoad();
                Notice("无法开始：" + ex.Message);
                MainPlugin.Log.LogError(ex);
                UpdateHud();
            }
        }

        public void OpenFreeMode()
        {
            // Free-mode setup cannot be opened during an encounter or a scene load; it only shows
            // the options panel and changes no run state.
            if (InEncounter || Bridge.Loading) return;
            freeSetup = true; MenuOpen = true; UpdateHud();
        }
        public void CloseFreeMode() { freeSetup = false; UpdateHud(); }

        public void StartFreeMode(FreeModeOptions options)
        {
            if (Bridge.Loading || InEncounter || options == null) return;
            // The current run is kept so that a failed free-mode load can put it back in the catch
            // block.
            RunData previous = Run;
            try
            {
                GameDatabase.Load();
                if (!GameDatabase.Ready) throw new System.InvalidOperationException("原版数据库尚未加载。");
                // The existing run is saved before Run is replaced by the free-mode run.
                Save();
                // With infinite gold the purse starts at the one-million cap, and SpendGold is
                // passed the infinite flag so that purchases can be treated differently.
                Run = new RunData { FreeMode = true, FreeInfiniteGold = options.InfiniteGold,
                    FreeUnlimitedPlacement = options.UnlimitedPlacement,
                    Gold = options.InfiniteGold ? 1000000 : 0 };
                // With AllUnits, the roster gets one stack for every database unit at every
                // selected star level, added directly without merging. Otherwise, as in NewGame,
                // three one-cost units are drawn, except that a failed draw is skipped here
                // instead of aborting.
                if (options.AllUnits)
                    foreach (NativeUnit unit in GameDatabase.Units)
                        foreach (int stars in options.SelectedStars())
                            Run.Roster.Add(new CardStack { UnitId = unit.Id, Stars = stars });
                else
                    for (int i = 0; i < 3; i++)
                    {
                        NativeUnit unit = GameDatabase.Draw(random, 1);
                        if (unit != null) GrantCard(unit.Id, 1);
                    }
                // AllEquipment grants three copies of every catalog gear definition.
                if (options.AllEquipment)
                    foreach (GearDef gear in GearCatalog.All)
                        for (int copy = 0; copy < 3; copy++) GrantGear(gear.Id);
                RollShop();
                Launch();
            }
            catch (System.Exception ex)
            {
                Bridge.CancelLoad();
                // On failure the previous run is restored and the setup panel reopened, so the
                // player can change the options and try again.
                Run = previous; freeSetup = true;
                Notice("自由模式加载失败：" + ex.Message);
                MainPlugin.Log.LogError(ex);
                UpdateHud();
            }
        }

        public void ContinueGame()
        {
            // Dead runs cannot be continued, and a load already in progress blocks a second one.
            if (Run == null || Run.Dead || Bridge.Loading) return;
            try
            {
                GameDatabase.Load();
                // A run saved after a win but before advancing, for example one left at the result
                // screen, advances a round first so the same won encounter is not replayed.
                if (Run.Settled && Run.LastWon) AdvanceAfterWin();
                Launch();
            }
            catch (System.Exception ex)
            {
                Bridge.CancelLoad();
                Notice("关卡加载失败：" + ex.Message);
                MainPlugin.Log.LogError(ex);
                UpdateHud();
            }
        }

        /// <summary>
        /// Shared tail of every start path: it clears the per-encounter flags on Run, asks the
        /// bridge to load the encounter scene, marks the controller as in an encounter and persists
        /// the result.
        /// </summary>
        private void Launch()
        {
            if (Bridge.Loading) return; // Two queued UI calls must not corrupt staging.
            MenuOpen = false;
            freeSetup = false; selling = false; status = "";
            // Settled, EncounterStarted and LastWon are reset here, so a replayed lost round
            // starts clean even though ContinueFromResult left it settled.
            Run.Settled = false; Run.EncounterStarted = false; Run.LastWon = false;
            InBattle = false;
            Bridge.LoadEncounter();
            InEncounter = true;
            Save();
        }

        /// <summary>
        /// Called by the bridge once the placement phase is ready. The order matters: round-start
        /// augment income and merges come first, then any saved augment choice is checked, then the
        /// vault is prepared, and only when no choice is pending is a new augment or free pick
        /// offered.
        /// </summary>
        public void PlacementReady()
        {
            if (Run == null) return;
            // Both this method and AdvanceAfterWin call PayNewRoundAugments. AugmentRules receives
            // the last-paid serials by reference, so they can be updated as they are paid.
            PayNewRoundAugments();
            MergeAvailableCards();
            if (Run.ChoiceKind == "augment") EnsureAugmentChoiceState();
            // An augment choice left with no options would block every edit through CanEdit, so
            // its kind is cleared.
            if (Run.ChoiceKind == "augment" && Run.PendingChoices.Count == 0) Run.ChoiceKind = null;
            if (Run.PendingVault)
            {
                if (Run.Vault.Count == 0) RollVault();
                // The 60-second vault timer starts at the first placement after the vault is
                // flagged; AdvanceAfterWin sets the deadline to 0 to request this. It is stored as
                // UTC ticks, so it keeps running across scene reloads and saves.
                if (Run.VaultDeadlineUtc <= 0) Run.VaultDeadlineUtc = System.DateTime.UtcNow.AddSeconds(60).Ticks;
            }
            if (string.IsNullOrEmpty(Run.ChoiceKind))
            {
                // Augments are checked before free picks, and each is offered at most once per
                // round serial through AugmentRounds and PickRounds, so reaching placement again
                // in the same round does not re-offer it.
                if (Rules.NeedAugment(Run.Stage, Run.Round) && !Run.AugmentRounds.Contains(Run.Serial)) OfferAugments();
                else if (Rules.NeedFreePick(Run.Stage, Run.Round) && !Run.PickRounds.Contains(Run.Serial)) OfferPick();
            }
            // Refills the shop only when it is empty, so a locked or partly bought shop is kept.
            if (Run.Shop.Count == 0) RollShop();
            Save(); UpdateHud();
        }

        public void Tick(float dt)
        {
            // Per-frame driver, active only during an encounter with a loaded run.
            if (!InEncounter || Run == null) return;
            Bridge.Tick(dt);
            // The deadline is live only while the player is still staging. After entering combat/result the timer vanishes.
            if (!InBattle && Run.PendingVault && Run.VaultDeadlineUtc > 0
                && System.DateTime.UtcNow.Ticks >= Run.VaultDeadlineUtc && string.IsNullOrEmpty(Run.ChoiceKind))
                ClaimVault();
            // The roster refresh is throttled to about once every 0.6 s. It uses unscaled time, so
            // the throttle keeps working when the game's time scale is changed or paused.
            if (Time.unscaledTime > nextRosterRefresh) { nextRosterRefresh = Time.unscaledTime + 0.6f; Bridge.RefreshRoster(); }
        }

        /// <summary>
        /// Gate called before combat begins. The checks run in order and each failing check posts
        /// its own notice; without a run it always allows the start.
        /// </summary>
        public bool CanStart()
        {
            if (Run == null) return true;
            if (!Bridge.Ready) { Notice("正在恢复布阵，请稍候。"); return false; }
            if (!string.IsNullOrEmpty(Run.ChoiceKind)) { Notice("请先完成当前选择。"); return false; }
            // Claiming the vault can start an augment choice when the vault held an augment
            // reward, so the choice state is checked again right after the claim.
            if (Run.PendingVault) ClaimVault();
            if (!string.IsNullOrEmpty(Run.ChoiceKind)) return false;
            if (Bridge.PlayerCount == 0) { Notice("请先放置至少一个单位。"); return false; }
            // The battle is blocked while more units are placed than the bridge's limit allows.
            if (Bridge.PlayerCount > Bridge.UnitLimit) { Notice("队伍人数超过上限，请先移除单位。"); return false; }
            return true;
        }

        public void BattleStarted()
        {
            // The InBattle guard makes repeat start notifications harmless.
            if (InBattle || Run == null) return;
            selling = false;
            InBattle = true; Run.EncounterStarted = true;
            // Trait counts are snapshotted at battle start. Settlement, interest, the secret-class
            // milestones, vault bonuses and the out-of-encounter trait panel read this snapshot
            // instead of the live board.
            Run.LastTraits = Bridge.TraitCounts(true);
            Run.LastFactions = Run.LastTraits.Where(x => x.Value > 0).Select(x => x.Key).ToList();
            // HiddenRolls is set to 5 at each battle start, and RollShop lowers it by one per roll
            // until it reaches zero.
            Run.HiddenRolls = 5;
            Bridge.BeginEffects(); Save(); UpdateHud();
        }

        public void BattleEnded(bool won)
        {
            // The Settled flag makes settlement happen exactly once per encounter; later end
            // notifications are ignored until Launch clears it.
            if (Run == null || Run.Settled) return;
            Run.Settled = true; Run.LastWon = won; InBattle = false;
            Run.WinStreak = EconomyRules.NextWinStreak(Run.WinStreak, won);
            // Win-streak gold is paid on wins only, using the streak after it has been updated for
            // this result.
            if (won) Run.Gold += EconomyRules.WinStreakGold(Run.WinStreak);
            Bridge.RecoverAll(true);
            if (!won)
            {
                // Loss damage depends on the stage and the cursed_crown augment, and health is
                // clamped at 0; reaching exactly 0 marks the run dead, which blocks ContinueGame.
                Run.Health = System.Math.Max(0, Run.Health - Rules.LossDamage(Run.Stage, Has("cursed_crown")));
                Run.Dead = Run.Health == 0;
            }
            if (!Run.Dead)
            {
                // intentional_loss pays 5 gold and one free roll for each loss the player
                // survives.
                if (!won && Has("intentional_loss")) { Run.Gold += 5; Run.FreeRolls++; }
                // Cruel Pact is refunded at settlement, before the next shop is generated.
                Run.Health = AugmentRules.HealAfterSettlement(Run.Health, Run.MaxHealth, Has("cruel_pact"));
            }
            Save();
            MainPlugin.Log.LogInfo("Encounter settled " + Run.Stage + "-" + Run.Round + " won=" + won + " hp=" + Run.Health);
            UpdateHud();
        }

        /// <summary>
        /// After a loss the run stays settled with LastWon false, and the player goes back to the
        /// menu. ContinueGame then skips AdvanceAfterWin and relaunches the same stage and round.
        /// </summary>
        public void ContinueFromResult()
        {
            if (Run == null || !Run.Settled) return;
            if (!Run.LastWon)
            {
                MenuOpen = true;
                Bridge.ReturnToMenu();
                InEncounter = false;
                return;
            }
            // After a win the round advances before Launch. If Launch fails, the advance has
            // already been saved, so a later ContinueGame resumes at the new round.
            try { AdvanceAfterWin(); Launch(); }
            catch (System.Exception ex)
            {
                Bridge.CancelLoad();
                Notice("关卡加载失败：" + ex.Message);
                MainPlugin.Log.LogError(ex);
                UpdateHud();
            }
        }

        /// <summary>
        /// Applies all rewards for a won round and moves to the next one. Neutral-round loot comes
        /// first, then income, experience and milestones, and only then do Stage and Round change
        /// and the shop reroll.
        /// </summary>
        private void AdvanceAfterWin()
        {
            if (Rules.IsNeutral(Run.Stage, Run.Round))
            {
                // Neutral rounds from stage 5 onward open a vault at the next placement: the
                // cleared Vault and zero deadline make PlacementReady roll the rewards and start
                // the timer. Stage 1 gives novice loot, and stages 2–4 give three random one-star
                // cards costing the stage number.
                if (Run.Stage >= 5) { Run.PendingVault = true; Run.VaultDeadlineUtc = 0; Run.Vault.Clear(); }
                else if (Run.Stage == 1) NoviceLoot();
                else for (int i = 0; i < 3; i++) GrantRandomCard(Run.Stage, 1);
            }
            Run.Wins++;
            // Income is 5 base, plus interest of Gold/10 capped at 5 (7 with rich_get_richer),
            // plus pirate interest from the battle-start trait snapshot. For example, 63 gold
            // gives min(5, 6) = 5, for +10 in total; with rich_get_richer it gives min(7, 6) = 6,
            // for +11. Interest is based on gold after any neutral-round gold.
            Run.Gold += 5 + System.Math.Min(Has("rich_get_richer") ? 7 : 5, Run.Gold / 10)
                + TraitRules.PirateInterest(Run.LastTraits.TryGetValue("pirate", out int pirates) ? pirates : 0);
            // Every stored bonus whose key ends in ":payday" adds its accumulated value as extra
            // income on each win.
            foreach (var bonus in Run.Bonuses.Where(x => x.Key.EndsWith(":payday"))) Run.Gold += bonus.Value;
            GrantExperience(2);
            // Secret-class milestones are evaluated once per victory.
            if (Run.LastTraits.TryGetValue("secret", out int secret))
            {
                // The secret milestones add up: with 21 secret members the player gets both the
                // two free rolls and the 20 experience, and at 30 also the 15 gold.
                if (secret >= 9) Run.FreeRolls += 2;
                if (secret >= 21) GrantExperience(20);
                if (secret >= 30) Run.Gold += 15;
            }
            var next = Rules.Advance(Run.Stage, Run.Round);
            // Clearing Settled, EncounterStarted and EncounterId makes the next Launch treat this
            // as a new encounter.
            Run.Stage = next[0]; Run.Round = next[1]; Run.Settled = false; Run.EncounterStarted = false; Run.EncounterId = null;
            if (Has("trade_sector")) Run.FreeRolls++;
            PayNewRoundAugments();
            // A locked shop carries its offers, including bought slots, into the next round.
            if (!Run.Locked) RollShop();
            Save();
        }

        /// <summary>
        /// Stage-one neutral loot. random.Next(1, 3) yields 1 or 2 gear pieces, each a component
        /// 90% of the time; the cards branch grants 2 or 3 one-star cards costing 1 or 2; any other
        /// result grants one three-cost card.
        /// </summary>
        private void NoviceLoot()
        {
            string reward = Rules.NoviceReward(random.NextDouble());
            if (reward == "gear")
            {
                for (int i = random.Next(1, 3), g = 0; g < i; g++)
                    GrantGear(GearCatalog.RandomId(random, random.NextDouble() < 0.9));
            }
            else if (reward == "cards")
            {
                int count = random.Next(2, 4);
                for (int c = 0; c < count; c++) GrantRandomCard(random.Next(1, 3), 1);
            }
            else GrantRandomCard(3, 1);
        }

        /// <summary>
        /// Adds a card and lets Inventory merge duplicates, skipping protected (bridge-held) cards.
        /// Unknown unit ids are ignored.
        /// </summary>
        public void GrantCard(string id, int stars)
        {
            if (Run == null || GameDatabase.Find(id) == null) return;
            // Takes a token-to-stars snapshot so that stacks upgraded in place can be detected
            // afterwards. Tokens must be unique in the roster, because ToDictionary throws on a
            // duplicate key.
            var before = Run.Roster.ToDictionary(stack => stack.Token, stack => stack.Stars);
            var consumed = Inventory.Add(Run.Roster, id, stars, Bridge.ProtectedCards, OnCardUpgrade);
            // Tokens consumed by the merge and tokens whose star level changed are both reclaimed
            // from the board, so no on-field unit keeps representing a stack that no longer
            // matches it.
            consumed.AddRange(Run.Roster.Where(stack => before.ContainsKey(stack.Token) && before[stack.Token] != stack.Stars)
                .Select(stack => stack.Token));
            Bridge.ReclaimCards(consumed);
        }

        /// <summary>
        /// Same snapshot, merge and reclaim sequence as GrantCard, but it adds nothing and only
        /// merges what the roster already holds. It runs at every placement, so cards that were
        /// protected earlier can merge once they are released.
        /// </summary>
        private void MergeAvailableCards()
        {
            var before = Run.Roster.ToDictionary(stack => stack.Token, stack => stack.Stars);
            var consumed = Inventory.Merge(Run.Roster, Bridge.ProtectedCards, OnCardUpgrade);
            consumed.AddRange(Run.Roster.Where(stack => before.ContainsKey(stack.Token) && before[stack.Token] != stack.Stars)
                .Select(stack => stack.Token));
            Bridge.ReclaimCards(consumed);
        }
        /// <summary>
        /// When no unit of that cost can be drawn, the player gets gold equal to the cost instead,
        /// except that the 999 cost used by the vault's white bucket pays 99.
        /// </summary>
        public void GrantRandomCard(int cost, int stars)
        {
            NativeUnit unit = GameDatabase.Draw(random, cost);
            if (unit != null) GrantCard(unit.Id, stars);
            else Run.Gold += cost == 999 ? 99 : cost;
        }
        public void GrantGear(string id)
        {
            // Unknown gear ids are dropped silently; each grant creates a new instance, and
            // GearInstance sets its own token.
            if (GearCatalog.Find(id) == null) return;
            Run.Gear.Add(new GearInstance { DefId = id });
        }
        private void GrantExperience(int amount)
        {
            // Rules.GrantXp returns the new level and experience as a two-element array, so
            // level-ups, and any carry-over it computes, are handled there.
            var result = Rules.GrantXp(Run.Level, Run.Experience, amount);
            Run.Level = result[0];
            Run.Experience = result[1];
        }
        private void SpendGold(int amount)
        {
            // All purchases go through here, so the free-mode infinite-gold rule is applied in one
            // place.
            Run.Gold = Rules.GoldAfterSpend(Run.Gold, amount, Run.FreeMode && Run.FreeInfiniteGold);
        }

        /// <summary>
        /// The affordability rule depends on cruel_pact, which switches the cost from gold to
        /// health.
        /// </summary>
        public bool CanBuyExperience() { return CanEdit() && AugmentRules.CanBuyExperience(Run.Gold, Run.Health, Has("cruel_pact")); }
        public void BuyExperience()
        {
            if (!CanBuyExperience()) return;
            bool cruelPact = Has("cruel_pact");
            // With cruel_pact, experience costs 6 health instead of 4 gold. The HUD shows the same
            // 6 and 4 through XpCost.
            if (cruelPact) Run.Health -= 6; else SpendGold(4);
            GrantExperience(AugmentRules.PurchasedExperience(cruelPact, Has("level_up")));
            // The population display is refreshed because the level, and with it the unit limit,
            // may have changed.
            Save(); Bridge.RefreshPopulation(); UpdateHud();
            NativeUiAudio.UnitCardClick();
        }
        /// <summary>
        /// Shared precondition for staging edits: in an encounter, bridge ready, not fighting, not
        /// yet settled, and no choice pending.
        /// </summary>
        private bool CanEdit()
        {
            return InEncounter && Bridge.Ready && !InBattle && Run != null && !Run.Settled && string.IsNullOrEmpty(Run.ChoiceKind);
        }

        public void Buy(int index)
        {
            // Shop purchases are blocked while a vault is pending, because the vault takes the
            // shop's place in the HUD.
            if (!CanEdit() || Run.PendingVault || index < 0 || index >= Run.Shop.Count) return;
            Offer offer = Run.Shop[index];
            if (offer.Bought || Run.Gold < offer.Cost) return;
            SpendGold(offer.Cost);
            // Bought offers stay in the list as marked slots, so shop indexes do not shift under
            // the HUD.
            offer.Bought = true;
            GrantCard(offer.UnitId, offer.Stars);
            Save(); Bridge.RefreshAllowed(); UpdateHud();
            NativeUiAudio.UnitPurchased(GameDatabase.Find(offer.UnitId));
        }

        /// <summary>
        /// Rolls up to five offers; draws that return null are skipped, so the shop can have fewer
        /// than five slots. Each offer costs its unit's base cost.
        /// </summary>
        private void RollShop()
        {
            Run.Shop.Clear();
            for (int i = 0; i < 5; i++)
            {
                NativeUnit unit = GameDatabase.ShopDraw(random, Run);
                if (unit != null) Run.Shop.Add(new Offer { UnitId = unit.Id, Cost = unit.Cost });
            }
            if (Run.HiddenRolls > 0) Run.HiddenRolls--;
            // prismatic_ticket may give back a free roll on any roll, including the automatic
            // rolls after a round advance.
            if (Has("prismatic_ticket") && AugmentRules.TicketAward(random.NextDouble())) Run.FreeRolls++;
        }

        public void Refresh()
        {
            if (!CanEdit()) return;
            // While a vault is pending, a refresh rerolls the vault rewards for 1 gold instead of
            // rerolling the shop.
            if (Run.PendingVault)
            {
                if (Run.Gold < 1) return;
                SpendGold(1); RollVault();
            }
            else
            {
                // Free rolls are used before any gold. For example, with 1 free roll and 10 gold
                // the roll is free; with 0 free rolls and 1 gold nothing happens.
                bool paid = Run.FreeRolls <= 0;
                if (paid && Run.Gold < 2) return;
                if (paid) SpendGold(2); else Run.FreeRolls--;
                RollShop();
                // wise_spending may add experience per refresh; the population is refreshed
                // because a level-up can raise the unit limit.
                int refreshXp = Rules.RefreshExperience(Has("wise_spending"), false);
                if (refreshXp > 0)
                {
                    GrantExperience(refreshXp);
                    Bridge.RefreshPopulation();
                    Hud?.Notify("明智消费：经验 +" + refreshXp);
                }
            }
            Save(); UpdateHud();
            NativeUiAudio.UnitCardHover();
        }
        public void ToggleLock()
        {
            if (!CanEdit() || Run.PendingVault) return;
            Run.Locked = !Run.Locked; Save(); UpdateHud();
        }

        public void OpenSales()
        {
            if (!CanEdit() || Run.PendingVault) return;
            selling = true; UpdateHud();
        }
        public void CloseSales() { selling = false; UpdateHud(); }

        /// <summary>
        /// Accepts either "instance:&lt;token&gt;" for one specific stack (the 9-character prefix
        /// is cut off) or "unitId|stars" for any unprotected stack with that unit and star level.
        /// The second format matches the group keys built in UpdateHud.
        /// </summary>
        public void Sell(string key)
        {
            if (!CanEdit() || Run.PendingVault) return;
            CardStack stack;
            if (key.StartsWith("instance:"))
                stack = Run.Roster.FirstOrDefault(x => x.Token == key.Substring(9));
            else
            {
                var fields = key.Split(new[] { '|' });
                if (fields.Length != 2 || !int.TryParse(fields[1], out int star)) return;
                var preserved = Bridge.ProtectedCards;
                stack = Run.Roster.FirstOrDefault(x => x.UnitId == fields[0] && x.Stars == star && !preserved.Contains(x.Token));
            }
            if (stack == null) return;
            NativeUnit def = GameDatabase.Find(stack.UnitId);
            if (def == null) return;
            // The card is taken back from the board before it leaves the roster, so no placed unit
            // is left pointing at a removed stack.
            Bridge.ReclaimCards(new[] { stack.Token });
            Run.Roster.Remove(stack);
            Run.Gold += Rules.SalePrice(def.Cost, stack.Stars);
            Save(); Bridge.RefreshRoster(); UpdateHud();
        }

        /// <summary>
        /// Unequipping releases a protected card, so the roster goes through the same merge and
        /// reclaim sequence right after, and the freed card can combine with matching stacks.
        /// </summary>
        public void Unequip(string instanceKey)
        {
            if (!CanEdit()) return;
            Bridge.Unequip(instanceKey);
            var before = Run.Roster.ToDictionary(stack => stack.Token, stack => stack.Stars);
            var consumed = Inventory.Merge(Run.Roster, Bridge.ProtectedCards, OnCardUpgrade);
            consumed.AddRange(Run.Roster.Where(stack => before.ContainsKey(stack.Token) && before[stack.Token] != stack.Stars)
                .Select(stack => stack.Token));
            Bridge.ReclaimCards(consumed);
            Save(); UpdateHud();
        }

        /// <summary>
        /// Rolls a set of augments that all share one tier. The faction keys are passed so that
        /// faction-linked augments can be limited to known factions.
        /// </summary>
        private void OfferAugments()
        {
            var offered = AugmentCatalog.RollSameTier(random, Run.Augments, GameDatabase.Factions.Keys.ToArray());
            // When no options were rolled, nothing happens and no round is consumed.
            if (offered.Count > 0 && Has("at_what_cost"))
            {
                // After rolling, this augment auto-takes one option and records the round as consumed.
                ApplyAugment(offered[random.Next(offered.Count)]);
                if (!Run.AugmentRounds.Contains(Run.Serial)) Run.AugmentRounds.Add(Run.Serial);
                Run.PendingChoices.Clear(); Run.ChoiceKind = null; Save(); return;
            }
            if (offered.Count == 0) return;
            // The choice lists are parallel: PendingChoices, ChoiceRerolled and ChoiceRerollCounts
            // share one index per option, and ChoiceSeen starts as a copy of the offer and grows
            // with each reroll.
            Run.ChoiceKind = "augment";
            Run.PendingChoices = offered;
            // The tier of the first option stands for the whole offer, which is valid because the
            // roll returns a single tier.
            Run.ChoiceTier = AugmentCatalog.Find(offered[0]).Tier;
            Run.ChoiceRerolled = offered.Select(_ => false).ToList();
            Run.ChoiceRerollCounts = offered.Select(_ => 0).ToList();
            Run.ChoiceSeen = offered.ToList();
            Save();
        }
        /// <summary>
        /// Repairs a saved augment choice at placement. Any unknown id or mixed tiers triggers a
        /// full re-roll; otherwise the tier is re-derived and the reroll lists are brought to the
        /// option count.
        /// </summary>
        private void EnsureAugmentChoiceState()
        {
            var offered = Run.PendingChoices.Select(AugmentCatalog.Find).Where(a => a != null).ToList();
            if (offered.Count != Run.PendingChoices.Count
                || offered.Select(a => a.Tier).Distinct().Count() > 1)
            {
                // Legacy and corrupted saves do not carry a trustworthy pair; regenerate one coherent tier.
                OfferAugments(); return;
            }
            if (offered.Count == 0) return;
            Run.ChoiceTier = offered[0].Tier;
            Run.ChoiceRerollCounts = AugmentRerollRules.Restore(
                Run.ChoiceRerollCounts, Run.ChoiceRerolled, Run.PendingChoices.Count);
            while (Run.ChoiceRerolled.Count < Run.PendingChoices.Count) Run.ChoiceRerolled.Add(false);
        }
        /// <summary>
        /// A slot can be rerolled only while an augment choice is open, when its index is valid in
        /// both the options and the count list, when it has rerolls left, and when at least one
        /// eligible augment of the same tier remains given the current options.
        /// </summary>
        private bool CanRerollChoice(int index)
        {
            return Run != null && Run.ChoiceKind == "augment" && index >= 0 && index < Run.PendingChoices.Count
                && index < Run.ChoiceRerollCounts.Count
                && AugmentRerollRules.Remaining(Run.ChoiceRerollCounts[index]) > 0
                && AugmentCatalog.Eligible(Run.Augments, GameDatabase.Factions.Keys.ToArray(),
                    Run.ChoiceTier, Run.PendingChoices).Count > 0;
        }
        public void RerollChoice(int index)
        {
            // Unlike edits through CanEdit, rerolling is allowed while a choice is pending, since
            // that is exactly when it is needed.
            if (!InEncounter || InBattle || !Bridge.Ready || !CanRerollChoice(index)) return;
            var pool = AugmentCatalog.Eligible(Run.Augments, GameDatabase.Factions.Keys.ToArray(),
                Run.ChoiceTier, Run.PendingChoices);
            Run.PendingChoices[index] = pool[random.Next(pool.Count)].Id;
            Run.ChoiceRerollCounts[index]++;
            Run.ChoiceRerolled[index] = true;
            // The replacement is added to ChoiceSeen; the replaced option stays there as well.
            Run.ChoiceSeen.Add(Run.PendingChoices[index]);
            Save(); UpdateHud();
        }
        /// <summary>
        /// Offers a free one-star unit chosen from up to five shop-style draws; if every draw
        /// fails, no pick is opened at all.
        /// </summary>
        private void OfferPick()
        {
            Run.ChoiceKind = "pick";
            Run.PendingChoices.Clear();
            for (int i = 0; i < 5; i++)
            {
                NativeUnit unit = GameDatabase.ShopDraw(random, Run);
                if (unit != null) Run.PendingChoices.Add(unit.Id);
            }
            if (Run.PendingChoices.Count == 0) Run.ChoiceKind = null;
            Save();
        }

        /// <summary>
        /// Resolves the pending augment or pick. Ids that are not among the current options are
        /// ignored, so stale HUD clicks have no effect.
        /// </summary>
        public void Choose(string id)
        {
            if (!InEncounter || InBattle || Run == null || !Run.PendingChoices.Contains(id)) return;
            if (Run.ChoiceKind == "augment")
            {
                // Same-tier offers prevent duplicates now, but the action boundary remains authoritative for old UI state.
                if (Run.Augments.Contains(id)) return;
                ApplyAugment(id);
                if (!Run.AugmentRounds.Contains(Run.Serial)) Run.AugmentRounds.Add(Run.Serial);
            }
            else if (Run.ChoiceKind == "pick")
            {
                GrantCard(id, 1);
                // The pick round is recorded so that PlacementReady does not offer another pick in
                // the same round.
                Run.PickRounds.Add(Run.Serial);
            }
            Run.PendingChoices.Clear(); Run.ChoiceKind = null;
            Save(); Bridge.RefreshAllowed(); UpdateHud();
        }

        /// <summary>
        /// The id is added before its effects run, so any Has(id) check reached from here already
        /// sees it. The augment's faction, if any, also earns a heart.
        /// </summary>
        private void ApplyAugment(string id)
        {
            Run.Augments.Add(id);
            var augment = AugmentCatalog.Find(id);
            if (augment.Faction != null) AddHeart(augment.Faction);
            switch (id)
            {
                case "tiny_titans": Run.Health += 20; Run.MaxHealth += 20; break;
                case "spoon": GrantExperience(10); break;
                case "rich_get_richer": Run.Gold += 10; break;
                case "windfall_silver": Run.Gold += 20; break;
                case "windfall_gold": Run.Gold += 30; break;
                case "windfall_prismatic": Run.Gold += 40; break;
                case "grab_bag": for (int i=0;i<2;i++) GrantGear(GearCatalog.RandomId(random, true)); break;
                case "threes_company": for (int i=0;i<3;i++) GrantRandomCard(3, 2); break;
                case "five_cost_two_star": GrantRandomCard(5, 2); break;
                case "gold_twenty_one": Run.Gold += 21; break;
                case "dont_miss":
                    // dont_miss grants one one-star copy of every one-cost unit, each through
                    // GrantCard, so existing copies may merge straight away.
                    foreach (var unit in GameDatabase.Units.Where(u => u.Cost == 1).ToArray()) GrantCard(unit.Id, 1);
                    break;
                case "hearts_gold": foreach (var f in AugmentCatalog.RollHearts(random, false, GameDatabase.Factions.Keys)) AddHeart(f); break;
                case "hearts_prismatic": foreach (var f in AugmentCatalog.RollHearts(random, true)) AddHeart(f); break;
                case "trade_sector": Run.FreeRolls++; break;
                case "sword_overflow": for (int i=0;i<4;i++) GrantGear("sword"); break;
                case "belt_overflow": for (int i=0;i<4;i++) GrantGear("belt"); break;
                case "glove_overflow": for (int i=0;i<4;i++) GrantGear("glove"); break;
                // Every gear piece that EconomyRules.CanUpgrade accepts is turned into its
                // "radiant_" variant in place, keeping its token. Only when nothing qualifies is a
                // random radiant piece granted instead. The bridge refreshes equipment because
                // equipped pieces may have changed.
                case "quality_over_quantity":
                    bool upgraded = false;
                    foreach (var item in Run.Gear)
                    {
                        GearDef def = GearCatalog.Find(item.DefId);
                        if (EconomyRules.CanUpgrade(def))
                        {
                            item.DefId = "radiant_" + def.Id;
                            upgraded = true;
                        }
                    }
                    if (!upgraded) GrantGear(GearCatalog.RandomId(random, false, true));
                    Bridge.RefreshEquipment();
                    break;
                // Raises the level to at least 6, resetting experience only when it actually
                // raises it, and then adds 4 experience.
                case "at_what_cost": if (Run.Level < 6) { Run.Level = 6; Run.Experience = 0; } GrantExperience(4); break;
                case "radiant_relics": for (int i=0;i<2;i++) GrantGear(GearCatalog.RandomId(random, false, true)); break;
                // Starts a six-round experience schedule and stores the current serial in
                // GrowthLastPaidSerial, which PayNewRoundAugments later passes to
                // GrowthExperience.
                case "explosive_growth": Run.GrowthRoundsRemaining = 6; Run.GrowthLastPaidSerial = Run.Serial; break;
                case "four_cost_reinforcements": GrantRandomCard(4, 2); break;
                // Pays 4 gold at once and stores the current serial for the later per-round
                // free-roll check.
                case "dd_block": Run.Gold += 4; Run.DdLastPaidSerial = Run.Serial; break;
                case "one_two_two_three": foreach (int cost in new[] { 1, 2, 2, 3 }) GrantRandomCard(cost, 1); break;
                case "roll_for_days": Run.FreeRolls += 15; break;
                // Rerolls every owned card into a unit one cost higher.
                case "recombobulator": RecombineCards(); break;
            }
            // The population is always refreshed, since several effects change level or roster
            // size.
            Bridge.RefreshPopulation();
        }

        /// <summary>
        /// Callback that Inventory calls on each star-up; star_up_luck turns every upgrade into one
        /// free roll.
        /// </summary>
        private void OnCardUpgrade()
        {
            if (Has("star_up_luck")) Run.FreeRolls++;
        }
        /// <summary>
        /// Round-start income for augments with per-round payouts. The last-paid serials are passed
        /// by reference, so AugmentRules both decides and records each payout.
        /// </summary>
        private void PayNewRoundAugments()
        {
            if (Has("explosive_growth"))
            {
                int xp = AugmentRules.GrowthExperience(
                    Run.Serial, ref Run.GrowthRoundsRemaining, ref Run.GrowthLastPaidSerial);
                if (xp > 0) { GrantExperience(xp); Bridge.RefreshPopulation(); }
            }
            if (Has("dd_block")) Run.FreeRolls += AugmentRules.RoundFreeRoll(Run.Serial, ref Run.DdLastPaidSerial);
        }
        /// <summary>
        /// All cards are reclaimed from the board first, because their unit ids change. A card
        /// whose unit is unknown, or that has no unit at cost+1, is left as it is; star levels are
        /// kept.
        /// </summary>
        private void RecombineCards()
        {
            var cards = Run.Roster.ToArray();
            Bridge.ReclaimCards(cards.Select(c => c.Token));
            foreach (var card in cards)
            {
                NativeUnit current = GameDatabase.Find(card.UnitId);
                if (current == null) continue;
                NativeUnit next = GameDatabase.Draw(random, current.Cost + 1);
                if (next != null) card.UnitId = next.Id;
            }
        }

        /// <summary>
        /// Only known heart factions and classes can hold hearts; other keys are ignored. The count
        /// for each key starts at 0 and goes up by one per grant.
        /// </summary>
        private void AddHeart(string key)
        {
            if (!AugmentCatalog.HeartFactions.Contains(key) && !ClassRules.IsClass(key)) return;
            if (!Run.Hearts.ContainsKey(key)) Run.Hearts[key] = 0;
            Run.Hearts[key]++;
        }

        /// <summary>
        /// Builds an unclaimed gear reward for the vault. The label is read from the catalog, so
        /// the rolled id must exist there.
        /// </summary>
        private Reward GearReward(bool component, bool radiant = false) { string id = GearCatalog.RandomId(random, component, radiant); return new Reward { Kind = "gear", Id = id, Label = GearCatalog.Find(id).Name }; }
        /// <summary>
        /// Same fallback as GrantRandomCard: when no unit of that cost exists, the reward becomes
        /// gold equal to the cost, or 99 for cost 999.
        /// </summary>
        private Reward CardReward(int cost, int stars = 1) { NativeUnit unit = GameDatabase.Draw(random, cost); return unit == null ? new Reward { Kind = "gold", Amount = cost == 999 ? 99 : cost, Label = "金币" } : new Reward { Kind = "card", Id = unit.Id, Stars = stars, Label = unit.Name + " " + stars + "星" }; }
        /// <summary>
        /// Factions active in the last battle-start trait snapshot.
        /// </summary>
        private string[] ActiveBonusFactions()
        {
            return Run.LastTraits.Where(p => EconomyRules.TraitActive(p.Key, p.Value)).Select(p => p.Key).ToArray();
        }
        /// <summary>
        /// Builds a stat or payday bonus for a faction. With no forced faction and none active it
        /// falls back to a gold reward. The id takes the form "faction:key", which ClaimVault
        /// stores and AdvanceAfterWin scans for ":payday".
        /// </summary>
        private Reward BonusReward(string f = null)
        {
            string[] active = ActiveBonusFactions();
            if (f == null && active.Length == 0) return VaultGoldReward();
            f = f ?? active[random.Next(active.Length)];
            string[] values = { "health", "damage", "haste", "payday" };
            string key = values[random.Next(values.Length)];
            string label = key == "payday" ? "发薪日＋1金币" : key == "health" ? "生命＋10%" : key == "damage" ? "伤害＋10%" : "攻速＋10%";
            return new Reward { Kind = "bonus", Id = f + ":" + key, Label = GameDatabase.FactionName(f) + " · " + label };
        }
        private Reward VaultGoldReward()
        {
            return new Reward { Kind = "gold", Amount = EconomyRules.TreasuryGold(random.NextDouble(), random.Next(0, int.MaxValue)), Label = "金币" };
        }

        /// <summary>
        /// Rebuilds the vault rewards from a weighted bucket roll. Every bucket replaces the whole
        /// reward list, so a paid vault refresh never keeps old rewards.
        /// </summary>
        private void RollVault()
        {
            Run.Vault.Clear();
            string bucket = Rules.RollTreasury(random.NextDouble());
            switch (bucket)
            {
                case "gold99": Run.Vault.Add(VaultGoldReward()); break;
                case "fiveGear": for (int i=0;i<5;i++) Run.Vault.Add(GearReward(false)); break;
                // A fiveBonus vault chooses one active faction for all five bonuses. With none
                // active, each BonusReward call falls back to gold.
                case "fiveBonus":
                    string[] bonusFactions = ActiveBonusFactions();
                    string chosen = bonusFactions.Length == 0 ? null : bonusFactions[random.Next(bonusFactions.Length)];
                    for (int i=0;i<5;i++) Run.Vault.Add(BonusReward(chosen));
                    break;
                // random.Next(5, 7) gives cost 5 or 6; the high-cost buckets give 10 or 20.
                case "twoStar56": Run.Vault.Add(CardReward(random.Next(5, 7), 2)); break;
                case "threeStar56": Run.Vault.Add(CardReward(random.Next(5, 7), 3)); break;
                case "highCost": Run.Vault.Add(CardReward(10 + random.Next(2) * 10)); break;
                case "twoStarHigh": Run.Vault.Add(CardReward(10 + random.Next(2) * 10, 2)); break;
                case "white": Run.Vault.Add(CardReward(999)); break;
                // The augment reward carries no id; it only tells ClaimVault to open an augment
                // choice.
                case "augment": Run.Vault.Add(new Reward { Kind = "augment", Label = "海克斯三选一" }); break;
                case "completed": Run.Vault.Add(GearReward(false)); break;
                case "radiant": Run.Vault.Add(GearReward(false, true)); break;
                // The default bucket is a mixed bundle: a gear piece that is a component half the
                // time, gold, a bonus, one card costing 3–6, and, half the time, an extra
                // component, for four or five rewards.
                default: Run.Vault.Add(GearReward(random.NextDouble() < .5)); Run.Vault.Add(VaultGoldReward()); Run.Vault.Add(BonusReward()); Run.Vault.Add(CardReward(random.Next(3, 7))); if (random.Next(2) == 0) Run.Vault.Add(GearReward(true)); break;
            }
        }

        /// <summary>
        /// Grants every vault reward at once; there is no per-item pick. Tick calls it
        /// automatically when the deadline passes and CanStart calls it before combat, and CanEdit
        /// makes both calls do nothing while a choice is open.
        /// </summary>
        public void ClaimVault()
        {
            if (!CanEdit() || !Run.PendingVault) return;
            bool grantedAugment = false;
            foreach (Reward r in Run.Vault)
            {
                switch (r.Kind)
                {
                    case "gear": GrantGear(r.Id); break;
                    case "gold": Run.Gold += r.Amount; break;
                    case "card": GrantCard(r.Id, r.Stars); break;
                    case "bonus":
                        if (!Run.Bonuses.ContainsKey(r.Id)) Run.Bonuses[r.Id] = 0;
                        Run.Bonuses[r.Id] += r.Amount;
                        break;
                    // The augment offer is deferred until the vault is cleared, so OfferAugments
                    // runs with PendingVault already false.
                    case "augment":
                        grantedAugment = true;
                        break;
                }
            }
            Run.PendingVault = false; Run.Vault.Clear(); Run.VaultDeadlineUtc = 0;
            if (grantedAugment) OfferAugments();
            Save(); Bridge.RefreshAllowed(); UpdateHud();
        }

        /// <summary>
        /// Dropping gear on another unequipped piece combines the two: the source is removed and
        /// the target is changed in place, keeping its token. Otherwise the bridge tries to equip
        /// the piece at the drop position. Equipped pieces cannot be dragged or combined.
        /// </summary>
        public void DropGear(string token, string targetGearToken, Vector2 pos)
        {
            if (!CanEdit() || Run.PendingVault) return;
            GearInstance source = Run.Gear.FirstOrDefault(g => g.Token == token);
            if (source == null || Bridge.IsEquipped(token)) return;
            if (!string.IsNullOrEmpty(targetGearToken) && targetGearToken != token)
            {
                GearInstance other = Run.Gear.FirstOrDefault(g => g.Token == targetGearToken);
                if (other == null || Bridge.IsEquipped(other.Token)) return;
                string combined = GearCatalog.Combine(source.DefId, other.DefId);
                // Invalid recipes leave both pieces unchanged and post a notice.
                if (combined == null) { Notice("这两件装备不能合成。"); return; }
                Run.Gear.Remove(source);
                other.DefId = combined;
            }
            else if (!Bridge.Equip(source, pos))
            {
                Notice("把装备拖到己方场上单位，或拖到另一件散件上。");
                return;
            }
            else NativeUiAudio.EquipmentPlaced();
            Save(); UpdateHud();
        }

        /// <summary>
        /// Stores the text for later HUD models and also shows it as a transient notification.
        /// </summary>
        public void Notice(string text) { status = text; Hud?.Notify(text); }

        /// <summary>
        /// Rebuilds the whole HUD model from current state. It does nothing until a HUD is
        /// attached.
        /// </summary>
        public void UpdateHud()
        {
            if (Hud == null) return;
            UiText.Refresh();
            if (InEncounter) Bridge.RefreshGold();
            memberViews.Clear();
            traitDetails.Clear();
            // Outside an encounter, the menu button is injected again on every HUD rebuild while
            // the main menu scene is loaded.
            if (!InEncounter && SceneManager.GetSceneByName("MainMenu").isLoaded) Bridge.InjectMenu();
            // Fighting covers the settled result screen as well as combat. InBattle additionally
            // covers the time the bridge is not yet ready, so the HUD disables staging input then
            // too.
            var model = new HudModel {
                Menu = MenuOpen, FreeSetup = freeSetup, Visible = InEncounter,
                HasRun = Run != null && !Run.Dead, Fighting = InBattle || (Run != null && Run.Settled),
                InBattle = InBattle || (Run != null && Run.Settled) || (InEncounter && !Bridge.Ready),
                Status = status, CoinIcon = GameDatabase.CoinIcon, Selling = selling };
            if (Run != null)
            {
                model.ContinueLabel = "继续 · " + Run.Health + "血 · " + Run.Stage + "-" + Run.Round;
                model.Header = "回合 " + Run.Stage + "-" + Run.Round + "    生命 " + Run.Health + " / " + Run.MaxHealth;
                model.Economy = "等级 " + Run.Level + "  经验 " + Run.Experience + "/" + Rules.XpNeeded(Run.Level)
                                + "  人数 " + Bridge.PlayerCount + "/" + (Run.FreeMode && Run.FreeUnlimitedPlacement ? "∞" : Bridge.UnitLimit.ToString())
                                + "    金币 " + Run.Gold;
                model.Health = Run.Health; model.MaxHealth = Run.MaxHealth; model.RoundText = "回合 " + Run.Stage + "-" + Run.Round;
                model.FreeRolls = Run.FreeRolls;
                model.XpUsesHealth = Has("cruel_pact");
                // These cost figures are shown only; BuyExperience applies its own 6 health or 4
                // gold.
                model.XpCost = model.XpUsesHealth ? 6 : 4;
                model.CanBuyXp = CanBuyExperience();
                // Level 40 shows a max-level label instead of an experience target.
                model.LevelInfo = (UiText.LanguageKey == "LANG_ZH_CN" ? Run.Level + "级" : UiText.Text("等级 ") + Run.Level)
                                  + "      " + Run.Experience + "/" + (Run.Level < 40 ? Rules.XpNeeded(Run.Level).ToString() : "满级");
                model.PopulationInfo = "人数 " + Bridge.PlayerCount + " / " + (Run.FreeMode && Run.FreeUnlimitedPlacement ? "∞" : Bridge.UnitLimit.ToString());
                model.GoldText = Run.FreeMode && Run.FreeInfiniteGold ? "∞" : Run.Gold.ToString();
                model.Locked = Run.Locked; model.Vault = Run.PendingVault;
                // Before PlacementReady sets a deadline the countdown shows the full 60 seconds;
                // afterwards it counts down from the stored UTC ticks and never goes below 0.
                model.VaultSeconds = Run.VaultDeadlineUtc <= 0 ? 60 : Mathf.Max(0, (float)TimeSpan.FromTicks(Run.VaultDeadlineUtc - DateTime.UtcNow.Ticks).TotalSeconds);
                // One color per shop-odds tier, matched by index to the weights that
                // Rules.ShopWeights returns for the effective shop level.
                string[] colors = { "#BDBDBD", "#4ED65C", "#45B2FF", "#BD68EC", "#F8D24A", "#FF9B42", "#FF4D4D", "#E32C64", "#FFFFFF" };
                double[] odds = Rules.ShopWeights(AugmentRules.ShopLevel(Run.Level, Has("high_end_shopping")));
                model.Odds = string.Join("  ", odds.Select((p, i) => "<color=" + colors[i] + ">" + (p*100).ToString("0.#") + "%</color>"));
                // While a vault is pending, its rewards fill the offer row instead of the shop,
                // all shown as free.
                if (Run.PendingVault)
                {
                    foreach (Reward reward in Run.Vault)
                    {
                        NativeUnit vaultUnit = reward.Kind == "card" ? GameDatabase.Find(reward.Id) : null;
                        GearDef vaultGear = reward.Kind == "gear" ? GearCatalog.Find(reward.Id) : null;
                        string bonusFaction = reward.Kind == "bonus" && reward.Id != null ? reward.Id.Split(new[] { ':' })[0] : null;
                        var icon = bonusFaction == null ? null : GameDatabase.TraitIcon(bonusFaction);
                        // Card rewards use the unit's faction icon, replacing any bonus icon
                        // chosen just above.
                        if (vaultUnit != null) GameDatabase.FactionIcons.TryGetValue(vaultUnit.Faction, out icon);
                        model.Offers.Add(new SlotView { Id = reward.Id, Name = vaultGear?.Name ?? reward.Label,
                            Subtitle = vaultGear != null ? GearAttributes(vaultGear) : reward.Kind == "gold" ? reward.Amount + "金币" : "免费领取",
                            Description = vaultGear?.Description ?? (reward.Kind == "bonus" ? reward.Label : null),
                            Icon = vaultUnit?.Icon ?? (vaultGear != null ? GameDatabase.GearIcon(reward.Id) : (reward.Kind == "bonus" ? icon : (reward.Kind == "gold" ? GameDatabase.CoinIcon : null))),
                            UnitCard = vaultUnit != null, ItemCard = vaultGear != null, GearComponent = vaultGear != null && vaultGear.Component,
                            Radiant = vaultGear != null && vaultGear.Radiant, Stars = reward.Stars, Price = 0,
                            FactionName = vaultUnit == null ? null : GameDatabase.FactionName(vaultUnit.Faction), FactionIcon = icon,
                            FactionColor = UiPalette.Faction(vaultUnit?.Faction),
                            Color = vaultUnit != null ? UiPalette.Quality(vaultUnit.Cost) : (vaultGear != null && vaultGear.Radiant ? new Color(1f, .85f, .25f) : Color.white) });
                    }
                }
                else foreach (Offer offer in Run.Shop)
                {
                    NativeUnit unit = GameDatabase.Find(offer.UnitId);
                    Sprite icon = null; if (unit != null) GameDatabase.FactionIcons.TryGetValue(unit.Faction, out icon);
                    // Bought slots stay visible but lose their icon and price label, and an offer
                    // is enabled only when it is unbought and affordable.
                    model.Offers.Add(new SlotView { Id = offer.UnitId, Name = offer.Bought ? "已购买" : unit?.Name ?? "单位",
                        Subtitle = offer.Bought ? "" : offer.Cost + "金币", Icon = offer.Bought ? null : unit?.Icon,
                        UnitCard = !offer.Bought, Purchased = offer.Bought, Stars = offer.Stars, Price = offer.Cost,
                        FactionName = unit == null ? null : GameDatabase.FactionName(unit.Faction),
                        Color = UiPalette.Quality(offer.Cost), FactionColor = UiPalette.Faction(unit?.Faction),
                        FactionIcon = offer.Bought ? null : icon, Enabled = !offer.Bought && Run.Gold >= offer.Cost });
                }
                // Faction badges are added only to unit cards that are still purchasable.
                foreach (SlotView offer in model.Offers)
                    if (offer.UnitCard && !offer.Purchased)
                        SetUnitBadges(offer, GameDatabase.Find(offer.Id));
                // Only unequipped gear is listed in the bench row; equipped gear shows on its
                // unit.
                foreach (GearInstance gear in Run.Gear.Where(g => !Bridge.IsEquipped(g.Token)))
                {
                    GearDef def = GearCatalog.Find(gear.DefId);
                    if (def != null) model.Gear.Add(new SlotView { Id = gear.Token, Name = def.Name,
                        Subtitle = GearAttributes(def), Description = def.Description, ItemCard = true, GearComponent = def.Component, Radiant = def.Radiant,
                        Icon = GameDatabase.GearIcon(gear.DefId), Color = def.Radiant ? new Color(1f, .85f, .25f) : Color.white });
                }
                // Recipe icons are resolved for bench gear, looked up through its instance, and
                // for vault gear rewards, whose ids are definition ids.
                foreach (SlotView item in model.Gear.Concat(model.Offers.Where(x => x.ItemCard)))
                {
                    GearInstance source = Run.Gear.FirstOrDefault(g => g.Token == item.Id);
                    GearDef def = GearCatalog.Find(source == null ? item.Id : source.DefId);
                    if (def == null) continue;
                    item.ResultIcon = item.Icon;
                    if (def.RecipeA != null) item.RecipeA = GameDatabase.GearIcon(def.RecipeA);
                    if (def.RecipeB != null) item.RecipeB = GameDatabase.GearIcon(def.RecipeB);
                }
                HashSet<string> protectedIds = Bridge.ProtectedCards;
                // Unprotected cards are grouped by "unitId|stars", the same key format that Sell
                // accepts.
                foreach (var group in Run.Roster.Where(card => !protectedIds.Contains(card.Token))
                    .GroupBy(card => card.UnitId + "|" + card.Stars))
                {
                    CardStack stack = group.First(); NativeUnit unit = GameDatabase.Find(stack.UnitId);
                    model.Owned.Add(new SlotView { Id = group.Key, Name = unit?.Name ?? "单位", Icon = unit?.Icon,
                        Subtitle = stack.Stars + "星 ×" + group.Count() + " · 右键出售" });
                }
                foreach (SlotView equipped in Bridge.EquippedViews()) model.Owned.Add(equipped);
                // Fills in each owned slot from the roster. A slot whose card or unit cannot be
                // resolved is left out of the sale list.
                foreach (SlotView item in model.Owned)
                {
                    var card = item.Id.StartsWith("instance:")
                        ? Run.Roster.FirstOrDefault(x => x.Token == item.Id.Substring(9))
                        : Run.Roster.FirstOrDefault(x => x.UnitId + "|" + x.Stars == item.Id && !protectedIds.Contains(x.Token));
                    NativeUnit unit = card == null ? null : GameDatabase.Find(card.UnitId);
                    if (unit == null) continue;
                    item.Category = unit.Faction; item.FactionName = GameDatabase.FactionName(unit.Faction);
                    item.Price = Rules.SalePrice(unit.Cost, card.Stars);
                    item.UnitCard = true; item.Stars = card.Stars; item.Color = UiPalette.Quality(unit.Cost);
                    item.FactionColor = UiPalette.Faction(unit.Faction);
                    GameDatabase.FactionIcons.TryGetValue(unit.Faction, out item.FactionIcon);
                    SetUnitBadges(item, unit);
                    item.Description = card.Stars + "星 · " + item.Subtitle;
                    // Equipped entries are labeled as equipped; grouped entries show the current
                    // count of unprotected copies.
                    item.Subtitle = item.Id.StartsWith("instance:")
                        ? card.Stars + "星 · 已装备"
                        : card.Stars + "星 ×" + Run.Roster.Count(x => x.UnitId == card.UnitId && x.Stars == card.Stars && !protectedIds.Contains(x.Token));
                    item.Enabled = CanEdit() && !Run.PendingVault;
                    model.SaleCards.Add(item);
                }
                // Sale factions follow the order of HeartFactions; factions not in that list get
                // index -1 and therefore sort first.
                foreach (string faction in model.SaleCards.SelectMany(x => x.FactionBadges).Select(x => x.Id).Distinct()
                    .OrderBy(x => Array.IndexOf(AugmentCatalog.HeartFactions, x)))
                    model.SaleFactions.Add(new SlotView { Id = faction, Name = GameDatabase.FactionName(faction),
                        Icon = GameDatabase.TraitIcon(faction), FactionColor = UiPalette.Faction(faction),
                        Description = TraitDetails(faction), Members = MembersFor(faction) });
                // During an encounter the trait panel reflects the live board; otherwise it shows
                // the last battle-start snapshot.
                Dictionary<string, int> displayedTraits = InEncounter ? Bridge.TraitCounts(true) : Run.LastTraits;
                // Active traits come first, then higher counts; ties put ordinary factions before
                // secret and legacy, and those before classes.
                foreach (var trait in displayedTraits.Where(x => x.Value > 0)
                    .OrderByDescending(x => EconomyRules.TraitActive(x.Key, x.Value))
                    .ThenByDescending(x => x.Value)
                    .ThenBy(x => ClassRules.IsClass(x.Key) ? 2 : x.Key == "secret" || x.Key == "legacy" ? 1 : 0))
                {
                    Sprite icon = GameDatabase.TraitIcon(trait.Key);
                    model.Traits.Add(new SlotView { Id = trait.Key, Name = GameDatabase.FactionName(trait.Key),
                        Count = trait.Value, ActivationCount = TraitRules.FirstThreshold(trait.Key),
                        Maxed = TraitRules.Maxed(trait.Key, trait.Value),
                        FactionColor = UiPalette.Faction(trait.Key),
                        Subtitle = TraitText.Progress(trait.Key, trait.Value), Description = TraitDetails(trait.Key),
                        Members = MembersFor(trait.Key), Icon = icon,
                        Color = EconomyRules.TraitActive(trait.Key, trait.Value) ? Color.white : Color.gray });
                }
                foreach (string id in Run.Augments)
                {
                    AugmentDef augment = AugmentCatalog.Find(id);
                    if (augment != null) model.Augments.Add(new SlotView { Id = id, Name = augment.Name, Description = augment.Description, Color = AugmentColor(augment.Tier) });
                }
                // The title is chosen from ChoiceKind alone; when no choice is open it is set but
                // no choices are added.
                model.ChoiceTitle = Run.ChoiceKind == "augment" ? "选择海克斯强化" : "免费卡牌 · 五选一";
                for (int i = 0; i < Run.PendingChoices.Count; i++)
                {
                    string id = Run.PendingChoices[i];
                    if (Run.ChoiceKind == "augment")
                    {
                        var augment = AugmentCatalog.Find(id);
                        if (augment != null) model.Choices.Add(new ChoiceView { Id = id, Name = augment.Name, Description = augment.Description,
                            Tier = augment.Tier, Color = AugmentColor(augment.Tier), CanReroll = CanRerollChoice(i),
                            Rerolled = i < Run.ChoiceRerolled.Count && Run.ChoiceRerolled[i],
                            RerollsRemaining = AugmentRerollRules.Remaining(
                                i < Run.ChoiceRerollCounts.Count ? Run.ChoiceRerollCounts[i] : 0) });
                    }
                    else
                    {
                        var unit = GameDatabase.Find(id);
                        if (unit != null)
                        {
                            Sprite icon = null; GameDatabase.FactionIcons.TryGetValue(unit.Faction, out icon);
                            model.Choices.Add(new ChoiceView { Id = id, Name = unit.Name, Description = unit.Cost + "费 · " + GameDatabase.FactionName(unit.Faction),
                                Icon = unit.Icon, UnitCard = true, FactionName = GameDatabase.FactionName(unit.Faction), FactionIcon = icon,
                                FactionColor = UiPalette.Faction(unit.Faction), Color = UiPalette.Quality(unit.Cost) });
                        }
                    }
                }
            }
            // A second pass gives unit-pick choices their full badge list, using the first badge
            // as the primary faction and listing every trait in the description, which replaces
            // the single-faction text set above.
            foreach (ChoiceView choice in model.Choices)
                if (choice.UnitCard)
                {
                    NativeUnit unit = GameDatabase.Find(choice.Id);
                    if (unit != null)
                    {
                        choice.FactionBadges = UnitBadges(unit);
                        if (choice.FactionBadges.Count > 0)
                        {
                            FactionBadgeView primary = choice.FactionBadges[0];
                            choice.FactionName = primary.Name; choice.FactionIcon = primary.Icon; choice.FactionColor = primary.Color;
                        }
                        choice.Description = unit.Cost + "费 · " + string.Join(" / ", choice.FactionBadges.Select(f => f.Name));
                    }
                }
            Hud.Render(model);
        }
        /// <summary>
        /// Lists each unit that has the trait once, ordered by cost and then name, and marks units
        /// deployed on the board during an encounter. The result is cached until the next
        /// UpdateHud.
        /// </summary>
        private List<TraitMemberView> MembersFor(string key)
        {
            if (memberViews.TryGetValue(key, out List<TraitMemberView> cached)) return cached;
            var members = GameDatabase.Units.Where(u => u.HasFaction(key)).GroupBy(u => u.Id).Select(g => g.First())
                .OrderBy(u => u.Cost).ThenBy(u => u.Name)
                .Select(u => new TraitMemberView { Id = u.Id, Name = u.Name, Icon = u.Icon,
                    Active = InEncounter && Bridge.IsDeployed(u.Id), Color = UiPalette.Faction(key) }).ToList();
            memberViews[key] = members; return members;
        }
        private string TraitDetails(string key)
        {
            if (traitDetails.TryGetValue(key, out string value)) return value;
            // Counts come from the live board during an encounter and from the last snapshot
            // otherwise; a missing trait counts as 0.
            Dictionary<string, int> counts = InEncounter ? Bridge.TraitCounts(true) : Run?.LastTraits;
            int count = 0; if (counts != null) counts.TryGetValue(key, out count);
            // The renaissance trait's description comes from the bridge; every other trait uses
            // the count-based text.
            value = key == "renaissance" ? Bridge.RenaissanceDetails() : TraitText.Description(key, count);
            traitDetails[key] = value; return value;
        }
        /// <summary>
        /// One badge per distinct, non-empty trait key of the unit, in the unit's own order; a null
        /// unit gets an empty list.
        /// </summary>
        private List<FactionBadgeView> UnitBadges(NativeUnit unit)
        {
            var badges = new List<FactionBadgeView>();
            if (unit == null) return badges;
            foreach (string id in unit.TraitKeys.Where(key => !string.IsNullOrEmpty(key)).Distinct())
            {
                GameDatabase.FactionIcons.TryGetValue(id, out Sprite icon);
                badges.Add(new FactionBadgeView { Id = id, Name = GameDatabase.FactionName(id),
                    Icon = icon, Color = UiPalette.Faction(id), Description = TraitDetails(id), Members = MembersFor(id) });
            }
            return badges;
        }
        /// <summary>
        /// The first badge becomes the slot's primary category, name, icon and color; units without
        /// traits keep whatever the slot already had.
        /// </summary>
        private void SetUnitBadges(SlotView view, NativeUnit unit)
        {
            view.FactionBadges = UnitBadges(unit);
            if (view.FactionBadges.Count == 0) return;
            FactionBadgeView primary = view.FactionBadges[0];
            view.Category = primary.Id; view.FactionName = primary.Name;
            view.FactionIcon = primary.Icon; view.FactionColor = primary.Color;
        }
        /// <summary>
        /// Prismatic and gold tiers get their own colors; every other tier gets the neutral grey.
        /// </summary>
        private static Color AugmentColor(string tier) { return tier == "prismatic" ? new Color(.72f, .6f, 1f) : tier == "gold" ? new Color(1f, .8f, .3f) : new Color(.66f, .68f, .72f); }
        private static string GearAttributes(GearDef d) { return d == null ? "" : d.Description; }
    }
}
