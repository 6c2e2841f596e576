/*
 * Applies battle-time stat changes to units and keeps their overhead equipment and crown icons in
 * place. Apply records a unit in static tables and recomputes its stats from values captured once
 * from its native components, so reapplying never compounds. PrepareBattle runs once per battle,
 * guarded by Prepared. It records the deployed units, their copy counts and art masks, reapplies
 * stats, crowns one medieval king per team, and starts viking frost. Tick then heals units, runs
 * death effects and advances a three-second farmer pulse each frame, and DamageDealt handles
 * lifesteal and pirate kill gold. ResetBattle clears every table so the next battle is prepared
 * afresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using BC;
using DM;
using Landfall.TABC;
using Landfall.TABS;
using TMPro;

namespace TabsTeamfightTactics.Next
{
    public static class BattleEffects
    {
        /// <summary>
        /// One reflected float field on a unit component, with the value it held at capture time.
        /// ApplyStats writes Initial times the current factors, so recomputing stats any number of
        /// times gives the same result. Movement entries take the speed factor. Range entries take
        /// the range bonuses. Other entries take the damage factor, plus the melee or ranged extra
        /// when the weapon on the same object is of that kind.
        /// </summary>
        internal sealed class NativeStat
        {
            public Component Target;
            public FieldInfo Field;
            public float Initial;
            public bool Movement;
            public bool Ranged;
            public bool Melee;
            public bool Range;
        }

        /// <summary>
        /// Bonus for the one medieval king chosen per team in PrepareBattle, with values from
        /// TraitRules; Tier only sets the crown's tint.
        /// </summary>
        private sealed class CrownBonus
        {
            public float Health;
            public float HealthPercent;
            public float Damage;
            public int Tier;
        }

        /// <summary>
        /// Every unit that has gone through Apply or RegisterTransformation, mapped to its state;
        /// Tick walks a copy of these values.
        /// </summary>
        private static readonly Dictionary<Unit, UnitState> Tracked = new Dictionary<Unit, UnitState>();
        /// <summary>
        /// Trait counts per team, keyed by the Player flag. Apply fills it from startingBattle
        /// calls made before PrepareBattle, and combat units then read their traits from here, so
        /// counts stay fixed during the battle.
        /// </summary>
        private static readonly Dictionary<bool, Dictionary<string, int>> TeamTraits = new Dictionary<bool, Dictionary<string, int>>();
        /// <summary>
        /// Units that have already had the second wind heal; a failed Add is what stops a second
        /// heal.
        /// </summary>
        private static readonly HashSet<Unit> SecondWind = new HashSet<Unit>();
        /// <summary>
        /// Victims that have already paid pirate gold, so a victim killed by several hits pays only
        /// once.
        /// </summary>
        private static readonly HashSet<Unit> PirateKills = new HashSet<Unit>();
        /// <summary>
        /// Non-summoned units deployed at PrepareBattle, in order; the matching set below gives
        /// fast membership checks and rejects duplicates.
        /// </summary>
        private static readonly List<UnitState> Deployed = new List<UnitState>();
        private static readonly HashSet<Unit> DeployedUnits = new HashSet<Unit>();
        /// <summary>
        /// Count of wildwest units that have died on each team this battle; it feeds
        /// TraitRules.WesternBonus.
        /// </summary>
        private static readonly Dictionary<bool, int> WesternDeaths = new Dictionary<bool, int>();
        /// <summary>
        /// Per team, how many deployed units share each definition Id; the double trouble augment
        /// reads it.
        /// </summary>
        private static readonly Dictionary<bool, Dictionary<string, int>> DeployedCopies =
            new Dictionary<bool, Dictionary<string, int>>();
        private static readonly Dictionary<Unit, CrownBonus> Crowns = new Dictionary<Unit, CrownBonus>();
        /// <summary>
        /// Per team, the bitwise OR of the renaissance flags from ArtBit; ApplyStats tests each bit
        /// separately.
        /// </summary>
        private static readonly Dictionary<bool, int> Arts = new Dictionary<bool, int>();
        private static readonly System.Random LootRandom = new System.Random();
        /// <summary>
        /// Reflection handle to a private UI field on Unit. It can be null, so IconAnchor checks it
        /// before use.
        /// </summary>
        private static readonly FieldInfo NativeHealthBarField =
            typeof(Unit).GetField("m_unitUI", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Ice-arrow effect prefab, found on the first StartFrost that locates it and reused
        /// afterwards; it stays null if no projectile carries it.
        /// </summary>
        private static Effect_IceArrow Ice;
        /// <summary>
        /// Makes sure the missing-frost warning is logged only once.
        /// </summary>
        private static bool IceWarning;
        /// <summary>
        /// Seconds accumulated toward the next three-second farmer pulse; whole pulses are
        /// subtracted in Tick.
        /// </summary>
        private static float FarmerClock;
        /// <summary>
        /// True between PrepareBattle and ResetBattle; it switches on the combat-only paths in
        /// Apply, UpdateCrown and RegisterTransformation.
        /// </summary>
        private static bool Prepared;
        /// <summary>
        /// Cached native unit whose icon is drawn as the crown.
        /// </summary>
        private static NativeUnit CrownKing;

        /// <summary>
        /// A null dictionary or a missing key counts as 0, so an absent trait behaves like an
        /// inactive one.
        /// </summary>
        private static int Count(Dictionary<string, int> traits, string key)
        {
            return traits != null && traits.TryGetValue(key, out int value) ? value : 0;
        }

        private static bool Has(RunData run, string id)
        {
            return run != null && run.Augments != null && run.Augments.Contains(id);
        }

        /// <summary>
        /// A unit counts as alive only when it is not flagged dead and its health is still above
        /// zero.
        /// </summary>
        internal static bool Alive(UnitState state)
        {
            return state != null && state.Unit != null && state.Unit.data != null &&
                   !state.Unit.data.Dead && state.Unit.data.health > 0f;
        }

        private static bool HasFaction(UnitState state, string faction)
        {
            return state != null && state.Definition != null && state.Definition.HasFaction(faction);
        }

        /// <summary>
        /// Uses the team snapshot when one exists, so battle effects see the counts as they were at
        /// deployment; otherwise falls back to the unit's own traits.
        /// </summary>
        private static int BattleTraitCount(UnitState state, string faction)
        {
            return Count(TeamTraits.TryGetValue(state.Player, out Dictionary<string, int> traits) ? traits : state.Traits, faction);
        }

        /// <summary>
        /// Records a unit and recomputes its stats, outline and icons. Capture must come before
        /// ApplyStats because ApplyStats scales the values that Capture records.
        /// </summary>
        public static void Apply(UnitState state, RunData run,
            Dictionary<string, int> traits, bool startingBattle = false)
        {
            if (state == null || state.Unit == null || state.Unit.data == null) return;
            // Capture runs once per state; the Captured flag stops later calls from recording
            // values that ApplyStats has already changed.
            if (!state.Captured) Capture(state);
            // Combat mode applies only after PrepareBattle and only to deployed, non-summoned
            // units. Those units take the team snapshot instead of the caller's traits, so
            // reapplying them mid-battle keeps the deployment counts.
            bool combat = Prepared && DeployedUnits.Contains(state.Unit) && !state.Summoned;
            // Both branches copy, so later edits to the caller's dictionary or to the snapshot do
            // not leak into this unit.
            state.Traits = combat && TeamTraits.TryGetValue(state.Player, out Dictionary<string, int> shared)
                ? new Dictionary<string, int>(shared)
                : traits == null ? new Dictionary<string, int>() : new Dictionary<string, int>(traits);
            Tracked[state.Unit] = state;
            // Before preparation, every startingBattle call replaces its team's snapshot with this
            // unit's traits, so the last unit applied for a team decides it.
            if (startingBattle && !state.Summoned && !Prepared)
                TeamTraits[state.Player] = new Dictionary<string, int>(state.Traits);
            // startingBattle turns on the combat bonuses even before Prepared is set.
            ApplyStats(state, run, startingBattle || combat);
            StarOutline.Apply(state.Unit, state.Stars);
            AddIcons(state);
        }

        /// <summary>
        /// Scans the components under the unit that belong to this unit and not to a nested Unit.
        /// It records the float multiplier of movement handlers and the level multiplier of weapons
        /// and Level components, plus weapon range.
        /// </summary>
        private static void Capture(UnitState state)
        {
            Unit unit = state.Unit;
            // Base health is maxHealth when positive, otherwise current health, floored at 1. For
            // example, maxHealth 0 with health 150 gives 150.
            state.BaseHealth = Mathf.Max(1f, unit.data.maxHealth > 0f ? unit.data.maxHealth : unit.data.health);
            state.BaseHaste = unit.attackSpeedMultiplier;
            Component[] components = unit.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                // Components whose nearest Unit parent is another unit are left to that unit.
                if (component == null || component.GetComponentInParent<Unit>() != unit) continue;
                Type type = component.GetType();
                bool movement = type.Name == "MovementHandler" || type.Name == "WheelMovementHandler";
                bool weapon = component is Weapon || type.Name == "Level";
                if (!movement && !weapon) continue;
                // Movement handlers are read through "multiplier" and weapons or Level through
                // "levelMultiplier", looked up as public or non-public.
                FieldInfo field = type.GetField(movement ? "multiplier" : "levelMultiplier",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Missing or non-float fields are skipped, because the cast to float below needs a
                // float field.
                if (field == null || field.FieldType != typeof(float)) continue;
                // The melee or ranged tag comes from the Weapon on the same object, so a Level
                // component beside a ranged weapon gets ranged damage bonuses.
                Weapon parsedWeapon = component.GetComponent<Weapon>();
                state.NativeStats.Add(new NativeStat
                {
                    Target = component, Field = field, Initial = (float)field.GetValue(component),
                    Movement = movement, Ranged = parsedWeapon is RangeWeapon, Melee = parsedWeapon is MeleeWeapon
                });
                // Ranged weapons add a second entry for their public maxRange, so range bonuses
                // are applied apart from damage.
                if (component is RangeWeapon)
                {
                    FieldInfo range = type.GetField("maxRange", BindingFlags.Instance | BindingFlags.Public);
                    if (range != null && range.FieldType == typeof(float))
                        state.NativeStats.Add(new NativeStat
                        {
                            Target = component, Field = range, Initial = (float)range.GetValue(component),
                            Range = true, Ranged = true
                        });
                }
            }
            state.Captured = true;
        }

        /// <summary>
        /// Rebuilds every stat from captured base values. Star factors come first, then run
        /// bonuses, gear and augments, and in combat the trait, art, crown, wildwest and class
        /// bonuses. Percent bonuses such as damagePercent and haste are summed and applied once at
        /// the end; factors such as maxHealth and speedMultiplier are multiplied as they go. It
        /// then writes max health, keeps the current health fraction, writes the native fields, and
        /// moves attack speed to the target.
        /// </summary>
        private static void ApplyStats(UnitState state, RunData run, bool combat)
        {
            Unit unit = state.Unit;
            DataHandler data = unit.data;
            Dictionary<string, int> traits = state.Traits;
            // When the enemy team has no snapshot, enemies stays null and every Count on it
            // returns 0.
            TeamTraits.TryGetValue(!state.Player, out Dictionary<string, int> enemies);
            // Health in absolute terms, which the factors below multiply. With base 200: 2 stars
            // gives 300, 3 stars 700, 4 stars (200+100)*7 = 2100, 5 stars (200+300)*10 = 5000.
            float maxHealth = state.Stars >= 5 ? (state.BaseHealth + 300f) * 10f
                : state.Stars >= 4 ? (state.BaseHealth + 100f) * 7f
                : state.BaseHealth * (state.Stars == 3 ? 3.5f : state.Stars == 2 ? 1.5f : 1f);
            // Damage star factor: 1, 1.5, 3.5, 8 and 10 for one to five stars.
            float damageMultiplier = state.Stars >= 5 ? 10f : state.Stars >= 4 ? 8f : state.Stars == 3 ? 3.5f : state.Stars == 2 ? 1.5f : 1f;
            float starHaste = StarRules.AttackSpeedMultiplier(state.Stars);
            // Movement star factor: 1 up to two stars, 1.3 at three, 1.6 at four, and 2 at five or
            // more.
            float speedMultiplier = state.Stars >= 5 ? 2f : state.Stars >= 4 ? 1.6f : state.Stars == 3 ? 1.3f : 1f;
            float damagePercent = 0f, haste = 0f, healthFlat = 0f, meleeDamage = 0f, rangedDamage = 0f;
            float rangePercent = 0f, rangeFlat = 0f, healthPercent = 0f, doubleTrouble = 0f, western = 0f;
            float crownHealthPercent = 0f;
            // Lifesteal and regeneration start from zero on each pass, so only sources that add to
            // them again below remain.
            state.Lifesteal = 0f;
            state.Regeneration = 0f;

            // Player units get run bonuses stored under "trait:health", "trait:damage" and
            // "trait:haste". Health compounds per trait: two traits with one health bonus each
            // give 1.1 × 1.1 = 1.21.
            if (state.Player && run != null && run.Bonuses != null && state.Definition != null)
                foreach (string trait in state.Definition.TraitKeys)
                {
                    maxHealth *= 1f + .1f * Count(run.Bonuses, trait + ":health");
                    damagePercent += .1f * Count(run.Bonuses, trait + ":damage");
                    haste += .1f * Count(run.Bonuses, trait + ":haste");
                }

            // Gear bonuses are summed, except movement, which multiplies per item: two items with
            // .1 move give 1.1 × 1.1.
            foreach (GearInstance item in state.Equipped)
            {
                // Null items and unknown DefIds contribute nothing.
                GearDef def = item == null ? null : GearCatalog.Find(item.DefId);
                if (def == null) continue;
                healthFlat += def.HealthFlat;
                damagePercent += def.DamagePercent;
                haste += def.HastePercent;
                speedMultiplier *= 1f + def.MovePercent;
                rangePercent += def.RangePercent;
                rangeFlat += def.RangeFlat;
                healthPercent += def.HealthPercent;
                state.Lifesteal += def.Lifesteal;
            }

            NativeClassAbilities.SyncGear(state);

            // Cybernetic applies to any player unit carrying gear, in or out of combat.
            if (state.Player && state.Equipped.Count > 0 && Has(run, "cybernetic"))
            {
                healthFlat += 300f;
                damagePercent += .2f;
            }
            if (combat)
            {
                // These augments apply only to deployed, non-summoned player units.
                if (state.Player && !state.Summoned && DeployedUnits.Contains(unit))
                {
                    if (Has(run, "vampiric_habits")) state.Lifesteal += .2f;
                    // The copy count comes from PrepareBattle; the result raises damage here and
                    // health later through the (1 + doubleTrouble) factor.
                    if (state.Definition != null && DeployedCopies.TryGetValue(state.Player, out Dictionary<string, int> copies) &&
                        copies.TryGetValue(state.Definition.Id, out int copyCount))
                        doubleTrouble = AugmentCombatRules.DoubleTrouble(
                            run == null ? null : run.Augments, copyCount);
                    damagePercent += doubleTrouble;
                }
                // Tribal scales health, speed and damage as factors rather than percent sums.
                if (HasFaction(state, "tribal"))
                {
                    int tribal = Count(traits, "tribal");
                    maxHealth *= 1f + TraitRules.TribalHealth(tribal);
                    speedMultiplier *= 1f + TraitRules.TribalSpeed(tribal);
                    damageMultiplier *= 1f + TraitRules.TribalDamage(tribal);
                }
                if (HasFaction(state, "ancient"))
                {
                    int ancient = Count(traits, "ancient");
                    damagePercent += TraitRules.AncientDamage(ancient);
                    haste += TraitRules.AncientHaste(ancient);
                    maxHealth *= 1f + TraitRules.AncientHealth(ancient);
                }
                if (HasFaction(state, "dynasty"))
                    state.Lifesteal += TraitRules.DynastyLifesteal(Count(traits, "dynasty"));
                // Farmer haste applies to every unit of the team, whatever its faction.
                haste += TraitRules.FarmerHaste(Count(traits, "farmer"));
                // Evil haste reaches every unit on the team and is doubled for evil units
                // themselves.
                haste += TraitRules.EvilHaste(Count(traits, "evil")) * (HasFaction(state, "evil") ? 2 : 1);
                if (HasFaction(state, "good"))
                {
                    // Good scales health, damage, haste and speed by one shared factor.
                    float bonus = 1 + TraitRules.GoodBonus(Count(traits, "good"));
                    maxHealth *= bonus; damageMultiplier *= bonus; starHaste *= bonus; speedMultiplier *= bonus;
                }
                if (HasFaction(state, "legacy"))
                {
                    int legacy = Count(traits, "legacy");
                    healthFlat += TraitRules.LegacyFlatHealth(legacy);
                    // Legacy units costing 2 or less count double. With exactly one legacy unit
                    // and two activations, health is ×5, damage ×2, haste ×3 and speed ×2; at
                    // exactly 16 the factor is 1 + 32 = 33.
                    int activations = state.Definition != null && state.Definition.Cost <= 2 ? 2 : 1;
                    if (legacy == 1)
                    {
                        maxHealth *= 1 + 2f * activations; damageMultiplier *= 1 + .5f * activations;
                        starHaste *= 1 + activations; speedMultiplier *= 1 + .5f * activations;
                    }
                    if (legacy == 16)
                    {
                        float total = 1 + 16f * activations;
                        maxHealth *= total; damageMultiplier *= total; starHaste *= total; speedMultiplier *= total;
                    }
                }

                // Renaissance units get each art bonus twice over; other units get it once.
                int artScale = HasFaction(state, "renaissance") ? 2 : 1;
                // A team with no mask reads 0, so none of the bits below apply.
                Arts.TryGetValue(state.Player, out int art);
                if ((art & 1) != 0) damagePercent += .05f * artScale;
                if ((art & 2) != 0) meleeDamage += .07f * artScale;
                if ((art & 4) != 0) haste += .3f * artScale;
                if ((art & 8) != 0) rangePercent += .1f * artScale;
                if ((art & 16) != 0) damagePercent += .06f * artScale;
                if ((art & 32) != 0) speedMultiplier *= 1 + .3f * artScale;
                if ((art & 64) != 0) maxHealth *= 1 + .08f * artScale;
                if ((art & 128) != 0) healthFlat += 50 * artScale;
                if ((art & 256) != 0) rangedDamage += .05f * artScale;
                if ((art & 512) != 0) state.Lifesteal += .02f * artScale;
                if ((art & 1024) != 0) damagePercent += .15f * artScale;

                // Secret counts come from this unit's traits, while the two enemy checks below use
                // the enemy snapshot.
                int secret = Count(traits, "secret");

                // At seven or more secret units, this ×1.08 reaches every unit costing 3 or less,
                // secret or not.
                if (secret >= 7 && state.Definition != null && state.Definition.Cost <= 3)
                { maxHealth *= 1.08f; damageMultiplier *= 1.08f; starHaste *= 1.08f; speedMultiplier *= 1.08f; }
                if (HasFaction(state, "secret"))
                {
                    if (secret >= 3) speedMultiplier *= 1.2f;
                    if (secret >= 15) meleeDamage += .25f;
                    if (secret >= 18) { healthFlat += 100f; haste += .2f; }
                    if (secret >= 27) damagePercent += .25f;
                    if (secret >= 36) { haste += 2f; speedMultiplier += 1f; }
                    if (secret >= 40) { maxHealth *= 41f; damageMultiplier *= 41f; starHaste *= 41f; speedMultiplier *= 41f; }
                }
                // Enemy secret counts slow this unit at three or more and lower its damage at
                // twelve or more.
                if (Count(enemies, "secret") >= 3) speedMultiplier *= .8f;
                if (Count(enemies, "secret") >= 12) damageMultiplier *= .8f;

                // Crown and wildwest bonuses need a deployed, non-summoned unit.
                if (!state.Summoned && DeployedUnits.Contains(unit))
                {
                    if (Crowns.TryGetValue(unit, out CrownBonus crown))
                    { healthFlat += crown.Health; damagePercent += crown.Damage; crownHealthPercent = crown.HealthPercent; }
                    if (HasFaction(state, "wildwest"))
                    {
                        WesternDeaths.TryGetValue(state.Player, out int deaths);
                        // The wildwest bonus grows with the team's death tally; it adds to damage
                        // and haste here and scales health later.
                        western = TraitRules.WesternBonus(BattleTraitCount(state, "wildwest"), deaths);
                        damagePercent += western;
                        haste += western;
                    }
                }

                // ClassEffects runs last, so it sees and can change every sum built above.
                ClassEffects.ApplyStats(state, traits, ref maxHealth, ref healthFlat,
                    ref damagePercent, ref haste, ref speedMultiplier);
            }

            // CrownScaled records whether the 1.1 enlargement is in effect, so the scale changes
            // only when the crown is gained or lost. Gaining and then losing it gives ×1.1 then
            // ÷1.1, which restores the original size.
            bool crowned = combat && Crowns.ContainsKey(unit);
            if (crowned != state.CrownScaled)
            {
                unit.transform.localScale *= crowned ? 1.1f : 1f / 1.1f;
                state.CrownScaled = crowned;
            }
            // Example: maxHealth 300, healthFlat 100 and western .2 with the other factors at 0
            // give 400 × 1.2 = 480, floored at 1.
            maxHealth = Mathf.Max(1f, (maxHealth + healthFlat) *
                (1f + western) * (1f + doubleTrouble) * (1f + healthPercent) * (1f + crownHealthPercent));
            // Keeps the current health fraction: 50 of 100 before, with a new max of 480, becomes
            // 240. An unknown max counts as full health.
            float healthRatio = data.maxHealth > 0f ? Mathf.Clamp01(data.health / data.maxHealth) : 1f;
            // Dead units stay at zero, so recomputing stats never revives them.
            bool dead = data.Dead || data.health <= 0f;
            data.maxHealth = maxHealth;
            data.health = dead ? 0f : maxHealth * healthRatio;
            // In combat, ClassEffects may replace the haste sum, given the current base haste
            // times the star haste.
            if (combat) haste = ClassEffects.CaptureHaste(state, state.BaseHaste * starHaste, haste);
            damageMultiplier *= 1f + damagePercent;
            starHaste *= 1f + haste;
            // Every entry is recomputed from its Initial value. Range entries become (Initial +
            // rangeFlat) × (1 + rangePercent), floored at 0. With BaseDamage 1, damage factor 1.5,
            // damagePercent .2 and melee .25, a melee weapon's value becomes Initial × 1.8 × 1.25.
            foreach (NativeStat stat in state.NativeStats)
            {
                if (stat.Target == null) continue;
                stat.Field.SetValue(stat.Target, stat.Range
                    ? Mathf.Max(0f, (stat.Initial + rangeFlat) * (1f + rangePercent))
                    : stat.Initial *
                    (stat.Movement ? speedMultiplier * state.BaseSpeed :
                    damageMultiplier * state.BaseDamage * (stat.Melee ? 1f + meleeDamage :
                    stat.Ranged ? 1f + rangedDamage : 1f)));
            }
            // AddAttackSpeed takes a change, so the gap between the target and the current
            // multiplier is passed; the target never drops below 0.01.
            float actualHaste = Mathf.Max(0.01f, state.BaseHaste * starHaste);
            unit.AddAttackSpeed(actualHaste - unit.attackSpeedMultiplier);
        }

        /// <summary>
        /// Moves a deployed unit's battle identity onto a new Unit body and recomputes its stats.
        /// It returns null outside a prepared battle or for units that were not deployed, and the
        /// original state when the body is the same.
        /// </summary>
        public static UnitState RegisterTransformation(UnitState original, Unit replacement)
        {
            if (original == null || original.Unit == null || replacement == null ||
                replacement.data == null || !Prepared || !DeployedUnits.Contains(original.Unit)) return null;
            if (replacement == original.Unit) return original;
            // Reuses a UnitState already on the replacement instead of adding a second one.
            UnitState clone = replacement.GetComponent<UnitState>() ?? replacement.gameObject.AddComponent<UnitState>();
            clone.Unit = replacement;
            clone.Definition = original.Definition;
            clone.Stars = original.Stars;
            clone.Player = original.Player;
            clone.InstanceKey = original.InstanceKey;
            // Summoned is forced false so the new body counts as deployed for combat bonuses,
            // crowns and death effects.
            clone.Summoned = false;
            clone.DeathTriggered = original.DeathTriggered;
            clone.Equipped.Clear();
            clone.Equipped.AddRange(original.Equipped);
            clone.Traits = new Dictionary<string, int>(original.Traits);
            // The new body has different native components, so its base values are captured
            // separately.
            if (!clone.Captured) Capture(clone);
            // Every per-unit record keyed by Unit moves to the replacement so the new body keeps
            // its deployment, crown, second wind and tracking.
            Tracked.Remove(original.Unit);
            Tracked[replacement] = clone;
            DeployedUnits.Remove(original.Unit);
            DeployedUnits.Add(replacement);
            int index = Deployed.IndexOf(original);
            if (index >= 0) Deployed[index] = clone;
            if (Crowns.TryGetValue(original.Unit, out CrownBonus crown)) { Crowns.Remove(original.Unit); Crowns[replacement] = crown; }
            if (SecondWind.Remove(original.Unit)) SecondWind.Add(replacement);
            // The old body's icons and outline are removed before new ones are built on the
            // replacement.
            ClearIcons(original);
            StarOutline.Clear(original.Unit);
            ClassEffects.Transform(original, clone);
            GearEffects.Transform(original, clone);
            ApplyStats(clone, GameController.Current == null ? null : GameController.Current.Run, true);
            StarOutline.Apply(replacement, clone.Stars);
            AddIcons(clone);
            return clone;
        }

        /// <summary>
        /// Prepares a battle once. Prepared is set first, so later calls, including the one at the
        /// start of each Tick, return immediately until ResetBattle. It records deployment, copy
        /// counts and art masks, then reapplies stats, crowns kings, starts frost and starts class
        /// abilities.
        /// </summary>
        public static void PrepareBattle(IList<UnitState> units, RunData run)
        {
            if (Prepared || units == null) return;
            Prepared = true;
            // TeamTraits is not cleared here, because the startingBattle Apply calls built it
            // before this point.
            Arts.Clear(); Deployed.Clear(); DeployedUnits.Clear(); Crowns.Clear(); DeployedCopies.Clear();
            for (int i = 0; i < units.Count; i++)
            {
                UnitState state = units[i];
                // Summoned or undefined units are skipped, and a unit listed twice is rejected by
                // the set's Add.
                if (state == null || state.Summoned || state.Definition == null || state.Unit == null ||
                    !DeployedUnits.Add(state.Unit)) continue;
                Deployed.Add(state);
                // Clears the death flag so each unit's on-death effects can fire once in this
                // battle.
                state.DeathTriggered = false;
                if (!DeployedCopies.TryGetValue(state.Player, out Dictionary<string, int> copies))
                    DeployedCopies[state.Player] = copies = new Dictionary<string, int>();
                copies.TryGetValue(state.Definition.Id, out int copyCount);
                // Three deployed copies of the same Id leave a count of 3 for the double trouble
                // bonus.
                copies[state.Definition.Id] = copyCount + 1;
                if (HasFaction(state, "renaissance"))
                {
                    Arts.TryGetValue(state.Player, out int mask);
                    Arts[state.Player] = mask | ArtBit(state.Definition);
                }
            }
            ClassEffects.Prepare(Deployed);
            // Only living units with captured base values are recomputed, now with combat bonuses
            // and deployment known.
            for (int i = 0; i < units.Count; i++) if (Alive(units[i]) && units[i].Captured)
                ApplyStats(units[i], run, true);
            for (int team = 0; team < 2; team++)
            {
                // Team 1 maps to the true Player flag, team 0 to false.
                if (!TeamTraits.TryGetValue(team == 1, out Dictionary<string, int> traits)) continue;
                // A medieval count whose tier is 0 gives that team no crown.
                int medieval = Count(traits, "medieval"); if (TraitRules.MedievalTier(medieval) == 0) continue;
                UnitState king = null; float best = float.NegativeInfinity;
                List<KeyValuePair<string, int>> medievalUnits = new List<KeyValuePair<string, int>>();
                // Every medieval unit, dead or alive, counts toward the extra stars. The king is
                // the living captured one with the highest max health after the reapply above, and
                // ties keep the earlier unit.
                foreach (UnitState state in Deployed) if (state.Player == (team == 1) && HasFaction(state, "medieval"))
                {
                    medievalUnits.Add(new KeyValuePair<string, int>(state.Definition.Id, state.Stars));
                    if (Alive(state) && state.Captured && state.Unit.data.maxHealth > best)
                    { king = state; best = state.Unit.data.maxHealth; }
                }
                if (king == null) continue;
                int extra = TraitRules.HighestExtraStars(medievalUnits);
                Crowns[king.Unit] = new CrownBonus { Health = TraitRules.CrownHealth(medieval, extra),
                    HealthPercent = TraitRules.CrownHealthPercent(medieval), Damage = TraitRules.CrownDamage(medieval, extra),
                    Tier = TraitRules.MedievalTier(medieval) };
                // Stats are reapplied so the new crown bonus takes effect before the crown icon is
                // shown.
                ApplyStats(king, run, true); UpdateCrown(king);
            }
            StartFrost(units);
            ClassEffects.StartAbilities();
        }

        /// <summary>
        /// Per-frame battle step. The first call in a battle also prepares it. A NaN, infinite or
        /// negative delta counts as zero time.
        /// </summary>
        public static void Tick(IList<UnitState> units, RunData run, float elapsed, float delta)
        {
            if (units == null) return;
            PrepareBattle(units, run);
            ClassEffects.Tick();
            float time = float.IsNaN(delta) || float.IsInfinity(delta) ? 0f : Mathf.Max(0f, delta);
            FarmerClock += time;
            // Pulses fire every three seconds: a clock of 2.5 plus a delta of .7 gives 3.2, one
            // pulse, and 0.2 left; a single delta of 7 gives two pulses.
            int pulses = (int)(FarmerClock / 3f); if (pulses > 0) FarmerClock -= pulses * 3;
            // A copy is walked because OnDeath can summon units, and Apply adds those to Tracked
            // during the loop.
            List<UnitState> states = new List<UnitState>(Tracked.Values);
            GearEffects.Tick(states, time);
            for (int i = 0; i < states.Count; i++)
            {
                UnitState state = states[i]; if (state == null || state.Unit == null || state.Unit.data == null) continue;
                // Dead units reach OnDeath on every tick; its DeathTriggered check makes the
                // repeats return early.
                if (!Alive(state)) { OnDeath(state, elapsed); continue; }
                DataHandler data = state.Unit.data;
                // Regeneration is a fraction of max health per second, scaled by this frame's
                // time.
                float heal = data.maxHealth * state.Regeneration * time;
                if (TeamTraits.TryGetValue(state.Player, out Dictionary<string, int> traits))
                    heal += data.maxHealth * TraitRules.FarmerHeal(Count(traits, "farmer")) * pulses;
                // Second wind fires once per player unit after ten seconds of battle and heals
                // half the missing health: max 1000 at 200 health gains 400.
                if (state.Player && elapsed >= 10f && Has(run, "second_wind") && SecondWind.Add(state.Unit))
                    heal += (data.maxHealth - data.health) * .5f;
                // Healing is capped at max health.
                if (heal > 0f) data.health = Mathf.Min(data.maxHealth, data.health + heal);
            }
        }

        /// <summary>
        /// Lifesteal heals the source by a fraction of the damage dealt, capped at max health: 100
        /// damage at .2 lifesteal heals 20.
        /// </summary>
        public static void DamageDealt(Unit source, float actualDamage, RunData run)
        {
            if (source == null || float.IsNaN(actualDamage) || float.IsInfinity(actualDamage) ||
                actualDamage <= 0f) return;
            if (!Tracked.TryGetValue(source, out UnitState state) || !Alive(state) || state.Lifesteal <= 0f) return;
            source.data.health = Mathf.Min(source.data.maxHealth, source.data.health + actualDamage * state.Lifesteal);
        }

        /// <summary>
        /// Applies lifesteal, passes enemy hits to gear effects, and grants pirate gold when a
        /// deployed player pirate lands a killing blow on an enemy.
        /// </summary>
        public static void DamageDealt(Unit source, Unit victim, float actualDamage, RunData run)
        {
            DamageDealt(source, actualDamage, run);
            if (source != null && victim != null && source.Team != victim.Team && Tracked.TryGetValue(source, out UnitState attacker))
                GearEffects.Damage(attacker, actualDamage, Tracked.Values);
            // The victim must already be dead after this hit, with health at or below zero or the
            // Dead flag set.
            if (source == null || victim == null || victim.data == null || source.Team == victim.Team ||
                actualDamage <= 0f || float.IsNaN(actualDamage) || float.IsInfinity(actualDamage) ||
                (victim.data.health > 0f && !victim.data.Dead) || !Tracked.TryGetValue(source, out UnitState state) ||
                state == null || state.Summoned || !DeployedUnits.Contains(source) ||
                !state.Player || !HasFaction(state, "pirate")) return;
            // PirateKills makes each victim pay once, even when more hits register after death.
            if (PirateKills.Add(victim)) PirateReward(state);
        }

        /// <summary>
        /// Builds the lookup key from the entity name, or the unit name when there is no entity,
        /// with underscores and spaces removed and letters upper-cased; null becomes an empty
        /// string. "Skeleton Archer" becomes "SKELETONARCHER".
        /// </summary>
        private static string NameKey(NativeUnit unit)
        {
            string name = unit.Blueprint != null && unit.Blueprint.Entity != null ? unit.Blueprint.Entity.Name : unit.Name;
            return (name ?? "").Replace("_", "").Replace(" ", "").ToUpperInvariant();
        }

        private static int ArtBit(NativeUnit unit)
        {
            return UnitFactionRules.RenaissanceEffectMask(unit.Faction, NameKey(unit));
        }

        /// <summary>
        /// Picks the cheapest native unit whose key contains kind. Knights must be medieval, and
        /// skeletons exclude archer and giant keys. It then spawns count copies in a circle of
        /// radius 1.4 around the source.
        /// </summary>
        private static void Summon(UnitState source, string kind, int count, int stars)
        {
            NativeUnit picked = null;
            foreach (NativeUnit item in GameDatabase.Units)
            {
                string name = NameKey(item);
                if (name.Contains(kind) && (kind != "KNIGHT" || item.HasFaction("medieval")) &&
                    (kind != "SKELETON" || (!name.Contains("ARCHER") && !name.Contains("GIANT"))) &&
                    (picked == null || item.NativeCost < picked.NativeCost)) picked = item;
            }
            if (picked == null || picked.Blueprint == null)
            {
                MainPlugin.Log.LogWarning("Native summon unavailable: " + kind);
                return;
            }
            Vector3 origin = source.Unit.data.mainRig != null ? source.Unit.data.mainRig.position
                : source.Unit.transform.position;
            for (int i = 0; i < count; i++)
            {
                // Angles are offset by half a step: two summons sit at π/2 and 3π/2.
                float angle = (i + .5f) * Mathf.PI * 2f / Mathf.Max(1, count);
                Unit unit = GameBridge.SpawnExtra(picked.Blueprint, source.Unit.Team,
                    origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.4f, Math.Max(1, Math.Min(5, stars)));
                if (unit != null)
                {
                    UnitState state = unit.GetComponent<UnitState>() ?? unit.gameObject.AddComponent<UnitState>();
                    state.Unit = unit; state.Definition = picked; state.Player = source.Player; state.Stars = Math.Max(1, Math.Min(5, stars)); state.Summoned = true;
                    // Apply treats summoned units as outside combat, so ApplyStats runs again with
                    // combat on to give them battle bonuses from the source's traits.
                    Apply(state, GameController.Current == null ? null : GameController.Current.Run, source.Traits, false);
                    ApplyStats(state, GameController.Current == null ? null : GameController.Current.Run, true);
                }
            }
        }

        /// <summary>
        /// Runs the on-death effects of a deployed, non-summoned unit once; DeathTriggered is set
        /// before the effects run.
        /// </summary>
        private static void OnDeath(UnitState state, float elapsed)
        {
            if (state.DeathTriggered || state.Summoned || state.Definition == null || state.Unit == null ||
                !DeployedUnits.Contains(state.Unit)) return;
            ClearCrown(state);
            state.DeathTriggered = true;
            // A wildwest death raises the team's tally and recomputes every living wildwest ally,
            // so their bonus grows at once.
            if (HasFaction(state, "wildwest"))
            {
                WesternDeaths.TryGetValue(state.Player, out int deaths);
                WesternDeaths[state.Player] = deaths + 1;
                RunData run = GameController.Current == null ? null : GameController.Current.Run;
                foreach (UnitState item in Deployed)
                    if (item.Player == state.Player && HasFaction(item, "wildwest") && Alive(item))
                        ApplyStats(item, run, true);
            }
            // A pirate's own death also pays gold, separately from pirate kills.
            if (HasFaction(state, "pirate")) PirateReward(state);
            if (!HasFaction(state, "spooky")) return;
            // Spooky units summon skeletons at their death position, with count and stars from the
            // team's spooky count.
            int spooky = BattleTraitCount(state, "spooky");
            if (TraitRules.SpookyCount(spooky) == 0) return;
            Summon(state, "SKELETON", TraitRules.SpookyCount(spooky), TraitRules.SpookyStars(spooky));
        }

        /// <summary>
        /// Pays gold only to the player side, from TraitRules with a random roll; a result of zero
        /// or less is ignored.
        /// </summary>
        private static void PirateReward(UnitState state)
        {
            if (!state.Player || GameController.Current == null) return;
            int gold = TraitRules.PirateGold(BattleTraitCount(state, "pirate"), LootRandom.NextDouble());
            if (gold > 0) GameController.Current.AddGold(gold);
        }

        /// <summary>
        /// Lets outside code report a death as it happens. Only tracked units flagged dead pass,
        /// and OnDeath's checks make later Tick calls for the same unit return early.
        /// </summary>
        public static void ObserveDeath(Unit unit)
        {
            if (unit == null || unit.data == null || !unit.data.Dead || !Tracked.TryGetValue(unit, out UnitState state)) return;
            OnDeath(state, GameController.Current == null ? 0f : GameController.Current.Bridge.BattleTime);
        }

        /// <summary>
        /// Finds the ice-arrow effect once by scanning the hit effects of native projectiles. Then,
        /// for each team with viking stacks, it applies that many stacks to every living unit of
        /// the other team.
        /// </summary>
        private static void StartFrost(IList<UnitState> units)
        {
            if (Ice == null)
                foreach (GameObject projectile in ContentDatabase.Instance().LandfallContentDatabase.GetProjectiles())
                {
                    if (projectile == null) continue;
                    foreach (ProjectileHitAddEffect hit in projectile.GetComponentsInChildren<ProjectileHitAddEffect>(true))
                    {
                        if (!(hit.EffectPrefab is Effect_IceArrow)) continue;
                        Ice = (Effect_IceArrow)hit.EffectPrefab;
                        break;
                    }
                    if (Ice != null) break;
                }
            for (int team = 0; team < 2; team++)
            {
                if (!TeamTraits.TryGetValue(team == 1, out Dictionary<string, int> traits)) continue;
                int stacks = TraitRules.VikingStacks(Count(traits, "viking"));
                if (stacks == 0) continue;
                if (Ice == null)
                {
                    if (!IceWarning) { IceWarning = true; MainPlugin.Log.LogWarning("Viking frost unavailable: native ice-arrow effect not found."); }
                    continue;
                }
                for (int i = 0; i < units.Count; i++)
                {
                    UnitState state = units[i];
                    // Units whose Player flag matches the viking team are allies and are skipped.
                    if (!Alive(state) || state.Player == (team == 1)) continue;
                    // When the call returns null, a new effect is instantiated under the unit and
                    // its first stack runs DoEffect; every other stack calls Ping.
                    UnitEffectBase existing = UnitEffectBase.AddEffectToTarget(state.Unit.gameObject, Ice);
                    bool created = existing == null;
                    if (created) existing = UnityEngine.Object.Instantiate(Ice, state.Unit.transform);
                    existing.ShouldSkipDeadTests = false;
                    for (int stack = 0; stack < stacks; stack++)
                        if (stack == 0 && created) existing.DoEffect(); else existing.Ping();
                }
            }
        }
        /// <summary>
        /// Rebuilds the world-space equipment panel with up to three gear icons, after refreshing
        /// the crown. Units without gear get no panel.
        /// </summary>
        public static void AddIcons(UnitState state)
        {
            ClearEquipmentIcons(state);
            UpdateCrown(state);
            if (state == null || state.Unit == null || state.Equipped.Count == 0) return;
            GameObject root = new GameObject("Tactics equipment", typeof(RectTransform), typeof(Canvas));
            Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 20;
            // The canvas is 210 by 110 units, scaled by .007 into world size.
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(210, 110); root.transform.localScale = Vector3.one * .007f;
            int shown = Math.Min(3, state.Equipped.Count);
            for (int i = 0; i < shown; i++)
            {
                GearDef def = state.Equipped[i] == null ? null : GearCatalog.Find(state.Equipped[i].DefId);
                if (def == null) continue;
                GameObject box = new GameObject(def.Name, typeof(RectTransform), typeof(Image));
                box.transform.SetParent(root.transform, false);
                RectTransform rt = box.GetComponent<RectTransform>(); rt.sizeDelta = new Vector2(54, 54);
                // Icons are centred on the panel: three sit at x −60, 0 and 60, and two at −30 and
                // 30.
                rt.anchoredPosition = new Vector2((i - (shown - 1) / 2f) * 60f, 0);
                Image bg = box.GetComponent<Image>(); bg.color = Color.black; bg.raycastTarget = false;
                GameObject icon = new GameObject("Native equipment icon", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(box.transform, false);
                icon.GetComponent<RectTransform>().sizeDelta = new Vector2(48, 48);
                Image image = icon.GetComponent<Image>(); image.sprite = GameDatabase.GearIcon(def.Id);
                image.preserveAspect = true; image.raycastTarget = false;
                GameObject frame = new GameObject("Equipment frame", typeof(RectTransform), typeof(Image));
                frame.transform.SetParent(box.transform, false);
                frame.GetComponent<RectTransform>().sizeDelta = new Vector2(54, 54);
                Image framed = frame.GetComponent<Image>();
                UiAssets.Background(framed, UiAssets.EquipmentFrame(def.Radiant, def.Component));
                framed.raycastTarget = false;
            }
            // The panel is stored so UpdateEquipment can position and hide it each frame.
            state.EquipmentLabels = root;
            UpdateEquipment(state);
        }

        /// <summary>
        /// Finds and caches the cheapest medieval native unit with "KING" in its entity name. While
        /// none is found, the search repeats on each call and the result stays null.
        /// </summary>
        private static Sprite KingIcon()
        {
            if (CrownKing == null) foreach (NativeUnit unit in GameDatabase.Units)
                if (unit != null && unit.Faction == "medieval" && unit.Blueprint != null &&
                    unit.Blueprint.Entity != null &&
                    (unit.Blueprint.Entity.Name ?? "").ToUpperInvariant().Contains("KING") &&
                    (CrownKing == null || unit.NativeCost < CrownKing.NativeCost))
                    CrownKing = unit;
            return CrownKing == null ? null : CrownKing.Icon;
        }

        /// <summary>
        /// Keeps the crown only on a living, active, deployed, non-summoned unit that holds a crown
        /// in a prepared battle; in every other case the crown is destroyed. It is built on demand
        /// and tinted by tier: gold-like at 3 or more, white at 2, grey below that.
        /// </summary>
        internal static void UpdateCrown(UnitState state)
        {
            if (state == null) return;
            if (!Prepared || !state.isActiveAndEnabled || state.Summoned || state.Unit == null ||
                !state.Unit.gameObject.activeInHierarchy || !DeployedUnits.Contains(state.Unit) ||
                !Crowns.TryGetValue(state.Unit, out CrownBonus crown) || !Alive(state)) { ClearCrown(state); return; }
            if (state.CrownLabels == null)
            {
                GameObject root = new GameObject("Tactics medieval crown", typeof(RectTransform), typeof(Canvas));
                Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 21;
                root.GetComponent<RectTransform>().sizeDelta = new Vector2(52, 44); root.transform.localScale = Vector3.one * .007f;
                GameObject icon = new GameObject("Native King crown", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(root.transform, false); icon.GetComponent<RectTransform>().sizeDelta = new Vector2(52, 44);
                Image image = icon.GetComponent<Image>(); image.preserveAspect = true; image.raycastTarget = false; image.enabled = false;
                image.color = crown.Tier >= 3 ? new Color(1, .79f, .12f) : crown.Tier == 2 ? Color.white : new Color(.55f, .55f, .55f);
                state.CrownLabels = root; state.CrownImage = image; state.NextCrownProbe = 0f;
            }
            // The crown sprite is retried on each call until KingIcon finds one, and the image
            // stays hidden until then.
            if (state.CrownImage != null && state.CrownImage.sprite == null)
            {
                state.CrownImage.sprite = KingIcon(); state.CrownImage.enabled = state.CrownImage.sprite != null;
            }
            // The crown sits higher when the equipment panel occupies the anchor point.
            Vector3 anchor = IconAnchor(state) + Vector3.up * (state.Equipped.Count > 0 ? .55f : .12f);
            state.CrownLabels.transform.position = anchor;
            // Turned to match the main camera so it faces the viewer.
            Camera camera = Camera.main; if (camera != null) state.CrownLabels.transform.rotation = camera.transform.rotation;
        }

        /// <summary>
        /// Finds where to place overhead icons. The native health bar is probed at most every .25
        /// unscaled seconds until found. An active bar gives the midpoint of its top edge plus .3.
        /// Otherwise the head, or the unit position plus 2.5, is raised by 1.6, and then by .5
        /// above the tallest enabled skinned mesh that belongs to this unit.
        /// </summary>
        private static Vector3 IconAnchor(UnitState state)
        {
            if (state.NativeHealthBar == null && Time.unscaledTime >= state.NextCrownProbe)
            {
                state.NextCrownProbe = Time.unscaledTime + .25f;
                if (NativeHealthBarField != null) state.NativeHealthBar = NativeHealthBarField.GetValue(state.Unit) as TABCUnitUI;
            }
            TABCUnitUI bar = state.NativeHealthBar; if (bar != null && bar.gameObject.activeInHierarchy && bar.m_HealthBar != null)
            {
                // Use the native upper edge, with a readable gap instead of a guessed model height.
                bar.m_HealthBar.rectTransform.GetWorldCorners(state.CrownCorners);
                // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so
                // corners 1 and 2 form the top edge.
                return (state.CrownCorners[1] + state.CrownCorners[2]) * .5f + Vector3.up * .30f;
            }
            Transform head = state.Unit.data == null ? null : state.Unit.data.head;
            Vector3 anchor = (head != null ? head.position : state.Unit.transform.position + Vector3.up * 2.5f)
                + Vector3.up * 1.6f;
            SkinnedMeshRenderer[] renderers = state.Unit.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer renderer in renderers)
                if (renderer != null && renderer.enabled && renderer.GetComponentInParent<Unit>() == state.Unit)
                    anchor.y = Mathf.Max(anchor.y, renderer.bounds.max.y + .5f);
            return anchor;
        }

        /// <summary>
        /// Hides the equipment panel while the unit is dead or inactive; otherwise moves it to the
        /// anchor and faces it toward the camera.
        /// </summary>
        internal static void UpdateEquipment(UnitState state)
        {
            if (state == null || state.EquipmentLabels == null || state.Unit == null) return;
            state.EquipmentLabels.SetActive(Alive(state) && state.isActiveAndEnabled);
            if (!Alive(state)) return;
            state.EquipmentLabels.transform.position = IconAnchor(state);
            Camera camera = Camera.main; if (camera != null) state.EquipmentLabels.transform.rotation = camera.transform.rotation;
        }

        /// <summary>
        /// The crown is deactivated before Destroy, because Destroy takes effect only at the end of
        /// the frame and the crown should vanish at once.
        /// </summary>
        internal static void ClearCrown(UnitState state)
        {
            if (state == null) return;
            if (state.CrownLabels != null) { state.CrownLabels.SetActive(false); UnityEngine.Object.Destroy(state.CrownLabels); }
            state.CrownLabels = null; state.CrownImage = null;
        }

        private static void ClearEquipmentIcons(UnitState state)
        {
            if (state != null && state.EquipmentLabels != null) { UnityEngine.Object.Destroy(state.EquipmentLabels); state.EquipmentLabels = null; }
        }

        public static void ClearIcons(UnitState state)
        {
            ClearEquipmentIcons(state);
            ClearCrown(state);
        }

        /// <summary>
        /// Ends a battle: resets class and gear effects, clears gear abilities and crowns, empties
        /// every table, zeroes the farmer clock and clears Prepared, so the next battle's Apply and
        /// Tick calls rebuild everything.
        /// </summary>
        public static void ResetBattle()
        {
            ClassEffects.Reset();
            GearEffects.Reset();
            foreach (UnitState state in Tracked.Values)
                NativeClassAbilities.ClearGear(state);
            foreach (UnitState state in Deployed) ClearCrown(state);
            Tracked.Clear(); TeamTraits.Clear(); Arts.Clear(); SecondWind.Clear(); PirateKills.Clear(); Deployed.Clear();
            DeployedUnits.Clear(); Crowns.Clear(); WesternDeaths.Clear(); DeployedCopies.Clear();
            FarmerClock = 0f; Prepared = false;
        }
    }
}
