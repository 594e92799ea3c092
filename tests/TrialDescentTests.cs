/*
 * Checks where the plug-in's Shrine of Descent stands after a third Winnowing clear and how
 * activating it arms a major catastrophe on a later stage. ThirdClearShrine clears a new trial
 * three times and returns the single shrine spawned from the provider's card. NextTeleporter loads
 * a new scene and lets a fresh provider decide catastrophes at its teleporter, so each call stands
 * for one later stage. A run must exist before either helper is used.
 */
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("plugin")]
public class TrialDescentTests
{
    // The third clear of a trial in the active scene spawns the plug-in's shrine.
    static ShrineCatastropheBehavior ThirdClearShrine()
    {
        Game.NewPlayer();
        DLC4CatastropheProvider provider = WinnowingTrial.Provider();
        TrialController trial = WinnowingTrial.New();
        // The pulse origin is set apart from both expected positions, so the asserts show the
        // shrine is not placed there.
        trial.pulseWaveOrigin = new Vector3(10f, 0f, 0f);
        for (int clear = 0; clear < 3; clear++) WinnowingTrial.Clear(trial);
        return Assert.Single(WinnowingTrial.Shrines(provider));
    }

    // The teleporter of a new scene decides its catastrophes.
    static DLC4CatastropheProvider NextTeleporter(bool countsAsStage = true, bool canStartCatastrophe = true)
    {
        SceneManager.LoadScene("stage");
        // countsAsStage false marks a scene that the arm skips over.
        new GameObject("SceneInfo").AddComponent<SceneInfo>().countsAsStage = countsAsStage;
        DLC4CatastropheProvider provider = WinnowingTrial.Provider(canStartCatastrophe);
        // This is the point where an armed major catastrophe is either spent or kept.
        provider.HandleCatastrophesServer(new GameObject("Teleporter").AddComponent<TeleporterInteraction>());
        return provider;
    }

    [Fact]
    public void ShrineAtTheGongArmsTheNextStagesMajorCatastropheWithForcedWeights()
    {
        Game.NewRun();
        GameObject gong = new GameObject("Gong");
        // A gong spawner prop whose target sets where the shrine stands.
        gong.AddComponent<ScenePropInstance>().customPropName = "TrialGongSpawner";
        Transform target = new GameObject("GongTarget").transform;
        target.position = new Vector3(3f, 1f, 4f);
        gong.AddComponent<InstantiatePrefabBehavior>().targetTransform = target;
        ShrineCatastropheBehavior shrine = ThirdClearShrine();
        Assert.Equal(target.position, shrine.transform.position);

        shrine.ActivateMajorCatastrophe();
        DLC4CatastropheProvider stage = NextTeleporter();
        Assert.True(stage.HasSpawnedMajorCatastrophe);
        // The armed roll forces weights of 1 and 0, while the provider's own configured weights
        // stay as set.
        Assert.Equal((1f, 0f), (stage.lastBaseWeight, stage.lastPageWeight));
        Assert.Equal((0.1f, 0.05f), (stage.majorCatastropheBaseWeight, stage.additionalWeightPerExtraPage));
    }

    [Fact]
    public void ArmWaitsThroughSkippedAndUnstartedStagesUntilItsCatastropheStarts()
    {
        Game.NewRun();
        ThirdClearShrine().ActivateMajorCatastrophe();
        // A scene that does not count as a stage leaves the arm waiting and rolls nothing.
        DLC4CatastropheProvider hub = NextTeleporter(countsAsStage: false);
        Assert.False(hub.HasSpawnedMajorCatastrophe);
        Assert.Equal(0f, hub.lastBaseWeight);
        // With no catastrophe prefab nothing can start, so the arm is kept and the weights are
        // left alone.
        DLC4CatastropheProvider unstarted = NextTeleporter(canStartCatastrophe: false);
        Assert.False(unstarted.HasSpawnedMajorCatastrophe);
        Assert.Equal(0.1f, unstarted.majorCatastropheBaseWeight);
        Assert.True(NextTeleporter().HasSpawnedMajorCatastrophe);
        // Once the catastrophe has started, the arm is spent and the next stage rolls normally.
        Assert.False(NextTeleporter().HasSpawnedMajorCatastrophe);
    }

    [Fact]
    public void ShrineInATrialMapStandsAtItsAnchorAndOtherShrinesDoNotArm()
    {
        Game.NewRun("sad1");
        ShrineCatastropheBehavior shrine = ThirdClearShrine();
        // In this trial map the shrine goes to a fixed anchor instead of a gong target.
        Assert.Equal(new Vector3(-4745.087f, 70.18487f, -5151.342f), shrine.transform.position);
        // Only the shrine spawned by the clear arms; any other shrine's activation is ignored.
        new GameObject("OtherShrine").AddComponent<ShrineCatastropheBehavior>().ActivateMajorCatastrophe();
        Assert.False(NextTeleporter().HasSpawnedMajorCatastrophe);
    }
}
