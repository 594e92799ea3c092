/*
 * Tests that hexes take rarity colours in their ItemDef colour indexes, inventory icons, logbook
 * entries, logbook tiles and logbook pages. Outline makes a two-pixel sprite: the first pixel is a
 * full-green outline pixel, and the second is red and left alone by any recolour. Drawn reads back
 * what an image shows, and In builds the expected pixels for a rarity colour. A recoloured icon
 * therefore shows the rarity colour followed by the unchanged red. CommonA's icon keeps green and
 * red.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using RoR2.UI.LogBook;
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class RarityColourTests
{
    /// <summary>
    /// Green is the outline colour that recolouring replaces; Red checks that other pixels stay as
    /// they are.
    /// </summary>
    static readonly Color32 Green = new Color32(0, 220, 0, 255), Red = new Color32(200, 50, 50, 255);

    // An icon with one outline pixel (full green) and one red pixel that no recolour touches.
    static Sprite Outline()
    {
        // Built without mipmaps, so the sprite texture is exactly the two pixels.
        var texture = new Texture2D(2, 1, TextureFormat.RGBA32, false);
        texture.SetPixels32(new[] { Green, Red });
        return Sprite.Create(texture, new Rect(0, 0, 2, 1), Vector2.one * 0.5f);
    }

    // The pixels an image draws, copied through a render target (the recoloured texture is not readable).
    static Color32[] Drawn(Image image)
    {
        Texture texture = image.renderer.texture;
        RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(texture, target);
        // ReadPixels reads from the active render texture, so the target is made active for the
        // copy and cleared afterwards.
        RenderTexture.active = target;
        var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
        copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0, false);
        RenderTexture.active = null;
        return copy.GetPixels32();
    }

    /// <summary>
    /// The expected pixels after a recolour: the outline in the rarity colour, and the second pixel
    /// still red.
    /// </summary>
    static Color32[] In(ColorIndex colour) => new[] { ColorCatalog.GetColor(colour), Red };

    static PickupIndex Pickup(string item) => PickupCatalog.FindPickupIndex(Game.Item(item));

    [Fact]
    public void HexColourIndexesFollowRarityWithReincarnationAsBoss()
    {
        Game.NewRun();
        ItemDef Def(string name) => ItemCatalog.GetItemDef(Game.Item(name));
        Assert.Equal(ColorIndex.Tier1Item, Def("HexHaunting").colorIndex);
        Assert.Equal(ColorIndex.Tier1ItemDark, Def("WeightedHexCreep").darkColorIndex);
        Assert.Equal(ColorIndex.Tier3ItemDark, Def("Blindness").darkColorIndex);
        Assert.Equal(ColorIndex.Tier3Item, Def("WeightedHexResurrection").colorIndex);
        // Reincarnation uses the boss colours for both its light and dark index.
        Assert.Equal(ColorIndex.BossItem, Def("WeightedHexDropsReincarnation").colorIndex);
        Assert.Equal(ColorIndex.BossItemDark, Def("WeightedHexDropsReincarnation").darkColorIndex);
        // Misfire has no rarity colour.
        Assert.Equal(ColorIndex.None, Def("WeightedHexMisfire").colorIndex);
        Assert.Equal(ColorIndex.Tier2Item, Def("UncommonA").colorIndex);
    }

    [Fact]
    public void InventoryIconOutlinesTakeTheRarityColourAlsoWhenTheSpriteComesLater()
    {
        Game.NewRun();
        var icon = new GameObject("ItemIcon").AddComponent<ItemIcon>();
        // Here the sprite is found before the item index is set; the next icon sets them the other
        // way round.
        icon.asyncRawImage.OnSpriteFound(Outline());
        icon.SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = Game.Item("Blindness") });
        Assert.Equal(In(ColorIndex.Tier3Item), Drawn(icon.asyncRawImage));
        var later = new GameObject("ItemIcon").AddComponent<ItemIcon>();
        later.SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = Game.Item("WeightedHexCreep") });
        later.asyncRawImage.OnSpriteFound(Outline());
        Assert.Equal(In(ColorIndex.Tier1Item), Drawn(later.asyncRawImage));
        var plain = new GameObject("ItemIcon").AddComponent<ItemIcon>();
        plain.SetItemIndex(new ItemIcon.SetItemIndexArgs { itemIndex = Game.Item("CommonA") });
        plain.asyncRawImage.OnSpriteFound(Outline());
        // CommonA's icon keeps its original pixels.
        Assert.Equal(new[] { Green, Red }, Drawn(plain.asyncRawImage));
    }

    [Fact]
    public void LogbookEntriesOfHexesGetTheRarityColourAndBackground()
    {
        Game.NewRun();
        // Blank background textures are set here so the entries can be checked by reference.
        LogBookController.CommonAssets.tier1BgIcon = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        LogBookController.CommonAssets.tier3BgIcon = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        Entry[] entries = LogBookController.BuildPickupEntries();
        Entry Of(string item) => entries.Single(entry => (PickupIndex)entry.extraData == Pickup(item));
        Assert.Equal(ColorCatalog.GetColor(ColorIndex.BossItem), Of("WeightedHexDropsReincarnation").color);
        Assert.Same(ItemTierCatalog.GetItemTierDef(ItemTier.Boss).bgIconTexture, Of("WeightedHexDropsReincarnation").bgTexture);
        Assert.Equal(ColorCatalog.GetColor(ColorIndex.Tier1Item), Of("Mimicry").color);
        Assert.Same(LogBookController.CommonAssets.tier1BgIcon, Of("Mimicry").bgTexture);
        Assert.Equal(ColorCatalog.GetColor(ColorIndex.Tier3Item), Of("WeightedHexEvolution").color);
        Assert.Same(LogBookController.CommonAssets.tier3BgIcon, Of("WeightedHexEvolution").bgTexture);
        // LowerHealing gets no background texture.
        Assert.Null(Of("LowerHealing").bgTexture);
    }

    [Fact]
    public void LogbookTilesAndPagesOfHexesAreRecolouredAndRestoredWhenReused()
    {
        Game.NewRun();
        var entry = new Entry { extraData = Pickup("HexMountain") };
        var tile = new GameObject("Tile");
        tile.AddComponent<ChildLocator>();
        var iconObject = new GameObject("Icon");
        iconObject.transform.SetParent(tile.transform);
        Image image = iconObject.AddComponent<Image>();
        Sprite sprite = Outline();
        image.OnSpriteFound(sprite);
        // A tile is recoloured when its entry is available.
        CategoryDef.InitializeDefault(tile, entry, EntryStatus.Available);
        Assert.Equal(In(ColorIndex.Tier3Item), Drawn(image));
        CategoryDef.InitializeDefault(tile, entry, EntryStatus.Locked);
        // Marking the same tile locked puts the original sprite texture back.
        Assert.Same(sprite.texture, image.renderer.texture);
        var page = new GameObject("Page").AddComponent<LogBookPage>();
        page.SetEntry(EntryStatus.Available, entry);
        // The page gets its sprite only after SetEntry and is still recoloured.
        page.asyncIconImage.OnSpriteFound(Outline());
        Assert.Equal(In(ColorIndex.Tier3Item), Drawn(page.asyncIconImage));
    }
}
