using System.Linq;
using BC;
using Landfall.TABS;
using TabsTeamfightTactics.Next;
using UnityEngine;
using Xunit;

/// <summary>Battle effects on the field: stars, crown, frost, summons, pirate gold and the combat augments.</summary>
public class BattleTests
{
    static RunData Run => TestHost.Run;

    /// <summary>A new run at level 5 (seven places) with an empty roster.</summary>
    static void NewRun() { TestHost.EmptyRun(); Run.Level = 5; }

    static UnitState Field(string kind, int stars = 1, float z = 0f) => TestHost.Field(TestHost.Kind(kind), stars, -10f, z).GetComponent<UnitState>();
    static float Damage(UnitState s) => TestHost.Damage(s.Unit);
    static bool Outlined(UnitState s) => s.Unit.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials.Any(m => m.name == "Tactics star outline fill");

    [Fact]
    public void StarsScaleHealthDamageAndHasteAndOutlineThreeStarsOnBothSides()
    {
        NewRun();
        // From stage 4 the level's whole army fights, its cheapest authored enemy at three stars.
        Run.Stage = 4; Run.EncounterId = null;
        TestHost.Game.ContinueGame(); TestHost.UntilPlacement();
        var army = TestHost.Units(false);
        Assert.Equal(CampaignPlayerDataHolder.GetCurrentLevel().BlueUnits.Length, army.Length);
        Assert.Equal(army.Min(s => s.Definition.NativeCost), Assert.Single(army, s => s.Stars == 3).Definition.NativeCost);
        var units = Enumerable.Range(1, 5).Select(s => Field("MEDIEVAL_PEASANT", s, s * 2)).ToList();
        float health = units[0].Unit.data.maxHealth, damage = Damage(units[0]);
        void Check()
        {
            float[] hp = { health, health * 1.5f, health * 3.5f, (health + 100) * 7, (health + 300) * 10 };
            float[] dmg = { 1, 1.5f, 3.5f, 8, 10 }, haste = { 1, 1.05f, 1.1f, 1.2f, 1.3f };
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(hp[i], units[i].Unit.data.maxHealth, 2);
                Assert.Equal(damage * dmg[i], Damage(units[i]), 2);
                Assert.Equal(haste[i], units[i].Unit.attackSpeedMultiplier, 3);
                Assert.Equal(i >= 2, Outlined(units[i]));
            }
            var enemies = TestHost.Units(false);
            Assert.All(enemies, e => Assert.Equal(e.BaseHealth * (e.Stars == 3 ? 3.5f : 1f), e.Unit.data.maxHealth, 2));
            Assert.All(enemies, e => Assert.Equal(e.Stars == 3, Outlined(e)));
            Assert.Contains(enemies, e => e.Stars == 3);
        }
        Check();
        // The combat pass at battle start keeps the star scaling (a lone unit id lights no trait).
        TestHost.Fight();
        Check();
        // Back in placement the re-placed enemies keep their stars.
        var stars = TestHost.Units(false).Select(e => e.Stars).OrderBy(x => x).ToArray();
        TestHost.State.EnterPlacementState(); TestHost.Frames(2);
        Assert.Equal(stars, TestHost.Units(false).Select(e => e.Stars).OrderBy(x => x));
    }

    [Fact]
    public void MedievalCrownCrownsTheSturdiestMedievalUnitAndVikingFrostSlowsTheEnemy()
    {
        NewRun();
        Run.Hearts["medieval"] = 3; Run.Hearts["viking"] = 5;
        var knight = Field("MEDIEVAL_KNIGHT", 1, 0); var peasant = Field("MEDIEVAL_PEASANT", 4, 2); var pirate = Field("PIRATE_FLINTLOCK", 5, 4);
        float health = peasant.Unit.data.maxHealth, damage = Damage(peasant);
        var enemy = TestHost.Units(false).Single();
        TestHost.Fight();
        // Five medieval (tier 2: 400 health, 20% damage) with three extra stars (x1.15), then 10% health.
        Assert.Equal((health + 460) * 1.1f, peasant.Unit.data.maxHealth, 1);
        Assert.Equal(damage * 1.23f, Damage(peasant), 2);
        Assert.Equal(1.1f, peasant.Unit.transform.localScale.x, 3);
        Assert.NotNull(peasant.CrownImage.sprite);
        Assert.True(peasant.CrownImage.enabled);
        Assert.Null(knight.CrownLabels); Assert.Null(pirate.CrownLabels);
        // Five vikings give three frost stacks, each slowing the enemy by a fifth; the player's side is untouched.
        Assert.Equal(.512f, enemy.Unit.GetComponent<MovementHandler>().multiplier, 3);
        Assert.NotNull(enemy.Unit.GetComponentInChildren<Effect_IceArrow>());
        Assert.Null(peasant.Unit.GetComponentInChildren<Effect_IceArrow>());
        // The crown falls with its bearer.
        peasant.Unit.GetComponent<HealthHandler>().Die();
        Assert.Null(peasant.CrownLabels);
    }

    [Fact]
    public void SpookyDeathSummonsSkeletonsAndPiratesPayOnKillsAndOnTheirOwnDeath()
    {
        NewRun();
        // Six spooky (tier 2): three 2-star skeletons. Seven pirates (tier 3): a sure 1 gold.
        Run.Hearts["spooky"] = 5; Run.Hearts["pirate"] = 5;
        var witch = Field("SPOOKY_WITCH", 1, 0); var flintlock = Field("PIRATE_FLINTLOCK", 1, 3); var captain = Field("PIRATE_CAPTAIN", 1, -3);
        var enemy = TestHost.Units(false).Single().Unit;
        TestHost.Fight();
        int population = TestHost.Game.Bridge.PlayerCount;
        witch.Unit.GetComponent<HealthHandler>().TakeDamage(1e6f, enemy);
        var skeletons = TestHost.Units(true).Where(s => s.Summoned).ToArray();
        Assert.Equal(3, skeletons.Length);
        Assert.All(skeletons, s =>
        {
            Assert.Equal("UNIT_SPOOKY_SKELETON_WARRIOR", s.Definition.Blueprint.Entity.Name);
            Assert.Equal(2, s.Stars);
            Assert.Equal(s.BaseHealth * 1.5f, s.Unit.data.maxHealth, 2);
            Assert.Equal(1.4f, Vector3.Distance(Vector3.Scale(s.Unit.transform.position - witch.Unit.transform.position, new Vector3(1, 0, 1)), Vector3.zero), 3);
        });
        Assert.Equal(population, TestHost.Game.Bridge.PlayerCount);
        // A summon's own death summons nothing more.
        skeletons[0].Unit.GetComponent<HealthHandler>().Die();
        Assert.Equal(3, TestHost.Units(true).Count(s => s.Summoned));

        int gold = Run.Gold;
        captain.Unit.GetComponent<HealthHandler>().TakeDamage(1e6f, enemy);
        Assert.Equal(gold + 1, Run.Gold);
        enemy.GetComponent<HealthHandler>().TakeDamage(1e6f, flintlock.Unit);
        Assert.Equal(gold + 2, Run.Gold);
    }

    [Fact]
    public void CyberneticDoubleTroubleVampiricHabitsAndSecondWind()
    {
        NewRun();
        foreach (var id in new[] { "cybernetic", "double_trouble", "vampiric_habits", "second_wind" }) TestHost.Choose(id);
        var geared = Field("MEDIEVAL_PEASANT", 1, 0); var twin = Field("MEDIEVAL_PEASANT", 1, 3); var single = Field("FARMER_HALFLING", 1, -3);
        TestHost.Equip("sword", geared.Unit);
        // Cybernetic: a unit with gear gains 300 health and 20% damage (on top of the sword's 10%).
        float health = twin.Unit.data.maxHealth, damage = Damage(twin), halfling = single.Unit.data.maxHealth;
        Assert.Equal(health + 300, geared.Unit.data.maxHealth, 2);
        Assert.Equal(damage * 1.3f, Damage(geared), 2);

        var enemy = TestHost.Units(false).Single().Unit;
        TestHost.Fight();
        // Double trouble: exactly two copies fight with 20% more health and damage; the lone halfling gains nothing.
        Assert.Equal((health + 300) * 1.2f, geared.Unit.data.maxHealth, 2);
        Assert.Equal(health * 1.2f, twin.Unit.data.maxHealth, 2);
        Assert.Equal(damage * 1.5f, Damage(geared), 2);
        Assert.Equal(damage * 1.2f, Damage(twin), 2);
        Assert.Equal(halfling, single.Unit.data.maxHealth, 2);
        // Vampiric habits: every deployed unit heals a fifth of the damage it deals.
        Assert.All(new[] { geared, twin, single }, s => Assert.Equal(.2f, s.Lifesteal, 3));
        single.Unit.GetComponent<HealthHandler>().TakeDamage(50, enemy);
        enemy.GetComponent<HealthHandler>().TakeDamage(10, single.Unit);
        Assert.Equal(halfling - 48, single.Unit.data.health, 2);

        // Second wind: at 10 seconds each unit regains half its missing health, once. Nobody strikes meanwhile.
        TestHost.Silence();
        TestHost.Seconds(9.8f);
        Assert.Equal(halfling - 48, single.Unit.data.health, 2);
        TestHost.Seconds(.4f);
        Assert.Equal(halfling - 24, single.Unit.data.health, 2);
        TestHost.Seconds(3f);
        Assert.Equal(halfling - 24, single.Unit.data.health, 2);
    }
}
