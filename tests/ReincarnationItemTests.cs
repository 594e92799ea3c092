/*
 * Tests for the Hex of Reincarnation item: its catalogue registration, name and description,
 * logbook selection, and its stone model on a pickup display. Show puts an item's pickup on a new
 * PickupDisplay. MeshName reads the mesh of whatever model the display built, and returns null
 * when there is no model or no MeshFilter.
 */
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.LogBook;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class ReincarnationItemTests
{
    // A display showing the item's pickup, its model built by RebuildModel(null) as the game does.
    internal static PickupDisplay Show(ItemIndex item, bool hidden = false)
    {
        var display = new GameObject("Display").AddComponent<PickupDisplay>();
        display.SetPickupIndex(PickupCatalog.FindPickupIndex(item), hidden);
        return display;
    }

    internal static string MeshName(PickupDisplay display) =>
        display.modelObject ? display.modelObject.GetComponent<MeshFilter>()?.sharedMesh.name : null;

    [Fact]
    public void ReincarnationIsRegisteredNamedSelectableAndShownWithItsModel()
    {
        Game.NewRun();
        ItemDef def = ItemCatalog.GetItemDef(Game.Item("WeightedHexDropsReincarnation"));
        Assert.Equal(ItemTier.Hex, def.tier);
        // Tagged as world-unique and kept out of drop lists; the item can't be removed.
        Assert.Equal(new[] { ItemTag.WorldUnique, ItemTag.IgnoreForDropList }, def.tags);
        Assert.False(def.canRemove);
        Assert.Equal("Hex of Reincarnation", Language.GetLocalizedStringByToken(def.nameToken));
        Assert.StartsWith("Bring together the remnants", Language.GetLocalizedStringByToken(def.descriptionToken));
        Assert.True(LogBookController.CanSelectItemEntry(def));
        PickupDisplay display = Show(def.itemIndex);
        Assert.Equal("Hex of Reincarnation stone", MeshName(display));
        Assert.True(display.modelObject.activeInHierarchy);
        // The model is built under the display and is active.
        Assert.Equal(display.transform, display.modelObject.transform.parent);
    }

    [Fact]
    public void AGivenModelAHiddenDisplayAndOtherItemsAreLeftToTheGame()
    {
        Game.NewRun();
        ItemIndex item = Game.Item("WeightedHexDropsReincarnation");
        // A hidden display gets no model.
        Assert.Null(Show(item, hidden: true).modelObject);
        PickupDisplay display = Show(item);
        var given = new GameObject("Given");
        // A model passed in is kept as the display's model.
        display.RebuildModel(given);
        Assert.Same(given, display.modelObject);
        // CommonA's display has no named mesh.
        Assert.Null(MeshName(Show(Game.Item("CommonA"))));
    }

    [Fact]
    public void ASecondCatalogStartRegistersNothingTwice()
    {
        Game.NewRun();
        ItemCatalog.Init();
        // Calling Init a second time still leaves exactly 13 WeightedHex item definitions.
        Assert.Equal(13, ContentManager._itemDefs.Count(def => def.name.StartsWith("WeightedHex")));
        // Creep's mesh still carries its own name after the repeated start.
        Assert.Equal("WeightedHexCreep", MeshName(Show(Game.Item("WeightedHexCreep"))));
    }
}
