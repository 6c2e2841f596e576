// Stand-in for the host (TABS): plain replacement so the plug-in runs; not the real API.
// Game states, the game mode with its placement brush, and a plain battle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DeepModTools;
using Landfall.TABS.GameMode;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS.GameState
{
    public enum GameState { NoneState, PlacementState, RunningState }

    public class GameStateManager : MonoBehaviour
    {
        readonly List<SavedUnit> layout = new();
        public GameState GameState { get; private set; }
        public event Action<GameState> GameStateChanged;
        internal void Set(GameState state) { GameState = state; GameStateChanged?.Invoke(state); }
        static CampaignGameMode Mode => ServiceLocator.GetService<GameModeService>()?.CurrentGameMode as CampaignGameMode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterNoneState() => Set(GameState.NoneState);

        // Start pressed: the player's own placed units are remembered for the return to placement.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterBattleState()
        {
            var brush = Mode?.Brush; if (GameState != GameState.PlacementState || brush == null) return;
            layout.Clear();
            foreach (var u in brush.placed) if (u && u.Team == Team.Red && !brush.authored.Contains(u))
                layout.Add(new SavedUnit { Blueprint = u.unitBlueprint, Position = u.transform.position, Reference = u.RuntimeReference });
            Set(GameState.RunningState);
        }

        // Back to placement: the battle's bodies go; the saved layout and the level's own units come back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterPlacementState()
        {
            var mode = Mode; var level = CampaignPlayerDataHolder.GetCurrentLevel(); if (mode == null || level == null) return;
            foreach (var u in UnitBlueprint.Board) if (u) { u.gameObject.SetActive(false); Destroy(u.gameObject); }
            UnitBlueprint.Board.Clear(); mode.Brush.placed.Clear(); mode.Brush.authored.Clear();
            GetComponent<WinConditionHandler>().Winner = null;
            foreach (var saved in layout) mode.Brush.RestoreLayoutUnit(saved);
            mode.PlaceLevelUnits(level); mode.PlacementLayoutReady(); Set(GameState.PlacementState);
        }
    }

    // Each living unit strikes the nearest living enemy once per second of battle time until one side is gone.
    internal class BattleRunner : MonoBehaviour
    {
        float time;
        void Update()
        {
            var state = GetComponent<GameStateManager>(); var win = GetComponent<WinConditionHandler>();
            if (state.GameState != GameState.RunningState) { time = 0; return; }
            if (win.Winner != null) return;
            time += Time.deltaTime; var board = UnitBlueprint.Board; board.RemoveAll(u => !u);
            foreach (var u in board.ToArray())
            {
                if (!u.Alive) continue;
                if (u.nextHit < 0) u.nextHit = time + 1;
                if (time < u.nextHit) continue;
                u.nextHit += 1;
                var target = board.Where(e => e.Team != u.Team && e.Alive).OrderBy(e => (e.transform.position - u.transform.position).sqrMagnitude).FirstOrDefault();
                if (target == null) break;
                float damage = u.GetComponentsInChildren<Weapon>().Where(w => w.GetComponentInParent<Unit>() == u).Sum(w => w.levelMultiplier) * u.attackSpeedMultiplier;
                target.GetComponent<HealthHandler>().TakeDamage(damage, u);
                // A unit with a second form takes it once it is down to half health.
                var next = target.unitBlueprint.transformInto;
                if (next != null && target.Alive && target.data.health <= target.data.maxHealth / 2) next.CreateUnitTransform(target);
            }
            bool red = board.Any(u => u.Team == Team.Red && u.Alive), blue = board.Any(u => u.Team == Team.Blue && u.Alive);
            if (!red || !blue) win.TeamWon(red ? Team.Red : Team.Blue);
        }
    }
}

namespace Landfall.TABS.WinConditions
{
    public class WinConditionHandler : MonoBehaviour
    {
        internal Team? Winner;
        // The first winner stands until the next return to placement; it stops the fighting.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeamWon(Team winner) { if (Winner == null) Winner = winner; }
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeService : MonoBehaviour { public BaseGameMode CurrentGameMode; }
    public class BaseGameMode { public Brush Brush { get; } = new Brush(); }

    public class CampaignGameMode : BaseGameMode
    {
        // The level's own units (its enemy army and any authored red layout) are placed as campaign units.
        internal void PlaceLevelUnits(TABSCampaignLevelAsset level)
        {
            foreach (var u in level.BlueUnits ?? new TABSCampaignLevelAsset.TABSLayoutUnit[0]) Brush.PlaceUnit(u.m_unitBlueprint, u.m_position, Team.Blue, true);
            foreach (var u in level.RedUnits ?? new TABSCampaignLevelAsset.TABSLayoutUnit[0]) Brush.PlaceUnit(u.m_unitBlueprint, u.m_position, Team.Red, u.CampaignUnit);
        }
        // With the layout in place the roster is drawn for the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlacementLayoutReady() { if (PlacementUI.Instance) PlacementUI.Instance.RedrawFactions(); }
    }

    public class SavedUnit { public UnitBlueprint Blueprint; public Vector3 Position; public RuntimeReference Reference; }

    public class Brush
    {
        public UnitBlueprint selected;
        internal readonly List<Unit> placed = new(); internal readonly HashSet<Unit> authored = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlaceUnit(UnitBlueprint blueprint, Team team, bool campaignUnit) => blueprint != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit PlaceUnit(UnitBlueprint blueprint, Vector3 position, Team team, bool campaignUnit = false)
        {
            if (!CanPlaceUnit(blueprint, team, campaignUnit)) return null;
            blueprint.Spawn(position, Quaternion.Euler(0, team == Team.Red ? 90 : 270, 0), team, out var unit);
            placed.Add(unit); if (campaignUnit) authored.Add(unit);
            Count(team); return unit;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitInternal(Unit unit, Team team)
        {
            placed.Remove(unit); authored.Remove(unit); UnitBlueprint.Board.Remove(unit);
            if (unit) { unit.gameObject.SetActive(false); UnityEngine.Object.Destroy(unit.gameObject); }
            Count(team);
        }

        // The re-placed unit keeps the saved runtime reference.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit RestoreLayoutUnit(SavedUnit saved)
        {
            UnitBlueprint.restoring = saved.Reference;
            try { return PlaceUnit(saved.Blueprint, saved.Position, Team.Red); } finally { UnitBlueprint.restoring = null; }
        }

        // The native population counter follows every placement and removal.
        void Count(Team team) { if (PlacementUI.Instance) PlacementUI.Instance.SetCountText(team, placed.Count(u => u && u.Team == team), null); }
    }
}
