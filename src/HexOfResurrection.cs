/*
 * Gives characters on the monster, lunar and void teams one chance to come back at full health
 * after a killing hit, with odds set by the team-wide stack count and by whether the victim is a
 * boss. Before restoring health the code pays the victim's death rewards, boss-group defeat and
 * death proc itself, then marks it in Revived; prefixes on those reward methods skip any marked
 * victim so they are paid only once. Multi-phase encounters register their boss groups when a
 * phase starts, and such a phase is replayed at most once, by respawning its members or by
 * reviving its last one. Install must run before any patch fires, since every patch reads the
 * handles it caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

internal static class HexOfResurrection
{
    internal const string InternalName = "WeightedHexResurrection";

    /// <summary>
    /// Non-null only while ForceSpawn runs in TryResurrect, so TrackPhaseMember can tell replay
    /// spawns from ordinary ones.
    /// </summary>
    private static Component replayingGroup;
    private static Type deathRewardsType;
    private static Type encounterType;
    private static FieldInfo victim;
    private static FieldInfo victimBody;
    private static FieldInfo victimMaster;
    private static FieldInfo victimTeam;
    private static FieldInfo bossGroup;
    private static FieldInfo flags;
    private static FieldInfo deathProcChance;
    private static FieldInfo soulSurge;
    private static FieldInfo eventManager;
    private static PropertyInfo health;
    private static PropertyInfo shield;
    private static PropertyInfo maxHealth;
    private static PropertyInfo alive;
    private static PropertyInfo teleporter;
    private static PropertyInfo squad;
    private static PropertyInfo memberCount;
    private static MethodInfo awardDeath;
    private static MethodInfo awardBoss;
    private static MethodInfo deathProc;
    private static MethodInfo containsMember;
    private static MethodInfo hasBuff;
    private static MethodInfo forceSpawn;
    private static MethodInfo getBody;
    private static PropertyInfo getBodyHealth;
    /// <summary>
    /// Boxed Buddha value of the body flags enum, compared bitwise in TryResurrect.
    /// </summary>
    private static object buddha;
    private static MethodInfo loadReviveEffect;
    private static MethodInfo spawnEffect;
    private static GameObject reviveEffect;

    /// <summary>
    /// Health components already revived; having a key is the mark and the value is unused.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, object> Revived =
        new ConditionalWeakTable<Component, object>();
    /// <summary>
    /// Boss groups of registered encounter phases, each added once; destroyed ones are pruned on
    /// each death check.
    /// </summary>
    private static readonly List<Component> MajorGroups = new List<Component>();
    private static readonly ConditionalWeakTable<Component, Phase> Phases =
        new ConditionalWeakTable<Component, Phase>();

    /// <summary>
    /// Per phase group: its encounter component, whether it ever held more than one member, and
    /// whether its one replay is used up.
    /// </summary>
    private sealed class Phase
    {
        public Component Encounter;
        public bool MultipleMembers;
        public bool Replayed;
    }

    internal static void Install()
    {
        Type eventType = AccessTools.TypeByName("RoR2.GlobalEventManager");
        Type reportType = AccessTools.TypeByName("RoR2.DamageReport");
        Type healthType = AccessTools.TypeByName("RoR2.HealthComponent");
        Type bodyType = AccessTools.TypeByName("RoR2.CharacterBody");
        Type groupType = AccessTools.TypeByName("RoR2.BossGroup");
        Type teleporterType = AccessTools.TypeByName("RoR2.TeleporterInteraction");
        encounterType = AccessTools.TypeByName("RoR2.ScriptedCombatEncounter");
        deathRewardsType = AccessTools.TypeByName("RoR2.DeathRewards");
        victim = AccessTools.Field(reportType, "victim");
        victimBody = AccessTools.Field(reportType, "victimBody");
        victimMaster = AccessTools.Field(reportType, "victimMaster");
        victimTeam = AccessTools.Field(reportType, "victimTeamIndex");
        health = AccessTools.Property(healthType, "Networkhealth");
        shield = AccessTools.Property(healthType, "Networkshield");
        maxHealth = AccessTools.Property(healthType, "fullHealth");
        alive = AccessTools.Property(healthType, "alive");
        deathProcChance = AccessTools.Field(healthType, "globalDeathEventChanceCoefficient");
        flags = AccessTools.Field(bodyType, "bodyFlags");
        buddha = Enum.Parse(flags.FieldType, "Buddha");
        soulSurge = AccessTools.Field(AccessTools.TypeByName("RoR2.DLC2Content+Buffs"), "SoulSurge");
        hasBuff = AccessTools.Method(bodyType, "HasBuff", new[] { soulSurge.FieldType });
        teleporter = AccessTools.Property(teleporterType, "instance");
        bossGroup = AccessTools.Field(teleporterType, "bossGroup");
        squad = AccessTools.Property(groupType, "combatSquad");
        memberCount = AccessTools.Property(squad.PropertyType, "memberCount");
        containsMember = AccessTools.Method(squad.PropertyType, "ContainsMember");
        awardDeath = AccessTools.Method(deathRewardsType, "OnKilledServer");
        awardBoss = AccessTools.DeclaredMethod(groupType, "OnMemberDefeatedServer");
        deathProc = AccessTools.DeclaredMethod(eventType, "TriggerCharacterDeathProc");
        eventManager = AccessTools.Field(eventType, "instance");
        forceSpawn = AccessTools.Method(encounterType, "ForceSpawn", new[] { typeof(int) });
        getBody = AccessTools.Method(AccessTools.TypeByName("RoR2.CharacterMaster"), "GetBody");
        getBodyHealth = AccessTools.Property(bodyType, "healthComponent");
        Type resources = AccessTools.TypeByName("RoR2.LegacyResourcesAPI") ??
            AccessTools.TypeByName("LegacyResourcesAPI");
        // Picks the generic Load method taking one string and closes it over GameObject; it stays
        // null when the type or method is missing, and the revive effect is then skipped.
        loadReviveEffect = resources?.GetMethods().FirstOrDefault(method =>
            method.Name == "Load" && method.IsGenericMethodDefinition && method.GetGenericArguments().Length == 1 &&
            method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(string))
            ?.MakeGenericMethod(typeof(GameObject));
        spawnEffect = AccessTools.Method(AccessTools.TypeByName("RoR2.EffectManager"), "SimpleEffect",
            new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) });

        Harmony harmony = new Harmony("obnozo.weightedhexdrops.resurrection");
        harmony.Patch(AccessTools.DeclaredMethod(eventType, "ServerDamageDealt"), postfix: Patch(nameof(TryResurrect)));
        // Passed as the second argument these are prefixes; returning false skips the original for
        // revived victims.
        harmony.Patch(awardDeath, Patch(nameof(SkipRepeatRewards)));
        harmony.Patch(deathProc, Patch(nameof(SkipRepeatRewards)));
        harmony.Patch(awardBoss, Patch(nameof(SkipRepeatBossRewards)));
        harmony.Patch(AccessTools.DeclaredMethod(groupType, "OnMemberAddedServer"), postfix: Patch(nameof(TrackPhaseMember)));
        // Multi-state bosses register add-on phases here; single-phase bosses need no names.
        foreach (string typeName in new[]
        {
            "EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState",
            "EntityStates.Missions.ProvidenceBossEncounter.ProvidenceBossEncounterPhaseBaseState",
            "EntityStates.MeridianEvent.FSBFPhaseBaseState"
        })
        {
            Type phaseType = AccessTools.TypeByName(typeName);
            // Only phase states exposing a phaseBossGroup field are patched; missing types are
            // skipped.
            if (phaseType != null && AccessTools.Field(phaseType, "phaseBossGroup") != null)
            {
                harmony.Patch(AccessTools.DeclaredMethod(phaseType, "OnEnter"), postfix: Patch(nameof(RegisterPhase)));
            }
        }
    }

    private static HarmonyMethod Patch(string method)
    {
        return new HarmonyMethod(typeof(HexOfResurrection), method);
    }

    private static void RegisterPhase(object __instance)
    {
        // A group is registered once; MultipleMembers starts from the squad size at phase entry
        // and TrackPhaseMember can only raise it.
        Component group = AccessTools.Field(__instance.GetType(), "phaseBossGroup").GetValue(__instance) as Component;
        if (group != null && group && !MajorGroups.Contains(group))
        {
            MajorGroups.Add(group);
            Phase phase = Phases.GetOrCreateValue(group);
            phase.Encounter = group.GetComponent(encounterType);
            phase.MultipleMembers = (int)memberCount.GetValue(squad.GetValue(group)) > 1;
        }
    }

    private static void TrackPhaseMember(Component __instance, Component __0)
    {
        Phase phase;
        if (!Phases.TryGetValue(__instance, out phase))
        {
            return;
        }
        // A member spawned by a replay starts at full health. Its rewards were never paid, so the
        // revived mark that RestoreFullHealth sets is dropped; the replayed phase gives it no
        // revive of its own.
        if (__instance == replayingGroup)
        {
            Component body = getBody.Invoke(__0, null) as Component;
            if (body != null && body)
            {
                Component bodyHealth = getBodyHealth.GetValue(body) as Component;
                if (bodyHealth != null && bodyHealth)
                {
                    RestoreFullHealth(bodyHealth);
                    Revived.Remove(bodyHealth);
                    return;
                }
            }
        }
        else if ((int)memberCount.GetValue(squad.GetValue(__instance)) > 1)
        {
            phase.MultipleMembers = true;
        }
    }

    private static void TryResurrect(object __0)
    {
        // Only a victim whose health component is now dead and has not been revived before goes
        // on.
        Component hp = victim.GetValue(__0) as Component;
        if (hp == null || !hp || (bool)alive.GetValue(hp))
        {
            return;
        }
        Component body = victimBody.GetValue(__0) as Component;
        if (body == null || !body || Revived.TryGetValue(hp, out _))
        {
            return;
        }
        // The team enum is compared by name because its type is known only through reflection.
        string team = victimTeam.GetValue(__0).ToString();
        if (team != "Monster" && team != "Lunar" && team != "Void")
        {
            return;
        }
        long stacks = AdditionalHexEffects.TeamStacks(InternalName);
        // No stacks, or a body with the Buddha flag, means no revive; both values are converted to
        // unsigned 64-bit so the test works for any enum width.
        if (stacks == 0 || (Convert.ToUInt64(flags.GetValue(body)) & Convert.ToUInt64(buddha)) != 0)
        {
            return;
        }
        object soulSurgeBuff = soulSurge.GetValue(null);
        // When the buff value is null this check is skipped.
        if (soulSurgeBuff != null && (bool)hasBuff.Invoke(body, new[] { soulSurgeBuff }))
        {
            return;
        }
        Component master = victimMaster.GetValue(__0) as Component;
        MajorGroups.RemoveAll(group => !group);
        // The victim belongs to a registered phase when that phase's live squad contains its
        // master.
        Component phaseGroup = MajorGroups.Find(group => Contains(group, master));
        Component clearedTeleporter = teleporter.GetValue(null) as Component;
        Component finalGroup = clearedTeleporter ? bossGroup.GetValue(clearedTeleporter) as Component : null;
        bool majorBoss = phaseGroup || IsMajorBoss(body.name);
        Phase encounterPhase = null;
        if (phaseGroup)
        {
            // A phase that already replayed, or whose squad still holds other members, gets
            // nothing, so only the last member of an unreplayed phase can trigger it.
            if ((Phases.TryGetValue(phaseGroup, out encounterPhase) && encounterPhase.Replayed) ||
                (int)memberCount.GetValue(squad.GetValue(phaseGroup)) > 1)
            {
                return;
            }
        }
        // Normal victims revive with chance 1 − 0.6 × 0.8^(stacks − 1): 0.4 at one stack, 0.52 at
        // two, 0.616 at three, rising toward 1. Major bosses always use 0.2 whatever the stacks,
        // and members of the teleporter boss group or the named miniboss get half the normal
        // chance.
        double chance = 1.0 - 0.6 * Math.Pow(0.8, stacks - 1);
        bool miniboss = Contains(finalGroup, master) || body.name.StartsWith("SuperRoboBallBoss",
            StringComparison.Ordinal);
        if (UnityEngine.Random.value >= (majorBoss ? 0.2 : miniboss ? chance * 0.5 : chance))
        {
            return;
        }
        if (encounterPhase != null)
        {
            // Marked before any spawn, so a phase replays once even if the spawn throws or the
            // revive below is skipped.
            encounterPhase.Replayed = true;
            if (encounterPhase.MultipleMembers && encounterPhase.Encounter)
            {
                // ForceSpawn gets int.MaxValue; replayingGroup is cleared in finally so later
                // additions are never taken for replay spawns.
                replayingGroup = phaseGroup;
                try
                {
                    forceSpawn.Invoke(encounterPhase.Encounter, new object[] { int.MaxValue });
                }
                finally
                {
                    replayingGroup = null;
                }
                // If the respawn refilled the squad, the fresh members take the victim's place and
                // the victim is neither revived nor marked.
                if ((int)memberCount.GetValue(squad.GetValue(phaseGroup)) > 1)
                {
                    return;
                }
            }
        }
        // Rewards are paid here, before RestoreFullHealth marks the victim, because the prefixes
        // only skip marked victims.
        Component rewards = body.GetComponent(deathRewardsType);
        if (rewards != null && rewards)
        {
            awardDeath.Invoke(rewards, new[] { __0 });
        }
        // Boss defeat goes to the phase group, or to the teleporter boss group when the victim is
        // a miniboss in it.
        Component awardGroup = phaseGroup ? phaseGroup : miniboss && Contains(finalGroup, master) ? finalGroup : null;
        if (awardGroup)
        {
            awardBoss.Invoke(awardGroup, new[] { master, __0 });
        }
        // The death proc rolls against the victim's own death event chance coefficient.
        if (UnityEngine.Random.value < (float)deathProcChance.GetValue(hp))
        {
            Component instance = eventManager.GetValue(null) as Component;
            if (instance != null && instance)
            {
                deathProc.Invoke(instance, new[] { __0 });
            }
        }
        RestoreFullHealth(hp);
    }

    private static void RestoreFullHealth(Component hp)
    {
        // GetValue with a creator adds the mark only when absent, so repeated calls keep one
        // entry.
        Revived.GetValue(hp, key => new object());
        // Health becomes full health, at least 1, and shield is cleared.
        health.SetValue(hp, Mathf.Max(1f, (float)maxHealth.GetValue(hp)), null);
        shield.SetValue(hp, 0f, null);
        // The effect prefab loads lazily and is retried each time while missing; loading and
        // spawning are skipped when their method was not found.
        if (!reviveEffect)
        {
            reviveEffect = loadReviveEffect?.Invoke(null, new object[] { "Prefabs/Effects/HippoRezEffect" }) as GameObject;
        }
        if (reviveEffect)
        {
            spawnEffect?.Invoke(null, new object[] { reviveEffect, hp.transform.position, hp.transform.rotation, true });
        }
    }

    private static bool Contains(Component group, Component master)
    {
        // False when the group, master or squad is missing or destroyed.
        if (group && master)
        {
            Component liveSquad = squad.GetValue(group) as Component;
            if (liveSquad != null && liveSquad)
            {
                return (bool)containsMember.Invoke(liveSquad, new[] { master });
            }
        }
        return false;
    }

    /// <summary>
    /// Prefix tests, so suffixes on instance names still match; Providence names containing
    /// ShadowClone are excluded.
    /// </summary>
    internal static bool IsMajorBoss(string name)
    {
        return name.StartsWith("Brother", StringComparison.Ordinal) ||
            name.StartsWith("TitanGoldBody", StringComparison.Ordinal) ||
            name.StartsWith("MiniVoidRaidCrabBody", StringComparison.Ordinal) ||
            name.StartsWith("VoidRaidCrabBody", StringComparison.Ordinal) ||
            name.StartsWith("FalseSonBossBody", StringComparison.Ordinal) ||
            name.StartsWith("SolusWingBody", StringComparison.Ordinal) ||
            name.StartsWith("SolusHeartBody", StringComparison.Ordinal) ||
            name.StartsWith("ReaperBoss", StringComparison.Ordinal) ||
            (name.StartsWith("Providence", StringComparison.Ordinal) &&
                name.IndexOf("ShadowClone", StringComparison.Ordinal) < 0);
    }

    /// <summary>
    /// Returns false, skipping the original, only when the report's victim carries the Revived
    /// mark; a null victim lets the original run.
    /// </summary>
    private static bool SkipRepeatRewards(object __0)
    {
        Component revived = victim.GetValue(__0) as Component;
        return (object)revived == null || !Revived.TryGetValue(revived, out _);
    }

    /// <summary>
    /// The boss-defeat method takes the damage report as its second argument, hence __1.
    /// </summary>
    private static bool SkipRepeatBossRewards(object __1)
    {
        return SkipRepeatRewards(__1);
    }
}
