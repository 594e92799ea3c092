/*
 * Provides WinnowingTrial, helpers that drive a trial controller through clears and read what they
 * leave, and tests of the Hex rewards from those clears. TrialRewardTests checks the Hexes paid
 * per clear, the chat progress, the shrine at the third clear and the drop at the fifth.
 * TrialDeliveryTests checks when a reward held after a clear reaches the player: on orb arrival,
 * two seconds after launch, or when the stage advances. HexesByRarity reads the plug-in's private
 * Rarity table by reflection, so renaming or retyping that field breaks it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates.NkuhanaChest;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using Xunit;

/// <summary>
/// Winnowing trials as the game runs them, and what their clears leave.
/// </summary>
static class WinnowingTrial
{
    public static TrialController New()
    {
        TrialController trial = new GameObject("Trial").AddComponent<TrialController>();
        // Starting in progress lets the first Clear go straight to a completion.
        trial.trialControllerState = TrialState.InProgress;
        return trial;
    }

    // The trial is cleared (after going back in progress, for the next clear).
    public static void Clear(TrialController trial)
    {
        // Going back to InProgress first makes each completion a fresh change; setting
        // MissionComplete twice in a row pays nothing more.
        trial.trialControllerState = TrialState.InProgress;
        trial.trialControllerState = TrialState.MissionComplete;
    }

    // The progression's catastrophe provider, whose descent card spawns a shrine.
    public static DLC4CatastropheProvider Provider(bool canStartCatastrophe = true)
    {
        DLC4CatastropheProvider provider = new GameObject("Provider").AddComponent<DLC4CatastropheProvider>();
        provider.majorCatastropheSpawner = ScriptableObject.CreateInstance<SpawnCard>();
        provider.majorCatastropheSpawner.prefab = new GameObject("DescentShrine", typeof(ShrineCatastropheBehavior));
        // A null prefab leaves the provider unable to start a catastrophe.
        provider.majorCatastrophePrefab = canStartCatastrophe ? new GameObject("MajorCatastrophe") : null;
        provider.majorCatastropheBaseWeight = 0.1f;
        provider.additionalWeightPerExtraPage = 0.05f;
        // Registered as the static instance, so the plug-in reaches this provider through the
        // progression controller.
        DLC4ProgressionController.instance = provider.gameObject.AddComponent<DLC4ProgressionController>();
        DLC4ProgressionController.instance.catastropheProvider = provider;
        return provider;
    }

    // Shrines of Descent spawned from the provider's card (its prefab left out).
    public static ShrineCatastropheBehavior[] Shrines(DLC4CatastropheProvider provider) =>
        Object.FindObjectsOfType<ShrineCatastropheBehavior>().Where(shrine => shrine.gameObject != provider.majorCatastropheSpawner.prefab).ToArray();

    // The player's Hexes counted by the plug-in's rarity (0 common, 1 uncommon, 2 rare).
    public static int[] HexesByRarity(CharacterMaster player)
    {
        var rarity = (Dictionary<string, int>)typeof(HallowedConceptsRework).GetField("Rarity", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        int[] counts = new int[3];
        foreach (KeyValuePair<string, int> hex in rarity)
            counts[hex.Value] += player.inventory.GetItemCountPermanent(Game.Item(hex.Key));
        return counts;
    }
}

[Collection("plugin")]
public class TrialRewardTests
{
    [Fact]
    public void FirstClearGivesACommonHexOnceAndPublishesProgress()
    {
        Game.NewRun();
        Chat.messages.Clear();
        CharacterMaster player = Game.NewPlayer();
        TrialController trial = WinnowingTrial.New();
        WinnowingTrial.Clear(trial);
        // A repeated MissionComplete with no return to InProgress gives no second Hex and no
        // second message.
        trial.trialControllerState = TrialState.MissionComplete;
        Assert.Equal(new[] { 1, 0, 0 }, WinnowingTrial.HexesByRarity(player));
        Assert.Equal(new[] { "Winnowing clears: 1/9." }, Chat.messages);
    }

    [Fact]
    public void NineClearsPayLargestFirstWithTheShrineAtThreeAndTheDropAtFive()
    {
        Game.NewRun();
        Chat.messages.Clear();
        CharacterMaster player = Game.NewPlayer();
        CharacterMaster away = Game.NewPlayer();
        // A disconnected player is passed over by every clear.
        away.GetComponent<PlayerCharacterMasterController>().isConnected = false;
        DLC4CatastropheProvider provider = WinnowingTrial.Provider();
        TrialController trial = WinnowingTrial.New();
        // Ten clears, so the tenth shows that nothing is paid or posted after 9/9.
        for (int clear = 1; clear <= 10; clear++) WinnowingTrial.Clear(trial);

        // Clears 1..9 give 45 points: 8 commons, 4 uncommons and 5 rares when each clear buys 5s, then 3s, then 1s.
        Assert.Equal(new[] { 8, 4, 5 }, WinnowingTrial.HexesByRarity(player));
        Assert.Equal(new[] { 0, 0, 0 }, WinnowingTrial.HexesByRarity(away));
        Assert.Equal(Enumerable.Range(1, 9).Select(n => $"Winnowing clears: {n}/9."), Chat.messages);
        // Only one shrine, although clears continue past the third.
        Assert.Single(WinnowingTrial.Shrines(provider));
        PickupIndex reincarnation = PickupCatalog.FindPickupIndex(Game.Item("WeightedHexDropsReincarnation"));
        // Exactly one reincarnation drop across all ten clears.
        Assert.Single(Object.FindObjectsOfType<PickupDropletController>(), drop => drop.createPickupInfo.pickup.pickupIndex == reincarnation);
    }
}

[Collection("plugin")]
public class TrialDeliveryTests
{
    // Runs the engine for some game time; orbs arrive when due unless held.
    static void Wait(float seconds, bool orbsArrive = true)
    {
        // Steps fixed time until the span has passed, updating orbs after each step only when they
        // may arrive.
        for (float end = Time.fixedTime + seconds; Time.fixedTime < end;)
        {
            Time.FixedStep();
            if (orbsArrive) ItemTransferOrb.UpdateOrbs();
        }
    }

    static int Hexes(CharacterMaster player) => WinnowingTrial.HexesByRarity(player).Sum();

    // A clear in a reward-tree scene, then the tree opens and the orb is launched.
    static CharacterMaster ClearAndOpenTree(string scene)
    {
        Game.NewRun(scene);
        CharacterMaster player = Game.NewPlayer();
        WinnowingTrial.Clear(WinnowingTrial.New());
        // Half a second with nothing granted: in these scenes the reward waits for the tree.
        Wait(0.5f);
        Assert.Equal(0, Hexes(player));
        // Opening the tree launches the orb that carries the held reward.
        new OpenPageReward { gameObject = new GameObject("RewardTree") }.OnEnter();
        Time.FixedStep();
        return player;
    }

    [Fact]
    public void RewardFliesFromTheOpenedTreeAndIsGrantedOnArrival()
    {
        CharacterMaster player = ClearAndOpenTree("soul1");
        Wait(0.9f);
        Assert.Equal(0, Hexes(player));
        Wait(0.2f);
        // The orb lands between 0.9 and 1.1 seconds after launch.
        Assert.Equal(1, Hexes(player));
        Wait(2f);
        // Two more seconds grant nothing more, so arrival pays exactly once.
        Assert.Equal(1, Hexes(player));
    }

    [Fact]
    public void OrbThatNeverArrivesIsGrantedOnceTwoSecondsAfterLaunch()
    {
        CharacterMaster player = ClearAndOpenTree("sad1");
        // Orbs are never updated, so only the two-second fallback can grant.
        Wait(1.9f, false);
        Assert.Equal(0, Hexes(player));
        Wait(0.2f, false);
        Assert.Equal(1, Hexes(player));
        ItemTransferOrb.UpdateOrbs();
        // A late orb update after the fallback does not grant a second time.
        Assert.Equal(1, Hexes(player));
    }

    [Fact]
    public void AdvancingTheStageGrantsRewardsStillHeld()
    {
        Run run = Game.NewRun("surv2");
        CharacterMaster player = Game.NewPlayer();
        WinnowingTrial.Clear(WinnowingTrial.New());
        Assert.Equal(0, Hexes(player));
        // No tree is opened in this scene; advancing the stage pays the held reward.
        run.AdvanceStage();
        Assert.Equal(1, Hexes(player));
    }
}
