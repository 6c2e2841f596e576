using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// What each class does in battle. Values are indexed by tier - 1 (ClassRules.Tier) and are
    /// also what ClassCatalog prints.
    /// </summary>
    public static class ClassEffects
    {
        internal static readonly float[] AssassinDamage = {.15f, .35f, .6f}, RapidfireStack = {.04f, .08f, .15f},
            BrawlerHealth = {.25f, .5f, .9f}, ArcanistBurn = {.05f, .1f, .18f}, GuardianHealth = {.08f, .18f},
            GunnerDamage = {.2f, .45f, .8f}, VanguardHealth = {150f, 400f, 800f}, VanguardRegen = {.01f, .02f, .04f},
            CavalierSpeed = {.25f, .5f}, CavalierDamage = {.1f, .25f}, ColossusHealth = {.3f, .6f}, ColossusDamage = {0f, .2f},
            ShiftBonus = {.25f, .5f};
        internal const int RapidfireCap = 10;
        internal const float ArcanistInterval = 3f, ShiftAt = .5f, LeapGap = 1.5f;

        // Every unit that fought this battle: the deployed ones from Prepare, summons as their
        // stats are applied. Per-unit state is keyed by UnitState so Transform can move it.
        private static readonly HashSet<UnitState> Fighting = new HashSet<UnitState>();
        private static readonly Dictionary<UnitState, int> Stacks = new Dictionary<UnitState, int>();
        private static readonly Dictionary<UnitState, float> Hastes = new Dictionary<UnitState, float>();
        private static readonly HashSet<UnitState> Shifted = new HashSet<UnitState>();
        private static float RapidClock, ArcaneClock;

        private static int Tier(UnitState state, Dictionary<string, int> traits, string key)
        {
            // A class heart raises the count, but only members of the class get its effect.
            int count;
            return state.Definition != null && state.Definition.HasFaction(key) && traits != null &&
                   traits.TryGetValue(key, out count) ? ClassRules.Tier(key, count) : 0;
        }

        private static IEnumerable<UnitState> Enemies(UnitState state)
        {
            return Fighting.Where(other => other.Player != state.Player && BattleEffects.Alive(other));
        }

        private static float Distance(UnitState a, UnitState b)
        {
            return (a.Unit.transform.position - b.Unit.transform.position).sqrMagnitude;
        }

        public static void Prepare(IList<UnitState> deployed)
        {
            RapidClock = ArcaneClock = 0f;
            foreach (UnitState state in deployed) if (state != null) Fighting.Add(state);
        }

        public static void ApplyStats(UnitState state, Dictionary<string, int> traits, ref float maxHealth,
            ref float healthFlat, ref float damagePercent, ref float haste, ref float speedMultiplier)
        {
            Fighting.Add(state);
            int tier;
            if ((tier = Tier(state, traits, "assassin")) > 0) damagePercent += AssassinDamage[tier - 1];
            if ((tier = Tier(state, traits, "brawler")) > 0) maxHealth *= 1f + BrawlerHealth[tier - 1];
            if ((tier = Tier(state, traits, "gunner")) > 0) damagePercent += GunnerDamage[tier - 1];
            // Guardians shield the whole team, not only themselves.
            int guardians = 0; if (traits != null) traits.TryGetValue("guardian", out guardians);
            if ((tier = ClassRules.Tier("guardian", guardians)) > 0)
                maxHealth *= 1f + GuardianHealth[tier - 1] * (state.Definition != null && state.Definition.HasFaction("guardian") ? 2 : 1);
            if ((tier = Tier(state, traits, "vanguard")) > 0)
            {
                // BattleEffects.Tick heals Regeneration x max health per second.
                healthFlat += VanguardHealth[tier - 1];
                state.Regeneration += VanguardRegen[tier - 1];
            }
            if ((tier = Tier(state, traits, "cavalier")) > 0)
            {
                speedMultiplier *= 1f + CavalierSpeed[tier - 1];
                damagePercent += CavalierDamage[tier - 1];
            }
            if ((tier = Tier(state, traits, "colossus")) > 0)
            {
                maxHealth *= 1f + ColossusHealth[tier - 1];
                damagePercent += ColossusDamage[tier - 1];
            }
            // A shifted body keeps its larger form whenever its stats are applied again.
            if (Shifted.Contains(state) && (tier = Tier(state, traits, "shapeshifter")) > 0)
            {
                maxHealth *= 1f + ShiftBonus[tier - 1];
                damagePercent += ShiftBonus[tier - 1];
            }
        }

        /// <summary>
        /// Records the unit's star-scaled base attack speed, so Tick can add stacks without a full
        /// stat pass, and returns the haste bonus including the stacks already gained.
        /// </summary>
        public static float CaptureHaste(UnitState state, float starScaledBaseHaste, float haste)
        {
            Hastes[state] = starScaledBaseHaste;
            int stacks; Stacks.TryGetValue(state, out stacks);
            int tier = Tier(state, state.Traits, "rapidfire");
            return haste + (tier > 0 ? stacks * RapidfireStack[tier - 1] : 0f);
        }

        /// <summary>Assassins leap behind the enemy farthest from them, which the host's targeting (nearest enemy) then picks.</summary>
        public static void StartAbilities()
        {
            foreach (UnitState state in Fighting.ToList())
            {
                if (!BattleEffects.Alive(state) || Tier(state, state.Traits, "assassin") == 0) continue;
                UnitState target = Enemies(state).OrderByDescending(enemy => Distance(state, enemy)).FirstOrDefault();
                if (target == null) continue;
                Vector3 from = state.Unit.transform.position, to = target.Unit.transform.position, way = to - from;
                way.y = 0f;
                state.Unit.transform.position = to + (way.sqrMagnitude > 0f ? way.normalized : Vector3.forward) * LeapGap;
            }
        }

        public static void Tick()
        {
            if (Fighting.Count == 0) return;
            float time = Mathf.Max(0f, Time.deltaTime);
            RapidClock += time; ArcaneClock += time;
            // Whole seconds and whole casting intervals; the remainder carries to the next frame.
            int beats = (int)RapidClock; RapidClock -= beats;
            bool cast = ArcaneClock >= ArcanistInterval; if (cast) ArcaneClock -= ArcanistInterval;
            RunData run = GameController.Current == null ? null : GameController.Current.Run;
            foreach (UnitState state in Fighting.ToList())
            {
                if (!BattleEffects.Alive(state)) continue;
                DataHandler data = state.Unit.data;
                int tier = Tier(state, state.Traits, "rapidfire");
                float haste;
                if (tier > 0 && beats > 0 && Hastes.TryGetValue(state, out haste))
                {
                    int stacks; Stacks.TryGetValue(state, out stacks);
                    int gained = Math.Min(RapidfireCap, stacks + beats) - stacks;
                    Stacks[state] = stacks + gained;
                    // Only the new stacks are added, as ApplyStats would count them, so haste that
                    // gear stacks added on top stays.
                    state.Unit.AddAttackSpeed(haste * gained * RapidfireStack[tier - 1]);
                }
                if (cast && (tier = Tier(state, state.Traits, "arcanist")) > 0)
                {
                    UnitState target = Enemies(state).OrderBy(enemy => Distance(state, enemy)).FirstOrDefault();
                    if (target != null) Hurt(target, target.Unit.data.maxHealth * ArcanistBurn[tier - 1]);
                }
                // Summons are left out: their stats come from a pass that re-applying here would undo.
                if (!state.Summoned && data.health < data.maxHealth * ShiftAt && (tier = Tier(state, state.Traits, "shapeshifter")) > 0 && Shifted.Add(state))
                {
                    BattleEffects.Apply(state, run, state.Traits);
                    data = state.Unit.data;
                    data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * ShiftBonus[tier - 1]);
                }
            }
        }

        private static void Hurt(UnitState target, float damage)
        {
            DataHandler data = target.Unit.data;
            data.health = Mathf.Max(0f, data.health - damage);
            if (data.health > 0f) return;
            // The host's death call, so death effects (summons, rewards, the win check) follow.
            HealthHandler handler = target.Unit.GetComponentInChildren<HealthHandler>();
            if (handler != null) handler.Die();
        }

        /// <summary>The new body keeps its rapidfire stacks, recorded haste and shifted form.</summary>
        public static void Transform(UnitState original, UnitState clone)
        {
            if (original == null || clone == null || original == clone) return;
            if (Fighting.Remove(original)) Fighting.Add(clone);
            int stacks; if (Stacks.TryGetValue(original, out stacks)) { Stacks.Remove(original); Stacks[clone] = stacks; }
            float haste; if (Hastes.TryGetValue(original, out haste)) { Hastes.Remove(original); Hastes[clone] = haste; }
            if (Shifted.Remove(original)) Shifted.Add(clone);
        }

        public static void Reset()
        {
            Fighting.Clear(); Stacks.Clear(); Hastes.Clear(); Shifted.Clear();
            RapidClock = ArcaneClock = 0f;
        }
    }
}
