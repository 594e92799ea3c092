/*
 * Hooks pickup granting, the picked-up-items collector and the droplet spawner to replace a
 * trial's shared end reward with one reward per player. During AttemptGrant a thread-static flag
 * marks whether the pickup came from a lockbox purchase. When a trial controller shares the
 * collector's scene, the collector's pickup hook then records only such items per owning master in
 * a weak table keyed by that trial. When the collector spawns its reward, each owner's set is
 * swapped into the collector and the spawn re-run under pendingOwner, which tags the generated
 * option array; the picker given that array inherits the tag and accepts interaction only from
 * that owner's body.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

// Winnowing's end reward is drawn from the items each player picked up from
// Rusty Key lockboxes during the trial. Each player gets one personal reward
// built from their own collected items, and only that player may open it.
internal static class TrialLockboxRewards
{
    /// <summary>
    /// Set by CaptureSource and put back by RestoreSource, so it only describes the grant in
    /// progress on this thread.
    /// </summary>
    [ThreadStatic]
    private static bool fromLockbox;
    /// <summary>
    /// Non-null only inside SpawnPersonalRewards' loop; it lets the nested spawn run unpatched and
    /// tells TagRewardOptions whose reward is being built.
    /// </summary>
    [ThreadStatic]
    private static Component pendingOwner;

    private static Type collectorType, trialType, bodyType, purchaseType;
    private static FieldInfo chestSource, costType, pickupIndex, pickedUpItems;
    private static FieldInfo generatedReward, generatedOptions, pickupCount;
    private static FieldInfo scaleCount, maxOptions, rewardStorage;
    private static PropertyInfo bodyMaster, validPickup, itemIndex, serverActive;
    private static MethodInfo spawnPickups, addIndex;
    private static object lockboxCost, noItem, permanentStorage;
    private static ManualLogSource log;
    private static readonly ConditionalWeakTable<Component, TrialDrops> Drops =
        new ConditionalWeakTable<Component, TrialDrops>();
    // Reward option arrays and pickers tagged with the player they belong to.
    private static readonly ConditionalWeakTable<Array, Component> OptionOwners =
        new ConditionalWeakTable<Array, Component>();
    private static readonly ConditionalWeakTable<Component, Component> PickerOwners =
        new ConditionalWeakTable<Component, Component>();

    /// <summary>
    /// Per-trial state: PaidOut stops both further recording and a second payout, and Items maps
    /// each owning master to a set of pickup indices, so an item picked up twice is stored once.
    /// </summary>
    private sealed class TrialDrops
    {
        public bool PaidOut;
        public readonly Dictionary<Component, HashSet<object>> Items =
            new Dictionary<Component, HashSet<object>>();
    }

    public static void Install(ManualLogSource logger)
    {
        log = logger;
        var harmony = new Harmony("obnozo.weightedhexdrops.triallockboxes");
        try
        {
            serverActive = AccessTools.Property(
                AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"), "active");
            collectorType = GameType("CreateItemPotentialFromPickedUpItems");
            trialType = GameType("TrialController");
            bodyType = GameType("CharacterBody");
            purchaseType = GameType("PurchaseInteraction");
            Type generic = GameType("GenericPickupController");
            Type unique = GameType("UniquePickup");
            Type picker = GameType("PickupPickerController");
            chestSource = AccessTools.Field(generic, "chestGeneratedFrom");
            costType = AccessTools.Field(purchaseType, "costType");
            pickupIndex = AccessTools.Field(unique, "pickupIndex");
            validPickup = AccessTools.Property(unique, "isValid");
            itemIndex = AccessTools.Property(pickupIndex.FieldType, "itemIndex");
            noItem = Enum.Parse(itemIndex.PropertyType, "None");
            lockboxCost = Enum.Parse(costType.FieldType, "TreasureCacheItem");
            bodyMaster = AccessTools.Property(bodyType, "master");
            pickedUpItems = AccessTools.Field(collectorType, "_pickedUpItems");
            addIndex = AccessTools.Method(pickedUpItems.FieldType, "Add",
                new[] { pickupIndex.FieldType });
            generatedReward = AccessTools.Field(collectorType, "generatedReward");
            generatedOptions = AccessTools.Field(generatedReward.FieldType, "options");
            pickupCount = AccessTools.Field(collectorType, "basePickupCount");
            scaleCount = AccessTools.Field(collectorType, "scaleWithPlayerCount");
            maxOptions = AccessTools.Field(collectorType, "maxOptions");
            rewardStorage = AccessTools.Field(collectorType, "itemRewardStorageType");
            permanentStorage = Enum.Parse(rewardStorage.FieldType, "Permanent");
            spawnPickups = AccessTools.DeclaredMethod(GameType("BaseCreatePickupDroplet"),
                "SpawnPickupsServer");

            harmony.Patch(AccessTools.DeclaredMethod(generic, "AttemptGrant"),
                prefix: Patch(nameof(CaptureSource)), finalizer: Patch(nameof(RestoreSource)));
            harmony.Patch(AccessTools.DeclaredMethod(collectorType, "OnPickupPickedUp"),
                prefix: Patch(nameof(RecordLockboxPickup)));
            harmony.Patch(spawnPickups,
                prefix: Patch(nameof(SpawnPersonalRewards)));
            harmony.Patch(AccessTools.DeclaredMethod(collectorType, "SpawnDroplet"),
                prefix: Patch(nameof(TagRewardOptions)));
            harmony.Patch(AccessTools.DeclaredMethod(picker, "SetOptionsServer"),
                postfix: Patch(nameof(TagRewardPicker)));
            harmony.Patch(AccessTools.DeclaredMethod(picker, "OnInteractionBegin"),
                prefix: Patch(nameof(AllowRewardInteraction)));
            log.LogInfo("Winnowing end rewards use collected Rusty Key lockbox loot.");
        }
        catch (Exception exception)
        {
            // Removes every patch made under this id, so a failed lookup cannot leave recording
            // active without the personal spawn.
            harmony.UnpatchSelf();
            log.LogError("Could not install Winnowing lockbox rewards: " +
                exception.GetBaseException());
        }
    }

    private static Type GameType(string name) => AccessTools.TypeByName("RoR2." + name);
    private static HarmonyMethod Patch(string name) =>
        new HarmonyMethod(typeof(TrialLockboxRewards), name);

    /// <summary>
    /// Matches by scene rather than hierarchy; gives null when no trial controller is loaded in the
    /// collector's scene, and callers then fall back to the game's behaviour.
    /// </summary>
    private static Component FindTrial(Component collector) =>
        UnityEngine.Object.FindObjectsOfType(trialType).OfType<Component>()
            .FirstOrDefault(trial => trial.gameObject.scene == collector.gameObject.scene);

    private static void CaptureSource(Component __instance, out bool __state)
    {
        // The outer value goes to __state so the finalizer restores it even when AttemptGrant
        // throws.
        __state = fromLockbox;
        // A missing or destroyed source, or one without a purchase component, counts as not coming
        // from a lockbox.
        var source = chestSource.GetValue(__instance) as Component;
        var purchase = source
            ? (Component)source.GetComponent(purchaseType)
            : null;
        // Only a purchase whose cost type is TreasureCacheItem counts as a lockbox.
        fromLockbox = purchase && Equals(costType.GetValue(purchase), lockboxCost);
    }

    private static void RestoreSource(bool __state) => fromLockbox = __state;

    // Inside a trial, vanilla pickup recording is replaced: only valid item
    // pickups granted from lockboxes are kept, grouped by owner.
    private static bool RecordLockboxPickup(Component __instance, Component __0,
        object __1)
    {
        Component trial = FindTrial(__instance);
        // With no trial in the scene the game's own recording runs.
        if (!trial) return true;
        // From here the original never runs; a grant not from a lockbox, a missing body or an
        // invalid pickup is simply not recorded.
        if (!fromLockbox || !__0 || !(bool)validPickup.GetValue(__1)) return false;
        object index = pickupIndex.GetValue(__1);
        var owner = bodyMaster.GetValue(__0) as Component;
        // Items are keyed by the body's master; a missing master or a pickup whose item index is
        // None is dropped.
        if (!owner || Equals(itemIndex.GetValue(index), noItem)) return false;

        TrialDrops drops = Drops.GetValue(trial, _ => new TrialDrops());
        // After payout nothing more is collected for this trial.
        if (drops.PaidOut) return false;
        if (!drops.Items.TryGetValue(owner, out HashSet<object> items))
            drops.Items.Add(owner, items = new HashSet<object>());
        items.Add(index);
        return false;
    }

    // Spawn one personal reward per owner from that owner's collected items
    // instead of the shared reward.
    private static bool SpawnPersonalRewards(Component __instance)
    {
        // Passes through for the nested call made below (pendingOwner set), for any spawner whose
        // exact type is not the collector, including subclasses, and when not running as server.
        if (pendingOwner || ((object)__instance).GetType() != collectorType ||
            !(bool)serverActive.GetValue(null)) return true;
        Component trial = FindTrial(__instance);
        if (!trial) return true;
        TrialDrops drops = Drops.GetValue(trial, _ => new TrialDrops());
        // Returning false here also suppresses the shared reward when nobody collected lockbox
        // loot, and blocks a second payout.
        if (drops.PaidOut || drops.Items.Count == 0) return false;
        // Set before anything spawns, so a throw part-way through cannot lead to a repeat payout.
        drops.PaidOut = true;

        // These five fields are restored in finally, so the collector keeps its configured values
        // even if a spawn throws.
        object originalItems = pickedUpItems.GetValue(__instance);
        object originalCount = pickupCount.GetValue(__instance);
        object originalScale = scaleCount.GetValue(__instance);
        object originalOptions = maxOptions.GetValue(__instance);
        object originalStorage = rewardStorage.GetValue(__instance);
        try
        {
            // Exactly one pickup per owner.
            pickupCount.SetValue(__instance, 1);
            scaleCount.SetValue(__instance, false);
            maxOptions.SetValue(__instance, 1);
            rewardStorage.SetValue(__instance, permanentStorage);
            foreach (KeyValuePair<Component, HashSet<object>> reward in drops.Items)
            {
                // Owners whose master has been destroyed since recording get nothing.
                if (!(bool)reward.Key) continue;
                // A fresh collection of the field's own type for each owner keeps players' items
                // apart; the type needs a parameterless constructor.
                object bucket = Activator.CreateInstance(pickedUpItems.FieldType);
                foreach (object item in reward.Value)
                    addIndex.Invoke(bucket, new[] { item });
                pickedUpItems.SetValue(__instance, bucket);
                pendingOwner = reward.Key;
                // Re-enters SpawnPickupsServer on this collector; the prefix lets it through
                // because pendingOwner is set, and any SpawnDroplet call it makes is tagged for
                // this owner.
                spawnPickups.Invoke(__instance, null);
            }
            log.LogInfo($"Winnowing lockbox reward recipients: {drops.Items.Count}.");
        }
        finally
        {
            pendingOwner = null;
            pickedUpItems.SetValue(__instance, originalItems);
            pickupCount.SetValue(__instance, originalCount);
            scaleCount.SetValue(__instance, originalScale);
            maxOptions.SetValue(__instance, originalOptions);
            rewardStorage.SetValue(__instance, originalStorage);
        }
        return false;
    }

    private static void TagRewardOptions(Component __instance)
    {
        // Outside the personal spawn loop droplets stay untagged.
        if (!pendingOwner) return;
        var generated = generatedOptions.GetValue(
            generatedReward.GetValue(__instance));
        // Tags the options array object itself, so the picker must later receive this same array
        // instance for the tag to carry over.
        if (generated is Array options) OptionOwners.Add(options, pendingOwner);
    }

    private static void TagRewardPicker(Component __instance, object __0)
    {
        // Matches by array identity; once the tag moves to the picker the array entry is dropped,
        // so it cannot tag a second picker.
        if (__0 is Array options && OptionOwners.TryGetValue(options, out Component owner))
        {
            PickerOwners.Add(__instance, owner);
            OptionOwners.Remove(options);
        }
    }

    // A personal reward picker may only be opened by its owner's body.
    private static bool AllowRewardInteraction(Component __instance, Component __0)
    {
        // Untagged pickers keep the game's normal behaviour.
        if (!PickerOwners.TryGetValue(__instance, out Component owner)) return true;
        var interactor = __0
            ? (Component)__0.GetComponent(bodyType)
            : null;
        // Compared by reference: the interactor's body must belong to the recorded master; a
        // missing interactor or body gives false, which skips the original interaction.
        return interactor && bodyMaster.GetValue(interactor) == (object)owner;
    }
}
