/*
 * Tests for offering Hexes of Reincarnation at the Hallowed Shrine, and for the Anima Harvester
 * drop that grants the hex. The offering takes one hex from each of two connected players, kills
 * the player who offers and starts a scene exit. The ShrineScene from the exchange tests supplies
 * the shrine and the first player, and TwoHolders adds a second connected holder. Context reads
 * the shrine's prompt, which counts the party's hexes against the two needed.
 */
using EntityStates.Missions.ChampRush;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class ReincarnationTradeTests
{
    const string Hex = "WeightedHexDropsReincarnation";

    static string Context(ShrineScene scene) => scene.Shrine.GetContextString(scene.Interactor);

    // The scene's player and a second connected player hold one Hex of Reincarnation each.
    static CharacterMaster TwoHolders(ShrineScene scene)
    {
        CharacterMaster other = Game.NewPlayer();
        scene.Give(Hex, 1);
        other.inventory.GiveItemPermanent(Game.Item(Hex), 1);
        return other;
    }

    [Fact]
    public void OfferingTwoHexesAcrossThePartyBeginsTheExitToUltima()
    {
        using ShrineScene scene = new ShrineScene();
        // Recorded so the test can check that the sacrificed body's death adds no handled death.
        int deaths = ReaperSceneExitManager.handledDeaths;
        scene.Give(Hex, 1);
        // One hex held across the party shows progress of 1 of 2.
        Assert.Equal("Hexes of Reincarnation (1/2)", Context(scene));
        CharacterMaster other = Game.NewPlayer();
        other.inventory.GiveItemPermanent(Game.Item(Hex), 1);
        Assert.Equal("Offer 2 Hexes of Reincarnation", Context(scene));
        Assert.Equal(Interactability.Available, scene.Shrine.GetInteractability(scene.Interactor));
        scene.Shrine.OnInteractionBegin(scene.Interactor);
        ShrineScene.Step();
        // Both holders paid their hex.
        Assert.Equal(0, scene.Count(Hex) + other.inventory.GetItemCountPermanent(Game.Item(Hex)));
        Assert.True(SceneExitController.isRunning);
        // The scene exit is confirmed through the captured output.
        Assert.Contains("Traveling to ultima.", StartFixture.Output.ToString());
        Assert.False(scene.Player.GetBody().healthComponent.alive);
        // The game's own death handling is skipped for the sacrificed body.
        Assert.Equal(deaths, ReaperSceneExitManager.handledDeaths);
    }

    [Fact]
    public void OfferingIsRefusedOneHexShort()
    {
        using ShrineScene scene = new ShrineScene();
        CharacterMaster other = TwoHolders(scene);
        // A disconnected holder's hex doesn't count, which leaves one of the two needed.
        other.GetComponent<PlayerCharacterMasterController>().isConnected = false;
        Assert.Equal("Hexes of Reincarnation (1/2)", Context(scene));
        Assert.Equal(Interactability.ConditionsNotMet, scene.Shrine.GetInteractability(scene.Interactor));
        scene.Shrine.OnInteractionBegin(scene.Interactor);
        ShrineScene.Step();
        Assert.Equal(1, scene.Count(Hex));
        Assert.False(SceneExitController.isRunning);
    }

    [Fact]
    public void OfferingCutShortRefundsEveryPayer()
    {
        using ShrineScene scene = new ShrineScene();
        CharacterMaster other = TwoHolders(scene);
        scene.Shrine.OnInteractionBegin(scene.Interactor);
        // The hex is taken as soon as the interaction begins.
        Assert.Equal(0, scene.Count(Hex));
        // Destroying the shrine mid-trade cuts the offering short.
        Object.Destroy(scene.Shrine.gameObject);
        ShrineScene.Step();
        // Each payer gets their hex back, no exit starts and the player survives.
        Assert.Equal(1, scene.Count(Hex));
        Assert.Equal(1, other.inventory.GetItemCountPermanent(Game.Item(Hex)));
        Assert.False(SceneExitController.isRunning);
        Assert.True(scene.Player.GetBody().healthComponent.alive);
    }

    [Fact]
    public void AnimaHarvesterVictoryDropsAHexOfReincarnationOnceARun()
    {
        // Two runs in a row, to show that the once-a-run limit resets with a new run.
        for (int run = 0; run < 2; run++)
        {
            Game.NewRun();
            Aftermath aftermath = new Aftermath { altar = new GameObject("Altar").transform };
            aftermath.OnEnter();
            // A second OnEnter in the same run adds no second droplet.
            aftermath.OnEnter();
            PickupDropletController droplet = Assert.Single(Object.FindObjectsOfType<PickupDropletController>());
            Assert.Equal(Game.Item(Hex), droplet.createPickupInfo.pickupIndex.itemIndex);
        }
    }
}
