/*
 * Hooks the setter of the trial controller's state so that each server-side change into
 * MissionComplete counts one clear for the current run, up to MaxClears. The prefix decides
 * whether the call starts that change, and the postfix does the awarding once the state has
 * actually been set, so repeated MissionComplete writes count once. Per-run counts live in a weak
 * table keyed by the run object, so a new run starts from zero. Each award hands every connected
 * player's Hex picks to TrialHexDelivery, split greedily from a point total equal to the clear
 * number.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

// Each Winnowing mission clear awards every connected player as many Hex points
// as clears so far in the run. The third clear spawns a descent shrine and the
// fifth drops a reincarnation trade. Points buy Hexes costing 5, 3 or 1, the
// largest first; points that no pool can cover are reported.
internal static class TrialHexRewards
{
    internal const int MaxClears = 9;
    /// <summary>
    /// HexPoints[r] is the cost of rarity r, and hexPools uses the same index r for that rarity's
    /// Hexes.
    /// </summary>
    private static readonly int[] HexPoints = { 1, 3, 5 };

    private static ManualLogSource log;
    private static PropertyInfo serverActive, runInstance, players, connected, master, inventory;
    private static PropertyInfo trialState, trialRandom;
    private static MethodInfo findItem, giveItem, randomIndex;
    private static object missionComplete, none;
    /// <summary>
    /// One array of item indices per rarity, built on the first award and reused afterwards; names
    /// that resolve to None are dropped, so a pool can end up empty.
    /// </summary>
    private static object[][] hexPools;
    /// <summary>
    /// Weak keys let a finished run's count be collected, and no reset is needed because a new run
    /// object simply has no entry yet.
    /// </summary>
    private static readonly ConditionalWeakTable<object, RunProgress> Progress =
        new ConditionalWeakTable<object, RunProgress>();

    internal static int CompletedClears
    {
        get
        {
            // Gives 0 when Install never resolved the run property, when no run exists, or when
            // the run has no recorded clears.
            object run = runInstance?.GetValue(null);
            return run != null && Progress.TryGetValue(run, out RunProgress clears) ?
                clears.Clears :
                0;
        }
    }

    public static void Install(ManualLogSource logger)
    {
        log = logger;
        try
        {
            Type controller = AccessTools.TypeByName("RoR2.TrialController"),
                 run = AccessTools.TypeByName("RoR2.Run"),
                 player = AccessTools.TypeByName("RoR2.PlayerCharacterMasterController"),
                 server = AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"),
                 catalog = AccessTools.TypeByName("RoR2.ItemCatalog");
            serverActive = AccessTools.Property(server, "active");
            runInstance = AccessTools.Property(run, "instance");
            trialState = AccessTools.Property(controller, "trialControllerState");
            trialRandom = AccessTools.Property(controller, "trialRNG");
            // Enum.Parse throws on a missing name and a null PropertyInfo throws on first use, so
            // an unresolved lookup here fails before the setter is patched and the catch only logs
            // it.
            missionComplete = Enum.Parse(trialState.PropertyType, "MissionComplete");
            players = AccessTools.Property(player, "instances");
            connected = AccessTools.Property(player, "isConnected");
            master = AccessTools.Property(player, "master");
            inventory = AccessTools.Property(master.PropertyType, "inventory");
            findItem = AccessTools.Method(catalog, "FindItemIndex", new[] { typeof(string) });
            none = Enum.Parse(findItem.ReturnType, "None");
            giveItem = AccessTools.Method(inventory.PropertyType, "GiveItemPermanent",
                new[] { findItem.ReturnType, typeof(int) });
            randomIndex = AccessTools.Method(trialRandom.PropertyType, "RangeInt",
                new[] { typeof(int), typeof(int) });
            if (giveItem == null || randomIndex == null)
                throw new MissingMethodException("Could not resolve Hex reward grant or trial RNG.");

            var harmony = new Harmony("obnozo.weightedhexdrops.trialhexrewards");
            // Prefix and postfix of the same setter call share __state, so the decision made
            // before the game code runs reaches the postfix.
            harmony.Patch(trialState.GetSetMethod(),
                prefix: new HarmonyMethod(typeof(TrialHexRewards), nameof(CheckClear)),
                postfix: new HarmonyMethod(typeof(TrialHexRewards), nameof(AwardClear)));
            TrialHexDelivery.Install(harmony, log, giveItem);
            log.LogInfo("Winnowing clear Hex rewards installed.");
        }
        catch (Exception exception)
        {
            log.LogError("Could not install Winnowing clear rewards: " +
                exception.GetBaseException());
        }
    }

    // Record whether this request begins the completing transition before game
    // code runs, then reward only after the completed setter returns.
    private static void CheckClear(Component __instance, object __0, out bool __state)
    {
        // True only on the server, for a request to MissionComplete, while the current state is
        // something else; writing MissionComplete again while already complete gives false.
        __state = (bool)serverActive.GetValue(null) &&
            Equals(__0, missionComplete) &&
            !Equals(trialState.GetValue(__instance), missionComplete);
    }

    private static void AwardClear(Component __instance, bool __state)
    {
        // The second check skips the award when the setter did not actually leave the state at
        // MissionComplete.
        if (!__state || !Equals(trialState.GetValue(__instance), missionComplete)) return;
        try
        {
            object run = runInstance.GetValue(null);
            if (run == null) return;
            RunProgress progress = Progress.GetValue(run, _ => new RunProgress());
            // Once MaxClears (9) clears are counted, further completions change nothing, including
            // the shrine and trade checks below.
            if (progress.Clears >= MaxClears) return;
            // The count is raised before anything is awarded, so the first clear gives clear = 1
            // and one point, and the fifth gives five points and the trade drop.
            int clear = ++progress.Clears;
            WinnowingTimer.PublishProgress();
            if (clear == TrialDescent.SpawnAfterClear) TrialDescent.SpawnShrine(__instance, clear);
            if (clear == 5) ReincarnationTrade.DropTrialReward(__instance);

            // Group Hexes by rarity; each rarity costs the matching Hex points.
            if (hexPools == null)
                hexPools = Enumerable.Range(0, HexPoints.Length).Select(rarity =>
                    HallowedConceptsRework.Rarity.Where(pair => pair.Value == rarity)
                        .Select(pair => findItem.Invoke(null, new object[] { pair.Key }))
                        .Where(index => !Equals(index, none)).ToArray()).ToArray();

            // One trial RNG is drawn from for all players in turn, so the order of the player list
            // decides which draws each player gets.
            object rng = trialRandom.GetValue(__instance);
            int rewarded = 0;
            foreach (object entry in ((IEnumerable)players.GetValue(null)))
            {
                if (!(bool)connected.GetValue(entry)) continue;
                var owner = master.GetValue(entry) as Component;
                if (!owner) continue;
                var ownerInventory = inventory.GetValue(owner) as Component;
                if (!ownerInventory) continue;
                GrantHexes(__instance, owner, ownerInventory, rng, clear);
                rewarded++;
            }
            log.LogInfo($"Winnowing clear {clear}: awarded {clear} Hex points to each of " +
                $"{rewarded} players.");
        }
        catch (Exception exception)
        {
            log.LogError("Winnowing Hex reward failed: " + exception.GetBaseException());
        }
    }

    private static void GrantHexes(Component trial, Component owner, Component inventory,
        object rng, int points)
    {
        // Greedy from the costliest rarity down. With 7 points, one 5-cost Hex leaves 2, no 3-cost
        // fits, then two 1-cost Hexes follow; if the 5-cost pool were empty, two 3-cost and one
        // 1-cost Hex would be chosen instead.
        for (int rarity = HexPoints.Length - 1; rarity >= 0; rarity--)
        {
            object[] pool = hexPools[rarity];
            if (pool.Length == 0) continue;
            for (int cost = HexPoints[rarity]; points >= cost; points -= cost)
            {
                // The pool position comes from the trial RNG, so picks follow that generator; the
                // chosen Hex is queued with TrialHexDelivery rather than given here.
                int picked = (int)randomIndex.Invoke(rng, new object[] { 0, pool.Length });
                TrialHexDelivery.Queue(trial, owner, inventory, pool[picked]);
            }
        }
        // Leftover points remain only when a needed pool is empty, for example 2 points with an
        // empty 1-cost pool, since nothing larger fits.
        if (points > 0)
            log.LogWarning($"Could not award {points} Winnowing Hex points because " +
                "the eligible pools were empty.");
    }

    /// <summary>
    /// A class rather than a struct, so the count stored in the weak table can be changed in place.
    /// </summary>
    private sealed class RunProgress
    {
        public int Clears;
    }
}
