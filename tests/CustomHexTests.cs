/*
 * Checks the twelve custom hexes both inside the test process and as a separately started program.
 * The first test reads each hex's ItemDef through Game.Item and checks its tier, texts, logbook
 * entry and displayed model. The second starts the example twice in one temporary folder, switches
 * Creep off in the config written by the first start, and reads the catalog that the second start
 * prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.UI.LogBook;
using Xunit;

[Collection("plugin")]
public class CustomHexTests
{
    /// <summary>
    /// Creep comes first, which the config test relies on when it skips it with Skip(1).
    /// </summary>
    static readonly string[] Names = ("Creep Eclipse Inflation Impatience Calamity Misfire Disorientation " +
        "Regression Evolution Withdrawal Impersonation Resurrection").Split(' ');

    [Fact]
    public void EachCustomHexIsRegisteredNamedDescribedSelectableAndShownWithItsModel()
    {
        Game.NewRun();
        foreach (string name in Names)
        {
            ItemDef def = ItemCatalog.GetItemDef(Game.Item("WeightedHex" + name));
            Assert.Equal(ItemTier.Hex, def.tier);
            Assert.True(def.canRemove);
            Assert.Equal("Hex of " + name, Language.GetLocalizedStringByToken(def.nameToken));
            Assert.EndsWith(".", Language.GetLocalizedStringByToken(def.pickupToken));
            Assert.Contains("<style=cStack>", Language.GetLocalizedStringByToken(def.descriptionToken));
            Assert.True(LogBookController.CanSelectItemEntry(def));
            Assert.Equal(def.name, ReincarnationItemTests.MeshName(ReincarnationItemTests.Show(def.itemIndex)));
        }
    }

    // Runs the example's start in a folder of its own (its config under BepInEx/config) and returns its output.
    static string StartIn(string folder)
    {
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true
        };
        using Process process = Process.Start(info);
        // Output is read to the end before WaitForExit, so the child cannot block on a full pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void AHexSwitchedOffInTheConfigIsLeftOutAfterARestart()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        StartIn(folder);
        string config = Path.Combine(folder, "BepInEx", "config", "obnozo.weightedhexdrops.cfg");
        File.WriteAllText(config, File.ReadAllText(config).Replace("Creep = true", "Creep = false"));
        string output = StartIn(folder);
        // Single fails unless exactly one line has the prefix; Substring(27) drops the 27
        // characters of "Hexes in the item catalog: ", leaving text such as "WeightedHexEclipse,
        // WeightedHexInflation" to split.
        string[] hexes = output.Split('\n').Single(line => line.StartsWith("Hexes in the item catalog: "))
            .Substring(27).Trim().Split(", ");
        Assert.DoesNotContain("WeightedHexCreep", hexes);
        Assert.All(Names.Skip(1), name => Assert.Contains("WeightedHex" + name, hexes));
        Assert.DoesNotContain("[Error", output);
        Directory.Delete(folder, true);
    }
}
