/*
 * Replaces the shrine interaction, through Harmony and reflection, for shrines that carry the
 * split-node component: the activator pays sets of hex items from their inventory and gets a
 * reward-picker droplet for each set. Install looks up the game's types and members by name once
 * and keeps them in static fields, which every later method relies on. The eligibility and
 * context-string postfixes report whether the activator can pay, and the Exchange prefix starts
 * RunTrade on the server. RunTrade drives the ExecuteTrade iterator, turning each yielded delay
 * into a wait. When no full normal set is held, the trade is handed to ReincarnationTrade.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class HexExchange
{
    /// <summary>
    /// Hexes per set for each paid rarity (0 common, 1 uncommon, 2 rare). Prices.Length also sets
    /// how many rarities the trade loops over and the size of the rewards array.
    /// </summary>
    private static readonly int[] Prices = { 3, 3, 2 };
    /// <summary>
    /// Parsed into the item-tier enum in Install. The order matches PoolFields and the columns of
    /// RewardWeights, so index i means the same tier in all three arrays.
    /// </summary>
    private static readonly string[] TierNames = { "Tier1", "Tier2", "Tier3", "Boss", "Cursed" };
    private static readonly string[] PoolFields =
    {
        "availableTier1DropList", "availableTier2DropList", "availableTier3DropList",
        "availableBossDropList", "availableCursedTierDropList"
    };
    /// <summary>
    /// One row per paid rarity and one column per pool. Weights are relative and only count while
    /// that pool still has items. For the common row, with both pools non-empty, a pick is Tier1
    /// 80% and Tier2 20% of the time; the rare row splits evenly three ways.
    /// </summary>
    private static readonly double[][] RewardWeights =
    {
        new[] { 0.8, 0.2, 0.0, 0.0, 0.0 },
        new[] { 0.0, 0.8, 0.2, 0.0, 0.0 },
        new[] { 0.0, 0.0, 1.0, 1.0, 1.0 }
    };
    /// <summary>
    /// Wait after each drained hex except the last one of a set, and again after each finished set.
    /// </summary>
    private const float DrainInterval = 0.35f;
    /// <summary>
    /// Wait after the last hex of a set, before the droplet spawns.
    /// </summary>
    private const float OrbTravelTime = 1.5f;
    /// <summary>
    /// Shrines with a trade in progress. Exchange adds a shrine, RunTrade's finally removes it, and
    /// CheckEligibility reports a busy shrine as ConditionsNotMet.
    /// </summary>
    private static readonly HashSet<Component> Busy = new();
    /// <summary>
    /// Maps each paid rarity to the tierPickups index shown on the droplet: common to Tier1,
    /// uncommon to Tier2, rare to Cursed.
    /// </summary>
    private static readonly int[] DisplayTiers = { 0, 1, 4 };
    private static ManualLogSource log;
    private static MonoBehaviour coroutineHost;
    private static System.Reflection.MethodInfo createTakenOrb, closeNode, openNode;
    private static System.Type bodyType, runType, pickerType, optionType, infoType, pickupType, nodeType;
    private static System.Reflection.PropertyInfo serverActive;
    private static System.Reflection.MethodInfo findItem, getItem, countItem, removeItem, giveItem;
    private static System.Reflection.MethodInfo findTierPickup, spawnDroplet;
    private static System.Reflection.ConstructorInfo makePickup;
    /// <summary>
    /// Tier enum values in TierNames order.
    /// </summary>
    private static object[] tierPickups;
    /// <summary>
    /// Boxed values of GetInteractability's return enum, cast back to T in CheckEligibility.
    /// </summary>
    private static object conditionsNotMet, available;

    /// <summary>
    /// Must run before any patched method is called, because the patches read the static fields
    /// filled here. RequireType and RequireMethod throw when a name is not found.
    /// </summary>
    public static void Install(Harmony harmony, ManualLogSource logger, MonoBehaviour host)
    {
        log = logger;
        coroutineHost = host;
        var shrine = RequireType("RoR2.DrainItemsAndDropMultiChoicePotentialController");
        var inventoryType = RequireType("RoR2.Inventory");
        var itemIndexType = RequireType("RoR2.ItemIndex");
        var itemCatalogType = RequireType("RoR2.ItemCatalog");
        var pickupIndexType = RequireType("RoR2.PickupIndex");
        var itemTier = RequireType("RoR2.ItemTier");
        nodeType = RequireType("HallowingShrineSplitNode");
        closeNode = RequireMethod(nodeType, "Close");
        openNode = RequireMethod(nodeType, "Open");
        createTakenOrb = RequireMethod(RequireType("RoR2.PurchaseInteraction"), "CreateItemTakenOrb",
            typeof(Vector3), typeof(GameObject), itemIndexType);
        bodyType = RequireType("RoR2.CharacterBody");
        runType = RequireType("RoR2.Run");
        pickerType = RequireType("RoR2.PickupPickerController");
        optionType = RequireType("RoR2.PickupPickerController+Option");
        infoType = RequireType("RoR2.GenericPickupController+CreatePickupInfo");
        pickupType = RequireType("RoR2.UniquePickup");
        serverActive = AccessTools.Property(RequireType("UnityEngine.Networking.NetworkServer"), "active");
        findItem = RequireMethod(itemCatalogType, "FindItemIndex", typeof(string));
        getItem = RequireMethod(itemCatalogType, "GetItemDef", itemIndexType);
        countItem = RequireMethod(inventoryType, "GetItemCountPermanent", itemIndexType);
        removeItem = RequireMethod(inventoryType, "RemoveItemPermanent", itemIndexType, typeof(int));
        giveItem = RequireMethod(inventoryType, "GiveItemPermanent", itemIndexType, typeof(int));
        findTierPickup = RequireMethod(RequireType("RoR2.PickupCatalog"), "FindPickupIndex", itemTier);
        spawnDroplet = RequireMethod(RequireType("RoR2.PickupDropletController"), "CreatePickupDroplet",
            infoType, typeof(Vector3), typeof(Vector3));
        makePickup = pickupType.GetConstructor(new[] { pickupIndexType })
            ?? throw new System.MissingMethodException(pickupType.FullName, ".ctor(PickupIndex)");
        tierPickups = TierNames.Select(name => System.Enum.Parse(itemTier, name)).ToArray();
        var interactorType = RequireType("RoR2.Interactor");
        var eligibility = RequireMethod(shrine, "GetInteractability", interactorType);
        available = System.Enum.Parse(eligibility.ReturnType, "Available");
        conditionsNotMet = System.Enum.Parse(eligibility.ReturnType, "ConditionsNotMet");
        var begin = RequireMethod(shrine, "OnInteractionBegin", interactorType);
        // CheckEligibility is generic because the interactability enum is known only at run time.
        // Closing it over that type lets Harmony bind the ref T __result parameter.
        var filter = AccessTools.Method(typeof(HexExchange), nameof(CheckEligibility))
            .MakeGenericMethod(eligibility.ReturnType);
        // Exchange is a prefix. Returning false skips the original OnInteractionBegin.
        harmony.Patch(begin, new HarmonyMethod(AccessTools.Method(typeof(HexExchange), nameof(Exchange))));
        harmony.Patch(eligibility, postfix: new HarmonyMethod(filter));
        harmony.Patch(RequireMethod(shrine, "GetContextString", interactorType),
            postfix: new HarmonyMethod(typeof(HexExchange), nameof(DescribeTrade)));
        log.LogInfo("Hand of Life exchange installed (3 common / 3 uncommon / 2 rare).");
    }

    /// <summary>
    /// Leaves other shrines alone, and leaves a Disabled result alone (matched by enum name).
    /// Otherwise it overwrites the original result. The shrine is Available only when it is not
    /// busy, the activator has an inventory, and it holds a full set of some rarity or
    /// ReincarnationTrade.CanPay accepts it.
    /// </summary>
    private static void CheckEligibility<T>(Component __instance, Component __0, ref T __result)
    {
        if (!IsHexShrine(__instance) || __result.ToString() == "Disabled")
        {
            return;
        }

        var inventory = GetInventory(__0);
        var normal = !Busy.Contains(__instance) && inventory
            && (HasNormalPayment(ReadPayment(inventory)) || ReincarnationTrade.CanPay(inventory));
        __result = normal ? (T)available : (T)conditionsNotMet;
    }

    /// <summary>
    /// Changes the text only when the activator has no full normal set. Two or more offerings show
    /// the offer text, one shows the 1/2 progress text, and zero keeps the original string.
    /// </summary>
    private static void DescribeTrade(Component __instance, Component __0, ref string __result)
    {
        if (!IsHexShrine(__instance))
        {
            return;
        }

        var inventory = GetInventory(__0);
        if (!inventory || HasNormalPayment(ReadPayment(inventory)))
        {
            return;
        }

        var offerings = ReincarnationTrade.CountOfferings(inventory);
        if (offerings > 0)
        {
            __result = offerings >= 2
                ? "Offer 2 Hexes of Reincarnation" : "Hexes of Reincarnation (1/2)";
        }
    }

    /// <summary>
    /// True when any rarity holds at least its price. For example, 2 commons, 3 uncommons and 0
    /// rares is true because of the uncommons.
    /// </summary>
    private static bool HasNormalPayment(List<object>[] payment) => payment
        .Where((stacks, rarity) => stacks.Count >= Prices[rarity]).Any();

    /// <summary>
    /// Returns true for other shrines so their original code runs. Hex shrines always return false,
    /// so even a refused interaction does nothing. A trade starts only on the server, and only when
    /// Busy.Add shows no trade is already running there.
    /// </summary>
    private static bool Exchange(Component __instance, Component __0)
    {
        if (!IsHexShrine(__instance))
        {
            return true;
        }

        if ((bool)serverActive.GetValue(null) && Busy.Add(__instance))
        {
            coroutineHost.StartCoroutine(RunTrade(__instance, __0));
        }

        return false;
    }

    /// <summary>
    /// Yields delays in seconds for RunTrade. Ends silently unless the shrine is Available and its
    /// state machine is in the main state. Otherwise it pays rarities in order, taking as many
    /// whole sets as the payment lists hold.
    /// </summary>
    private static IEnumerator<float> ExecuteTrade(Component shrine, Component activator)
    {
        if (!(bool)Get(shrine, "Available")
            || Get(shrine, "stateMachine") is not { } state
            || !(bool)RequireMethod(state.GetType(), "IsInMainState").Invoke(state, null))
        {
            yield break;
        }

        var inventory = GetInventory(activator);
        if (!inventory)
        {
            yield break;
        }

        var payment = ReadPayment(inventory);
        if (!HasNormalPayment(payment))
        {
            // Disposing the inner iterator when this one stops or is disposed lets its own cleanup
            // run.
            using (var reincarnation = ReincarnationTrade.Exchange(activator.GetComponent(bodyType), inventory, shrine))
            {
                while (reincarnation.MoveNext())
                {
                    yield return reincarnation.Current;
                }
            }

            yield break;
        }

        var prefab = (GameObject)Get(shrine, "potentialPrefab");
        var origin = (Transform)Get(shrine, "dropOrigin");
        var run = AccessTools.Property(runType, "instance").GetValue(null);
        if (!prefab || !prefab.GetComponent(pickerType) || !origin || run == null)
        {
            // RunTrade logs this exception and still clears Busy.
            throw new System.InvalidOperationException("The shrine reward prefab, drop origin, or run is unavailable.");
        }

        var rng = Get(run, "treasureRng");
        var next = AccessTools.Property(rng.GetType(), "nextNormalizedFloat");
        double NextRoll() => (float)next.GetValue(rng);
        // Distinct keeps an item listed twice in a drop list from weighing double. The pools are
        // read once for the whole trade.
        static object[] Pool(object run, string field) => ((IEnumerable)Get(run, field))
            .Cast<object>().Distinct().ToArray();
        var pools = PoolFields.Select(field => Pool(run, field)).ToArray();
        var direction = origin.TransformDirection((Vector3)Get(shrine, "dropVelocity"));
        var activatorBody = activator.GetComponent(bodyType);
        var node = shrine.GetComponent(nodeType);
        // Counts finished sets per rarity. The sum places each droplet in the fan and decides
        // whether OnInteractServer fires.
        var rewards = new int[Prices.Length];
        // The node stays closed for the whole trade and is reopened in the outer finally if it
        // still exists.
        closeNode.Invoke(node, null);
        try
        {
            for (var rarity = 0; rarity < Prices.Length; rarity++)
            {
                var price = Prices[rarity];
                // Sets are consecutive slices of the payment list. With 7 commons at price 3, the
                // starts are 0 and 3, and the seventh hex is kept.
                for (var start = 0; start + price <= payment[rarity].Count; start += price)
                {
                    if (!CanContinue(shrine, activatorBody, inventory, run))
                    {
                        yield break;
                    }

                    var indices = payment[rarity].Skip(start).Take(price).ToArray();
                    // The inventory can change between waits. If a slice needs an item more times
                    // than it is now held, this rarity stops (the break leaves only the inner
                    // loop).
                    if (indices.GroupBy(index => index).Any(group => Count(inventory, group.Key) < group.Count()))
                    {
                        break;
                    }

                    // Null means the pools cannot give three distinct items, so this rarity stops
                    // before any hex is taken.
                    var options = RollOptions(pools, RewardWeights[rarity], NextRoll);
                    if (options == null)
                    {
                        log.LogWarning($"Hand of Life could not make three distinct choices for rarity {rarity}.");
                        break;
                    }

                    // The reward is built before draining, so a failed build never takes hexes.
                    var reward = CreateReward(prefab, origin.position, rarity, options);
                    var spent = rewards.Sum();
                    var sign = spent % 2 == 1 ? 1f : -1f;
                    // Integer division fans the droplets out by finished sets so far: 0 gives 0°,
                    // 1 gives +16°, 2 gives −16°, 3 gives +32°, 4 gives −32°.
                    var angle = sign * ((spent + 1) / 2) * 16f;
                    var velocity = Quaternion.AngleAxis(angle, origin.up) * direction;
                    var drained = new List<object>(price);
                    // Set to true only after the droplet spawns. Until then, the finally below
                    // refunds what was drained.
                    var completed = false;
                    try
                    {
                        foreach (var index in indices)
                        {
                            if (!CanContinue(shrine, activatorBody, inventory, run))
                            {
                                yield break;
                            }

                            var count = Count(inventory, index);
                            if (count == 0)
                            {
                                // A missing hex leaves drained short of price, so the check after
                                // the loop breaks and the finally refunds.
                                break;
                            }

                            removeItem.Invoke(inventory, new object[] { index, 1 });
                            // Checks that the removal took exactly one copy. Throwing also refunds
                            // the hexes drained so far.
                            if (Count(inventory, index) != count - 1)
                            {
                                throw new System.InvalidOperationException("The inventory did not pay the expected Hex.");
                            }

                            drained.Add(index);
                            createTakenOrb.Invoke(null, new[]
                            {
                                Get(activatorBody, "corePosition"), shrine.gameObject, index
                            });
                            yield return drained.Count == price ? OrbTravelTime : DrainInterval;
                        }

                        // origin is a Unity object and may be destroyed during the waits.
                        if (!CanContinue(shrine, activatorBody, inventory, run) || !origin)
                        {
                            yield break;
                        }

                        // An incomplete set ends this rarity, and the finally gives the drained
                        // hexes back.
                        if (drained.Count != price)
                        {
                            break;
                        }

                        spawnDroplet.Invoke(null, new[] { reward, (object)origin.position, velocity });
                        completed = true;
                        rewards[rarity]++;
                    }
                    finally
                    {
                        // Runs on yield break, on an exception, or when the enumerator is disposed
                        // mid-set, so every Hex already taken from an unfinished set goes back. A
                        // Hex whose removal failed the count check was never added to drained, so
                        // it is not given back.
                        if (!completed && inventory)
                        {
                            foreach (var index in drained)
                            {
                                giveItem.Invoke(inventory, new object[] { index, 1 });
                            }
                        }
                    }

                    yield return DrainInterval;
                }
            }
        }
        finally
        {
            if (node)
            {
                openNode.Invoke(node, null);
            }

            // Fires the shrine's OnInteractServer handlers once, with the activator, and only when
            // at least one set paid out.
            if (rewards.Sum() > 0)
            {
                if (shrine && activator && Get(shrine, "OnInteractServer") is { } handlers)
                {
                    RequireMethod(handlers.GetType(), "Invoke", RequireType("RoR2.Interactor"))
                        .Invoke(handlers, new object[] { activator });
                }

                log.LogInfo("Hand of Life rewards (common/uncommon/rare): " + string.Join("/", rewards));
            }
        }
    }

    /// <summary>
    /// The trade continues only while the shrine, body and inventory still exist and the same Run
    /// is current. A new run ends it.
    /// </summary>
    private static bool CanContinue(Component shrine, Component body, Component inventory, object run) =>
        shrine && body && inventory && Equals(run, AccessTools.Property(runType, "instance").GetValue(null));

    /// <summary>
    /// Picks three distinct items. For each pick, total is the sum of the weights of non-empty
    /// pools, and needle is roll times total. Walking the positively weighted pools, it subtracts
    /// each weight and stops when needle goes below 0; if rounding keeps needle at 0 or above, the
    /// last eligible pool is used. Rare row, all pools filled, roll 0.5: needle 1.5, then 0.5 after
    /// Tier3, then −0.5, so Boss is picked.
    /// </summary>
    private static object[] RollOptions(object[][] pools, double[] weights, System.Func<double> roll)
    {
        var remaining = pools.Select(pool => pool.ToList()).ToArray();
        var chosen = new object[3];
        for (var choice = 0; choice < chosen.Length; choice++)
        {
            double total = 0;
            for (var i = 0; i < weights.Length; i++)
            {
                if (remaining[i].Count > 0)
                {
                    total += weights[i];
                }
            }

            // Happens when every pool that still has items has weight 0.
            if (total <= 0)
            {
                return null;
            }

            var needle = roll() * total;
            var tier = -1;
            for (var i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0 || remaining[i].Count == 0)
                {
                    continue;
                }

                tier = i;
                needle -= weights[i];
                if (needle < 0)
                {
                    break;
                }
            }

            var pool = remaining[tier];
            // The Min clamp keeps a roll of exactly 1 inside the list.
            var draw = System.Math.Min(pool.Count - 1, (int)(roll() * pool.Count));
            var index = pool[draw];
            chosen[choice] = index;
            foreach (var other in remaining)
            {
                // Removing the chosen item from every pool keeps later picks distinct, even for an
                // item listed in several tiers.
                other.Remove(index);
            }
        }

        return chosen;
    }

    /// <summary>
    /// Builds the droplet info. Each option becomes an available picker entry, and the displayed
    /// pickup is the tier pickup for this rarity. Fields are set on boxed copies, and those same
    /// boxes are passed on.
    /// </summary>
    private static object CreateReward(GameObject prefab, Vector3 position, int rarity, object[] options)
    {
        var serialized = System.Array.CreateInstance(optionType, options.Length);
        for (var i = 0; i < options.Length; i++)
        {
            var value = System.Activator.CreateInstance(optionType);
            SetField(value, "pickup", makePickup.Invoke(new[] { options[i] }));
            SetField(value, "available", true);
            serialized.SetValue(value, i);
        }

        var info = System.Activator.CreateInstance(infoType);
        var displayed = makePickup.Invoke(new[] { findTierPickup.Invoke(null, new[] { tierPickups[DisplayTiers[rarity]] }) });
        SetField(displayed, "ignoreArtifactBasedPickupReplacements", true);
        AccessTools.Property(infoType, "pickup").SetValue(info, displayed);
        SetField(info, "position", position);
        SetField(info, "rotation", Quaternion.identity);
        SetField(info, "prefabOverride", prefab);
        SetField(info, "pickerOptions", serialized);
        SetField(info, "maxOptionCount", 1);
        return info;
    }

    /// <summary>
    /// Groups removable held items by rarity using HallowedConceptsRework.Rarity entries, read in
    /// ordinal key order so slices are the same every time. Each held copy is added once, so an
    /// item held 4 times appears 4 times. Items with no definition, or that cannot be removed, are
    /// skipped.
    /// </summary>
    private static List<object>[] ReadPayment(Component inventory)
    {
        var payment = new[] { new List<object>(), new List<object>(), new List<object>() };
        foreach (var pair in HallowedConceptsRework.Rarity.OrderBy(entry => entry.Key, System.StringComparer.Ordinal))
        {
            var index = findItem.Invoke(null, new object[] { pair.Key });
            if (getItem.Invoke(null, new[] { index }) is Object definition && definition && (bool)Get(definition, "canRemove"))
            {
                var count = Count(inventory, index);
                for (var copy = 0; copy < count; copy++)
                {
                    payment[pair.Value].Add(index);
                }
            }
        }

        return payment;
    }

    private static int Count(Component inventory, object index) =>
        (int)countItem.Invoke(inventory, new[] { index });

    private static Component GetInventory(Component activator)
    {
        var body = activator ? activator.GetComponent(bodyType) : null;
        return body ? Get(body, "inventory") as Component : null;
    }

    /// <summary>
    /// Unity's Component-to-bool conversion turns a missing node into false.
    /// </summary>
    private static bool IsHexShrine(Component shrine) => shrine.GetComponent(nodeType);

    private static System.Type RequireType(string name) =>
        AccessTools.TypeByName(name) ?? throw new System.TypeLoadException(name);

    private static System.Reflection.MethodInfo RequireMethod(System.Type type, string name, params System.Type[] parameters) =>
        AccessTools.Method(type, name, parameters)
        ?? throw new System.MissingMethodException(type.FullName, name);

    /// <summary>
    /// Reads a field first and falls back to a property of that name.
    /// </summary>
    private static object Get(object target, string name)
    {
        var type = target.GetType();
        var field = AccessTools.Field(type, name);
        return field != null ? field.GetValue(target) : AccessTools.Property(type, name).GetValue(target);
    }

    private static void SetField(object target, string name, object value) =>
        AccessTools.Field(target.GetType(), name).SetValue(target, value);

    /// <summary>
    /// Turns each delay from ExecuteTrade into a WaitForSeconds. C# forbids yield inside a try that
    /// has a catch, so MoveNext is caught on its own and the yield sits outside that block. Any
    /// exception is logged and ends the loop.
    /// </summary>
    private static IEnumerator RunTrade(Component shrine, Component activator)
    {
        var execution = ExecuteTrade(shrine, activator);
        try
        {
            while (true)
            {
                float delay;
                try
                {
                    if (!execution.MoveNext())
                    {
                        break;
                    }

                    delay = execution.Current;
                }
                catch (System.Exception exception)
                {
                    log.LogError("Hand of Life exchange failed: " + exception.GetBaseException());
                    break;
                }

                yield return new WaitForSeconds(delay);
            }
        }
        finally
        {
            Busy.Remove(shrine);
            // Disposing runs ExecuteTrade's finally blocks, which refund an unfinished set and
            // reopen the node.
            execution.Dispose();
        }
    }
}
