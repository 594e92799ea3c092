/*
 * Checks that WeightedHexResurrection stacks bring a slain enemy back, using the game's own damage
 * and death path. Setup builds a fresh run with one player holding the stacks and reseeds Unity's
 * random generator, so the revive rolls repeat. Enemy builds a bare 50-health victim. Kill replays
 * a lethal hit and pays the death rewards and the death proc only if the victim is still dead
 * afterwards. Each test calls Setup first, because Kill reads the event manager and the effect
 * list that Setup creates and clears.
 */
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class ResurrectionTests
{
    // A run where a player holds the stacks, with the game's event manager and the seeded engine random.
    static void Setup(int stacks, int seed)
    {
        Game.NewRun();
        Game.NewPlayer().inventory.GiveItemPermanent(Game.Item("WeightedHexResurrection"), stacks);
        // Kill goes through GlobalEventManager.instance, so each run gets its own manager; its
        // deathProcCount therefore counts only kills since the latest Setup.
        new GameObject("Events").AddComponent<GlobalEventManager>();
        // Cleared so that a test can assert the single effect a revive plays.
        EffectManager.effects.Clear();
        // With the same seed the revive rolls come out the same, and the boss tests pick their
        // seeds by the outcome they need.
        Random.InitState(seed);
    }

    // A monster with kill rewards, at full health 50.
    static DamageReport Enemy(string body = "LemurianBody", TeamIndex team = TeamIndex.Monster)
    {
        // Master and body are separate objects joined through CharacterBody.master, matching the
        // victimMaster and victimBody fields of the report.
        CharacterMaster master = new GameObject(body + "Master", typeof(Inventory), typeof(CharacterMaster)).GetComponent<CharacterMaster>();
        GameObject bodyObject = new GameObject(body, typeof(CharacterBody), typeof(HealthComponent), typeof(DeathRewards));
        bodyObject.GetComponent<CharacterBody>().master = master;
        HealthComponent health = bodyObject.GetComponent<HealthComponent>();
        // Both full and current health are 50, so a revive to full health shows up as 50.
        health.fullHealth = health.health = 50f;
        return new DamageReport { victim = health, victimBody = bodyObject.GetComponent<CharacterBody>(), victimMaster = master, victimTeamIndex = team };
    }

    // The lethal hit as the game reports it, then the death rewards it pays when the victim stays dead.
    static bool Kill(DamageReport report)
    {
        // Health is zeroed before the damage event, so the handler sees a dead victim; a revive
        // shows up as alive afterwards.
        report.victim.health = 0f;
        GlobalEventManager.ServerDamageDealt(report);
        // A revived victim skips the rewards, which lets the tests check that rewards are paid
        // only on the final death.
        if (report.victim.alive)
            return true;
        report.victimBody.GetComponent<DeathRewards>().OnKilledServer(report);
        GlobalEventManager.instance.TriggerCharacterDeathProc(report);
        return false;
    }

    [Fact]
    public void SlainEnemyReturnsOnceAtFullHealthWithRewardsPaidOnce()
    {
        Setup(100, 1);
        DamageReport report = Enemy();
        // A shield is added to show that the revive restores health and leaves the shield at 0.
        report.victim.shield = 5f;
        Assert.True(Kill(report));
        Assert.Equal(50f, report.victim.health);
        Assert.Equal(0f, report.victim.shield);
        Assert.Equal("HippoRezEffect", Assert.Single(EffectManager.effects).name);
        // The second lethal hit stays lethal even with 100 stacks, so an enemy returns only once.
        Assert.False(Kill(report));
        Assert.Equal(1, report.victimBody.GetComponent<DeathRewards>().rewardCount);
        Assert.Equal(1, GlobalEventManager.instance.deathProcCount);
    }

    [Fact]
    public void IneligibleVictimsStayDead()
    {
        Setup(100, 1);
        // Player-team victims, Buddha-flagged bodies and bodies with the SoulSurge buff are each
        // left dead.
        Assert.False(Kill(Enemy(team: TeamIndex.Player)));
        DamageReport buddha = Enemy();
        buddha.victimBody.bodyFlags = BodyFlags.Buddha;
        Assert.False(Kill(buddha));
        DamageReport surge = Enemy();
        surge.victimBody.AddBuff(DLC2Content.Buffs.SoulSurge);
        Assert.False(Kill(surge));
        Setup(0, 1);
        Assert.False(Kill(Enemy()));
        // Only the zero-stack kill is counted here, because the second Setup made a new event
        // manager.
        Assert.Equal(1, GlobalEventManager.instance.deathProcCount);
    }

    [Fact]
    public void BossesReturnLessOftenAndTeleporterBossRewardsArePaidOnce()
    {
        Setup(100, 1);
        // BrotherBody stays dead under the same seed that lets a boss-group member return.
        Assert.False(Kill(Enemy("BrotherBody")));
        Setup(100, 1);
        DamageReport boss = Enemy();
        GameObject groupObject = new GameObject("BossGroup", typeof(CombatSquad), typeof(BossGroup));
        groupObject.GetComponent<CombatSquad>().AddMember(boss.victimMaster);
        // The teleporter's boss group holds the victim, which makes it a teleporter boss.
        new GameObject("Teleporter").AddComponent<TeleporterInteraction>().bossGroup = groupObject.GetComponent<BossGroup>();
        Assert.True(Kill(boss));
        // The group is told of the defeat after the revive and counts it exactly once.
        groupObject.GetComponent<BossGroup>().OnMemberDefeatedServer(boss.victimMaster, boss);
        Assert.Equal(1, groupObject.GetComponent<BossGroup>().defeatedMemberCount);
        Setup(100, 0);
        boss = Enemy("SuperRoboBallBossBody");
        // Seed 0 with a boss body name leaves it dead, in line with the lower return chance for
        // bosses.
        Assert.False(Kill(boss));
    }

    [Fact]
    public void PhaseBossReturnsOnlyAsLastMemberByReplayingItsSquad()
    {
        Setup(100, 45); // the encounter's Awake draws the first value, the revive roll the second (0.02)
        GameObject phase = new GameObject("Phase", typeof(CombatSquad), typeof(BossGroup), typeof(ScriptedCombatEncounter));
        CombatSquad squad = phase.GetComponent<CombatSquad>();
        DamageReport last = Enemy(), other = Enemy();
        squad.AddMember(last.victimMaster);
        squad.AddMember(other.victimMaster);
        // Entering the phase state hands it this BossGroup, whose squad and encounter the return
        // works through.
        new BrotherEncounterPhaseBaseState { phaseBossGroup = phase.GetComponent<BossGroup>() }.OnEnter();
        // Another member is still in the squad, so the victim is not the last member and stays
        // dead.
        Assert.False(Kill(last));
        Object.Destroy(other.victimMaster.gameObject);
        SpawnCard card = ScriptableObject.CreateInstance<SpawnCard>();
        DamageReport prefab = Enemy();
        prefab.victimMaster.bodyPrefab = prefab.victimBody.gameObject;
        card.prefab = prefab.victimMaster.gameObject;
        // Two spawn cards give the encounter a squad to replay; the victim itself stays dead while
        // the squad grows to three members.
        phase.GetComponent<ScriptedCombatEncounter>().spawns = new[] { card, card };
        Assert.False(Kill(last));
        Assert.Equal(3, squad.memberCount);
        // A replayed member starts at full health, gets no revive and is paid its rewards when slain.
        CharacterBody member = System.Array.Find(Object.FindObjectsOfType<CharacterBody>(), body => body != last.victimBody && body.master && squad.ContainsMember(body.master));
        DamageReport replayed = new DamageReport { victim = member.GetComponent<HealthComponent>(), victimBody = member, victimMaster = member.master, victimTeamIndex = TeamIndex.Monster };
        Assert.Equal(50f, replayed.victim.health);
        Assert.False(Kill(replayed));
        // The replayed member pays its rewards on the first kill, with no revive in between.
        Assert.Equal(1, member.GetComponent<DeathRewards>().rewardCount);
    }
}
