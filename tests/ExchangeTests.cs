/*
 * Tests for the Hallowed Shrine trade, where a player's held sets of hexes are drained and each
 * paid set becomes a droplet offering three choices. ShrineScene builds a fresh run, a shrine
 * object with its controller, split node and state machine, and a player. It also clears the
 * shared itemTakenOrbs list, so orb counts belong to one test only. The trade runs over several
 * waits, so Step advances fixed time until it finishes. Dispose steps once more and restores the
 * normal time step.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

/// <summary>
/// A Hallowed Shrine and the player at it. Each engine step is longer than any wait in the trade,
/// so one Step resumes it once.
/// </summary>
class ShrineScene : IDisposable
{
    public readonly DrainItemsAndDropMultiChoicePotentialController Shrine;
    public readonly HallowingShrineSplitNode Node;
    public readonly CharacterMaster Player;
    public readonly Interactor Interactor;

    public ShrineScene()
    {
        Game.NewRun();
        PurchaseInteraction.itemTakenOrbs.Clear();
        // Two seconds per step; Dispose sets it back to 0.02.
        Time.fixedDeltaTime = 2f;
        GameObject shrine = new GameObject("Shrine", typeof(DrainItemsAndDropMultiChoicePotentialController),
            typeof(HallowingShrineSplitNode), typeof(EntityStateMachine));
        Shrine = shrine.GetComponent<DrainItemsAndDropMultiChoicePotentialController>();
        Node = shrine.GetComponent<HallowingShrineSplitNode>();
        Shrine.stateMachine = shrine.GetComponent<EntityStateMachine>();
        // The shrine spawns its option pickers from this prefab, which needs only a
        // PickupPickerController.
        Shrine.potentialPrefab = new GameObject("Potential", typeof(PickupPickerController));
        Shrine.dropOrigin = shrine.transform;
        Player = Game.NewPlayer();
        Interactor = Player.GetBody().GetComponent<Interactor>();
    }

    public void Give(string item, int count) => Player.inventory.GiveItemPermanent(Game.Item(item), count);

    public int Count(string item) => Player.inventory.GetItemCountPermanent(Game.Item(item));

    public static void Step(int times = 20)
    {
        for (int i = 0; i < times; i++) Time.FixedStep();
    }

    public void Dispose()
    {
        // Finishes any trade a test left running before the time step is reset for the next test.
        Step();
        Time.fixedDeltaTime = 0.02f;
    }
}

[Collection("plugin")]
public class ExchangeTests
{
    static GenericPickupController.CreatePickupInfo[] Droplets() =>
        UnityEngine.Object.FindObjectsOfType<PickupDropletController>().Select(droplet => droplet.createPickupInfo).ToArray();

    [Fact]
    public void EachPaidSetIsDrainedIntoAThreeOptionDroplet()
    {
        using ShrineScene scene = new ShrineScene();
        scene.Give("HexHaunting", 3);
        scene.Give("Blindness", 2);
        Assert.Equal(Interactability.Available, scene.Shrine.GetInteractability(scene.Interactor));
        scene.Shrine.OnInteractionBegin(scene.Interactor);
        // The split node stays closed while the trade is under way.
        Assert.False(scene.Node.isOpen);
        ShrineScene.Step();
        Assert.Equal(0, scene.Count("HexHaunting") + scene.Count("Blindness"));
        // One orb per drained item: 3 Haunting plus 2 Blindness.
        Assert.Equal(5, PurchaseInteraction.itemTakenOrbs.Count);
        var droplets = Droplets();
        // Two droplets, one per paid set, shown as the Cursed and Tier1 pickups.
        Assert.Equal(new[] { "ItemTier.Cursed", "ItemTier.Tier1" }, droplets.Select(info => info.pickupIndex.ToString()).OrderBy(name => name));
        Assert.All(droplets, info =>
        {
            // Each droplet lets the player take one of three distinct options.
            Assert.Equal(1, info.maxOptionCount);
            Assert.Equal(3, info.pickerOptions.Select(option => option.pickupIndex).Distinct().Count());
        });
        Assert.True(scene.Node.isOpen);
        // OnInteractServer fires once for the whole trade, not once per set.
        Assert.Equal(1, scene.Shrine.OnInteractServer.invokeCount);
    }

    [Fact]
    public void ShrineNeedsAFullSetAndNoTradeUnderWay()
    {
        using ShrineScene scene = new ShrineScene();
        scene.Give("HexHaunting", 2);
        scene.Give("SlipperyGround", 2);
        // Two Hauntings and two Slippery Grounds do not make a full set.
        Assert.Equal(Interactability.ConditionsNotMet, scene.Shrine.GetInteractability(scene.Interactor));
        scene.Give("Mimicry", 2);
        scene.Shrine.OnInteractionBegin(scene.Interactor);
        // A set is still held after the first drain, but the shrine is busy: no second trade.
        Assert.Equal(Interactability.ConditionsNotMet, scene.Shrine.GetInteractability(scene.Interactor));
        scene.Shrine.OnInteractionBegin(scene.Interactor);
        ShrineScene.Step();
        // Only the first interaction's set was drained, so 3 of the 6 held items were taken.
        Assert.Equal(3, PurchaseInteraction.itemTakenOrbs.Count);
        scene.Give("SlipperyGround", 1);
        // Three items remain after the drain, and one more Slippery Ground makes a set again.
        Assert.Equal(Interactability.Available, scene.Shrine.GetInteractability(scene.Interactor));
        scene.Shrine.Available = false;
        // Setting Available to false outranks a held set.
        Assert.Equal(Interactability.Disabled, scene.Shrine.GetInteractability(scene.Interactor));
    }

    [Fact]
    public void SetThatCanNoLongerBePaidIsRefundedAndEndsItsRarity()
    {
        using ShrineScene scene = new ShrineScene();
        scene.Give("HexHaunting", 3);
        scene.Give("Mimicry", 3);
        scene.Shrine.OnInteractionBegin(scene.Interactor);
        // One Haunting paid; the other two go elsewhere before the next drain.
        scene.Player.inventory.RemoveItemPermanent(Game.Item("HexHaunting"), 2);
        ShrineScene.Step();
        // The one paid Haunting is refunded, which leaves 1 after the 2 that were removed.
        Assert.Equal(1, scene.Count("HexHaunting"));
        // Mimicry isn't drained once the Haunting set fails.
        Assert.Equal(3, scene.Count("Mimicry"));
        Assert.Empty(Droplets());
        Assert.True(scene.Node.isOpen);
        // No droplet is made and OnInteractServer never fires, yet the node still opens at the
        // end.
        Assert.Equal(0, scene.Shrine.OnInteractServer.invokeCount);
    }
}
