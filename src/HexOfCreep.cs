/*
 * Multiplies each inventory's equipment cooldown scale by one plus its effective count of this
 * item, through a Harmony postfix on the scale calculation.
 */
using System;
using System.Reflection;
using HarmonyLib;

internal static class HexOfCreep
{
    internal const string InternalName = "WeightedHexCreep";

    private static MethodInfo findItem, countItem;
    private static object creepIndex, invalidIndex;

    internal static void Install()
    {
        Type inventory = AccessTools.TypeByName("RoR2.Inventory");
        Type catalog = AccessTools.TypeByName("RoR2.ItemCatalog");
        Type index = AccessTools.TypeByName("RoR2.ItemIndex");
        findItem = AccessTools.Method(catalog, "FindItemIndex", [typeof(string)]) ??
            throw new MissingMethodException("ItemCatalog.FindItemIndex");
        countItem = AccessTools.Method(inventory, "GetItemCountEffective", [index]) ??
            throw new MissingMethodException("Inventory.GetItemCountEffective");
        invalidIndex = Enum.Parse(index, "None");

        MethodInfo target = AccessTools.DeclaredMethod(inventory, "CalculateEquipmentCooldownScale") ??
            throw new MissingMethodException("Inventory.CalculateEquipmentCooldownScale");
        new Harmony("obnozo.weightedhexdrops.creep").Patch(target,
            postfix: new(typeof(HexOfCreep), nameof(ScaleCooldown)));
    }

    private static void ScaleCooldown(object __instance, ref float __result)
    {
        // The item index is looked up on the first call and cached; a None result caches nothing,
        // so later calls try the lookup again.
        if (creepIndex is null)
        {
            object value = findItem.Invoke(null, [InternalName]);
            if (Equals(value, invalidIndex))
                return;
            creepIndex = value;
        }
        int stacks = (int)countItem.Invoke(__instance, [creepIndex]);
        // For example, 2 stacks multiply the scale by 3, and 0 stacks leave it unchanged.
        __result *= 1f + stacks;
    }
}
