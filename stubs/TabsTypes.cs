// Stand-in for the host (TABS): plain replacement so the plug-in runs; not the real API.
// Entities, blueprints and the unit body: spawning, damage, death, transformation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BC;
using Landfall.TABC;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }
    [Serializable] public struct DatabaseID { public int m_modID, m_ID; public DatabaseID(int mod, int id) { m_modID = mod; m_ID = id; } }

    [Serializable]
    public sealed class DatabaseEntity
    {
        public readonly string Name; public readonly DatabaseID GUID; internal string IconPath; Sprite icon;
        internal DatabaseEntity(string name, int mod, int id) { Name = name; GUID = new DatabaseID(mod, id); }
        // The direct icon exists once something has loaded it; until then callers go through the path.
        public Sprite GetSpriteIcon() => icon;
        public string GetSpriteIconPath() => IconPath;
        public void GetSpriteIconAsync(Action<Sprite> done) => done(icon = icon ? icon : TabsContent.Icon(IconPath));
    }

    public abstract class EntityAsset : ScriptableObject { public DatabaseEntity Entity; }
    public class Faction : EntityAsset { public UnitBlueprint[] Units; }
    public class MapAsset : ScriptableObject { public string MapName; }
    public class CharacterItem : MonoBehaviour { public DatabaseEntity Entity; }
    public class RuntimeReference { public Guid Guid = Guid.NewGuid(); }

    public class UnitBlueprint : EntityAsset
    {
        internal float cost, health, damage; internal bool ranged, mounted; internal UnitBlueprint transformInto;
        // Set while a saved layout unit is re-placed, so the new body keeps the saved reference.
        internal static RuntimeReference restoring;
        internal static readonly List<Unit> Board = new();
        // The game ships the outline materials (mask and fill) under Resources/Materials.
        static UnitBlueprint() { foreach (var m in new[] { "OutlineMask", "OutlineFill" }) StandIn.RegisterResource("Materials/" + m, new Material(Shader.Find("Custom/" + m)) { name = m }); }
        public float GetUnitCost(bool includeMods = true) => cost;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit)
        {
            var root = new GameObject(Entity.Name); root.transform.position = position; root.transform.rotation = rotation;
            unit = root.AddComponent<Unit>(); unit.unitBlueprint = this; unit.Team = team; unit.RuntimeReference = restoring ?? new RuntimeReference();
            var data = unit.data = root.AddComponent<DataHandler>(); data.health = data.maxHealth = health;
            data.head = Part(root, "Head", new Vector3(0, 2.2f, 0)).transform; data.mainRig = Part(root, "Hip", new Vector3(0, 1, 0)).transform;
            root.AddComponent<HealthHandler>(); root.AddComponent<MovementHandler>();
            var col = root.AddComponent<CapsuleCollider>(); col.center = new Vector3(0, 1, 0); col.radius = .5f;
            Part(root, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>().sharedMesh = Body;
            // Melee units hold one weapon; ranged units a bow and a dagger for close range.
            var w = Part(root, "WeaponR", new Vector3(.5f, 1.2f, 0));
            if (ranged) { var r = w.AddComponent<RangeWeapon>(); r.levelMultiplier = damage * .8f; r.maxRange = 25; Part(root, "WeaponL", new Vector3(-.5f, 1.2f, 0)).AddComponent<MeleeWeapon>().levelMultiplier = damage * .2f; }
            else w.AddComponent<MeleeWeapon>().levelMultiplier = damage;
            if (mounted)
            {
                var rider = Part(root, "Rider", new Vector3(0, 1.6f, 0)); rider.AddComponent<SkinnedMeshRenderer>().sharedMesh = Body;
                var ru = rider.AddComponent<Unit>(); ru.unitBlueprint = this; ru.Team = team;
                root.AddComponent<RiderHolder>().riders = new[] { rider };
            }
            unit.AddHealthBar(); Board.Add(unit);
            return root;
        }

        // Every body is a 1 x 2 x 1 box standing on its origin.
        static Mesh body;
        static Mesh Body => body ? body : body = new Mesh { name = "Body", vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - .5f, (i >> 1 & 1) * 2, (i >> 2 & 1) - .5f)).ToArray(),
            triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7 } };
        static GameObject Part(GameObject root, string name, Vector3 local) { var go = new GameObject(name); go.transform.SetParent(root.transform, false); go.transform.localPosition = local; return go; }

        // This blueprint replaces the original body: same team, place and facing; the original is destroyed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit CreateUnitTransform(Unit original)
        {
            Spawn(original.transform.position, original.transform.rotation, original.Team, out var unit);
            Board.Remove(original); UnityEngine.Object.Destroy(original.gameObject);
            return unit;
        }
    }

    public class Unit : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint; public DataHandler data; public Team Team; public RuntimeReference RuntimeReference;
        public float attackSpeedMultiplier = 1f;
        private TABCUnitUI m_unitUI;
        internal float nextHit = -1;
        // The floating health bar above the head.
        internal void AddHealthBar()
        {
            var ui = new GameObject("UnitUI", typeof(RectTransform), typeof(Canvas)); ui.transform.SetParent(transform, false);
            ui.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace; ui.transform.localPosition = new Vector3(0, 2.8f, 0); ui.transform.localScale = Vector3.one * .01f;
            var bar = new GameObject("HealthBar", typeof(RectTransform), typeof(Image)); bar.transform.SetParent(ui.transform, false);
            bar.GetComponent<RectTransform>().sizeDelta = new Vector2(100, 12);
            m_unitUI = ui.AddComponent<TABCUnitUI>(); m_unitUI.m_HealthBar = bar.GetComponent<Image>(); m_unitUI.unit = this;
        }
        public void AddAttackSpeed(float delta) => attackSpeedMultiplier += delta;
        internal bool Alive => this && data && !data.Dead && data.health > 0;
    }

    public class DataHandler : MonoBehaviour { public float health, maxHealth; public bool Dead; public Transform head, mainRig; }

    public class HealthHandler : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Unit damager)
        {
            var data = GetComponent<DataHandler>(); if (data == null || data.Dead) return;
            data.health = Mathf.Max(0, data.health - damage);
            if (data.health <= 0) Die();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die() { var data = GetComponent<DataHandler>(); if (data == null || data.Dead) return; data.health = 0; data.Dead = true; }
    }

    public abstract class Weapon : MonoBehaviour { public float levelMultiplier = 1f; }
    public class MeleeWeapon : Weapon { }
    public class RangeWeapon : Weapon { public float maxRange; }
    public class MovementHandler : MonoBehaviour { public float multiplier = 1f; }
    public class RiderHolder : MonoBehaviour { public GameObject[] riders; }
}

namespace Landfall.TABS.Workshop
{
    public class TABSCampaignLevelAsset : EntityAsset
    {
        [Serializable] public class TABSLayoutUnit { public UnitBlueprint m_unitBlueprint; public Vector3 m_position; public float Rotation; public bool CampaignUnit; }
        public TABSLayoutUnit[] BlueUnits, RedUnits; public int m_budget; public MapAsset MapAsset; public DatabaseID CustomMap;
        public UnitBlueprint[] AllowedUnits; public Faction[] AllowedFactions;
    }
    public class TABSCampaignAsset : EntityAsset
    {
        public TABSCampaignLevelAsset[] LevelsInCampaign;
        public void SetData(string name, TABSCampaignLevelAsset[] levels) { this.name = name; Entity = new DatabaseEntity(name, 0, name.GetHashCode()); LevelsInCampaign = levels; }
    }
}

namespace Landfall.TABC
{
    // The unit's floating health bar.
    public class TABCUnitUI : MonoBehaviour
    {
        public Image m_HealthBar; internal Landfall.TABS.Unit unit;
        void LateUpdate() { if (unit && unit.data && m_HealthBar) m_HealthBar.fillAmount = unit.data.maxHealth > 0 ? unit.data.health / unit.data.maxHealth : 0; }
    }
}

namespace BC
{
    public class UnitEffectBase : MonoBehaviour
    {
        public bool ShouldSkipDeadTests = true;
        // The effect of the same kind already on the target, or null when there is none.
        public static UnitEffectBase AddEffectToTarget(GameObject target, UnitEffectBase prefab) =>
            target.GetComponentsInChildren<UnitEffectBase>(true).FirstOrDefault(e => e.GetType() == prefab.GetType() && e != prefab);
        public virtual void DoEffect() { }
        public virtual void Ping() { }
    }

    // Each stack slows the target's movement by a fifth of what is left.
    public class Effect_IceArrow : UnitEffectBase
    {
        public override void DoEffect() => Ping();
        // A dead target takes no more stacks unless dead tests are skipped.
        public override void Ping()
        {
            var unit = GetComponentInParent<Landfall.TABS.Unit>(); var move = unit ? unit.GetComponent<Landfall.TABS.MovementHandler>() : null;
            if (move && (ShouldSkipDeadTests || unit.Alive)) move.multiplier *= .8f;
        }
    }

    public class ProjectileHitAddEffect : MonoBehaviour { public UnitEffectBase EffectPrefab; }
}
