/*
 * Checks the plug-in's start-up through the log and content captured once by the shared
 * StartFixture: every part reports being installed, nothing warns or fails, and the Hex tier holds
 * the reincarnation drop plus twelve other WeightedHex items.
 */
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

[Collection("plugin")]
public class StartTests
{
    readonly StartFixture start;

    /// <summary>
    /// xUnit injects the fixture shared by the "plugin" collection, so start-up runs once for all
    /// these tests.
    /// </summary>
    public StartTests(StartFixture start) => this.start = start;

    [Fact]
    public void AwakeInstallsEveryPartWithNoWarningOrError()
    {
        foreach (string line in new[] { "Hand of Life exchange installed", "Weighted Hex drops installed",
                     "Hallowed Shrine inventory requirement removed", "Winnowing entrance gate installed",
                     "Winnowing clear Hex rewards installed.", "Winnowing keeps held Hexes",
                     "Winnowing end rewards use collected Rusty Key lockbox loot.", "Disabled Shrine of Descent",
                     "Disabled cursed book and page drops." })
            Assert.Contains(line, start.StartLog);
        Assert.DoesNotContain("[Warning", start.StartLog);
        Assert.DoesNotContain("[Error", start.StartLog);
        Assert.DoesNotContain("Could not", start.StartLog);
        string[] hexes = ContentManager._itemDefs.Where(def => def.tier == ItemTier.Hex).Select(def => def.name).ToArray();
        Assert.Contains("WeightedHexDropsReincarnation", hexes);
        // The reincarnation item is left out, so only the other WeightedHex items make up the 12.
        Assert.Equal(12, hexes.Count(name => name.StartsWith("WeightedHex") && name != "WeightedHexDropsReincarnation"));
    }
}
