/*
 * Tests for the Evolution hex, which can turn monster spawns of a CombatDirector into elites.
 * Setup builds a fresh run, gives a player the stacks, installs a fixed elite-tier table and seeds
 * Unity's random generator, so each test's rolls can be repeated. Spawn then runs the director on
 * SpawnArgs from Args and reads back lastElite. The tests cover plain spawns, a single stack,
 * bosses, and spawns whose elite must stay as given. The last test is a scripted encounter, where
 * the chosen elite's equipment and boost items land in the spawned body's inventory.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class EvolutionTests
{
    /// <summary>
    /// Reassigned by every Setup call, so a test compares against the pair from its latest Setup.
    /// </summary>
    EliteDef common, honour;

    // Elite tiers 1, 4, 6 hold the common elite and tier 5 the honour elite; a player holds the stacks.
    CombatDirector Setup(int stacks, int seed)
    {
        Game.NewRun();
        Game.NewPlayer().inventory.GiveItemPermanent(Game.Item("WeightedHexEvolution"), stacks);
        common = Elite(1);
        honour = Elite(5);
        // Seven slots, with 0, 2 and 3 left null; only the filled tiers offer an elite.
        CombatDirector.eliteTiers = new EliteTierDef[7];
        foreach (int i in new[] { 1, 4, 6 })
            CombatDirector.eliteTiers[i] = new EliteTierDef { eliteTypes = new[] { common } };
        CombatDirector.eliteTiers[5] = new EliteTierDef { eliteTypes = new[] { honour } };
        // Seeded last, after the run and player are built, so the director's rolls start from the
        // same state whenever a seed is reused.
        Random.InitState(seed);
        CombatDirector director = new GameObject("Director").AddComponent<CombatDirector>();
        director.teamIndex = TeamIndex.Monster;
        return director;
    }

    static EliteDef Elite(int equipment)
    {
        EliteDef elite = ScriptableObject.CreateInstance<EliteDef>();
        elite.eliteEquipmentDef = ScriptableObject.CreateInstance<EquipmentDef>();
        // Tests read this index back from currentEquipmentIndex, for example 5 for honour.
        elite.eliteEquipmentDef.equipmentIndex = (EquipmentIndex)equipment;
        // With these coefficients the scripted boss ends up with 30 BoostHp and 10 BoostDamage,
        // which match (4 − 1) × 10 and (2 − 1) × 10.
        elite.healthBoostCoefficient = 4f;
        elite.damageBoostCoefficient = 2f;
        return elite;
    }

    static CombatDirector.SpawnArgs Args(string body, EliteDef elite = null)
    {
        SpawnCard card = ScriptableObject.CreateInstance<SpawnCard>();
        // The master prefab needs both an Inventory and a CharacterMaster, because elite items are
        // checked in the spawned inventory.
        card.prefab = new GameObject(body + "Master", typeof(Inventory), typeof(CharacterMaster));
        CharacterMaster master = card.prefab.GetComponent<CharacterMaster>();
        master.teamIndex = TeamIndex.Monster;
        master.bodyPrefab = new GameObject(body, typeof(CharacterBody));
        return new CombatDirector.SpawnArgs { spawnCard = card, eliteDef = elite };
    }

    static EliteDef Spawn(CombatDirector director, CombatDirector.SpawnArgs args)
    {
        director.Spawn(args);
        // lastElite is null when the spawn came out without an elite.
        return director.lastElite;
    }

    [Fact]
    public void SpawnWithoutEliteBecomesElite()
    {
        CombatDirector director = Setup(100, 1);
        Assert.Same(honour, Spawn(director, Args("LemurianBody")));
    }

    [Fact]
    public void OneStackUsesTheHonourTierOnlySometimes()
    {
        // With one stack, seed 14 gives a common elite and seed 45 reaches the honour tier, so the
        // honour tier is chosen only for some rolls.
        CombatDirector director = Setup(1, 14);
        Assert.Same(common, Spawn(director, Args("LemurianBody")));
        director = Setup(1, 45);
        Assert.Same(honour, Spawn(director, Args("LemurianBody")));
    }

    [Fact]
    public void BossesRollAtLowerChances()
    {
        // With 100 stacks and the seed that makes a Lemurian honour, a BrotherBody still gets no
        // elite.
        Assert.Null(Spawn(Setup(100, 1), Args("BrotherBody")));
        CombatDirector director = Setup(100, 0);
        // Making this director the teleporter's boss director puts its spawns under the lower boss
        // chance too.
        new GameObject("Teleporter").AddComponent<TeleporterInteraction>().bossDirector = director;
        Assert.Null(Spawn(director, Args("LemurianBody")));
    }

    [Fact]
    public void SpawnsThatMayNotChangeKeepTheirElite()
    {
        CombatDirector director = Setup(100, 1);
        EliteDef own = Elite(9);
        // An elite already set in SpawnArgs is kept as it is.
        Assert.Same(own, Spawn(director, Args("LemurianBody", own)));
        director.isHalcyonShrineSpawn = true;
        Assert.Null(Spawn(director, Args("LemurianBody")));
        director.isHalcyonShrineSpawn = false;
        director.teamIndex = TeamIndex.Player;
        Assert.Null(Spawn(director, Args("LemurianBody")));
        // With no stacks held, nothing converts.
        Assert.Null(Spawn(Setup(0, 1), Args("LemurianBody")));
    }

    [Fact]
    public void ScriptedMajorBossIsConvertedAndOthersAreNot()
    {
        Setup(100, 45); // the encounter's Awake draws the first value, the boss roll the second (0.02)
        ScriptedCombatEncounter encounter = new GameObject("Encounter").AddComponent<ScriptedCombatEncounter>();
        encounter.spawns = new[] { Args("BrotherBody").spawnCard, Args("LemurianBody").spawnCard };
        encounter.Spawn();
        Inventory boss = Object.FindObjectsOfType<CharacterBody>().Single(body => body.name == "BrotherBody(Clone)").inventory;
        Inventory other = Object.FindObjectsOfType<CharacterBody>().Single(body => body.name == "LemurianBody(Clone)").inventory;
        // The major boss carries the honour equipment and its boost items, while the Lemurian from
        // the same encounter stays plain.
        Assert.Equal((EquipmentIndex)5, boss.currentEquipmentIndex);
        Assert.Equal(30, boss.GetItemCountPermanent(RoR2Content.Items.BoostHp.itemIndex));
        Assert.Equal(10, boss.GetItemCountPermanent(RoR2Content.Items.BoostDamage.itemIndex));
        Assert.Equal(EquipmentIndex.None, other.currentEquipmentIndex);
    }
}
