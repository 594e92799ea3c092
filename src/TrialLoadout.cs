/*
 * Patches the inventory safekeeper, its per-item check and the inventory-based option generator.
 * While SafekeepInventory or RestoreInventory runs on an object that also carries a trial
 * controller, a thread-static flag is raised. While that flag is up, CanSafekeepItem refuses Hex
 * items and the generator's options are stripped of Hex entries. The generator is also filtered
 * whenever its component sits in the active scene beside a trial controller. Each enter and leave
 * pair saves and restores the previous flag value, so nested calls unwind correctly.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

// While a Winnowing trial controller owns the character's safekeeper, Hexes are
// not safekept. Hex choices are also removed from inventory-based selectors
// during safekeeping or inside the active trial scene.
internal static class TrialLoadout
{
    /// <summary>
    /// Thread-static so safekeeping on one thread does not affect checks on another; only
    /// EnterSafekeep can set it to true.
    /// </summary>
    [ThreadStatic]
    private static bool preserveHexes;

    private static Type trialType;
    private static PropertyInfo optionPickupIndex, pickupItemIndex;
    private static ManualLogSource log;
    private static MethodInfo getItem;
    private static PropertyInfo itemTier;
    private static object hexTier;

    public static void Install(ManualLogSource logger)
    {
        log = logger;
        var harmony = new Harmony("obnozo.weightedhexdrops.trialloadout");
        try
        {
            trialType = AccessTools.TypeByName("RoR2.TrialController");
            Type safekeeper = AccessTools.TypeByName("RoR2.InventorySafekeepController");
            Type option = AccessTools.TypeByName("RoR2.PickupPickerController+Option");
            Type snapshot = AccessTools.TypeByName(
                "RoR2.InventorySafekeepController+SafekeptInventory");
            Type potential = AccessTools.TypeByName("RoR2.CreateItemPotentialFromInventory");
            Type itemIndex = AccessTools.TypeByName("RoR2.ItemIndex");
            Type catalog = AccessTools.TypeByName("RoR2.ItemCatalog"),
                 definition = AccessTools.TypeByName("RoR2.ItemDef");
            getItem = AccessTools.Method(catalog, "GetItemDef", new[] { itemIndex });
            itemTier = AccessTools.Property(definition, "tier");
            hexTier = Enum.Parse(itemTier.PropertyType, "Hex");
            optionPickupIndex = AccessTools.Property(option, "pickupIndex");
            pickupItemIndex = AccessTools.Property(optionPickupIndex.PropertyType, "itemIndex");
            // These two are checked explicitly; earlier broken lookups already throw through
            // Enum.Parse or a null dereference, and every failure ends in the catch below.
            if (getItem == null || pickupItemIndex == null)
                throw new MissingMemberException("Could not resolve Winnowing inventory or trial state.");

            // A finalizer, unlike a postfix, also runs when the original throws, so the flag is
            // always put back.
            harmony.Patch(AccessTools.DeclaredMethod(safekeeper, "SafekeepInventory"),
                prefix: Patch(nameof(EnterSafekeep)), finalizer: Patch(nameof(LeaveSafekeep)));
            harmony.Patch(AccessTools.DeclaredMethod(safekeeper, "RestoreInventory",
                new[] { snapshot.MakeByRefType() }),
                prefix: Patch(nameof(EnterSafekeep)), finalizer: Patch(nameof(LeaveSafekeep)));
            harmony.Patch(AccessTools.DeclaredMethod(safekeeper, "CanSafekeepItem"),
                prefix: Patch(nameof(KeepHex)));

            MethodInfo generator = AccessTools.DeclaredMethod(potential,
                "GenerateOptionsFromInventory");
            MethodInfo filter = AccessTools.DeclaredMethod(typeof(TrialLoadout),
                nameof(FilterEntryOptions)).MakeGenericMethod(option);
            harmony.Patch(generator, postfix: new HarmonyMethod(filter));
            log.LogInfo("Winnowing keeps held Hexes and filters them from the vanilla loadout selector.");
        }
        catch (Exception exception)
        {
            // UnpatchSelf removes every patch made under this Harmony id, so a failure part-way
            // leaves none of this class's patches active.
            harmony.UnpatchSelf();
            log.LogError("Could not install Winnowing Hex carryover: " + exception);
        }
    }

    // Typed postfix, instantiated for PickupPickerController.Option so that
    // __result binds to the selector array.
    private static void FilterEntryOptions<T>(Component __instance, ref T[] __result)
    {
        // Filtering applies only during trial safekeeping or inside a trial scene; elsewhere the
        // generated options are returned unchanged.
        if (!preserveHexes && !IsTrialScene(__instance)) return;
        // Each option's pickup index is mapped to its item index before the tier check.
        T[] filtered = __result.Where(option =>
                !IsHex(pickupItemIndex.GetValue(optionPickupIndex.GetValue(option))))
            .ToArray();
        if (filtered.Length != __result.Length)
            log.LogInfo($"Removed {__result.Length - filtered.Length} Hex choices from " +
                "Winnowing inventory potential.");
        __result = filtered;
    }

    // True when the potential lives in the active scene and a trial controller
    // is present in that scene.
    private static bool IsTrialScene(Component potential)
    {
        Scene scene = SceneManager.GetActiveScene();
        // A potential outside the active scene returns false before FindObjectsOfType, which scans
        // every loaded object of the trial type on each call.
        return potential.gameObject.scene == scene &&
            UnityEngine.Object.FindObjectsOfType(trialType).OfType<Component>()
                .Any(trial => trial.gameObject.scene == scene);
    }

    private static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(TrialLoadout), name);

    private static void EnterSafekeep(Component __instance, out bool __state)
    {
        // Saves the outer value for LeaveSafekeep, then raises the flag only when this
        // safekeeper's object also has a trial controller; a missing component converts to false.
        __state = preserveHexes;
        preserveHexes = __instance.GetComponent(trialType);
    }

    private static void LeaveSafekeep(bool __state) => preserveHexes = __state;

    private static bool KeepHex(object __0, ref bool __result)
    {
        // Returning true lets the game's own check run unchanged; only a Hex during trial
        // safekeeping is forced to false with the original skipped.
        if (!preserveHexes) return true;
        if (!IsHex(__0)) return true;
        __result = false;
        return false;
    }

    private static bool IsHex(object index)
    {
        // A null result, a value that is not a ScriptableObject, or a destroyed definition all
        // count as not a Hex.
        return getItem.Invoke(null, new[] { index }) is ScriptableObject definition &&
            definition &&
            Equals(itemTier.GetValue(definition), hexTier);
    }
}
