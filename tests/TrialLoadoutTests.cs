/*
 * Checks that inside a Winnowing trial the inventory safekeeper and the item selector both leave
 * Hexes out, while elsewhere Hexes are handled like any item. Holding gives a new player one Hex
 * and one common item. Offered lists what a selector built from that inventory would offer.
 * Safekept stores the inventory and returns the sorted item keys of the newest snapshot.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class TrialLoadoutTests
{
    static ItemIndex Hex => Game.Item("HexCurse");
    static ItemIndex Common => Game.Item("CommonA");

    static Inventory Holding()
    {
        Inventory inventory = Game.NewPlayer().inventory;
        inventory.GiveItemPermanent(Hex, 1);
        inventory.GiveItemPermanent(Common, 1);
        return inventory;
    }

    static ItemIndex[] Offered(Inventory inventory) =>
        new GameObject("Selector").AddComponent<CreateItemPotentialFromInventory>()
            .GenerateOptionsFromInventory(inventory).Select(option => option.pickupIndex.itemIndex).ToArray();

    static ItemIndex[] Safekept(InventorySafekeepController safekeeper, Inventory inventory)
    {
        safekeeper.SafekeepInventory(inventory);
        return safekeeper.safekeptInventories.Last().items.Keys.OrderBy(item => item).ToArray();
    }

    [Fact]
    public void TrialSafekeeperLeavesHexesAndTheSelectorDropsThem()
    {
        Game.NewRun();
        // The safekeeper shares its object with a TrialController, which marks it as the trial's
        // own.
        var safekeeper = new GameObject("Trial", typeof(TrialController)).AddComponent<InventorySafekeepController>();
        Inventory inventory = Holding();

        Assert.Equal(new[] { Common }, Offered(inventory));
        Assert.Equal(new[] { Common }, Safekept(safekeeper, inventory));
        // The Hex is left out of the snapshot but stays in the inventory.
        Assert.Equal(1, inventory.GetItemCountPermanent(Hex));

        // A snapshot that holds a Hex does not give it back.
        var snapshot = safekeeper.safekeptInventories[0];
        snapshot.items[Hex] = 1;
        // Restoring does not add the Hex again or a second common, so both counts stay at one.
        safekeeper.RestoreInventory(ref snapshot);
        Assert.Equal((1, 1), (inventory.GetItemCountPermanent(Hex), inventory.GetItemCountPermanent(Common)));
    }

    [Fact]
    public void OutsideATrialHexesAreSafekeptAndOffered()
    {
        Game.NewRun();
        Inventory inventory = Holding();
        // Sorted because the offer order is not fixed.
        var expected = new[] { Hex, Common }.OrderBy(item => item).ToArray();
        Assert.Equal(expected, Offered(inventory).OrderBy(item => item).ToArray());
        Assert.Equal(expected, Safekept(new GameObject("Keeper").AddComponent<InventorySafekeepController>(), inventory));

        // A trial elsewhere in the scene does not make another safekeeper leave Hexes.
        new GameObject("Trial").AddComponent<TrialController>();
        // A new player, so the earlier snapshot does not mix in.
        inventory = Holding();
        Assert.Equal(expected, Safekept(new GameObject("Keeper").AddComponent<InventorySafekeepController>(), inventory));
    }
}
