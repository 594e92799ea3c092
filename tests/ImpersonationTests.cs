/*
 * Tests for the Impersonation hex, whose countdown spawns monster invaders near the player who
 * holds it. Setup starts a run on the named scene and adds scene info. It leaves exactly one
 * director node and places the player at Feet before giving the stacks. Invaders lists where the
 * monster-team masters stand.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class ImpersonationTests
{
    static readonly Vector3 Feet = new Vector3(5f, 0f, 5f);

    // A player holding the Hex, standing at Feet, in a scene with scene info; the stage has one node.
    static CharacterMaster Setup(string scene, Vector3 node, int stacks = 1)
    {
        Game.NewRun(scene);
        SceneInfo info = new GameObject("SceneInfo").AddComponent<SceneInfo>();
        info.sceneDef = ScriptableObject.CreateInstance<SceneDef>();
        DirectorCore.nodePositions.Clear();
        DirectorCore.nodePositions.Add(node);
        CharacterMaster master = Game.NewPlayer();
        master.GetBody().transform.position = Feet;
        master.inventory.GiveItemPermanent(Game.Item("WeightedHexImpersonation"), stacks);
        return master;
    }

    static Vector3[] Invaders() => Object.FindObjectsOfType<CharacterMaster>()
        .Where(master => master.teamIndex == TeamIndex.Monster).Select(master => master.transform.position).ToArray();

    [Fact]
    public void InvasionSpawnsNearThePlayerWithCountdownFasterForMoreStacks()
    {
        // The only node is 25 units from Feet, too far, so the invader appears at the player's
        // feet.
        CharacterMaster master = Setup("stage", new Vector3(30f, 0f, 5f));
        Time.FixedStep();
        Assert.Equal(new[] { Feet }, Invaders());
        Assert.Equal(new[] { "Next Vengeance invasion: 5:00" }, DisorientationTests.Rows(master));
        // A new stack shortens the countdown from 5:00 to 3:45 and brings another invasion on the
        // next step.
        master.inventory.GiveItemPermanent(Game.Item("WeightedHexImpersonation"), 1);
        Time.FixedStep();
        Assert.Equal(2, Invaders().Length);
        Assert.Equal(new[] { "Next Vengeance invasion: 3:45" }, DisorientationTests.Rows(master));
    }

    [Fact]
    public void ANodeWithinEightUnitsIsUsed()
    {
        // This node is 4 units from Feet, so the invader spawns on it.
        Setup("stage", new Vector3(9f, 0f, 5f));
        Time.FixedStep();
        Assert.Equal(new[] { new Vector3(9f, 0f, 5f) }, Invaders());
    }

    [Fact]
    public void CountdownPausesInSafeScenes()
    {
        foreach (string scene in new[] { "bazaar", "computationalexchange" })
        {
            // In each of these scenes nothing spawns and the countdown shows as paused.
            CharacterMaster master = Setup(scene, Feet);
            Time.FixedStep();
            Assert.Empty(Invaders());
            Assert.Equal(new[] { "Next Vengeance invasion: 0:00 (paused)" }, DisorientationTests.Rows(master));
        }
    }
}
