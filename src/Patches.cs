using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.WinConditions;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Where the host's events reach the plug-in. Each hook acts only while the plug-in owns the
    /// campaign level being played, so the game's own campaigns run untouched.
    /// </summary>
    internal static class Patches
    {
        private static GameController Game { get { return MainPlugin.Instance == null ? null : MainPlugin.Instance.Controller; } }

        /// <summary>The controller, while the current campaign level is the plug-in's encounter.</summary>
        internal static GameController Owner { get {
            var c = Game;
            return c != null && c.Bridge.OwnsLevel(CampaignPlayerDataHolder.GetCurrentLevel()) ? c : null;
        } }

        [HarmonyPatch(typeof(Brush), nameof(Brush.CanPlaceUnit))]
        private static class CanPlaceUnit
        {
            private static void Postfix(UnitBlueprint blueprint, Team team, bool campaignUnit, ref bool __result)
            { var c = Owner; if (__result && c != null) __result = c.Bridge.CanPlace(blueprint, team, campaignUnit); }
        }

        [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.Spawn))]
        private static class Spawn
        {
            private static void Postfix(UnitBlueprint __instance, Vector3 position, Team team, ref Unit unit)
            {
                var c = Owner; if (c == null || unit == null) return;
                // Enemy stars depend on which authored slot this body fills, and only the spawn
                // point tells the slots of one blueprint apart.
                if (team != Team.Red && unit.GetComponent<SpawnMarker>() == null)
                    unit.gameObject.AddComponent<SpawnMarker>().Stars = c.Bridge.SpawnStar(__instance, team, position);
                c.Bridge.Spawned(unit, team);
            }
        }

        [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.CreateUnitTransform))]
        private static class CreateUnitTransform
        {
            // The original body may be gone once the host returns, so its state is read first.
            private static void Prefix(Unit original, out UnitState __state)
            { __state = original != null && Owner != null ? original.GetComponent<UnitState>() : null; }
            private static void Postfix(Unit __result, UnitState __state)
            { var c = Owner; if (c != null && __state != null) c.Bridge.RegisterTransformation(__state, __result); }
        }

        [HarmonyPatch(typeof(Brush), nameof(Brush.RemoveUnitInternal))]
        private static class Remove
        {
            private static void Prefix(Unit unit) { Owner?.Bridge.Removed(unit); }
        }

        [HarmonyPatch(typeof(Brush), nameof(Brush.RestoreLayoutUnit))]
        private static class Restore
        {
            // Spawned and SpawnStar recognise the saved body by its runtime reference.
            private static void Prefix(SavedUnit saved)
            { if (Owner != null && saved?.Reference != null) GameBridge.PlacementReference = saved.Reference.Guid.ToString(); }
            private static void Finalizer() { GameBridge.PlacementReference = null; }
        }

        [HarmonyPatch(typeof(CampaignGameMode), nameof(CampaignGameMode.PlacementLayoutReady))]
        private static class LayoutReady
        {
            private static void Postfix() { Owner?.Bridge.PlacementCompleted(); }
        }

        [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.EnterBattleState))]
        private static class EnterBattleState
        {
            private static bool Prefix() { var c = Owner; return c == null || c.CanStart(); }
        }

        [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.EnterPlacementState))]
        private static class BackToPlacement
        {
            // Only a return from a fight snapshots the formation; a first placement has none.
            private static void Prefix(GameStateManager __instance)
            { var c = Owner; if (c != null && c.Run != null && __instance.GameState == GameState.RunningState) c.Bridge.PrepareReplay(); }
        }

        [HarmonyPatch(typeof(WinConditionHandler), nameof(WinConditionHandler.TeamWon))]
        private static class Won
        {
            private static void Postfix(Team winner) { Owner?.BattleEnded(winner == Team.Red); }
        }

        [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage))]
        private static class TakeDamage
        {
            // The host clamps and modifies damage, so the health lost is what counts.
            private static void Prefix(HealthHandler __instance, out float __state)
            { var unit = __instance.GetComponentInParent<Unit>(); __state = unit != null && unit.data != null ? unit.data.health : 0f; }
            private static void Postfix(HealthHandler __instance, Unit damager, float __state)
            {
                var c = Owner; var victim = __instance.GetComponentInParent<Unit>();
                if (c == null || victim == null || victim.data == null) return;
                BattleEffects.DamageDealt(damager, victim, Mathf.Max(0f, __state - Mathf.Max(0f, victim.data.health)), c.Run);
            }
        }

        [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Die))]
        private static class Death
        {
            private static void Postfix(HealthHandler __instance)
            { if (Owner != null) BattleEffects.ObserveDeath(__instance.GetComponentInParent<Unit>()); }
        }

        [HarmonyPatch(typeof(PlacementUI), nameof(PlacementUI.RedrawFactionUnits))]
        private static class Roster
        {
            private static void Postfix(PlacementUI __instance) { var c = Owner; if (c != null && c.Run != null) NativeStarRoster.Expand(__instance, c); }
        }
    }
}
