/*
 * Checks how Calamity turns team stacks into lesser catastrophe effects. Provider builds a run, a
 * lesser catastrophe prefab whose controller holds the given test effects, and a provider that
 * spawns it. Run hands the provider a teleporter state, starts the spawned instance's effects and
 * returns those it started. The effects differ only in weight and major validity, so each test
 * reads a draw rule from which of them were started.
 */
using System.Linq;
using EntityStates.TeleporterCatastrophe;
using EntityStates.TeleporterCatastrophe.DLC4.Teleporter;
using RoR2;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class CalamityTests
{
    /// <summary>
    /// A provider whose lesser catastrophe runs the given effects (weight, major-valid), after k
    /// team stacks of Calamity.
    /// </summary>
    static (DLC4CatastropheProvider, CatastropheEffect[]) Provider(int stacks, params (float, bool)[] effects)
    {
        Game.NewRun();
        if (stacks > 0)
            HexEffectTests.Holder("Calamity", stacks);
        GameObject prefab = new GameObject("LesserCatastrophe");
        prefab.SetActive(false);
        DLC4LesserCatastropheController controller = prefab.AddComponent<DLC4LesserCatastropheController>();
        controller._effects = effects.Select(e => new CatastropheEffect { weight = e.Item1, isMajorCatastropheValid = e.Item2 }).ToArray();
        DLC4CatastropheProvider provider = new GameObject("Provider").AddComponent<DLC4CatastropheProvider>();
        provider.lesserCatastrophePrefab = prefab;
        return (provider, controller._effects);
    }

    static CatastropheEffect[] Run(DLC4CatastropheProvider provider, object state)
    {
        provider.HandleLesserCatastrophesServer(state);
        DLC4LesserCatastropheController controller = provider._lesserCatastropheInstance.GetComponent<DLC4LesserCatastropheController>();
        controller.BeginCatastrophesServer();
        return controller.startedEffects.ToArray();
    }

    [Fact]
    public void CalamityQueuesOneLesserCatastropheATeamStack()
    {
        var (provider, _) = Provider(2, (1f, false), (1f, false), (1f, false));
        // Two stacks and three equal effects: two different effects start, one per stack.
        Assert.Equal(2, Run(provider, new LesserCatastropheState()).Distinct().Count());
    }

    [Fact]
    public void CalamityDrawsWeightedEffectsWithoutRepeats()
    {
        // The fourth draw starts a fresh pool; the weightless effect is never drawn.
        var (provider, effects) = Provider(4, (1f, false), (0f, false), (1f, false), (1f, false));
        CatastropheEffect[] started = Run(provider, new LesserCatastropheState());
        // Three drawable effects: the first three draws use each once, and the fourth, from a
        // refilled pool, still makes four in all.
        Assert.Equal(3, started.Take(3).Distinct().Count());
        Assert.Equal(4, started.Length);
        Assert.DoesNotContain(started, e => e.weight == 0f);

        (provider, _) = Provider(1, (0.001f, false), (1000f, false));
        Random.InitState(7);
        // The fixed seed makes the draw repeatable; against a weight a million times larger, the
        // light effect loses.
        Assert.Equal(new[] { 1000f }, Run(provider, new LesserCatastropheState()).Select(e => e.weight));
    }

    [Fact]
    public void CalamityDrawsOnlyMajorValidEffectsDuringAMajorCatastrophe()
    {
        var (provider, effects) = Provider(3, (1f, true), (5f, false), (1f, true));
        CatastropheEffect[] started = Run(provider, new MajorCatastropheState());
        // Only the two major-valid effects qualify, so the third stack draws from a refilled pool;
        // the heaviest effect, weight 5, is never chosen.
        Assert.Equal(3, started.Length);
        Assert.All(started, e => Assert.True(e.isMajorCatastropheValid));
    }

    [Fact]
    public void CalamityWithoutStacksSpawnsNothing()
    {
        var (provider, _) = Provider(0, (1f, false));
        // A Calamity holder made with connected false adds no stack, so with none counted the
        // provider spawns no instance.
        HexEffectTests.Holder("Calamity", 1, connected: false);
        provider.HandleLesserCatastrophesServer(new LesserCatastropheState());
        Assert.Null(provider._lesserCatastropheInstance);
    }
}
