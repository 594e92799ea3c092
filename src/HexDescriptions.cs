/*
 * Holds the display text for each hex, keyed by the hex name followed by Pickup or Description.
 * Loss and per-stack values are wrapped in the game's style tags by two small helpers.
 */
using System.Collections.Generic;

internal static class HexDescriptions
{
    /// <summary>
    /// Wraps a value in the cDeath style, which these descriptions use for the penalty figure.
    /// </summary>
    private static string Loss(string value)
    {
        return "<style=cDeath>" + value + "</style>";
    }

    /// <summary>
    /// Wraps a value in parentheses inside the cStack style, which these descriptions use for the
    /// per-stack increment.
    /// </summary>
    private static string Stack(string value)
    {
        return "<style=cStack>(" + value + ")</style>";
    }

    /// <summary>
    /// Several numbers here restate constants used in AdditionalHexEffects, so changing one side
    /// means changing the other. Inflation's 25% per stack matches InflatePrice, and Impatience's
    /// 25% per stack with a 1% floor matches SlowCharge. Withdrawal's 3 per stack matches
    /// AddAfflictions and DisplayAfflictions, Misfire's 1 luck per stack matches ReduceLuck, and
    /// Eclipse's one lunar item per stack matches GrantLunars. The Eclipse text excludes lunar
    /// equipment, which corresponds to GrantLunars skipping pickups whose item index is None.
    /// </summary>
    internal static readonly Dictionary<string, string> Text = new Dictionary<string, string>
    {
        ["WeightedHexCreepPickup"] = "<style=cDeath>Longer equipment cooldowns</style>.",
        ["WeightedHexCreepDescription"] = "Equipment cooldowns increase by " + Loss("100%") +
            " " + Stack("+100% per stack") + ".",
        ["WeightedHexEclipsePickup"] = "Gain a random <style=cIsLunar>lunar item</style>.",
        ["WeightedHexEclipseDescription"] = "Gain " + Loss("1") + " " + Stack("+1 per stack") +
            " permanent lunar item. Lunar equipment is excluded.",
        ["WeightedHexInflationPickup"] = "<style=cDeath>Higher interactable prices</style>.",
        ["WeightedHexInflationDescription"] = "Interactable prices increase by " + Loss("25%") +
            " " + Stack("+25% per stack") + ".",
        ["WeightedHexImpatiencePickup"] =
            "The Teleporter <style=cDeath>charges more slowly</style>.",
        ["WeightedHexImpatienceDescription"] = "The Teleporter charges " + Loss("25% slower") +
            " " + Stack("−25% per stack") + ", down to 1% of normal charge speed.",
        ["WeightedHexCalamityPickup"] =
            "<style=cDeath>Random catastrophes</style> during the Teleporter event.",
        ["WeightedHexCalamityDescription"] = "The Teleporter receives " + Loss("1") + " " +
            Stack("+1 per stack") + " random lesser catastrophe.",
        ["WeightedHexMisfirePickup"] = "<style=cDeath>Reduced luck</style>.",
        ["WeightedHexMisfireDescription"] = "Lose " + Loss("1 luck") + " " +
            Stack("−1 per stack") + ".",
        ["WeightedHexDisorientationPickup"] =
            "Your <style=cDeath>loadout changes</style> periodically.",
        ["WeightedHexDisorientationDescription"] =
            "Randomize skills and selectable passives on pickup and every " + Loss("30 seconds") +
            ". Randomization frequency increases " + Stack("+25% per stack") + ".",
        ["WeightedHexRegressionPickup"] = "<style=cDeath>Reduced stat gains</style> from levels.",
        ["WeightedHexRegressionDescription"] = "Reduce level-up stat bonuses by " +
            Loss("20%") + " " + Stack("−20% per stack") +
            ". Effective level cannot fall below 1.",
        ["WeightedHexEvolutionPickup"] =
            "Enemies can <style=cDeath>spawn as elites</style> for free.",
        ["WeightedHexEvolutionDescription"] = "Basic enemies have a " + Loss("30% chance") +
            " " + Stack("+20% per stack") + " to spawn as elites at no extra director cost. " +
            "Minibosses have half the chance. Major bosses have a " + Loss("10% chance") +
            ". Tier 2 elites become more likely with more stacks.",
        ["WeightedHexWithdrawalPickup"] =
            "Suffer <style=cDeath>Tonic Afflictions</style>.",
        ["WeightedHexWithdrawalDescription"] = "Suffer " + Loss("3 Tonic Afflictions") +
            " " + Stack("+3 per stack") + " while carrying this Hex.",
        ["WeightedHexImpersonationPickup"] =
            "<style=cDeath>Vengeance doppelgangers</style> hunt you.",
        ["WeightedHexImpersonationDescription"] = "Summon a doppelganger on pickup and every " +
            Loss("5 minutes") + " " + Stack("−25% per stack") +
            ". The timer pauses in safe areas.",
        ["WeightedHexResurrectionPickup"] =
            "Defeated enemies can <style=cDeath>return at full health</style>.",
        ["WeightedHexResurrectionDescription"] = "Defeated enemies have a " +
            Loss("40% chance") + " " + Stack("+20% per stack") +
            " to return once at full health. Minibosses have half the chance. " +
            "Each major boss phase has a " + Loss("20% chance") + " to return.",
    };
}
