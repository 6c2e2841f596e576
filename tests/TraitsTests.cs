using System.Linq;
using Landfall.TABS;
using TabsTeamfightTactics.Next;
using UnityEngine;
using Xunit;

/// <summary>Faction and class keys of the stand-in's units, the traits they light and what each class does in battle.</summary>
public class TraitsTests
{
    static GameBridge Bridge => TestHost.Game.Bridge;
    static Unit Field(string kind, float x, float z) => TestHost.Field(TestHost.Kind(kind), 1, x, z);
    static float Speed(Unit u) => u.GetComponent<MovementHandler>().multiplier;

    /// <summary>
    /// A new run (one enemy clubber) with the units placed in a column from z -10. Returns the
    /// bodies' states with their damage and speed before the battle.
    /// </summary>
    static (UnitState S, float Damage, float Speed)[] Deploy(params string[] kinds)
    {
        TestHost.EmptyRun(); TestHost.Run.Level = 10;
        var units = kinds.Select((k, i) => Field(k, -10f, 2.5f * i - 10f)).ToArray();
        return units.Select(u => (u.GetComponent<UnitState>(), TestHost.Damage(u), Speed(u))).ToArray();
    }

    static (UnitState S, float Damage, float Speed)[] Fight(params string[] kinds) { var f = Deploy(kinds); TestHost.Fight(); return f; }

    [Fact]
    public void LoadGivesFactionAndClassKeysAndPlacedUnitsFillTheTraitsPanel()
    {
        TestHost.EmptyRun();
        // A mummy among the secret units is spooky by kind; VIKING is not read as the KING vanguard.
        Assert.Equal(new[] { "secret", "spooky" }, TestHost.Kind("SECRET_MUMMY").FactionKeys);
        Assert.Equal(new[] { "brawler" }, TestHost.Kind("VIKING_BRAWLER").ClassKeys);
        Assert.Equal(new[] { "tribal", "rapidfire", "vanguard" }, TestHost.Kind("TRIBAL_SPEAR_THROWER").TraitKeys);
        // Every class has members in the game and a member's icon in the panel.
        Assert.All(ClassRules.Keys, k => { Assert.Contains(GameDatabase.Units, u => u.HasFaction(k)); Assert.NotNull(GameDatabase.TraitIcon(k)); });

        Field("SECRET_MUMMY", -10f, -3f); Field("SPOOKY_SKELETON_ARCHER", -10f, 0f); Field("VIKING_ICE_ARCHER", -10f, 3f);
        var counts = Bridge.TraitCounts(true);
        Assert.Equal(2, counts["spooky"]); Assert.Equal(2, counts["rapidfire"]); Assert.Equal(1, counts["shapeshifter"]);
        TestHost.Frames(1);
        var texts = TestHost.Texts();
        Assert.Contains("速射", texts); Assert.Contains("2 / 2", texts); Assert.Contains("2 / 3", texts);
        string text = TraitText.Description("rapidfire", 2);
        Assert.Contains("<color=#FFFFFF>(2)", text); Assert.Contains("<color=#858B96>(4)", text);
    }

    [Fact]
    public void RenaissanceUnitsLightTheirOwnRowAndDoubleTheirEffect()
    {
        TestHost.EmptyRun();
        Field("RENAISSANCE_BALLOON_ARCHER", -10f, -3f);
        string text = Bridge.RenaissanceDetails();
        // The balloon archer is not read as the balloon its name contains.
        Assert.Contains("<color=#FFFFFF>热气球弓箭手", text); Assert.Contains("<color=#858B96>气球人", text);
        Assert.Contains("<color=#858B96>火枪手", text);
        var musketeer = Field("RENAISSANCE_MUSKETEER", -10f, 0f); var flintlock = Field("PIRATE_FLINTLOCK", -10f, 3f);
        Assert.Contains("<color=#FFFFFF>火枪手", Bridge.RenaissanceDetails());
        TestHost.Fight();
        // Musketeer range +10% for every ally, twice for the renaissance musketeer itself.
        Assert.Equal(30f, musketeer.GetComponentInChildren<RangeWeapon>().maxRange, 3);
        Assert.Equal(27.5f, flintlock.GetComponentInChildren<RangeWeapon>().maxRange, 3);
    }

    [Fact]
    public void StatClassesRaiseTheirMembersAndGuardiansTheWholeTeam()
    {
        var f = Fight("TRIBAL_CLUBBER", "VIKING_HEADBUTTER", "PIRATE_FLINTLOCK", "WILDWEST_GUNSLINGER", "MEDIEVAL_CAVALRY",
            "LEGACY_RAPTOR_RIDER", "MEDIEVAL_CATAPULT", "VIKING_LONGSHIP", "ANCIENT_SHIELD_BEARER", "ANCIENT_HOPLITE");
        float Health(int i) => f[i].S.Unit.data.maxHealth / f[i].S.BaseHealth;
        // Guardians: +8% health for the team, +16% for guardians.
        Assert.Equal(1.16f, Health(8), 3);
        Assert.Equal(1.25f * 1.08f, Health(0), 3); Assert.Equal(f[0].Damage, TestHost.Damage(f[0].S.Unit), 3);
        Assert.Equal(1.08f, Health(2), 3); Assert.Equal(f[2].Damage * 1.2f, TestHost.Damage(f[2].S.Unit), 3);
        Assert.Equal(f[4].Damage * 1.1f, TestHost.Damage(f[4].S.Unit), 3); Assert.Equal(f[4].Speed * 1.25f, Speed(f[4].S.Unit), 3);
        Assert.Equal(f[0].Speed, Speed(f[0].S.Unit), 3);
        Assert.Equal(1.3f * 1.08f, Health(6), 3);
    }

    [Fact]
    public void AssassinsLeapBehindTheFarthestEnemyWithMoreDamage()
    {
        var f = Deploy("DYNASTY_NINJA", "SPOOKY_REAPER");
        Vector3 start = f[0].S.Unit.transform.position;
        // A second enemy, placed as the level places its own, farther away than the clubber.
        var far = TestHost.Enemy("FARMER_HALFLING", 25f, 12f);
        TestHost.Fight();
        Vector3 at = f[0].S.Unit.transform.position;
        Assert.Equal(1.5f, Vector3.Distance(at, far.transform.position), 3);
        Assert.True(Vector3.Distance(at, start) > Vector3.Distance(far.transform.position, start));
        Assert.Equal(f[0].Damage * 1.15f, TestHost.Damage(f[0].S.Unit), 3);
    }

    [Fact]
    public void RapidfireGainsAStackEachSecondUpToTen()
    {
        var f = Fight("MEDIEVAL_ARCHER", "VIKING_ICE_ARCHER");
        TestHost.Silence();
        Unit archer = f[0].S.Unit; float start = archer.attackSpeedMultiplier;
        TestHost.Seconds(3.5f);
        Assert.Equal(start * 1.12f, archer.attackSpeedMultiplier, 3);
        TestHost.Seconds(10f);
        Assert.Equal(start * 1.4f, archer.attackSpeedMultiplier, 3);
    }

    [Fact]
    public void RapidfireStacksKeepTheHasteThatGearStacksAdd()
    {
        var f = Deploy("MEDIEVAL_ARCHER", "VIKING_ICE_ARCHER");
        TestHost.Equip("dragonfist", f[0].S.Unit);
        Assert.Single(f[0].S.Equipped);
        TestHost.Fight();
        Unit archer = f[0].S.Unit; float start = archer.attackSpeedMultiplier;
        // Two seconds: two rapidfire stacks of 4% and two hits of 5% from the gear.
        TestHost.Seconds(2.5f);
        Assert.Equal(start + .08f + .1f, archer.attackSpeedMultiplier, 3);
    }

    [Fact]
    public void ArcanistsBurnTheNearestEnemyEveryThreeSeconds()
    {
        Fight("TRIBAL_BONE_MAGE", "DYNASTY_MONK");
        TestHost.Silence();
        var enemy = TestHost.Units(false).Single().Unit.data; float full = enemy.health;
        TestHost.Seconds(2.8f);
        Assert.Equal(full, enemy.health);
        // Two arcanists, 5% of the target's maximum each.
        TestHost.Seconds(.3f);
        Assert.Equal(full - enemy.maxHealth * .1f, enemy.health, 2);
    }

    [Fact]
    public void VanguardsGainHealthAndRegenerate()
    {
        var f = Fight("MEDIEVAL_KNIGHT", "DYNASTY_SAMURAI");
        var data = f[0].S.Unit.data;
        Assert.Equal(f[0].S.BaseHealth + 150f, data.maxHealth, 2);
        TestHost.Silence();
        data.health = data.maxHealth / 2;
        TestHost.Seconds(1f);
        Assert.Equal(data.maxHealth * .51f, data.health, data.maxHealth * .002f);
    }

    [Fact]
    public void ShapeshiftersGrowAndHealOnceBelowHalfHealth()
    {
        var f = Fight("FARMER_SCARECROW", "SPOOKY_SKELETON_ARCHER");
        TestHost.Silence();
        var data = f[0].S.Unit.data; float max = data.maxHealth;
        data.health = max * .4f;
        TestHost.Frames(1);
        Assert.Equal(max * 1.25f, data.maxHealth, 2);
        Assert.Equal(max * 1.25f * .65f, data.health, 2);
        data.health = max * .4f;
        TestHost.Frames(1);
        Assert.Equal(max * 1.25f, data.maxHealth, 2);
        Assert.Equal(max * .4f, data.health, 2);
    }

    [Fact]
    public void ColossiWeighTwoUntilTheirTraitIsActiveAndFourRaiseTheLimit()
    {
        TestHost.EmptyRun();
        Assert.Equal(3, Bridge.UnitLimit);
        Assert.NotNull(Field("MEDIEVAL_CATAPULT", -10f, -6f)); Assert.Equal(2, Bridge.PlayerCount);
        Assert.NotNull(Field("TRIBAL_CLUBBER", -10f, -3f)); Assert.Equal(3, Bridge.PlayerCount);
        Assert.Null(Field("MEDIEVAL_PEASANT", -10f, 0f));
        // A second colossus lights the trait, so both weigh one and it still fits.
        Assert.NotNull(Field("VIKING_LONGSHIP", -10f, 3f)); Assert.Equal(3, Bridge.PlayerCount);
        Assert.Null(Field("TRIBAL_MAMMOTH", -10f, 6f));
        TestHost.Run.Level = 2;
        Assert.NotNull(Field("TRIBAL_MAMMOTH", -10f, 6f));
        // The fourth colossus fits only through the limit it raises.
        Assert.NotNull(Field("DYNASTY_DRAGON", -10f, 9f));
        Assert.Equal(5, Bridge.UnitLimit); Assert.Equal(5, Bridge.PlayerCount);
        Assert.Null(Field("MEDIEVAL_PEASANT", -10f, 0f));
    }
}
