/*
 * Removes Shrine of Descent, Shrine of Compulsion and Wake spawners from stages by patching their
 * spawn paths with Harmony. Director cards are made unavailable, card and prefab spawns skip their
 * originals, and TrySpawnWake is skipped. The card and prefab hooks rely on IsRemoved, which
 * searches a prefab and its children, inactive ones included, for the banned behaviour types.
 * Install checks its lookups before patching and unpatches itself on any exception.
 */
using UnityEngine;
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

internal static class RemovedStageEvents
{
    static FieldInfo directorSpawnCard;
    static FieldInfo cardPrefab;
    static FieldInfo spawnerPrefab;
    static Type descentShrine;
    static Type compulsionShrine;
    static Type wakeSpawner;

    public static void Install(ManualLogSource log)
    {
        var harmony = new Harmony("obnozo.weightedhexdrops.removedstageevents");
        try
        {
            Type directorCard = AccessTools.TypeByName("RoR2.DirectorCard");
            Type spawnCard = AccessTools.TypeByName("RoR2.SpawnCard");
            Type interactableCard = AccessTools.TypeByName("RoR2.InteractableSpawnCard");
            Type instantiatePrefab = AccessTools.TypeByName("RoR2.InstantiatePrefabBehavior");
            Type progression = AccessTools.TypeByName("RoR2.DLC4ProgressionController");
            directorSpawnCard = AccessTools.Field(directorCard, "spawnCard");
            cardPrefab = AccessTools.Field(spawnCard, "prefab");
            spawnerPrefab = AccessTools.Field(instantiatePrefab, "prefab");
            descentShrine = AccessTools.TypeByName("RoR2.ShrineCatastropheBehavior");
            compulsionShrine = AccessTools.TypeByName("RoR2.ShrineCompulsionBehaviour");
            wakeSpawner = AccessTools.TypeByName("RoR2.WakeSpawner");
            if (directorSpawnCard == null || cardPrefab == null || spawnerPrefab == null || descentShrine == null || compulsionShrine == null || wakeSpawner == null) throw new MissingMemberException("Could not resolve the stage event prefabs.");

            harmony.Patch(AccessTools.DeclaredMethod(directorCard, "IsAvailable"), postfix: Patch("FilterDirectorCard"));
            harmony.Patch(AccessTools.DeclaredMethod(spawnCard, "Spawn"), prefix: Patch("AllowCardSpawn"));
            // The interactable card's own declared Spawn needs a separate patch because
            // DeclaredMethod finds only methods declared on that type.
            harmony.Patch(AccessTools.DeclaredMethod(interactableCard, "Spawn"), prefix: Patch("AllowCardSpawn"));
            harmony.Patch(AccessTools.DeclaredMethod(instantiatePrefab, "InstantiatePrefab"), prefix: Patch("AllowPrefabSpawn"));
            harmony.Patch(AccessTools.DeclaredMethod(progression, "TrySpawnWake"), prefix: Patch("SkipWake"));
            log.LogInfo("Disabled Shrine of Descent, Shrine of Compulsion, and Wake.");
        }
        catch (Exception error)
        {
            harmony.UnpatchSelf();
            log.LogError("Could not install stage event removals: " + error);
        }
    }

    static HarmonyMethod Patch(string name)
    {
        return new HarmonyMethod(typeof(RemovedStageEvents), name);
    }

    static void FilterDirectorCard(object __instance, ref bool __result)
    {
        // Only narrows availability: a card already unavailable, or one whose spawn card is not a
        // ScriptableObject, keeps its result.
        if (!__result || !(directorSpawnCard.GetValue(__instance) is ScriptableObject card)) return;
        __result = AllowCardSpawn(card);
    }

    static bool AllowCardSpawn(ScriptableObject __instance)
    {
        return !IsRemoved(cardPrefab.GetValue(__instance) as GameObject);
    }

    static bool AllowPrefabSpawn(Component __instance)
    {
        return !IsRemoved(spawnerPrefab.GetValue(__instance) as GameObject);
    }

    static bool SkipWake()
    {
        return false;
    }

    /// <summary>
    /// A null prefab is never removed. Descent shrines are spared while TrialDescent.SpawningShrine
    /// is set; compulsion shrines and Wake spawners are removed whenever they appear.
    /// </summary>
    static bool IsRemoved(GameObject prefab)
    {
        return prefab && (!TrialDescent.SpawningShrine && prefab.GetComponentInChildren(descentShrine, true) || prefab.GetComponentInChildren(compulsionShrine, true) || prefab.GetComponentInChildren(wakeSpawner, true));
    }
}
