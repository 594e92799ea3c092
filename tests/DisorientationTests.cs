/*
 * Tests the Disorientation hex, which rerolls a player's skill variants on a countdown and puts
 * the default variants back when the hex is gone. Player makes the test body the only body prefab,
 * at index 0, so the loadout read by Variant and the body's GenericSkills describe the same two
 * slots. Each Time.FixedStep lets the hex act, and Rows reads its countdown text from the
 * objective panel.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[Collection("plugin")]
public class DisorientationTests
{
    // A player whose body (also its catalog prefab, index 0) has two slots of three variants each.
    internal static (CharacterMaster, GenericSkill[]) Player()
    {
        Game.NewRun();
        CharacterMaster master = Game.NewPlayer();
        CharacterBody body = master.GetBody();
        body.gameObject.AddComponent<SkillLocator>();
        for (int i = 0; i < 2; i++)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = Enumerable.Range(0, 3)
                .Select(_ => new SkillFamily.Variant { skillDef = ScriptableObject.CreateInstance<SkillDef>() }).ToArray();
            body.gameObject.AddComponent<GenericSkill>().skillFamily = family;
        }
        BodyCatalog.bodyPrefabs.Clear();
        BodyCatalog.bodyPrefabs.Add(body.gameObject);
        body.bodyIndex = 0;
        return (master, body.skillLocator.AllSkills);
    }

    static uint Variant(CharacterMaster master, int slot) => master.loadout.bodyLoadoutManager.GetSkillVariant(0, slot);

    internal static string[] Rows(CharacterMaster master) =>
        ObjectivePanelController.BuildObjectiveTrackers(master).Select(row => row.GetString()).ToArray();

    static void Hex(CharacterMaster master, int count) => master.inventory.GiveItemPermanent(Game.Item("WeightedHexDisorientation"), count);

    [Fact]
    public void PickupRerollsLoadoutWithCountdownAndLossRestoresIt()
    {
        (CharacterMaster master, GenericSkill[] skills) = Player();
        Random.InitState(0);
        Hex(master, 1);
        Time.FixedStep();
        // The seed is fixed; a nonzero sum shows that at least one slot has left variant 0.
        Assert.NotEqual(0u, Variant(master, 0) + Variant(master, 1));
        for (int i = 0; i < 2; i++)
            Assert.Same(skills[i].skillFamily.variants[Variant(master, i)].skillDef, skills[i].baseSkill);
        Assert.Equal(new[] { "Next loadout reroll: 0:30" }, Rows(master));

        master.inventory.RemoveItemPermanent(Game.Item("WeightedHexDisorientation"), 1);
        Time.FixedStep();
        Assert.Equal(0u, Variant(master, 0) + Variant(master, 1));
        Assert.Same(skills[1].skillFamily.variants[0].skillDef, skills[1].baseSkill);
        Assert.Empty(Rows(master));
    }

    [Fact]
    public void IntervalShortensWithStacksAndAGainedStackRerollsAtOnce()
    {
        (CharacterMaster master, _) = Player();
        Hex(master, 2);
        // With six-second steps, two stacks count down from 0:24 and three more steps reach 0:06.
        // The fifth step rerolls and restarts at 0:24, and after one more step a third stack
        // rerolls at once and restarts at the shorter 0:20.
        Time.fixedDeltaTime = 6f;
        try
        {
            Time.FixedStep();
            Assert.Equal("Next loadout reroll: 0:24", Rows(master)[0]);
            for (int i = 0; i < 3; i++)
                Time.FixedStep();
            Assert.Equal("Next loadout reroll: 0:06", Rows(master)[0]);
            Time.FixedStep();
            Assert.Equal("Next loadout reroll: 0:24", Rows(master)[0]);
            Time.FixedStep();
            Hex(master, 1);
            Time.FixedStep();
            Assert.Equal("Next loadout reroll: 0:20", Rows(master)[0]);
        }
        finally
        {
            // Time is static, so the default step is put back even if an assertion fails.
            Time.fixedDeltaTime = 0.02f;
        }
    }

    [Fact]
    public void ClientSkillsFollowTheServersLoadout()
    {
        (CharacterMaster master, GenericSkill[] skills) = Player();
        NetworkServer.active = false;
        Loadout server = new Loadout();
        server.bodyLoadoutManager.SetSkillVariant(0, 1, 2);
        master.OnDeserialize(server);
        // Slot 0 gets no base skill, while slot 1 takes variant 2, the one the server set.
        Assert.Null(skills[0].baseSkill);
        Assert.Same(skills[1].skillFamily.variants[2].skillDef, skills[1].baseSkill);
    }
}
