/*
 * Keeps cursed-book key items and Page-tier items out of play by patching game methods with
 * Harmony through reflection. Install resolves the types and members it needs by name and then
 * attaches prefixes and postfixes; if anything throws, it unpatches its own Harmony id so no
 * partial set of patches stays. Drop, world-grant, direct-grant and picker-option hooks all pass
 * through AllowPickupIndex, which tests a pickup index against the cursed book and the Page tier.
 * Placed pickups and page-potential objects are removed at Start, book and page reward spawns are
 * skipped, and the book's HUD slot is hidden. Every hook reads the static reflection fields that
 * Install fills.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

internal static class RemovedBookRewards
{
    static ManualLogSource log;
    /// <summary>
    /// NetworkServer.Destroy(GameObject), invoked only while the server is active.
    /// </summary>
    static MethodInfo destroyNetworkObject;
    static PropertyInfo serverActive;
    /// <summary>
    /// Position field of the pickup creation info, read only for the log line when a drop is
    /// blocked.
    /// </summary>
    static FieldInfo pickupPosition;
    static FieldInfo displayKeyItem;
    static FieldInfo displayHideIcon;
    static PropertyInfo pickupIndex;
    static FieldInfo uniquePickupIndex;
    static PropertyInfo worldPickup;
    static PropertyInfo optionIndex;
    static FieldInfo pickupItemIndex;
    static FieldInfo pickupKeyItemIndex;
    static FieldInfo cursedBook;
    static PropertyInfo bookIndex;
    static PropertyInfo itemTier;
    static MethodInfo getPickupDef;
    static MethodInfo getItemDef;
    /// <summary>
    /// Boxed enum value named Page of the item-tier type, compared with Equals against each item's
    /// boxed tier.
    /// </summary>
    static object pageTier;

    /// <summary>
    /// A lookup that fails either trips the explicit null checks below or throws on a later
    /// dereference; the catch handles both by calling UnpatchSelf.
    /// </summary>
    public static void Install(ManualLogSource logger)
    {
        log = logger;
        var harmony = new Harmony("obnozo.weightedhexdrops.removedbookrewards");
        try
        {
            Type pickupInfo = AccessTools.TypeByName("RoR2.GenericPickupController+CreatePickupInfo");
            Type pickupDef = AccessTools.TypeByName("RoR2.PickupDef");
            pickupIndex = AccessTools.Property(pickupInfo, "pickupIndex");
            pickupItemIndex = AccessTools.Field(pickupDef, "itemIndex");
            pickupKeyItemIndex = AccessTools.Field(pickupDef, "keyItemIndex");
            cursedBook = AccessTools.Field(AccessTools.TypeByName("RoR2.DLC4Content+KeyItems"), "CursedBook");
            bookIndex = AccessTools.Property(cursedBook.FieldType, "keyItemIndex");
            Type itemDef = AccessTools.TypeByName("RoR2.ItemDef");
            itemTier = AccessTools.Property(itemDef, "tier");
            // Enum.Parse throws when the tier enum has no Page member, which also lands in the
            // catch and uninstalls.
            pageTier = Enum.Parse(itemTier.PropertyType, "Page");
            getPickupDef = AccessTools.Method(AccessTools.TypeByName("RoR2.PickupCatalog"), "GetPickupDef", new Type[] { pickupIndex.PropertyType });
            getItemDef = AccessTools.Method(AccessTools.TypeByName("RoR2.ItemCatalog"), "GetItemDef", new Type[] { pickupItemIndex.FieldType });
            // Only these four are checked here; a null from an earlier lookup such as cursedBook
            // surfaces as an exception on a later line instead.
            if (pickupKeyItemIndex == null || bookIndex == null || getPickupDef == null || getItemDef == null) throw new MissingMemberException("Could not resolve cursed book and page pickup data.");

            Type dropletController = AccessTools.TypeByName("RoR2.PickupDropletController");
            // The droplet's creation info is its first argument, which AllowDrop reads as __0.
            harmony.Patch(AccessTools.Method(dropletController, "CreatePickupDroplet", new Type[] { pickupInfo, typeof(Vector3), typeof(Vector3) }), prefix: new HarmonyMethod(typeof(RemovedBookRewards), "AllowDrop"));

            // CreatePickupInfo is nested in GenericPickupController, so its declaring type is that
            // controller.
            Type generic = pickupInfo.DeclaringType;
            worldPickup = AccessTools.Property(generic, "pickup");
            uniquePickupIndex = AccessTools.Field(worldPickup.PropertyType, "pickupIndex");
            Type picker = AccessTools.TypeByName("RoR2.PickupPickerController");
            Type pickerOption = AccessTools.TypeByName("RoR2.PickupPickerController+Option");
            optionIndex = AccessTools.Property(pickerOption, "pickupIndex");
            // CreatePickup takes the info by reference, so MakeByRefType selects that overload.
            harmony.Patch(AccessTools.DeclaredMethod(generic, "CreatePickup", new Type[] { pickupInfo.MakeByRefType() }), prefix: Patch("AllowDrop"));
            // Runs before the grant and picker patches; if it throws, those later patches are
            // never applied.
            InstallSceneAndHudHooks(harmony, generic, pickupInfo);
            harmony.Patch(AccessTools.DeclaredMethod(generic, "AttemptGrant"), prefix: Patch("AllowWorldGrant"));
            harmony.Patch(AccessTools.DeclaredMethod(picker, "AttemptGrantPickupDirectly"), prefix: Patch("AllowDirectGrant"));
            harmony.Patch(AccessTools.DeclaredMethod(picker, "SetOptionsInternal"), prefix: Patch("FilterOptions"));

            Type progression = AccessTools.TypeByName("RoR2.DLC4ProgressionController");
            // SkipBookSpawn returns false, so the page reward methods and InternalSpawnBook never
            // run.
            harmony.Patch(AccessTools.DeclaredMethod(progression, "RewardAllPlayersPages"), prefix: Patch("SkipBookSpawn"));
            harmony.Patch(AccessTools.DeclaredMethod(progression, "SpawnPageReward", new Type[] { typeof(Vector3), typeof(Quaternion?), typeof(Vector3?) }), prefix: Patch("SkipBookSpawn"));
            Type manager = AccessTools.TypeByName("RoR2.DLC4BookManagerServer");
            harmony.Patch(
                AccessTools.DeclaredMethod(manager, "InternalSpawnBook"),
                prefix: new HarmonyMethod(typeof(RemovedBookRewards), "SkipBookSpawn"));
            log.LogInfo("Disabled cursed book and page drops.");
        }
        catch (Exception error)
        {
            harmony.UnpatchSelf();
            log.LogError("Could not disable cursed book and page drops: " + error);
        }
    }

    static HarmonyMethod Patch(string name)
    {
        return new HarmonyMethod(typeof(RemovedBookRewards), name);
    }

    /// <summary>
    /// Resolves and null-checks the position, server and HUD members together before patching the
    /// Start methods and the key-item icon hook.
    /// </summary>
    static void InstallSceneAndHudHooks(Harmony harmony, Type generic, Type pickupInfo)
    {
        pickupPosition = AccessTools.Field(pickupInfo, "position");
        Type server = AccessTools.TypeByName("UnityEngine.Networking.NetworkServer");
        serverActive = AccessTools.Property(server, "active");
        destroyNetworkObject = AccessTools.Method(server, "Destroy", new Type[] { typeof(GameObject) });

        Type icon = AccessTools.TypeByName("RoR2.UI.KeyItemIcon");
        Type display = AccessTools.TypeByName("RoR2.UI.KeyItemIcon+DisplayData");
        displayKeyItem = AccessTools.Field(display, "keyItemDef");
        displayHideIcon = AccessTools.Field(display, "hideIcon");
        if (pickupPosition == null || serverActive == null || destroyNetworkObject == null || displayKeyItem == null || displayHideIcon == null) throw new MissingMemberException("Could not resolve scene pickup or key-item HUD data.");

        Type potentialPicker = AccessTools.TypeByName("RoR2.PagePotentialPicker");
        harmony.Patch(AccessTools.DeclaredMethod(potentialPicker, "Start"), prefix: Patch("RemovePagePotential"));
        harmony.Patch(AccessTools.DeclaredMethod(generic, "Start"), prefix: Patch("RemovePlacedPickup"));
        // A postfix, so the icon's display data is built by the game first and hideIcon is then
        // overridden.
        harmony.Patch(AccessTools.DeclaredMethod(icon, "ModifyDisplayData", new Type[] { display.MakeByRefType() }), postfix: Patch("HideBookSlot"));
    }

    /// <summary>
    /// Returning false cancels creation; only blocked pickups reach the log of the active scene and
    /// spawn position.
    /// </summary>
    static bool AllowDrop(object __0)
    {
        if (AllowPickupIndex(pickupIndex.GetValue(__0))) return true;

        Scene scene = SceneManager.GetActiveScene();
        Vector3 position = (Vector3)pickupPosition.GetValue(__0);
        log.LogInfo("Blocked book or page pickup in " + scene.name + " at " + position + ".");
        return false;
    }

    /// <summary>
    /// Start prefix for every world pickup: allowed ones start normally, blocked ones are removed
    /// before Start runs.
    /// </summary>
    static bool RemovePlacedPickup(Component __instance)
    {
        if (AllowWorldGrant(__instance)) return true;
        return RemovePlacedObject(__instance.gameObject, "book or page");
    }

    static bool RemovePagePotential(Component __instance)
    {
        return RemovePlacedObject(__instance.gameObject, "Page Potential");
    }

    /// <summary>
    /// Every path returns false, so the original Start never runs for these objects. An object that
    /// is already inactive is left alone. Clients only deactivate it; only an active server logs
    /// and calls NetworkServer.Destroy.
    /// </summary>
    static bool RemovePlacedObject(GameObject placedObject, string description)
    {
        if (!placedObject.activeSelf) return false;

        placedObject.SetActive(false);
        if ((bool)serverActive.GetValue(null))
        {
            log.LogInfo("Removed placed " + description + " in " + placedObject.scene.name + " at " + placedObject.transform.position + ".");
            destroyNetworkObject.Invoke(null, new object[] { placedObject });
        }
        return false;
    }

    /// <summary>
    /// Hides the slot when no key item is set or when it holds the cursed book; the changed boxed
    /// argument is written back to __args[0] so it reaches the by-reference parameter.
    /// </summary>
    static void HideBookSlot(object[] __args)
    {
        object args = __args[0];
        ScriptableObject item = displayKeyItem.GetValue(args) as ScriptableObject;
        if (!item || item == cursedBook.GetValue(null) as ScriptableObject)
        {
            displayHideIcon.SetValue(args, true);
            __args[0] = args;
        }
    }

    /// <summary>
    /// Applies the same index test as direct grants to the controller's pickup value; false skips
    /// the grant.
    /// </summary>
    static bool AllowWorldGrant(Component __instance)
    {
        return AllowDirectGrant(worldPickup.GetValue(__instance));
    }

    static bool AllowDirectGrant(object __0)
    {
        return AllowPickupIndex(uniquePickupIndex.GetValue(__0));
    }

    /// <summary>
    /// Rebuilds the options without blocked entries and keeps the original array when nothing is
    /// removed. Array.CreateInstance keeps the original element type, so the new array still fits
    /// the parameter. Example: 5 options with 2 blocked give a 3-element array in the original
    /// order.
    /// </summary>
    static void FilterOptions(object[] __args)
    {
        Array options = (Array)__args[0];
        var kept = new List<object>(options.Length);
        foreach (object option in options)
        {
            if (AllowPickupIndex(optionIndex.GetValue(option))) kept.Add(option);
        }

        if (kept.Count == options.Length) return;
        Array filtered = Array.CreateInstance(options.GetType().GetElementType(), kept.Count);
        for (int i = 0; i < kept.Count; i++) filtered.SetValue(kept[i], i);
        __args[0] = filtered;
    }

    /// <summary>
    /// Allows an index that has no pickup definition. Blocks when the pickup's key-item index
    /// equals the cursed book's, checked only if the book asset exists. Otherwise looks up the item
    /// definition and blocks only Page-tier items; a missing item definition is allowed.
    /// </summary>
    static bool AllowPickupIndex(object index)
    {
        object pickup = getPickupDef.Invoke(null, new object[] { index });
        if (pickup == null) return true;

        if (cursedBook.GetValue(null) is ScriptableObject reward && reward && Equals(pickupKeyItemIndex.GetValue(pickup), bookIndex.GetValue(reward))) return false;

        ScriptableObject item = getItemDef.Invoke(null, new object[] { pickupItemIndex.GetValue(pickup) }) as ScriptableObject;
        return !item || !Equals(itemTier.GetValue(item), pageTier);
    }

    /// <summary>
    /// Prefix that returns false, skipping whichever original it is attached to.
    /// </summary>
    static bool SkipBookSpawn()
    {
        return false;
    }
}
