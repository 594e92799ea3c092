/*
 * Recolours items according to a rarity looked up by item name. It patches the game's item colour
 * getters so that items marked common or rare, and one named reincarnation item, report the tier
 * 1, tier 3 or boss colour. It also repaints the green outline pixels of their icons to match.
 * Install resolves every game type and member by reflection and stores them in static fields,
 * which the Harmony postfixes then read, so Install must run before any patched method fires.
 * Inventory icons are recoloured when their item index is set or their sprite finishes loading,
 * and logbook tiles and pages bind their image to a colour so that a sprite loading later can
 * still be recoloured.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class HexRarityColors
{
    /// <summary>
    /// Boxed values of the game's colour enum, parsed by name at install; GetRarityColor returns
    /// one of the first two, so Equals against them can tell common from rare.
    /// </summary>
    private static object? commonColor, rareColor, reincarnationColor;
    private static MethodInfo? getItemDef, getColor;
    private static FieldInfo? asyncImage, renderer, spriteReference;
    private static PropertyInfo? iconItemIndex, texture, spriteResult;
    private static Type? iconType;
    /// <summary>
    /// Maps a source texture and colour enum value to its recoloured copy; a null value records a
    /// failed recolour so it is not retried, and BindLogbookImage scans the values to find a copy's
    /// source.
    /// </summary>
    private static readonly Dictionary<(Texture2D, object), Texture2D?> RecoloredIcons = new();
    /// <summary>
    /// Logbook images bound to a colour, so ApplyLoadedOutline can recolour a sprite that loads
    /// after binding; weak keys let destroyed images drop out.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Component, object> LogbookColors = new();
    private static ManualLogSource? logger;
    private static Type? imageType, childLocatorType;
    private static MethodInfo? findChild, getPickupDef;
    private static FieldInfo? entryPickup, pickupItemIndex, entryColor, entryBackground,
                              pageImage;
    private static PropertyInfo? commonBackground, rareBackground;
    private static MethodInfo? getTierDef;
    private static FieldInfo? tierBackground;
    private static object? bossTier;

    internal static void Install(ManualLogSource log)
    {
        logger = log;
        var harmony = new Harmony("obnozo.weightedhexdrops.raritycolors");
        // The getter patches come first: if any lookup in this block fails, UnpatchSelf undoes
        // them and neither outlines nor logbook colours are installed.
        try
        {
            var itemType = AccessTools.TypeByName("RoR2.ItemDef")!;
            var colorIndex = AccessTools.PropertyGetter(itemType, "colorIndex")!;
            var darkColor = AccessTools.PropertyGetter(itemType, "darkColorIndex")!;
            // Tier1Item, Tier3Item and BossItem are the colours used for rarity 0, rarity 2 and
            // the reincarnation item.
            commonColor = Enum.Parse(colorIndex.ReturnType, "Tier1Item");
            rareColor = Enum.Parse(colorIndex.ReturnType, "Tier3Item");
            reincarnationColor = Enum.Parse(colorIndex.ReturnType, "BossItem");
            // ApplyColor is closed over the enum type here so its ref result parameter matches the
            // getters' return type.
            var postfix = new HarmonyMethod(AccessTools.Method(typeof(HexRarityColors), nameof(ApplyColor))
                .MakeGenericMethod(colorIndex.ReturnType));
            harmony.Patch(colorIndex, postfix: postfix);
            harmony.Patch(darkColor, postfix: postfix);
        }
        catch (Exception e)
        {
            harmony.UnpatchSelf();
            log.LogWarning("Could not install Hex rarity colors: " + e.GetBaseException());
            return;
        }
        // A failure in this block only logs a warning; the colour getters, and any patch already
        // applied here, stay active.
        try
        {
            iconType = AccessTools.TypeByName("RoR2.UI.ItemIcon");
            var argumentsType = AccessTools.TypeByName("RoR2.UI.ItemIcon+SetItemIndexArgs")!;
            iconItemIndex = AccessTools.Property(iconType, "itemIndex");
            asyncImage = AccessTools.Field(iconType, "asyncRawImage");
            imageType = asyncImage.FieldType;
            renderer = AccessTools.Field(imageType, "renderer");
            texture = AccessTools.Property(renderer.FieldType, "texture");
            spriteReference = AccessTools.Field(imageType, "spriteAoDR");
            spriteResult = AccessTools.Property(spriteReference.FieldType, "Result");
            // The parameter lists pin the overloads that take the item index type and the colour
            // enum type.
            getItemDef = AccessTools.Method(AccessTools.TypeByName("RoR2.ItemCatalog")!, "GetItemDef",
                [iconItemIndex.PropertyType])!;
            getColor = AccessTools.Method(AccessTools.TypeByName("RoR2.ColorCatalog")!, "GetColor",
                [commonColor!.GetType()])!;
            harmony.Patch(AccessTools.DeclaredMethod(iconType, "SetItemIndex", [argumentsType]),
                postfix: new HarmonyMethod(typeof(HexRarityColors), nameof(ApplyInventoryOutline)));
            harmony.Patch(AccessTools.DeclaredMethod(imageType, "OnSpriteFound"),
                postfix: new HarmonyMethod(typeof(HexRarityColors), nameof(ApplyLoadedOutline)));
            InstallLogbook();
        }
        catch (Exception e)
        {
            log.LogWarning("Could not install Hex inventory outlines: " + e.GetBaseException());
        }
    }

    private static void InstallLogbook()
    {
        // A separate Harmony id means UnpatchSelf below removes only logbook patches, not the
        // colour and outline patches.
        var harmony = new Harmony("obnozo.weightedhexdrops.logbookcolors");
        try
        {
            var logBook = AccessTools.TypeByName("RoR2.UI.LogBook.LogBookController")!;
            var commonAssets = AccessTools.Inner(logBook, "CommonAssets")!;
            var entryType = AccessTools.TypeByName("RoR2.UI.LogBook.Entry")!;
            var categoryType = AccessTools.TypeByName("RoR2.UI.LogBook.CategoryDef")!;
            var pageType = AccessTools.TypeByName("RoR2.UI.LogBook.LogBookPage")!;
            var pickupIndex = AccessTools.TypeByName("RoR2.PickupIndex")!;
            getPickupDef = AccessTools.Method(AccessTools.TypeByName("RoR2.PickupCatalog")!, "GetPickupDef",
                [pickupIndex])!;
            pickupItemIndex = AccessTools.Field(getPickupDef.ReturnType, "itemIndex")!;
            entryPickup = AccessTools.Field(entryType, "extraData");
            entryColor = AccessTools.Field(entryType, "color");
            entryBackground = AccessTools.Field(entryType, "bgTexture");
            commonBackground = AccessTools.Property(commonAssets, "tier1BgIcon");
            rareBackground = AccessTools.Property(commonAssets, "tier3BgIcon");
            var tierType = AccessTools.TypeByName("RoR2.ItemTier")!;
            bossTier = Enum.Parse(tierType, "Boss");
            getTierDef = AccessTools.Method(AccessTools.TypeByName("RoR2.ItemTierCatalog")!, "GetItemTierDef",
                [tierType])!;
            tierBackground = AccessTools.Field(getTierDef.ReturnType, "bgIconTexture")!;
            childLocatorType = AccessTools.TypeByName("ChildLocator");
            findChild = AccessTools.Method(childLocatorType!, "FindChild", [typeof(string)])!;
            pageImage = AccessTools.Field(pageType, "asyncIconImage");
            harmony.Patch(AccessTools.DeclaredMethod(logBook, "BuildPickupEntries"),
                postfix: new HarmonyMethod(typeof(HexRarityColors), nameof(ColorLogbookEntries)));
            harmony.Patch(AccessTools.DeclaredMethod(categoryType, "InitializeDefault"),
                postfix: new HarmonyMethod(typeof(HexRarityColors), nameof(ColorLogbookTile)));
            harmony.Patch(AccessTools.DeclaredMethod(pageType, "SetEntry"),
                postfix: new HarmonyMethod(typeof(HexRarityColors), nameof(ColorLogbookPage)));
        }
        catch (Exception e)
        {
            harmony.UnpatchSelf();
            logger!.LogWarning("Could not install Hex logbook colors: " + e.GetBaseException());
        }
    }

    /// <summary>
    /// Resolves an entry's item in steps: extraData must be exactly a boxed PickupIndex, which maps
    /// to a pickup def, then to its item index and item def; any missing step gives null.
    /// </summary>
    private static ScriptableObject? GetEntryItem(object? entry)
    {
        var pickup = entry == null ? null : entryPickup!.GetValue(entry);
        if (pickup == null || pickup.GetType() != getPickupDef!.GetParameters()[0].ParameterType)
            return null;
        var def = getPickupDef.Invoke(null, [pickup]);
        return def == null ? null : getItemDef!.Invoke(null, [pickupItemIndex!.GetValue(def)]) as ScriptableObject;
    }

    private static object? GetEntryColor(object? entry)
    {
        var item = GetEntryItem(entry);
        // The Unity bool conversion treats a destroyed item like a missing one.
        return item ? GetRarityColor(item!) : null;
    }

    /// <summary>
    /// Postfix on the built entry array: sets each entry's colour and background to match the
    /// patched colours, leaving entries without a rarity as the game built them.
    /// </summary>
    private static void ColorLogbookEntries(Array __result)
    {
        foreach (var entry in __result)
        {
            var item = GetEntryItem(entry);
            object? index;
            // The reincarnation item gets the boss colour and the boss tier's background texture,
            // matching what ApplyColor reports for it.
            if (item && item!.name == "WeightedHexDropsReincarnation")
            {
                entryColor!.SetValue(entry, (Color)(Color32)getColor!.Invoke(null, [reincarnationColor])!);
                var tier = getTierDef!.Invoke(null, [bossTier!]) as ScriptableObject;
                if (tier && tierBackground!.GetValue(tier) is Texture background && background)
                    entryBackground!.SetValue(entry, background);
            }
            else if ((index = item ? GetRarityColor(item!) : null) != null)
            {
                entryColor!.SetValue(entry, (Color)(Color32)getColor!.Invoke(null, [index])!);
                // GetRarityColor only returns the common or rare value, so anything not common
                // gets the tier 3 background.
                var background = (Equals(index, commonColor)
                    ? commonBackground : rareBackground)!.GetValue(null) as Texture;
                // The first test catches a missing or wrong-typed value, the second a destroyed
                // texture.
                if (background != null && background)
                    entryBackground!.SetValue(entry, background);
            }
        }
    }

    /// <summary>
    /// __0 is the tile object, __1 its entry and __2 its state; tiles in any state other than
    /// Available or New are unbound, so their icon keeps or returns to the game's texture.
    /// </summary>
    private static void ColorLogbookTile(GameObject __0, object __1, object __2)
    {
        var locator = __0.GetComponent(childLocatorType!);
        var iconTransform = locator ? findChild!.Invoke(locator, ["Icon"]) as Transform : null;
        // Without an Icon child, the first matching image anywhere under the tile is used.
        var image = iconTransform ? iconTransform!.GetComponent(imageType!) : __0.GetComponentInChildren(imageType!);
        var state = __2.ToString();
        BindLogbookImage(image, state == "Available" || state == "New" ? __1 : null);
    }

    private static void ColorLogbookPage(Component __instance, object __1)
    {
        BindLogbookImage(pageImage!.GetValue(__instance) as Component, __1);
    }

    /// <summary>
    /// Binds the image to the entry's rarity colour, replacing any earlier binding; a loaded sprite
    /// is recoloured now, otherwise ApplyLoadedOutline does it when the sprite arrives.
    /// </summary>
    private static void BindLogbookImage(Component? image, object? entry)
    {
        if (!image) return;
        var wasBound = LogbookColors.Remove(image!);
        var color = GetEntryColor(entry);
        if (color != null) LogbookColors.Add(image!, color);
        // When nothing is applied but the image was bound before, its renderer may still show a
        // recoloured copy, so the cache is scanned for that copy and its source texture is put
        // back.
        if (color != null
            && spriteResult!.GetValue(spriteReference!.GetValue(image!)) is Sprite sprite && sprite)
            ApplyTexture(image!, sprite!, color!);
        else if (wasBound && renderer!.GetValue(image!) is Component target
                 && texture!.GetValue(target) is Texture2D current)
            foreach (var recolored in RecoloredIcons)
                if (recolored.Value && recolored.Value == current)
                {
                    texture.SetValue(target, recolored.Key.Item1);
                    break;
                }
    }

    /// <summary>
    /// Postfix on SetItemIndex: recolours at once when the sprite is already loaded; a sprite still
    /// loading is handled by ApplyLoadedOutline.
    /// </summary>
    private static void ApplyInventoryOutline(Component __instance)
    {
        if (asyncImage!.GetValue(__instance) is Component image
            && image != null
            && spriteResult!.GetValue(spriteReference!.GetValue(image!)) is Sprite sprite
            && sprite)
            ApplyIconTexture(__instance, image!, sprite!);
    }

    private static void ApplyLoadedOutline(Component __instance, Sprite? __0)
    {
        // The loaded image must be the icon's own async image, not another image under it, before
        // the icon's item index is used; other images are recoloured only through a logbook
        // binding.
        if (__instance.GetComponentInParent(iconType!) is Component icon && icon
            && asyncImage!.GetValue(icon) == (object)__instance)
            ApplyIconTexture(icon, __instance, __0!);
        else if (LogbookColors.TryGetValue(__instance, out var color))
            ApplyTexture(__instance, __0!, color);
    }

    private static void ApplyIconTexture(Component icon, Component image, Sprite sprite)
    {
        // Items without a rarity are left as the game drew them.
        if (getItemDef!.Invoke(null, [iconItemIndex!.GetValue(icon)]) is ScriptableObject item && item &&
            GetRarityColor(item!) is { } color)
            ApplyTexture(image, sprite!, color);
    }

    /// <summary>
    /// Swaps the image's renderer texture for a recoloured copy of the sprite's texture, built once
    /// per texture and colour.
    /// </summary>
    private static void ApplyTexture(Component image, Sprite sprite, object index)
    {
        if (!sprite || renderer!.GetValue(image) is not Component { } target || !target)
            return;
        var source = sprite!.texture;
        var key = (source, index);
        if (!RecoloredIcons.TryGetValue(key, out var recolored))
        {
            // A failure is logged and null is still cached, so the same texture and colour are not
            // tried again.
            try { recolored = source
                ? RecolorTexture(source!, (Color32)getColor!.Invoke(null, [index])!) : null; }
            catch (Exception e) { logger!.LogWarning($"Could not recolor Hex icon {source!.name}: {e.GetBaseException().Message}"); }
            RecoloredIcons.Add(key, recolored);
        }
        if (recolored) texture!.SetValue(target, recolored);
    }

    /// <summary>
    /// Copies the texture through a temporary render texture so its pixels can be read even when
    /// the source is not CPU-readable, then repaints the green pixels in the given colour.
    /// </summary>
    private static Texture2D RecolorTexture(Texture2D source, Color32 outline)
    {
        var result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        // The finally block restores the previously active render texture and releases the buffer;
        // if anything throws, the new texture is destroyed before rethrowing.
        var previous = RenderTexture.active;
        var buffer = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
        try
        {
            Graphics.Blit(source, buffer);
            RenderTexture.active = buffer;
            result.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0, false);
            var pixels = result.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Only clearly green pixels change: alpha above zero, green at least 45, and green
                // at least 1.3 times red and 1.15 times blue; (40, 200, 60) passes since 200 is at
                // least 52 and 69.
                if (p.a == 0 || p.g < 45 || p.g < p.r * 1.3f || p.g < p.b * 1.15f) continue;
                // Brightness follows green, capped at 220: with green 200 the intensity is about
                // 0.909, so outline (255, 100, 50) becomes (231, 90, 45) after truncation, and
                // alpha is kept.
                var intensity = Mathf.Min(1f, p.g / 220f);
                pixels[i] = new Color32((byte)(outline.r * intensity), (byte)(outline.g * intensity),
                    (byte)(outline.b * intensity), p.a);
            }
            result.SetPixels32(pixels);
            result.filterMode = source.filterMode;
            result.wrapMode = source.wrapMode;
            // Uploads without mipmaps and marks the texture non-readable, dropping its CPU copy.
            result.Apply(false, true);
            return result;
        }
        catch { UnityEngine.Object.Destroy(result); throw; }
        finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(buffer); }
    }

    /// <summary>
    /// T is the colour enum type found at install, so the boxed value casts back directly; the dark
    /// getter gets the dark variant of the same colour. Items with no rarity keep the game's value.
    /// </summary>
    private static void ApplyColor<T>(ScriptableObject __instance, ref T __result, MethodBase __originalMethod)
    {
        // The reincarnation item reports the boss colour whatever the rarity lookups say.
        var result = __instance!.name == "WeightedHexDropsReincarnation"
            ? reincarnationColor : GetRarityColor(__instance!);
        // The dark name is built from the enum value's name, so Tier1Item becomes Tier1ItemDark,
        // which Enum.Parse must find in the enum.
        if (result != null)
            __result = __originalMethod.Name == "get_darkColorIndex" ? (T)Enum.Parse(typeof(T), result + "Dark") : (T)result;
    }

    /// <summary>
    /// Rarity comes from HallowedConceptsRework.Rarity by item name, falling back to
    /// HexShapePreviews.GetRarity; 0 maps to the tier 1 colour, 2 to tier 3, and any other value to
    /// null.
    /// </summary>
    private static object? GetRarityColor(ScriptableObject item)
    {
        if (!HallowedConceptsRework.Rarity.TryGetValue(item!.name, out var rarity))
            rarity = HexShapePreviews.GetRarity(item!.name);
        return rarity switch { 0 => commonColor, 2 => rareColor, _ => null };
    }
}
