/*
 * Tests for the Regression hex, which shrinks how much a body gains from its level and shows both
 * the real and the effective level in the HUD. Body builds a player with the stacks and known base
 * and per-level stats, then recalculates stats so the values can be read at once.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class RegressionTests
{
    static CharacterBody Body(float level, int stacks)
    {
        Game.NewRun();
        CharacterMaster master = Game.NewPlayer();
        master.inventory.GiveItemPermanent(Game.Item("WeightedHexRegression"), stacks);
        CharacterBody body = master.GetBody();
        body.level = level;
        body.baseMaxHealth = 100f;
        body.levelMaxHealth = 10f;
        body.levelDamage = 1f;
        body.RecalculateStats();
        return body;
    }

    [Fact]
    public void LevelGrowthShrinksByStacks()
    {
        CharacterBody body = Body(11f, 2);
        // With two stacks, ten levels of growth shrink to 6.4, so health is 100 + 6.4 × 10 = 164
        // and damage is 6.4.
        Assert.Equal(164f, body.maxHealth, 3);
        Assert.Equal(6.4f, body.damage, 3);
        // Without the hex all ten levels count: 100 + 10 × 10 = 200.
        Assert.Equal(200f, Body(11f, 0).maxHealth, 3);
    }

    [Fact]
    public void LevelsBelowOneGiveNoNegativeGrowth()
    {
        // Level 0.5 would give −0.5 levels of growth, and that growth is held at zero.
        Assert.Equal(100f, Body(0.5f, 1).maxHealth, 3);
    }

    [Fact]
    public void LabelShowsRealLevelStruckOutAndEffectiveLevelUntilTheHexIsGone()
    {
        CharacterBody body = Body(11f, 2);
        GameObject hud = new GameObject("Hud", typeof(RectTransform));
        GameObject labelObject = new GameObject("Level", typeof(RectTransform));
        labelObject.transform.SetParent(hud.transform, false);
        TextLabel label = labelObject.AddComponent<TextLabel>();
        LevelText levelText = labelObject.AddComponent<LevelText>();
        levelText.source = body;
        levelText.targetText = label;

        levelText.Update();
        // Update adds a second label beside the first to show the effective level.
        TextLabel effective = hud.GetComponentsInChildren<TextLabel>().Single(other => other != label);
        Assert.Equal("<s>11</s>", label.text);
        // The effective level is 1 plus the 6.4 levels of growth.
        Assert.Equal("<color=#C9EF50>7.4</color>", effective.text);
        Assert.True(label.richText && effective.richText);
        Assert.False(effective.GetComponent<LevelText>().enabled);

        body.inventory.RemoveItemPermanent(Game.Item("WeightedHexRegression"), 2);
        levelText.Update();
        Assert.Equal("11", label.text);
        Assert.False(label.richText);
        // Once the hex is gone the label is plain again, and the added label has been destroyed.
        Assert.False(effective);
    }
}
