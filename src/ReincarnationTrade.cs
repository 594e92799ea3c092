/*
 * Lets the party spend a shared stock of one registered item at a shrine to sacrifice the
 * interacting body and start a scene exit to a fixed scene. Install resolves every game type and
 * member by name through reflection, patches two game methods, and sets ready only if all of that
 * succeeds; the entry points check ready before acting. DropTrialReward and the Aftermath postfix
 * drop the item as a pickup, the latter at most once per run. Exchange takes Price items from the
 * party, yields OfferingTravelTime, then spawns an exit, kills the body and begins the exit,
 * refunding if it never starts. The static offering, sacrificingBody and departingShrine fields
 * link Exchange with CanPay and the death-handling prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class ReincarnationTrade
{
    /// <summary>
    /// Number of items one offering costs; CountOfferings also stops summing once it reaches this.
    /// </summary>
    internal const int Price = 2;
    /// <summary>
    /// Horizontal distance the trial drop is pushed toward the shrine anchor.
    /// </summary>
    private const float TrialDropOffset = 5f;
    /// <summary>
    /// Yielded once by Exchange, between sending the taken-item orbs and spawning the exit.
    /// </summary>
    private const float OfferingTravelTime = 1.5f;
    private static ManualLogSource log;
    /// <summary>
    /// Reflection handles filled by Install; they are null until it succeeds, which is why callers
    /// test ready first.
    /// </summary>
    private static MethodInfo findItem, findPickup, spawnPickup, count, remove, give, takenOrb;
    private static MethodInfo findScene, simpleEffect, playSound, networkSpawn, beginExit;
    private static ConstructorInfo uniquePickup;
    private static PropertyInfo runInstance, exitRunning, serverActive, players;
    private static MethodInfo killPlayer, resetGameOverTimer, addBuff, getBody;
    private static FieldInfo disableDefenses;
    /// <summary>
    /// Holds the sacrificed body only while the effect, buff and kill calls run, so
    /// KeepRitualDestination can recognise that death.
    /// </summary>
    private static Component sacrificingBody;
    private static Type killState, exitType, masterType;
    /// <summary>
    /// ready turns true only after every lookup and both patches succeed; offering is true while
    /// Exchange is mid-payment, making CanPay refuse a second offering.
    /// </summary>
    private static bool ready, offering;
    /// <summary>
    /// Once set, CanPay refuses offerings until this shrine object is destroyed, because a
    /// destroyed Component converts to false.
    /// </summary>
    private static Component departingShrine;
    /// <summary>
    /// Keyed by the run object, so a run's entry goes away with the run; only the key's presence
    /// matters.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> AnimaRewards =
        new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();

    internal static void Install(ManualLogSource logger)
    {
        log = logger;
        try
        {
            var itemIndex = TypeNamed("RoR2.ItemIndex");
            var pickupIndex = TypeNamed("RoR2.PickupIndex");
            var uniquePickupType = TypeNamed("RoR2.UniquePickup");
            var inventory = TypeNamed("RoR2.Inventory");
            var sceneCatalog = TypeNamed("RoR2.SceneCatalog");
            var networking = TypeNamed("UnityEngine.Networking.NetworkServer");
            exitType = TypeNamed("RoR2.SceneExitController");
            killState = TypeNamed("EntityStates.CursedBook.RitualCircle.Kill");
            findItem = Method(TypeNamed("RoR2.ItemCatalog"), "FindItemIndex", typeof(string));
            findPickup = Method(TypeNamed("RoR2.PickupCatalog"), "FindPickupIndex", itemIndex);
            uniquePickup = uniquePickupType.GetConstructor(new[] { pickupIndex });
            spawnPickup = Method(TypeNamed("RoR2.PickupDropletController"), "CreatePickupDroplet", uniquePickupType, typeof(Vector3), typeof(Vector3));
            count = Method(inventory, "GetItemCountPermanent", itemIndex);
            remove = Method(inventory, "RemoveItemPermanent", itemIndex, typeof(int));
            give = Method(inventory, "GiveItemPermanent", itemIndex, typeof(int));
            takenOrb = Method(TypeNamed("RoR2.PurchaseInteraction"), "CreateItemTakenOrb", typeof(Vector3), typeof(GameObject), itemIndex);
            findScene = Method(sceneCatalog, "FindSceneDef", typeof(string));
            simpleEffect = Method(TypeNamed("RoR2.EffectManager"), "SimpleEffect", typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool));
            playSound = Method(TypeNamed("RoR2.Util"), "PlaySound", typeof(string), typeof(GameObject));
            networkSpawn = Method(networking, "Spawn", typeof(GameObject));
            runInstance = AccessTools.Property(TypeNamed("RoR2.Run"), "instance");
            exitRunning = AccessTools.Property(exitType, "isRunning");
            beginExit = Method(exitType, "Begin");
            masterType = TypeNamed("RoR2.CharacterMaster");
            getBody = Method(masterType, "GetBody");
            var characterBody = TypeNamed("RoR2.CharacterBody");
            killPlayer = Method(TypeNamed("RoR2.HealthComponent"), "SerializedSuicide");
            resetGameOverTimer = Method(TypeNamed("RoR2.Stage"), "ResetGameOverTimer", typeof(float));
            // AccessTools.Field returns null rather than throwing, so the explicit throw sends a
            // missing buff to the catch below; addBuff needs its FieldType, so this must resolve
            // first.
            disableDefenses = AccessTools.Field(TypeNamed("RoR2.DLC4Content+Buffs"), "DisableDefenses") ??
                throw new MissingFieldException("DisableDefenses");
            addBuff = Method(characterBody, "AddBuff", disableDefenses.FieldType);
            players = AccessTools.Property(TypeNamed("RoR2.PlayerCharacterMasterController"), "instances");
            serverActive = AccessTools.Property(networking, "active");

            var harmony = new Harmony("kestrel.weightedhexdrops.reincarnation");
            var aftermathType = TypeNamed("EntityStates.Missions.ChampRush.Aftermath");
            harmony.Patch(Method(aftermathType, "OnEnter"), postfix: new HarmonyMethod(typeof(ReincarnationTrade), "DropAnimaReward"));
            harmony.Patch(
                Method(TypeNamed("RoR2.ReaperSceneExitManager"), "HandleCharacterDeath", TypeNamed("RoR2.DamageReport")),
                prefix: new HarmonyMethod(typeof(ReincarnationTrade), "KeepRitualDestination"));
            // Set last, so any failed lookup or patch leaves the whole feature inert and only
            // logged.
            ready = true;
        }
        catch (Exception exception)
        {
            log.LogError("Could not install the Hex of Reincarnation offering: " + exception.GetBaseException());
        }
    }

    internal static void DropTrialReward(Component trial)
    {
        var trialTransform = trial.transform;
        // Falls back to the trial's own position when no reward origin is reported.
        var trialPosition = TrialHexDelivery.GetRewardOrigin(trial) ?? trialTransform.position;
        var shrine = TrialDescent.GetShrineAnchor(trial.gameObject.scene.name);
        if (shrine.HasValue)
        {
            // Flattening removes height before normalising; e.g. a shrine 10 east and 3 up moves
            // the drop 5 east; a shrine straight overhead gives a zero vector and no shift.
            var shrineDirection = Vector3.ProjectOnPlane(shrine.Value - trialPosition, Vector3.up).normalized;
            trialPosition += shrineDirection * TrialDropOffset;
        }
        DropReward(trialPosition, "the fifth Winnowing clear");
    }

    private static void DropAnimaReward(object __instance)
    {
        // Only the server drops pickups.
        if (!ready || !(bool)serverActive.GetValue(null))
        {
            return;
        }
        var run = runInstance.GetValue(null);
        // A run that already holds an entry has had its Anima reward.
        if (run == null || AnimaRewards.TryGetValue(run, out _))
        {
            return;
        }
        var altar = Member(__instance.GetType(), __instance, "altar") as Component;
        // Prefers the state's altar; otherwise reads the state's own transform member, and does
        // nothing if neither exists.
        var origin = altar ? altar.transform : Member(__instance.GetType(), __instance, "transform") as Transform;
        // Drops 3 units ahead of and 1 above the origin; the run is marked only on success, so a
        // failed drop can be retried by a later OnEnter.
        if (origin && DropReward(origin.position + origin.forward * 3f + Vector3.up, "the Anima Harvester victory"))
        {
            AnimaRewards.Add(run, new object());
        }
    }

    private static bool DropReward(Vector3 position, string source)
    {
        if (!ready)
        {
            return false;
        }
        try
        {
            var item = FindItem();
            // FindItemIndex returns an enum whose negative value means the name was not
            // registered.
            if (Convert.ToInt32(item) < 0)
            {
                throw new InvalidOperationException("The Hex of Reincarnation was not registered.");
            }
            // Casts from 4 above down 15, so ground between 4 above and 11 below the point is
            // found and the drop sits 1 above it; otherwise the given position is used.
            if (Physics.Raycast(position + Vector3.up * 4f, Vector3.down, out var ground, 15f, LayerMask.GetMask("World")))
            {
                position = ground.point + Vector3.up;
            }
            var pickup = uniquePickup.Invoke(new[] { findPickup.Invoke(null, new[] { item }) });
            Set(pickup, "ignoreArtifactBasedPickupReplacements", true);
            // Launched straight up at speed 8 from the settled position.
            spawnPickup.Invoke(null, new[] { pickup, position, Vector3.up * 8f });
            log.LogInfo("Dropped a Hex of Reincarnation after " + source + ".");
            return true;
        }
        catch (Exception exception)
        {
            log.LogError("Could not drop the Hex of Reincarnation after " + source + ": " + exception.GetBaseException());
            return false;
        }
    }

    internal static int CountOfferings(Component inventory)
    {
        if (!ready)
        {
            return 0;
        }
        // Total may pass Price when one inventory holds several: with 1 then 3 items it returns 4.
        var item = FindItem();
        var total = 0;
        foreach (var partyInventory in PartyInventories(inventory))
        {
            total += Count(partyInventory, item);
            if (total >= Price)
            {
                break;
            }
        }
        return total;
    }

    /// <summary>
    /// The caller's inventory is yielded first even if its player is disconnected; other players
    /// are skipped when disconnected, lacking a master or inventory, or owning that same inventory.
    /// </summary>
    private static IEnumerable<Component> PartyInventories(Component first)
    {
        yield return first;
        foreach (Component candidate in (IEnumerable)players.GetValue(null))
        {
            if (!candidate || !(bool)Member(candidate.GetType(), candidate, "isConnected"))
            {
                continue;
            }
            var master = Member(candidate.GetType(), candidate, "master") as Component;
            if (!master || !(Member(master.GetType(), master, "inventory") is Component other) ||
                !other || ReferenceEquals(other, first))
            {
                continue;
            }
            yield return other;
        }
    }

    internal static bool CanPay(Component inventory) =>
        ready && !offering && !(bool)departingShrine && !ExitRunning() && CountOfferings(inventory) >= Price;

    internal static IEnumerator<float> Exchange(Component body, Component inventory, Component shrine)
    {
        // These exits happen before offering is set or any item is taken, so nothing needs
        // undoing.
        if (!body || !CanPay(inventory))
        {
            yield break;
        }
        var run = runInstance.GetValue(null);
        var destination = findScene.Invoke(null, new object[] { "ultima" }) as UnityEngine.Object;
        var sword = StatePrefab("castEffect");
        var exitPrefab = StatePrefab("sceneExitControllerPrefab");
        if (run == null || !destination || !sword || !exitPrefab || !exitPrefab.GetComponent(exitType))
        {
            throw new InvalidOperationException("The original Reincarnation effect, exit controller, or Providence scene was unavailable.");
        }
        var health = Member(body.GetType(), body, "healthComponent") as Component;
        var buff = disableDefenses.GetValue(null) as UnityEngine.Object;
        if (!health || !buff)
        {
            yield break;
        }
        if (!(bool)Member(health.GetType(), health, "alive"))
        {
            yield break;
        }
        // Set before any removal; the outer finally clears it on every exit path, including
        // disposal of the iterator.
        offering = true;
        var item = FindItem();
        var paid = new List<Component>(Price);
        var started = false;
        GameObject exit = null;
        try
        {
            foreach (var partyInventory in PartyInventories(inventory))
            {
                // Takes one item at a time and checks the count fell by exactly one; only
                // confirmed removals enter paid, so the refund returns just those.
                for (var available = Count(partyInventory, item);
                    available > 0 && paid.Count < Price; available--)
                {
                    remove.Invoke(partyInventory, new[] { item, 1 });
                    if (Count(partyInventory, item) != available - 1)
                    {
                        throw new InvalidOperationException("The inventory did not pay the expected Hex.");
                    }
                    paid.Add(partyInventory);
                }
                if (paid.Count == Price)
                {
                    break;
                }
            }
            // The party ran short; the finally refunds what was taken.
            if (paid.Count != Price)
            {
                yield break;
            }
            var bodyPosition = Member(body.GetType(), body, "corePosition");
            foreach (var payingInventory in paid)
            {
                // Each orb starts at its payer's body, or at the offering body when the payer has
                // no master or living body.
                var payer = payingInventory.GetComponent(masterType);
                var payingBody = payer != null ? getBody.Invoke(payer, null) as Component : null;
                var origin = payingBody ? Member(payingBody.GetType(), payingBody, "corePosition") : bodyPosition;
                takenOrb.Invoke(null, new[] { origin, shrine.gameObject, item });
            }
            yield return OfferingTravelTime;
            // Rechecked after the wait because the body, shrine, run or an exit may have changed;
            // any failure falls through to the refund.
            if (!CanContinue(body, shrine, run) || !health || !(bool)Member(health.GetType(), health, "alive"))
            {
                yield break;
            }
            // The exit is configured for the looked-up scene without advancing the stage number,
            // then spawned on the network.
            exit = UnityEngine.Object.Instantiate(exitPrefab);
            var controller = exit.GetComponent(exitType);
            Set(controller, "useRunNextStageScene", false);
            Set(controller, "destinationScene", destination);
            Set(controller, "doNotIncrementStageNumber", true);
            networkSpawn.Invoke(null, new[] { exit });
            // Called with 10 both before the kill and in the inner finally, so it runs again even
            // if the kill throws.
            resetGameOverTimer.Invoke(null, new object[] { 10f });
            sacrificingBody = body;
            try
            {
                if (Member(killState, null, "killSoundString") is string sound && sound.Length > 0)
                {
                    playSound.Invoke(null, new object[] { sound, body.gameObject });
                }
                simpleEffect.Invoke(null, new object[] { sword, body.transform.position, Quaternion.identity, true });
                // The buff goes on before SerializedSuicide is invoked on the health component.
                addBuff.Invoke(body, new[] { buff });
                killPlayer.Invoke(health, null);
            }
            finally
            {
                sacrificingBody = null;
                resetGameOverTimer.Invoke(null, new object[] { 10f });
            }
            // Begin runs only after the kill calls returned; if any threw, started stays false and
            // the exit is destroyed with a refund.
            beginExit.Invoke(controller, null);
            started = true;
            departingShrine = shrine;
            log.LogInfo("Hex of Reincarnation offered. Traveling to " +
                Member(destination.GetType(), destination, "cachedName") + ".");
        }
        finally
        {
            // Cleanup for every path that did not begin the exit: destroys a spawned exit and
            // returns one item per paid entry.
            offering = false;
            if (!started)
            {
                if (exit)
                {
                    UnityEngine.Object.Destroy(exit);
                }
                foreach (var payingInventory in paid)
                {
                    // Skips inventories destroyed during the wait.
                    if (payingInventory)
                    {
                        give.Invoke(payingInventory, new[] { item, 1 });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Harmony skips the original when a prefix returns false, which here happens only when the
    /// reported victim (__0) is the body being sacrificed.
    /// </summary>
    private static bool KeepRitualDestination(object __0)
    {
        return !sacrificingBody ||
            !Equals(Member(__0.GetType(), __0, "victimBody"), sacrificingBody);
    }

    /// <summary>
    /// Reads a static field from the kill state type, then its gameObject; null if either is
    /// absent.
    /// </summary>
    private static GameObject StatePrefab(string field)
    {
        var state = Member(killState, null, field);
        return state == null ? null : Member(state.GetType(), state, "gameObject") as GameObject;
    }

    /// <summary>
    /// Run identity is compared so an offering started in one run cannot finish in another.
    /// </summary>
    private static bool CanContinue(Component body, Component shrine, object run) =>
        body && shrine && Equals(run, runInstance.GetValue(null)) && !ExitRunning();

    private static bool ExitRunning() => (bool)exitRunning.GetValue(null);
    private static object FindItem() => findItem.Invoke(null, new object[] { "WeightedHexDropsReincarnation" });
    /// <summary>
    /// Returns 0 without calling the inventory when the item is unregistered.
    /// </summary>
    private static int Count(Component inventory, object item) =>
        Convert.ToInt32(item) < 0 ? 0 : (int)count.Invoke(inventory, new[] { item });

    /// <summary>
    /// Fields win over properties of the same name; null target reads statics, and null is returned
    /// when neither member exists.
    /// </summary>
    private static object Member(Type type, object target, string name)
    {
        var field = AccessTools.Field(type, name);
        if (field != null)
        {
            return field.GetValue(target);
        }
        return AccessTools.Property(type, name)?.GetValue(target);
    }

    /// <summary>
    /// Writes fields only; a missing field makes the call throw, which DropReward catches and
    /// Exchange's finally cleans up after.
    /// </summary>
    private static void Set(object target, string name, object value) =>
        AccessTools.Field(target.GetType(), name).SetValue(target, value);
    /// <summary>
    /// Both helpers throw on a missing name so Install's catch reports it and ready stays false.
    /// </summary>
    private static Type TypeNamed(string name) => AccessTools.TypeByName(name) ?? throw new TypeLoadException(name);
    private static MethodInfo Method(Type type, string name, params Type[] args) =>
        AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
}
