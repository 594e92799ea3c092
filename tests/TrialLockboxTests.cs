/*
 * Checks how the end-reward collector turns picked-up items into pickers. Inside a trial, each
 * player gets one picker offering only the items they took from chests paid with
 * TreasureCacheItem, and only that player can open it. Outside a trial, all pickups are shared.
 * NewCollector starts a run, optionally adds a TrialController, and sets the collector's count and
 * player scaling. Take grants an item through a pickup tied to a chest whose cost type decides
 * whether it counts as lockbox loot.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class TrialLockboxTests
{
    static CreateItemPotentialFromPickedUpItems NewCollector(bool trial)
    {
        Game.NewRun();
        if (trial) new GameObject("Trial").AddComponent<TrialController>();
        var collector = new GameObject("Collector").AddComponent<CreateItemPotentialFromPickedUpItems>();
        // These settings are later checked to be restored after a trial spawn.
        collector.basePickupCount = 2;
        collector.scaleWithPlayerCount = true;
        return collector;
    }

    static void Take(CharacterMaster player, string item, CostType cost)
    {
        var chest = new GameObject("Chest").AddComponent<ChestBehavior>();
        chest.gameObject.AddComponent<PurchaseInteraction>().costType = cost;
        var pickup = new GameObject("Pickup").AddComponent<GenericPickupController>();
        pickup.chestGeneratedFrom = chest;
        pickup.pickup = new UniquePickup(PickupCatalog.FindPickupIndex(Game.Item(item)));
        pickup.AttemptGrant(Body(player));
    }

    static CharacterBody Body(CharacterMaster master) =>
        Object.FindObjectsOfType<CharacterBody>().First(body => body.master == master);

    static ItemIndex[] Offered(PickupPickerController picker) =>
        picker.options.Select(option => option.pickupIndex.itemIndex).ToArray();

    static ItemIndex[] Items(params string[] names) => names.Select(Game.Item).ToArray();

    [Fact]
    public void EachPlayerGetsOneRewardFromTheirLockboxLootThatOnlyTheyOpen()
    {
        var collector = NewCollector(true);
        CharacterMaster first = Game.NewPlayer(), second = Game.NewPlayer();
        Take(first, "CommonA", CostType.TreasureCacheItem);
        // Paid with money, so this item is left out of the first player's reward.
        Take(first, "UncommonA", CostType.Money);
        Take(second, "RareA", CostType.TreasureCacheItem);

        collector.SpawnPickupsServer();

        var pickers = Object.FindObjectsOfType<PickupPickerController>();
        // One picker for each player who holds lockbox loot.
        Assert.Equal(2, pickers.Length);
        var mine = pickers.Single(picker => Offered(picker).SequenceEqual(Items("CommonA")));
        var theirs = pickers.Single(picker => Offered(picker).SequenceEqual(Items("RareA")));
        // A player opening someone else's picker gets no activation.
        mine.OnInteractionBegin(Body(second).GetComponent<Interactor>());
        Assert.Null(mine.activator);
        mine.OnInteractionBegin(Body(first).GetComponent<Interactor>());
        Assert.NotNull(mine.activator);
        theirs.OnInteractionBegin(Body(second).GetComponent<Interactor>());
        Assert.NotNull(theirs.activator);

        // The collector's own settings and list are back, and the reward is paid once.
        Assert.Empty(collector._pickedUpItems);
        // All four settings must be as they were before the trial spawn changed the collector.
        Assert.Equal((2, true, 3, ItemRewardStorage.Temporary), (collector.basePickupCount,
            collector.scaleWithPlayerCount, collector.maxOptions, collector.itemRewardStorageType));
        // A second spawn call adds no pickers, so the reward is paid once.
        collector.SpawnPickupsServer();
        Assert.Equal(2, Object.FindObjectsOfType<PickupPickerController>().Length);
    }

    [Fact]
    public void TrialWithoutLockboxLootSpawnsNoReward()
    {
        var collector = NewCollector(true);
        // A money-only pickup gives no lockbox loot, so no picker is spawned.
        Take(Game.NewPlayer(), "CommonA", CostType.Money);
        collector.SpawnPickupsServer();
        Assert.Empty(Object.FindObjectsOfType<PickupPickerController>());
    }

    [Fact]
    public void OutsideATrialEveryPickupIsSharedAsBefore()
    {
        var collector = NewCollector(false);
        CharacterMaster first = Game.NewPlayer(), second = Game.NewPlayer();
        Take(first, "CommonA", CostType.Money);
        Take(second, "RareA", CostType.TreasureCacheItem);

        collector.SpawnPickupsServer();

        var pickers = Object.FindObjectsOfType<PickupPickerController>();
        // With base count 2, scaling on and two players there are four pickers, each offering both
        // items.
        Assert.Equal(4, pickers.Length);
        Assert.Equal(Items("CommonA", "RareA"), Offered(pickers[0]));
        // Any player can open a shared picker.
        pickers[0].OnInteractionBegin(Body(second).GetComponent<Interactor>());
        Assert.NotNull(pickers[0].activator);
    }
}
