using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The timed and on-hit effects of equipped items during a battle. Stats are BattleEffects'
    /// job; this keeps per-unit clocks, hit counts and stacks until Reset ends the battle.
    /// </summary>
    public static class GearEffects
    {
        private sealed class Track { public float Clock; public int Hits, Stacks; }
        private static readonly Dictionary<UnitState, Track> Tracks = new Dictionary<UnitState, Track>();
        // Set while a proc deals its extra hit, so that hit is not counted or proc again.
        private static bool striking;

        private static IEnumerable<GearDef> Items(UnitState s) =>
            s.Equipped.Select(g => g == null ? null : GearCatalog.Find(g.DefId)).Where(d => d != null);
        private static Track Of(UnitState s) { if (!Tracks.TryGetValue(s, out Track t)) Tracks[s] = t = new Track(); return t; }
        private static void Heal(UnitState s, float amount)
        {
            var data = s.Unit.data;
            if (amount > 0f) data.health = Mathf.Min(data.maxHealth, data.health + amount);
        }
        // Whole intervals completed between two clock readings: with 2 s, going from 1.9 to 2.1 is one.
        private static int Pulses(float from, float to, float interval) =>
            interval <= 0f ? 0 : (int)(to / interval) - (int)(from / interval);

        public static void Tick(List<UnitState> states, float dt)
        {
            if (states == null || dt <= 0f) return;
            foreach (UnitState s in states)
            {
                if (!BattleEffects.Alive(s) || s.Equipped.Count == 0) continue;
                Track t = Of(s); float before = t.Clock; t.Clock += dt;
                foreach (GearDef d in Items(s))
                {
                    if (d.HealPercent > 0f) Heal(s, s.Unit.data.maxHealth * d.HealPercent * Pulses(before, t.Clock, d.SelfHealInterval));
                    int team = d.TeamHealPercent > 0f ? Pulses(before, t.Clock, d.TeamHealInterval) : 0;
                    if (team > 0) foreach (UnitState ally in states)
                        if (BattleEffects.Alive(ally) && ally.Player == s.Player) Heal(ally, ally.Unit.data.maxHealth * d.TeamHealPercent * team);
                }
            }
        }

        public static void Damage(UnitState attacker, float damage, IEnumerable<UnitState> tracked)
        {
            if (striking || !BattleEffects.Alive(attacker) || attacker.Equipped.Count == 0 || damage <= 0f || tracked == null) return;
            // A copy: an extra hit can kill and summon, which adds to the caller's collection.
            List<UnitState> units = tracked.ToList();
            Track t = Of(attacker); t.Hits++;
            foreach (GearDef d in Items(attacker).ToList())
            {
                if (d.TeamHealDamageRatio > 0f) foreach (UnitState ally in units)
                    if (ally != attacker && BattleEffects.Alive(ally) && ally.Player == attacker.Player) Heal(ally, damage * d.TeamHealDamageRatio);
                if (d.ProcEvery > 0 && t.Hits % d.ProcEvery == 0 && d.Effect == "strike") Strike(attacker, damage, units);
                // The stack is added on top of the haste ApplyStats set, relative to the unit's own base.
                if (d.AttackHastePerStack > 0f && t.Stacks < GearCatalog.MaxHasteStacks && BattleEffects.Alive(attacker))
                { t.Stacks++; attacker.Unit.AddAttackSpeed(attacker.BaseHaste * d.AttackHastePerStack); }
            }
        }

        // The extra hit goes through the game's own damage call, so lifesteal, deaths and kill
        // rewards treat it like any other hit.
        private static void Strike(UnitState attacker, float damage, List<UnitState> units)
        {
            Vector3 at = attacker.Unit.transform.position;
            UnitState target = units.Where(s => BattleEffects.Alive(s) && s.Player != attacker.Player)
                .OrderBy(s => Vector3.Distance(s.Unit.transform.position, at)).FirstOrDefault();
            HealthHandler health = target == null ? null : target.Unit.GetComponentInChildren<HealthHandler>();
            if (health == null) return;
            striking = true;
            try { health.TakeDamage(damage, attacker.Unit); } finally { striking = false; }
        }

        public static void Transform(UnitState original, UnitState clone)
        {
            if (original == null || clone == null || !Tracks.TryGetValue(original, out Track t)) return;
            Tracks.Remove(original);
            // ApplyStats gives the new body its base haste again, so its stacks start over.
            t.Stacks = 0; Tracks[clone] = t;
        }

        public static void Reset() { Tracks.Clear(); striking = false; }
    }

    /// <summary>
    /// Items whose Ability names one of the game's own weapons put a copy of that weapon on the
    /// unit while they are held; the unit's own systems then use it as any other weapon it holds.
    /// </summary>
    public static class NativeClassAbilities
    {
        private static readonly Dictionary<UnitState, Dictionary<string, GameObject>> Held =
            new Dictionary<UnitState, Dictionary<string, GameObject>>();
        private static readonly HashSet<string> Missing = new HashSet<string>();

        public static void SyncGear(UnitState state)
        {
            if (state == null || state.Unit == null) return;
            var wanted = new HashSet<string>(state.Equipped.Select(g => g == null ? null : GearCatalog.Find(g.DefId)?.Ability)
                .Where(a => !string.IsNullOrEmpty(a)));
            if (!Held.TryGetValue(state, out var held))
            {
                // ApplyStats calls this for every unit; those without abilities cost one lookup.
                if (wanted.Count == 0) return;
                Held[state] = held = new Dictionary<string, GameObject>();
            }
            // A copy destroyed with its body, or no longer wanted, goes; wanted ones are (re)made.
            foreach (string name in held.Keys.ToList())
                if (!wanted.Contains(name) || held[name] == null) { Drop(held[name]); held.Remove(name); }
            foreach (string name in wanted)
            {
                if (held.ContainsKey(name)) continue;
                GameObject prefab = Prefab(name);
                if (prefab == null) continue;
                GameObject copy = Object.Instantiate(prefab, state.Unit.transform);
                copy.name = "Tactics ability " + name;
                held[name] = copy;
            }
        }

        public static void ClearGear(UnitState state)
        {
            if (state == null || !Held.TryGetValue(state, out var held)) return;
            foreach (GameObject copy in held.Values) Drop(copy);
            Held.Remove(state);
        }

        // Hidden at once, because Destroy only takes effect at the end of the frame and the unit
        // must not strike with the weapon in between.
        private static void Drop(GameObject copy)
        {
            if (copy == null) return;
            copy.SetActive(false); Object.Destroy(copy);
        }

        private static GameObject Prefab(string entity)
        {
            var db = DM.ContentDatabase.Instance();
            GameObject found = db.GetAllWeapons().Concat(db.GetAllCharacterProps()).FirstOrDefault(g => g != null &&
                g.GetComponent<CharacterItem>() is CharacterItem item && item.Entity != null &&
                string.Equals(item.Entity.Name, entity, System.StringComparison.OrdinalIgnoreCase));
            // Warned once per name; the item keeps its stats without the weapon.
            if (found == null && Missing.Add(entity)) MainPlugin.Log.LogWarning("Native equipment ability missing: " + entity);
            return found;
        }
    }
}
