/*
 * Adds up to twelve extra item definitions to the game's item catalog at runtime, with their icons
 * and 3D models read from an embedded binary resource. Install reads the config toggles, records
 * each enabled shape's rarity and patches RoR2 methods through Harmony. When ItemCatalog.Init
 * runs, Register first appends the new definitions to the content manager's item array, then
 * IndexModels maps each item index the catalog assigned to its prefab. Further patches supply
 * display text and let these items be selected in the logbook. FindModel builds each prefab's
 * material on first request, from the atlas that ReadModel left pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

internal static class HexShapePreviews
{
    /// <summary>
    /// Names are grouped in fours, one group per rarity: indices 0-3 are rarity 0, 4-7 rarity 1 and
    /// 8-11 rarity 2, so "Misfire" at index 5 gives 5 / 4 = 1.
    /// </summary>
    private const int ShapesPerRarity = 4;
    private static readonly string[] Names =
    {
        "Creep", "Eclipse", "Inflation", "Impatience",
        "Calamity", "Misfire", "Disorientation", "Regression",
        "Evolution", "Withdrawal", "Impersonation", "Resurrection"
    };

    /// <summary>
    /// Icons are 128x128 RGBA, which is 65536 bytes each in the resource.
    /// </summary>
    private const int IconSize = 128;
    private const float RiverStoneScale = 1.25f;
    private const float OvalStoneScale = 1.15f;
    private static int Count { get { return Names.Length; } }

    private const string NamePrefix = "WeightedHex";
    /// <summary>
    /// Keys are the boxed itemIndex values read after catalog Init, not the definitions themselves.
    /// </summary>
    private static readonly Dictionary<object, GameObject> Models = new Dictionary<object, GameObject>();
    private static readonly ScriptableObject[] Definitions = new ScriptableObject[Count];
    private static readonly GameObject[] Prefabs = new GameObject[Count];
    /// <summary>
    /// Atlases read from the resource whose material has not been built yet; FindModel consumes
    /// each entry once.
    /// </summary>
    private static readonly Dictionary<GameObject, Texture2D> Atlases = new Dictionary<GameObject, Texture2D>();
    private static readonly bool[] Enabled = new bool[Count];
    private static FieldInfo contentItems;
    private static PropertyInfo itemIndex;
    private static int enabledCount;
    private static bool registered;

    /// <summary>
    /// For example, "WeightedHexCalamity" strips to "Calamity", index 4, rarity 1; a name without
    /// the prefix or with an unknown suffix gives -1.
    /// </summary>
    internal static int GetRarity(string internalName)
    {
        if (!internalName.StartsWith(NamePrefix, StringComparison.Ordinal)) return -1;
        int index = Array.IndexOf(Names, internalName.Substring(NamePrefix.Length));
        return index >= 0 ? index / ShapesPerRarity : -1;
    }

    internal static void Install(ConfigFile config)
    {
        for (int i = 0; i < Count; i++)
        {
            string name = Names[i];
            Enabled[i] = config.Bind(
                "Custom Hexes", name, true,
                "Enable Hex of " + name + ". Restart the game after changing this setting."
            ).Value;
        }
        // enabledCount sizes the extended item array in Register, so it must be counted before any
        // patch can run.
        for (int i = 0; i < Count; i++)
        {
            if (!Enabled[i]) continue;
            enabledCount++;
            HallowedConceptsRework.Rarity.Add(NamePrefix + Names[i], i / ShapesPerRarity);
        }
        // With nothing enabled, no patches are applied and the catalog is left as it is.
        if (enabledCount == 0) return;

        var harmony = new Harmony("obnozo.weightedhexdrops.shapepreviews");
        Type catalog = AccessTools.TypeByName("RoR2.ItemCatalog");
        Type definition = AccessTools.TypeByName("RoR2.ItemDef");
        Type language = AccessTools.TypeByName("RoR2.Language");
        // _itemDefs is read and written as a static field, so GetValue and SetValue are passed
        // null.
        contentItems = AccessTools.Field(AccessTools.TypeByName("RoR2.ContentManagement.ContentManager"), "_itemDefs");
        itemIndex = AccessTools.Property(definition, "itemIndex");
        // The prefix must add the definitions before Init assigns item indices, and the postfix
        // reads those indices once they exist.
        harmony.Patch(
            AccessTools.DeclaredMethod(catalog, "Init"),
            prefix: new HarmonyMethod(typeof(HexShapePreviews), "Register"),
            postfix: new HarmonyMethod(typeof(HexShapePreviews), "IndexModels")
        );
        harmony.Patch(
            AccessTools.DeclaredMethod(language, "GetLocalizedStringByToken"),
            postfix: new HarmonyMethod(typeof(HexShapePreviews), "Localize")
        );
        var controller = AccessTools.TypeByName("RoR2.UI.LogBook.LogBookController");
        harmony.Patch(
            AccessTools.DeclaredMethod(controller, "CanSelectItemEntry"),
            postfix: new HarmonyMethod(typeof(HexShapePreviews), "IncludeInLogbook")
        );
    }
    /// <summary>
    /// Returns null for a null or unknown index. The Hopoo deferred shader is preferred, then
    /// Unlit/Texture, then Unity's default material.
    /// </summary>
    internal static GameObject FindModel(object index)
    {
        GameObject prefab;
        if (index == null || !Models.TryGetValue(index, out prefab)) return null;
        Texture2D atlas;
        if (Atlases.TryGetValue(prefab, out atlas))
        {
            Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
            Shader shader = Array.Find(loaded, candidate => candidate && candidate.isSupported && candidate.name == "Hopoo Games/Deferred/Standard");
            if (!shader) shader = Array.Find(loaded, candidate => candidate && candidate.isSupported && candidate.name == "Unlit/Texture");
            Material material = shader ? new Material(shader) : new Material(Resources.GetBuiltinResource<Material>("Default-Material.mat"));
            material.mainTexture = atlas;
            ApplyGlyphEmission(material, atlas);
            prefab.GetComponent<MeshRenderer>().sharedMaterial = material;
            // Removing the atlas means later calls for the same prefab return it with the material
            // already set.
            Atlases.Remove(prefab);
        }
        return prefab;
    }

    /// <summary>
    /// Each shape's resource record is a 128x128 icon, a 256x256 atlas, an int vertex count, then
    /// five floats per vertex. A disabled shape is skipped by seeking (16384 + 65536) * 4 = 327680
    /// bytes, reading its count, then seeking count * 20 bytes.
    /// </summary>
    private static void Register()
    {
        // Guards against a second Init call appending the same items again.
        if (registered) return;
        var vanilla = (Array)contentItems.GetValue(null);
        Type definitionType = vanilla.GetType().GetElementType();
        // Exactly enabledCount slots follow the vanilla items, and the loop fills one of them for
        // each enabled shape.
        var all = Array.CreateInstance(definitionType, vanilla.Length + enabledCount);
        Array.Copy(vanilla, all, vanilla.Length);
        // The "Hex" value is parsed from the type of the tier property, so it takes whatever enum
        // that property uses.
        object hex = Enum.Parse(AccessTools.Property(definitionType, "tier").PropertyType, "Hex");

        using (var reader = new BinaryReader(typeof(HexShapePreviews).Assembly.GetManifestResourceStream("HexShapePreviews.bin")))
        {
            // The host is inactive and kept across scene loads, so the prefabs stay hidden and are
            // not destroyed.
            var host = new GameObject("Hex shape preview storage");
            host.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(host);
            int appended = vanilla.Length;
            for (int index = 0; index < Count; index++)
            {
                if (!Enabled[index])
                {
                    reader.BaseStream.Seek((IconSize * IconSize + 256 * 256) * 4, SeekOrigin.Current);
                    int skippedVertices = reader.ReadInt32();
                    reader.BaseStream.Seek(skippedVertices * 5L * 4L, SeekOrigin.Current);
                    continue;
                }
                string name = NamePrefix + Names[index];
                var item = ScriptableObject.CreateInstance(definitionType);
                item.name = name;
                Set(item, "nameToken", name);
                Set(item, "pickupToken", name + "Pickup");
                Set(item, "descriptionToken", name + "Description");
                // The lore token reuses the description token.
                Set(item, "loreToken", name + "Description");
                Set(item, "deprecatedTier", hex);
                Set(item, "canRemove", true);
                Texture2D icon = ReadTexture(reader, IconSize, IconSize);
                Set(item, "pickupIconSprite", Sprite.Create(icon, new Rect(0, 0, IconSize, IconSize), Vector2.one * 0.5f));
                // The first shape of each group of four is scaled by 1.25, and the other three by
                // 1.15.
                float scale = index % ShapesPerRarity == 0 ? RiverStoneScale : OvalStoneScale;
                Prefabs[index] = ReadModel(reader, name, host.transform, scale);
                Definitions[index] = item;
                all.SetValue(item, appended++);
            }
            contentItems.SetValue(null, all);
            registered = true;
        }
    }

    /// <summary>
    /// Vertices form an unindexed triangle list: triangles[i] = i, so each three consecutive
    /// vertices make one face. Positions are scaled, then tilted by a fixed rotation.
    /// </summary>
    private static GameObject ReadModel(BinaryReader reader, string name, Transform root, float scale)
    {
        Texture2D atlas = ReadTexture(reader, 256, 256);
        int vertexCount = reader.ReadInt32();
        var vertices = new Vector3[vertexCount];
        var uv = new Vector2[vertexCount];
        var triangles = new int[vertexCount];
        Quaternion orientation = Quaternion.Euler(-16, 12, -9);
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = orientation * (new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * scale);
            uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            triangles[i] = i;
        }
        var mesh = new Mesh { name = name, vertices = vertices, uv = uv, triangles = triangles };
        // Normals come from the triangles because the resource stores only positions and UVs.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        var model = new GameObject(name);
        model.transform.SetParent(root, false);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>();
        Atlases.Add(model, atlas);
        return model;
    }

    /// <summary>
    /// Does nothing unless the material has an emission texture slot. Each pixel becomes grey (g -
    /// b - 12) * 2, clamped to 0-255: g=100 and b=40 give 96, and any pixel with g &lt;= b + 12
    /// gives 0.
    /// </summary>
    private static void ApplyGlyphEmission(Material material, Texture2D atlas)
    {
        if (!material.HasProperty("_EmTex") && !material.HasProperty("_EmissionMap")) return;
        Color32[] pixels = atlas.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 pixel = pixels[i];
            byte glyph = (byte)Mathf.Clamp((pixel.g - pixel.b - 12) * 2, 0, 255);
            pixels[i] = new Color32(glyph, glyph, glyph, 255);
        }
        var emission = new Texture2D(atlas.width, atlas.height, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        emission.SetPixels32(pixels);
        // The emission copy is made non-readable, as nothing reads its pixels again.
        emission.Apply(false, true);
        ReincarnationHex.ApplyEmission(
            material, emission, new Color(0.59f, 0.86f, 0.25f), 1.05f
        );
    }

    /// <summary>
    /// Loads width * height * 4 raw RGBA32 bytes. The texture stays readable, which
    /// ApplyGlyphEmission needs in order to call GetPixels32 on the atlas.
    /// </summary>
    private static Texture2D ReadTexture(BinaryReader reader, int width, int height)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.LoadRawTextureData(reader.ReadBytes(width * height * 4));
        texture.Apply(false, false);
        return texture;
    }

    /// <summary>
    /// Rebuilt from scratch on each Init. Definitions of disabled shapes are null and are skipped.
    /// </summary>
    private static void IndexModels()
    {
        Models.Clear();
        for (int i = 0; i < Count; i++)
            if (Definitions[i]) Models.Add(itemIndex.GetValue(Definitions[i]), Prefabs[i]);
    }

    /// <summary>
    /// __0 is the definition being checked. The result is forced to true only for these
    /// definitions; all others keep the original answer.
    /// </summary>
    private static void IncludeInLogbook(ScriptableObject __0, ref bool __result)
    {
        if (__0 && Array.IndexOf(Definitions, __0) >= 0) __result = true;
    }

    /// <summary>
    /// An entry in HexDescriptions.Text takes priority. Otherwise a bare name token such as
    /// "WeightedHexEclipse" becomes "Hex of Eclipse", and any other token keeps its original text.
    /// </summary>
    private static void Localize(string __0, ref string __result)
    {
        string text;
        if (__0 != null && HexDescriptions.Text.TryGetValue(__0, out text))
        {
            __result = text;
            return;
        }
        for (int index = 0; index < Count; index++)
        {
            if (__0 == NamePrefix + Names[index]) __result = "Hex of " + Names[index];
        }
    }

    /// <summary>
    /// Looks up the field by name on the runtime type of the definition and sets it through
    /// reflection.
    /// </summary>
    private static void Set(ScriptableObject item, string name, object value)
    {
        AccessTools.Field(item.GetType(), name).SetValue(item, value);
    }
}
