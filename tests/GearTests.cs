using System.Linq;
using Landfall.TABS;
using TabsTeamfightTactics.Next;
using UnityEngine;
using Xunit;

/// <summary>Items through the controller's own drop: recipes, equipping onto a placed unit, and their work in battle.</summary>
public class GearTests
{
    static GameController Game => TestHost.Game;
    static GearInstance Grant(string id) { Game.GrantGear(id); return TestHost.Run.Gear.Last(); }

    /// <summary>A new run with one placed unit of a card granted for it, with no trait that heals or steals life.</summary>
    static Unit PlaceFresh()
    {
        TestHost.EmptyRun();
        Unit unit = TestHost.Field(GameDatabase.Units.First(u => u.Cost == 1 && !u.TraitKeys.Contains("dynasty") && !u.TraitKeys.Contains("vanguard")));
        TestHost.Frames(2);
        return unit;
    }

    [Fact]
    public void ComponentsCombineInEitherOrderAndOtherPairsAreRefused()
    {
        TestHost.NewRun();
        // The bow dropped onto the sword: the recipe lists the sword first.
        GearInstance bow = Grant("bow"), sword = Grant("sword");
        Game.DropGear(bow.Token, sword.Token, Vector2.zero);
        Assert.Equal(new[] { "giantslayer" }, TestHost.Run.Gear.Select(g => g.DefId));
        Assert.Equal("giantslayer", GearCatalog.Combine("sword", "bow"));
        // A completed item makes nothing with a component.
        GearInstance belt = Grant("belt");
        Game.DropGear(belt.Token, sword.Token, Vector2.zero);
        Assert.Equal(new[] { "giantslayer", "belt" }, TestHost.Run.Gear.Select(g => g.DefId));
        Assert.Contains("这两件装备不能合成。", TestHost.Texts());
    }

    [Fact]
    public void EquippedItemsRaiseHealthAndDamageCarryTheirWeaponAndAFourthIsRefused()
    {
        Unit unit = PlaceFresh();
        Weapon weapon = unit.GetComponentInChildren<Weapon>();
        float health = unit.data.maxHealth, damage = weapon.levelMultiplier;
        foreach (string id in new[] { "zeke", "deathblade", "warmog" }) TestHost.Equip(id, unit);
        UnitState state = unit.GetComponent<UnitState>();
        Assert.Equal(3, state.Equipped.Count);
        Assert.Equal(health + 200 + 600, unit.data.maxHealth, 3);
        Assert.Equal(damage * (1 + .15f + .5f), weapon.levelMultiplier, 3);
        // Zeke's herald carries the game's own flag while held.
        static bool Flag(Unit u) => u.GetComponentsInChildren<CharacterItem>().Any(i => i.Entity.Name == "WEAPON_LEGACY_LEG_FLAG_RUN");
        Assert.True(Flag(unit));

        GearInstance fourth = TestHost.Equip("rfc", unit);
        Assert.Equal(3, state.Equipped.Count);
        Assert.False(Game.Bridge.IsEquipped(fourth.Token));

        Game.Unequip(state.InstanceKey);
        Assert.False(Flag(unit));
        Assert.Equal(health, unit.data.maxHealth, 3);
        Assert.Equal(damage, weapon.levelMultiplier, 3);
    }

    [Fact]
    public void InBattleLifestealHealsTheScytheStrikesAgainAndSalvageSplitsAtSettlement()
    {
        Unit unit = PlaceFresh();
        TestHost.Run.Augments.Add("salvage_bin");
        foreach (string id in new[] { "bloodthirster", "scythe", "belt" }) TestHost.Equip(id, unit);
        TestHost.Fight();
        TestHost.Frames(1);

        // Four hits of 1 through the game's damage call, before the plain battle's first blow at one second.
        Unit[] enemies = TestHost.Units(false).Select(s => s.Unit).ToArray();
        float enemyHealth() => enemies.Sum(e => e.data.health);
        float before = enemyHealth();
        unit.data.health = unit.data.maxHealth / 2; float own = unit.data.health;
        for (int i = 0; i < 4; i++) enemies[0].GetComponent<HealthHandler>().TakeDamage(1f, unit);
        // The fourth hit procs one more hit of the same size; bloodthirster's 25% is drawn from all five.
        Assert.Equal(5f, before - enemyHealth(), 3);
        Assert.Equal(own + 5 * .25f, unit.data.health, 3);
        Assert.Contains(unit.GetComponentsInChildren<CharacterItem>(), i => i.Entity.Name == "WEAPON_FARMER_SCYTHE");

        TestHost.Battle();
        Assert.Equal(new[] { "belt", "bow", "glove", "glove", "sword" }, TestHost.Run.Gear.Select(g => g.DefId).OrderBy(x => x));
        Assert.True(unit == null || !unit.GetComponentsInChildren<CharacterItem>().Any());
    }
}
