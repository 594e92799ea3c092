/*
 * Applies the effects of held hex items by patching game methods through Harmony, with the game's
 * types and members located by name through reflection. Permanent stacks grant random lunar items,
 * raise interactable prices, slow teleporter charging, lower luck, and add Tonic Affliction stacks
 * to both item counts and the inventory display. Install must run before any patch or helper that
 * reads the static reflection handles, since Install is what fills them. Item lookups go through
 * Count, which caches resolved item indices by name. TeamStacks sums stacks over connected players
 * for the team-wide effects.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class AdditionalHexEffects
{
    internal static void Install()
    {
        Type inventory = AccessTools.TypeByName("RoR2.Inventory");
        Type idx = AccessTools.TypeByName("RoR2.ItemIndex");
        Type master = AccessTools.TypeByName("RoR2.CharacterMaster");
        Type runType = AccessTools.TypeByName("RoR2.Run");
        Type catalog = AccessTools.TypeByName("RoR2.ItemCatalog");
        playerController = AccessTools.TypeByName("RoR2.PlayerCharacterMasterController");
        Type teleporter = AccessTools.TypeByName("RoR2.TeleporterInteraction");
        // Boxed None value of the item index enum; lookups compare against it with Equals to
        // detect names the catalog cannot resolve.
        none = Enum.Parse(idx, "None");
        findItem = AccessTools.Method(catalog, "FindItemIndex", new[] { typeof(string) });
        MethodInfo count = AccessTools.Method(inventory, "GetItemCountEffective", new[] { idx });
        countPermanent = AccessTools.Method(inventory, "GetItemCountPermanent", new[] { idx });
        give = AccessTools.Method(inventory, "GiveItemPermanent", new[] { idx, typeof(int) });
        players = AccessTools.Property(playerController, "instances");
        connected = AccessTools.Property(playerController, "isConnected");
        playerMaster = AccessTools.Property(playerController, "master");
        masterInventory = AccessTools.Property(master, "inventory");
        runInstance = AccessTools.Property(runType, "instance");
        lunarItems = AccessTools.Field(runType, "availableLunarItemDropList");
        treasureRng = AccessTools.Field(runType, "treasureRng");
        // Must follow the treasureRng lookup, because the RangeInt method is found on that field's
        // declared type.
        roll = AccessTools.Method(treasureRng.FieldType, "RangeInt", new[] { typeof(int), typeof(int) });
        pickupItem = AccessTools.Property(AccessTools.TypeByName("RoR2.PickupIndex"), "itemIndex");
        itemIndex = AccessTools.Property(AccessTools.TypeByName("RoR2.ItemDef"), "itemIndex");
        tonicAffliction = AccessTools.Field(AccessTools.TypeByName("RoR2.RoR2Content+Items"), "TonicAffliction");
        serverActive = AccessTools.Property(AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"), "active");
        holdoutZone = AccessTools.Property(teleporter, "holdoutZoneController");
        // The SlowCharge delegate is built once here with the event's handler type, so
        // SlowCharge's signature has to match that handler type for CreateDelegate to succeed.
        chargeRate = holdoutZone.PropertyType.GetEvent("calcChargeRate");
        chargeHandler = Delegate.CreateDelegate(chargeRate.EventHandlerType,
            AccessTools.DeclaredMethod(typeof(AdditionalHexEffects), "SlowCharge"));
        Harmony harmony = new Harmony("modder.weightedhexdrops.additionalhexes");
        harmony.Patch(AccessTools.DeclaredMethod(inventory, "HandleInventoryChanged"),
            postfix: Patch("GrantLunars"));
        harmony.Patch(AccessTools.DeclaredMethod(AccessTools.TypeByName("RoR2.TeamManager"),
            "AdjustCostForLongstandingSolitude"), postfix: Patch("InflatePrice"));
        harmony.Patch(AccessTools.DeclaredMethod(teleporter, "Awake"),
            postfix: Patch("AttachChargeModifier"));
        harmony.Patch(AccessTools.PropertySetter(master, "luck"),
            prefix: Patch("ReduceLuck"));
        // The effective-count method is patched, while AddAfflictions reads the hex through the
        // permanent-count method rather than this patched one.
        harmony.Patch(count, postfix: Patch("AddAfflictions"));
        Type display = AccessTools.TypeByName("RoR2.UI.ItemInventoryDisplay");
        displayInventory = AccessTools.Field(display, "inventory");
        displayStacks = AccessTools.Field(display, "itemStacks");
        displayOrder = AccessTools.Field(display, "itemOrder");
        displayCount = AccessTools.Field(display, "itemOrderCount");
        harmony.Patch(AccessTools.DeclaredMethod(display, "OnInventoryChanged"),
            postfix: Patch("DisplayAfflictions"));
    }

    private static HarmonyMethod Patch(string name) =>
        new HarmonyMethod(typeof(AdditionalHexEffects), name);

    /// <summary>
    /// Last permanent Eclipse stack count seen for one inventory, so GrantLunars grants only newly
    /// added stacks.
    /// </summary>
    private sealed class EclipseState
    {
        internal int Count;
    }
    /// <summary>
    /// Keyed weakly by inventory object, so an entry lasts only as long as its inventory.
    /// </summary>
    private static readonly ConditionalWeakTable<object, EclipseState> EclipseCounts =
        new ConditionalWeakTable<object, EclipseState>();
    /// <summary>
    /// Only resolved indices are stored; a name the catalog reports as None is looked up again on
    /// every call.
    /// </summary>
    private static readonly Dictionary<string, object> Indices =
        new Dictionary<string, object>();
    private static MethodInfo findItem, countPermanent, give, roll;
    private static PropertyInfo players, connected, playerMaster, masterInventory,
        runInstance, pickupItem, serverActive, itemIndex, holdoutZone;
    private static FieldInfo lunarItems, treasureRng, tonicAffliction, displayInventory,
        displayStacks, displayOrder, displayCount;
    private static EventInfo chargeRate;
    private static Delegate chargeHandler;
    private static Type playerController;
    private static object none;

    internal static int HeldStacks(object inventory, string name)
    {
        return Count(inventory, name, countPermanent);
    }

    /// <summary>
    /// Returns 0 for anything that is not a live Component; the second test uses Unity's overloaded
    /// bool check, which also rejects destroyed objects.
    /// </summary>
    private static int Count(object inventory, string name, MethodInfo count)
    {
        Component component = inventory as Component;
        if (component == null || !component)
            return 0;
        object item;
        if (!Indices.TryGetValue(name, out item))
        {
            item = findItem.Invoke(null, new object[] { name });
            if (Equals(item, none))
                return 0;
            Indices.Add(name, item);
        }
        return (int)count.Invoke(inventory, new[] { item });
    }

    /// <summary>
    /// Summed as long so large stack counts across players cannot overflow the total.
    /// </summary>
    internal static long TeamStacks(string name)
    {
        long total = 0;
        foreach (object player in (IEnumerable)players.GetValue(null))
        {
            Component instance = player as Component;
            if (instance == null || !instance || !(bool)connected.GetValue(instance))
                continue;
            Component master = playerMaster.GetValue(instance) as Component;
            if (master != null && master)
                total += Count(masterInventory.GetValue(master), name, countPermanent);
        }
        return total;
    }

    /// <summary>
    /// Postfix on inventory changes; it runs only on an active server and only for inventories
    /// whose object also carries a player controller.
    /// </summary>
    private static void GrantLunars(Component __instance)
    {
        if (!(bool)serverActive.GetValue(null) ||
            !(bool)__instance.GetComponent(playerController))
            return;
        int amount = Count(__instance, "WeightedHexEclipse", countPermanent);
        // Skips inventories that have neither stacks nor earlier state, so no state is created for
        // every inventory.
        if (amount == 0 && !EclipseCounts.TryGetValue(__instance, out _))
            return;
        EclipseState state = EclipseCounts.GetOrCreateValue(__instance);
        // Example: going from 0 to 2 stacks grants 2; dropping to 1 stores 1 and grants nothing,
        // and returning to 2 grants 1 again.
        int grant = amount - state.Count;
        state.Count = amount;
        if (grant <= 0)
            return;
        object run = runInstance.GetValue(null);
        IList lunars = run == null ? null : lunarItems.GetValue(run) as IList;
        if (lunars == null || lunars.Count == 0)
            return;
        object rng = treasureRng.GetValue(run);
        for (int i = 0; i < grant; i++)
        {
            // Draws from the run's treasure RNG with bounds 0 and the list size.
            int index = (int)roll.Invoke(rng, new object[] { 0, lunars.Count });
            object item = pickupItem.GetValue(lunars[index]);
            // Pickups that have no item index are skipped, so a grant can yield fewer items than
            // stacks.
            if (!Equals(item, none))
                give.Invoke(__instance, new object[] { item, 1 });
        }
    }

    private static void InflatePrice(ref int __result)
    {
        // Zero and negative prices pass through unchanged.
        if (__result <= 0) return;
        long stacks = TeamStacks("WeightedHexInflation");
        if (stacks > 0)
            __result = (int)Math.Min(int.MaxValue,
                __result + (__result * stacks + 3) / 4);
    }

    /// <summary>
    /// Postfix on teleporter Awake that subscribes SlowCharge to the holdout zone's charge-rate
    /// event.
    /// </summary>
    private static void AttachChargeModifier(object __instance)
    {
        Component holdout = holdoutZone.GetValue(__instance) as Component;
        if (holdout != null && holdout)
            chargeRate.AddEventHandler(holdout, chargeHandler);
    }

    private static void SlowCharge(ref float rate)
    {
        // Only positive rates are scaled: 1 team stack gives 0.75 times the rate, and 4 or more
        // stacks hit the 0.01 floor.
        if (rate > 0f)
            rate *= Math.Max(0.01f, 1f - 0.25f * TeamStacks("WeightedHexImpatience"));
    }

    /// <summary>
    /// Prefix on the luck setter, where __0 is the value being assigned; for example, luck 1.5 with
    /// 2 Misfire stacks is stored as -0.5.
    /// </summary>
    private static void ReduceLuck(object __instance, ref float __0)
    {
        __0 -= Count(masterInventory.GetValue(__instance),
            "WeightedHexMisfire", countPermanent);
    }

    /// <summary>
    /// Postfix on display refresh that makes the Tonic Affliction slot visible and shows 3 extra
    /// stacks per Withdrawal stack.
    /// </summary>
    private static void DisplayAfflictions(Behaviour __instance)
    {
        if (!__instance.isActiveAndEnabled)
            return;
        int afflictions = HeldStacks(displayInventory.GetValue(__instance),
            "WeightedHexWithdrawal");
        object tonic = tonicAffliction.GetValue(null);
        if (afflictions == 0 || tonic == null)
            return;
        object tonicIndex = itemIndex.GetValue(tonic);
        int[] stacks = (int[])displayStacks.GetValue(__instance);
        // The item index doubles as the position in the display's stack array.
        int slot = Convert.ToInt32(tonicIndex);
        Array order = (Array)displayOrder.GetValue(__instance);
        int count = (int)displayCount.GetValue(__instance);
        // Searches only the first count entries of the order array, and appends the slot only if
        // there is room left in that array.
        if (Array.IndexOf(order, tonicIndex, 0, count) < 0 && count < order.Length)
        {
            order.SetValue(tonicIndex, count);
            displayCount.SetValue(__instance, count + 1);
        }
        stacks[slot] = (int)Math.Min(int.MaxValue, (long)stacks[slot] + 3L * afflictions);
    }

    /// <summary>
    /// Postfix on the effective item count; __0 is the queried item index, and only queries for
    /// Tonic Affliction are changed.
    /// </summary>
    private static void AddAfflictions(Component __instance, object __0, ref int __result)
    {
        object tonic = tonicAffliction.GetValue(null);
        if (tonic == null || !Equals(__0, itemIndex.GetValue(tonic)))
            return;
        int extra = Count(__instance, "WeightedHexWithdrawal", countPermanent);
        // Adds 3 per Withdrawal stack, summed in long and clamped to int.MaxValue.
        __result = (int)Math.Min(int.MaxValue, (long)__result + 3L * extra);
    }

}
