/*
 * Adds lesser catastrophes scaled by the team's stack count of this item, through two Harmony
 * patches. After the provider's lesser-catastrophe handling runs on the server, AddCatastrophes
 * spawns a lesser instance if none exists and records a Selection (how many effects, and whether
 * the trigger came from the teleporter catastrophe states) on its controller component. When that
 * controller later begins, SelectCatastrophes draws that many effects by weight, queues them,
 * starts them and skips the original method. Install must run first, because both patches read the
 * reflection handles it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

internal static class HexOfCalamity
{
    internal const string InternalName = "WeightedHexCalamity";

    /// <summary>
    /// Keyed by the lesser controller component, so an entry goes away with that component;
    /// AddCatastrophes never replaces an existing entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, Selection> Selections = new();
    private static FieldInfo instance, effects, queue, weight, majorCompatible;
    private static MethodInfo spawn, randomValue, enqueue, startEffects;
    private static PropertyInfo serverActive;
    private static Type controller;

    internal static void Install()
    {
        Type type = AccessTools.TypeByName("RoR2.DLC4CatastropheProvider");
        controller = AccessTools.TypeByName("RoR2.DLC4LesserCatastropheController");
        instance = AccessTools.Field(type, "_lesserCatastropheInstance");
        effects = AccessTools.Field(controller, "_effects");
        Type effect = effects.FieldType.GetElementType();
        weight = AccessTools.Field(effect, "weight");
        majorCompatible = AccessTools.Field(effect, "isMajorCatastropheValid");
        queue = AccessTools.Field(controller, "_queuedEffects");
        enqueue = AccessTools.Method(queue.FieldType, "Enqueue");
        spawn = AccessTools.Method(type, "SpawnLesserCatastrophesServer");
        randomValue = AccessTools.Method(controller, "GetNormalizedFloatServer");
        startEffects = AccessTools.Method(controller, "SetMachinesToMain");
        serverActive = AccessTools.Property(AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"), "active");

        Harmony harmony = new("obnozo.weightedhexdrops.calamity");
        harmony.Patch(AccessTools.Method(type, "HandleLesserCatastrophesServer"),
            postfix: new(typeof(HexOfCalamity), nameof(AddCatastrophes)));
        harmony.Patch(AccessTools.Method(controller, "BeginCatastrophesServer"),
            prefix: new(typeof(HexOfCalamity), nameof(SelectCatastrophes)));
    }

    private static void AddCatastrophes(Component __instance, object __0)
    {
        if (!(bool)serverActive.GetValue(null))
            return;

        // Clamped before the cast so a total above int.MaxValue can't wrap.
        int count = (int)Math.Min(int.MaxValue, AdditionalHexEffects.TeamStacks(InternalName));
        if (count == 0)
            return;

        // Spawns only when the field is null or the Unity object has been destroyed, so an
        // existing lesser instance is reused.
        if (instance.GetValue(__instance) is not GameObject existing || !existing)
            spawn.Invoke(__instance, [count, false]);

        // Reads the field again because the spawn call above may have just filled it.
        if (instance.GetValue(__instance) is GameObject lesser && lesser &&
            lesser.GetComponent(controller) is Component lesserController &&
            !Selections.TryGetValue(lesserController, out _))
            Selections.Add(lesserController, new()
            {
                Count = count,
                Major = __0?.GetType().Namespace == "EntityStates.TeleporterCatastrophe.DLC4.Teleporter"
            });
    }

    /// <summary>
    /// Returning true lets the original method run for controllers with no recorded Selection;
    /// every other path returns false and replaces it.
    /// </summary>
    private static bool SelectCatastrophes(MonoBehaviour __instance)
    {
        if (!Selections.TryGetValue(__instance, out Selection selection))
            return true;

        List<(object Effect, float Weight)> valid = [];
        foreach (object entry in (Array)effects.GetValue(__instance))
        {
            float chance = (float)weight.GetValue(entry);
            // The negated comparison also drops NaN weights; for a major trigger, effects not
            // flagged as major-compatible are left out.
            if (!(chance > 0) || selection.Major && !(bool)majorCompatible.GetValue(entry))
                continue;
            valid.Add((entry, chance));
        }
        // With nothing eligible the original is still skipped, so nothing is queued or started.
        if (valid.Count == 0)
            return false;

        List<(object Effect, float Weight)> pool = [];
        object queuedEffects = queue.GetValue(__instance);
        for (int i = 0; i < selection.Count; i++)
        {
            // The pool refills only once it is empty, so draws don't repeat until every valid
            // effect has been used; with 2 valid effects and Count 3, the first two differ and the
            // third comes from a fresh pool.
            if (pool.Count == 0)
                pool.AddRange(valid);
            float total = pool.Sum(x => x.Weight);
            // Roulette pick: with weights 1 and 3 (total 4) and a random 0.5, t is 2; subtracting
            // 1 leaves 1, which is not below 0, so the loop ends on index 1. The last entry is
            // never tested and catches any remainder.
            float t = (float)randomValue.Invoke(__instance, null) * total;
            int chosen = 0;
            for (; chosen < pool.Count - 1; chosen++)
            {
                t -= pool[chosen].Weight;
                if (t < 0)
                    break;
            }
            enqueue.Invoke(queuedEffects, [pool[chosen].Effect]);
            pool.RemoveAt(chosen);
        }

        // Started only after the queue is full, so the coroutine sees every chosen effect.
        __instance.StartCoroutine((IEnumerator)startEffects.Invoke(__instance, null));
        return false;
    }

    private sealed class Selection
    {
        public int Count;
        public bool Major;
    }
}
