/*
 * Checks that spawns carrying the Shrine of Descent, compulsion shrine or wake markers are refused
 * by every spawn route while a chest still spawns, and that the plug-in's own descent shrine still
 * appears after the third Winnowing clear. Card builds a spawn card whose prefab hides the marker
 * on an inactive child, so the blocking has to look through inactive children; DoSpawn returns the
 * spawned instance or null.
 */
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class StageEventTests
{
    // A prefab whose marker sits on an inactive child.
    static T Card<T>(System.Type marker) where T : SpawnCard
    {
        var prefab = new GameObject("Event");
        var child = new GameObject("Child", marker);
        child.transform.SetParent(prefab.transform);
        // Inactive, so a search limited to active components would miss the marker.
        child.SetActive(false);
        var card = ScriptableObject.CreateInstance<T>();
        card.prefab = prefab;
        return card;
    }

    static GameObject DoSpawn(SpawnCard card) =>
        card.DoSpawn(Vector3.zero, Quaternion.identity, new DirectorSpawnRequest(card, new DirectorPlacementRule(), null)).spawnedInstance;

    [Fact]
    public void DescentCompulsionAndWakeAreKeptOffTheStage()
    {
        Game.NewRun();
        // The progression controller is present so that its wake spawn can be attempted.
        var progression = new GameObject("Progression").AddComponent<DLC4ProgressionController>();
        foreach (var marker in new[] { typeof(ShrineCatastropheBehavior), typeof(ShrineCompulsionBehaviour), typeof(WakeSpawner) })
        {
            // Director availability, direct spawns from both card kinds and
            // InstantiatePrefabBehavior must all refuse the marked prefab.
            Assert.False(new DirectorCard { spawnCard = Card<SpawnCard>(marker) }.IsAvailable());
            Assert.Null(DoSpawn(Card<SpawnCard>(marker)));
            Assert.Null(DoSpawn(Card<InteractableSpawnCard>(marker)));
            var spawner = new GameObject("Spawner").AddComponent<InstantiatePrefabBehavior>();
            spawner.prefab = Card<SpawnCard>(marker).prefab;
            Assert.Null(spawner.InstantiatePrefab());
        }
        progression.TrySpawnWake();
        // No attempt is even counted.
        Assert.Equal(0, progression.wakeSpawnAttempts);

        // An unmarked interactable, as a control that blocking is limited to the markers.
        var chest = Card<InteractableSpawnCard>(typeof(ChestBehavior));
        Assert.True(new DirectorCard { spawnCard = chest }.IsAvailable());
        Assert.NotNull(DoSpawn(chest));
    }

    [Fact]
    public void ThePluginsOwnShrineOfDescentStillSpawns()
    {
        Game.NewRun();
        var provider = new GameObject("Provider").AddComponent<DLC4CatastropheProvider>();
        provider.majorCatastropheSpawner = Card<InteractableSpawnCard>(typeof(ShrineCatastropheBehavior));
        DLC4ProgressionController.instance = new GameObject("Progression").AddComponent<DLC4ProgressionController>();
        DLC4ProgressionController.instance.catastropheProvider = provider;
        // The log length is taken first, so that only output from these clears is searched.
        int logged = StartFixture.Output.ToString().Length;
        var trial = new GameObject("Trial").AddComponent<TrialController>();
        for (int clear = 1; clear <= 3; clear++)
        {
            // Each pass is one fresh Waiting-to-MissionComplete change; the third one is the clear
            // that should spawn the shrine.
            trial.trialControllerState = TrialState.Waiting;
            trial.trialControllerState = TrialState.MissionComplete;
        }
        Assert.Contains("Spawned Shrine of Descent after Winnowing clear 3", StartFixture.Output.ToString().Substring(logged));
    }
}
