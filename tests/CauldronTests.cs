using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EntityStates.HallowedCauldron;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class CauldronTests
{
    static T Table<T>(params string[] items) where T : PickupDropTable
    {
        T table = ScriptableObject.CreateInstance<T>();
        table.pickups = items.Select(name => PickupCatalog.FindPickupIndex(Game.Item(name))).ToList();
        return table;
    }

    static string Roll(PickupDropTable table, ulong seed)
    {
        GrantHexes state = new GrantHexes { dropTable = table, rng = new Rng(seed) };
        state.SpawnHex();
        return ItemCatalog.GetItemDef(state.spawnedPickup.pickupIndex.itemIndex).name;
    }

    [Fact]
    public void SpawnHexPicksByRarityWeightFromTableAndCustomHexes()
    {
        Game.NewRun();
        // Seed 6 draws 0.7398: past common's 0.55, so uncommon, at 0.63 of its range. The table has
        // no uncommon, so the bucket is the four custom ones by name: Calamity, Disorientation,
        // Misfire, Regression; 0.63 * 4 picks index 2.
        Assert.Equal("WeightedHexMisfire", Roll(Table<ExplicitPickupDropTable>("HexHaunting"), 6));
    }

    [Fact]
    public void RollFallsBackToVanillaWithOneWarning()
    {
        Game.NewRun();
        void Vanilla(PickupDropTable table)
        {
            string expected = ItemCatalog.GetItemDef(table.GeneratePickup(new Rng(6)).pickupIndex.itemIndex).name;
            Assert.Equal(expected, Roll(table, 6));
        }
        // A table of another type, and a pool holding an item that is not a Hex.
        Vanilla(Table<PickupDropTable>("HexHaunting", "SlipperyGround", "Blindness"));
        Vanilla(Table<BasicPickupDropTable>("HexHaunting", "CommonA", "CommonB", "CommonC"));
        // No rare Hex at all: the rare custom Hexes switched off (left out of Rarity) and none in the table.
        var rarity = (Dictionary<string, int>)typeof(HallowedConceptsRework)
            .GetField("Rarity", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var saved = rarity.ToList();
        try
        {
            foreach (var pair in saved.Where(pair => pair.Value == 2 && pair.Key.StartsWith("WeightedHex"))) rarity.Remove(pair.Key);
            Vanilla(Table<ExplicitPickupDropTable>("HexHaunting", "Mimicry", "SlipperyGround", "LowerHealing"));
        }
        finally
        {
            // Put back in the same order: other parts walk Rarity in order.
            rarity.Clear();
            foreach (var pair in saved) rarity.Add(pair.Key, pair.Value);
        }
        Assert.Single(Regex.Matches(StartFixture.Output.ToString(), "Warning.*Using vanilla Hex drops"));
    }

    [Fact]
    public void HallowedShrineSpawnsThoughNoPlayerHoldsHexes()
    {
        Game.NewRun();
        Game.NewPlayer();
        DLC4ProgressionController controller = new GameObject("Progression").AddComponent<DLC4ProgressionController>();
        controller.HandleTeleporterCompleted();
        Assert.Equal(1, controller.hallowedShrinesSpawned);
    }
}
