/*
 * Delays granting a trial's hex item so it can fly from a fixed reward-tree point to its owner on
 * three endgame maps. Queue grants at once when setup failed or the scene has no known origin;
 * otherwise it stores a Reward. A postfix on the tree-opening state records that scene's handle. A
 * fixed-update handler then launches matching rewards as item-transfer orbs that grant on arrival.
 * A destroyed trial, a timeout after launch, a failed launch or a stage advance grants directly
 * instead, and Pending.Remove keeps each reward granted at most once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Animates a Winnowing Hex reward from the reward tree to its owner.
internal static class TrialHexDelivery
{
    // Reward tree origins per trial scene.
    static readonly Vector3 SoulOrigin = new Vector3(4435.89f, -2405.17f, 1237.75f);
    static readonly Vector3 SadismOrigin = new Vector3(-4758.01f, 75.96f, -5162.92f);
    static readonly Vector3 SurvivalOrigin = new Vector3(3294.3f, -971.04f, -2136.29f);
    /// <summary>
    /// Orb flight time in seconds; the fallback grant comes one second after the expected arrival.
    /// </summary>
    const float TravelDuration = 1f;
    /// <summary>
    /// Shared by Update, the arrival callback and Flush. Loops iterate ToArray copies because
    /// GiveDirectly removes entries mid-loop.
    /// </summary>
    static readonly List<Reward> Pending = new List<Reward>();
    static ManualLogSource log;
    static MethodInfo give, getBody, dispatch, arrive;
    static FieldInfo origin, inventory, item, count, duration, isPickup, onArrival;
    static PropertyInfo treeObject, serverActive;
    /// <summary>
    /// Handle of the scene whose reward tree last opened; null before any opening and after each
    /// stage advance.
    /// </summary>
    static int? openedRewardScene;
    /// <summary>
    /// While false, Queue grants immediately and Update never receives queued rewards.
    /// </summary>
    static bool ready;

    internal static void Install(Harmony harmony, ManualLogSource logger, MethodInfo giveItem)
    {
        log = logger;
        give = giveItem;
        try
        {
            Type transferType = AccessTools.TypeByName("RoR2.Orbs.ItemTransferOrb");
            Type argsType = AccessTools.TypeByName("RoR2.Orbs.ItemTransferOrb+DispatchArgs");
            getBody = AccessTools.Method(AccessTools.TypeByName("RoR2.CharacterMaster"), "GetBody");
            dispatch = AccessTools.Method(transferType, "DispatchItemTransferOrb", new[] { argsType });
            arrive = AccessTools.Method(transferType, "DefaultOnArrivalBehavior");
            origin = argsType.GetField("origin");
            inventory = argsType.GetField("inventoryToGrantTo");
            item = argsType.GetField("itemIndex");
            count = argsType.GetField("permanentCount");
            duration = argsType.GetField("travelDuration");
            isPickup = argsType.GetField("isPickup");
            onArrival = argsType.GetField("onArrivalBehavior");

            Type rewardState = AccessTools.TypeByName("EntityStates.NkuhanaChest.OpenPageReward");
            treeObject = AccessTools.Property(rewardState, "gameObject");
            serverActive = AccessTools.Property(
                AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"), "active");
            harmony.Patch(AccessTools.DeclaredMethod(rewardState, "OnEnter"),
                postfix: new HarmonyMethod(typeof(TrialHexDelivery), nameof(OnRewardTreeOpened)));

            // Stage transition is the ownership boundary for any tree not taken.
            Type run = AccessTools.TypeByName("RoR2.Run");
            harmony.Patch(AccessTools.DeclaredMethod(run, "AdvanceStage"),
                prefix: new HarmonyMethod(typeof(TrialHexDelivery), nameof(Flush)));
            // Subscribes Update to the static fixed-update event by reflection; the target is null
            // because the event is static.
            AccessTools.TypeByName("RoR2.RoR2Application")
                .GetEvent("onFixedUpdate")
                .AddEventHandler(null, (Action)Update);
            ready = true;
        }
        catch (Exception exception)
        {
            log.LogWarning("Winnowing Hex animations unavailable: " + exception.GetBaseException());
        }
    }

    internal static void Queue(Component trial, Component owner, Component inventory, object item)
    {
        Vector3? rewardOrigin = GetRewardOrigin(trial);
        if (!ready || rewardOrigin == null)
        {
            // giveItem is invoked on the inventory with the item and a count of 1.
            give.Invoke(inventory, new object[] { item, 1 });
            return;
        }
        Pending.Add(new Reward {
            Trial = trial, Owner = owner, Inventory = inventory, Origin = rewardOrigin.Value, Item = item,
        });
    }

    internal static Vector3? GetRewardOrigin(Component trial)
    {
        switch (trial.gameObject.scene.name)
        {
            case "soul1": return SoulOrigin;
            case "sad1": return SadismOrigin;
            case "surv2": return SurvivalOrigin;
            default: return null;
        }
    }

    static void OnRewardTreeOpened(object __instance)
    {
        // Only the server records openings, matching where rewards are queued and launched.
        if (!(bool)serverActive.GetValue(null, null)) return;
        GameObject tree = treeObject.GetValue(__instance) as GameObject;
        if (tree == null || !tree) return;
        openedRewardScene = tree.scene.handle;
    }

    static void Update()
    {
        if (Pending.Count == 0) return;
        float now = Time.fixedTime;
        foreach (Reward reward in Pending.ToArray())
        {
            // A destroyed trial or a passed fallback time grants directly. Before launch
            // FallbackAt is infinite, so no timeout applies yet.
            if (!reward.Trial || now >= reward.FallbackAt)
            {
                GiveDirectly(reward);
                continue;
            }
            // Launch once the reward tree in this trial's scene has opened.
            if (openedRewardScene != reward.Trial.gameObject.scene.handle ||
                !float.IsInfinity(reward.FallbackAt) || !reward.Owner) continue;
            Component body = getBody.Invoke(reward.Owner, null) as Component;
            if (!body) continue;
            Launch(reward, now);
        }
    }

    static void Launch(Reward reward, float now)
    {
        try
        {
            // Created as an object, so every reflective write lands on the same instance later
            // passed to the dispatch call, even for a value type.
            object args = Activator.CreateInstance(dispatch.GetParameters()[0].ParameterType);
            origin.SetValue(args, reward.Origin);
            inventory.SetValue(args, reward.Inventory);
            item.SetValue(args, reward.Item);
            count.SetValue(args, 1);
            duration.SetValue(args, TravelDuration);
            isPickup.SetValue(args, true);
            // Grant on arrival only if the fallback has not already granted it.
            Action<object> arrival = orb =>
            {
                // Remove returns false when the fallback already granted the reward, so the
                // default arrival, which would grant again, is skipped.
                if (Pending.Remove(reward)) arrive.Invoke(null, new[] { orb });
            };
            // Converts the lambda into the field's own delegate type from its closure target and
            // method.
            onArrival.SetValue(args, Delegate.CreateDelegate(onArrival.FieldType, arrival.Target, arrival.Method));
            // Set before dispatch. For example, launching at 10 gives 12, a second after the
            // 1-second flight; this also stops Update from launching the reward again.
            reward.FallbackAt = now + TravelDuration + 1f;
            dispatch.Invoke(null, new[] { args });
        }
        catch (Exception exception)
        {
            log.LogWarning("Could not animate a Winnowing Hex reward: " + exception.GetBaseException());
            // Any reflection or dispatch failure falls back to an immediate grant.
            GiveDirectly(reward);
        }
    }

    /// <summary>
    /// Prefix on stage advance: every reward still pending is granted directly before the stage
    /// changes.
    /// </summary>
    static void Flush()
    {
        // A new scene may reuse this handle; never let one reward's tree open another.
        openedRewardScene = null;
        foreach (Reward reward in Pending.ToArray()) GiveDirectly(reward);
    }

    static void GiveDirectly(Reward reward)
    {
        // Remove guards against a double grant; a reward whose inventory is destroyed is removed
        // without being given.
        if (Pending.Remove(reward) && reward.Inventory)
            give.Invoke(reward.Inventory, new object[] { reward.Item, 1 });
    }

    sealed class Reward
    {
        public Component Trial, Owner, Inventory;
        public Vector3 Origin;
        public object Item;
        /// <summary>
        /// Infinity marks a reward that has not been launched yet.
        /// </summary>
        public float FallbackAt = float.PositiveInfinity;
    }
}
