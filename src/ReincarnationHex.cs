/*
 * Adds an item whose tier is the enum value named Hex to the game's item content at runtime, and
 * gives it text, a logbook entry and a 3D pickup model built in code. Install must run first: it
 * caches reflection handles and Harmony-patches localization, item catalog initialization, the
 * logbook check and pickup display rebuilding. RegisterItem appends the definition to the content
 * manager's item array before the catalog initializes, and CreateItem keeps the icon texture in a
 * static field. The first display of this item makes PreparePickupModel build and cache the mesh
 * and material from that icon and a second embedded texture. Displays of other items take their
 * model from HexShapePreviews.FindModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class ReincarnationHex
{
    /// <summary>
    /// Object name of the item; RegisterItem uses it to detect an existing copy and
    /// IncludeInLogbook uses it to recognize the item.
    /// </summary>
    internal const string InternalName = "WeightedHexDropsReincarnation";

    private const string NameToken = "WEIGHTEDHEXDROPS_REINCARNATION_NAME";
    private const string PickupToken = "WEIGHTEDHEXDROPS_REINCARNATION_PICKUP";
    private const string DescriptionToken = "WEIGHTEDHEXDROPS_REINCARNATION_DESC";
    private const string Description =
        "Bring together the remnants of the fallen. Where life takes root, let the blade fall.";
    /// <summary>
    /// Edge length in pixels of the icon and the back texture; both embedded resources are read as
    /// IconSize*IconSize*4 bytes of RGBA32, which is 65536 bytes.
    /// </summary>
    private const int IconSize = 128;

    /// <summary>
    /// Outline of the stone in icon pixel coordinates with y growing downward, in the order that
    /// makes DistanceToStoneEdge positive inside; it shapes the mesh silhouette, its UVs and the
    /// soot border.
    /// </summary>
    private static readonly Vector2[] Stone =
    {
        new Vector2(26f, 14f),
        new Vector2(67f, 7f),
        new Vector2(101f, 19f),
        new Vector2(119f, 45f),
        new Vector2(116f, 81f),
        new Vector2(96f, 111f),
        new Vector2(57f, 121f),
        new Vector2(22f, 106f),
        new Vector2(9f, 77f),
        new Vector2(10f, 43f)
    };

    private static ManualLogSource log;
    /// <summary>
    /// Created once by RegisterItem and reused if the catalog initializes again; pickups are
    /// matched against its item index.
    /// </summary>
    private static ScriptableObject definition;
    private static FieldInfo contentItems;
    private static FieldInfo pickupItemIndex;
    private static FieldInfo hidden;
    private static MethodInfo getPickupIndex;
    private static MethodInfo getPickupDef;
    private static MethodInfo destroyModel;
    private static PropertyInfo itemIndex;
    private static PropertyInfo localModelPivot;
    /// <summary>
    /// Built by CreateItem and left readable, because CreateModel copies its pixels into the world
    /// texture.
    /// </summary>
    private static Texture2D icon;
    /// <summary>
    /// Built on the first reincarnation pickup display; after a failure it stays null, so later
    /// displays try again.
    /// </summary>
    private static GameObject modelPrefab;
    /// <summary>
    /// Keeps model errors to one log entry.
    /// </summary>
    private static bool reportedModelError;

    /// <summary>
    /// The reflection handles used by PreparePickupModel are cached before RebuildModel is patched,
    /// and contentItems is set before ItemCatalog.Init can run RegisterItem.
    /// </summary>
    internal static void Install(ManualLogSource logger)
    {
        log = logger;
        Harmony harmony = new Harmony("hexmaker.weightedhexdrops.reincarnation");
        Type catalog = AccessTools.TypeByName("RoR2.ItemCatalog");
        Type language = AccessTools.TypeByName("RoR2.Language");
        harmony.Patch(AccessTools.DeclaredMethod(language, "GetLocalizedStringByToken"),
            postfix: new HarmonyMethod(typeof(ReincarnationHex), "Localize"));
        contentItems = AccessTools.Field(
            AccessTools.TypeByName("RoR2.ContentManagement.ContentManager"), "_itemDefs");
        harmony.Patch(AccessTools.DeclaredMethod(catalog, "Init"),
            prefix: new HarmonyMethod(typeof(ReincarnationHex), "RegisterItem"),
            postfix: new HarmonyMethod(typeof(ReincarnationHex), "LogRegisteredIndex"));
        Type logbook = AccessTools.TypeByName("RoR2.UI.LogBook.LogBookController");
        harmony.Patch(AccessTools.DeclaredMethod(logbook, "CanSelectItemEntry"),
            postfix: new HarmonyMethod(typeof(ReincarnationHex), "IncludeInLogbook"));
        Type pickupDisplay = AccessTools.TypeByName("RoR2.PickupDisplay");
        getPickupIndex = AccessTools.DeclaredMethod(pickupDisplay, "GetPickupIndex");
        // The overload is chosen by the return type of GetPickupIndex, so PreparePickupModel can
        // pass that value on unchanged.
        getPickupDef = AccessTools.Method(AccessTools.TypeByName("RoR2.PickupCatalog"),
            "GetPickupDef", new Type[] { getPickupIndex.ReturnType });
        pickupItemIndex = AccessTools.Field(getPickupDef.ReturnType, "itemIndex");
        localModelPivot = AccessTools.Property(pickupDisplay, "localModelPivotPosition");
        hidden = AccessTools.Field(pickupDisplay, "hidden");
        destroyModel = AccessTools.DeclaredMethod(pickupDisplay, "DestroyModel");
        itemIndex = AccessTools.Property(AccessTools.TypeByName("RoR2.ItemDef"), "itemIndex");
        harmony.Patch(AccessTools.DeclaredMethod(pickupDisplay, "RebuildModel"),
            prefix: new HarmonyMethod(typeof(ReincarnationHex), "PreparePickupModel"));
    }

    /// <summary>
    /// Harmony prefix on PickupDisplay.RebuildModel; __0 is its first argument, a model object
    /// passed by reference that this method may fill with a new instance.
    /// </summary>
    private static void PreparePickupModel(Component __instance, ref GameObject __0)
    {
        // A supplied model or a hidden display is left to the original method.
        if (__0 || (bool)hidden.GetValue(__instance)) return;
        object pickupIndex = getPickupIndex.Invoke(__instance, null);
        object pickupDef = getPickupDef.Invoke(null, new object[] { pickupIndex });
        if (pickupDef == null) return;
        object value = pickupItemIndex.GetValue(pickupDef);
        // A match with the registered definition's item index selects the stone; every other item
        // asks HexShapePreviews for a model.
        bool isReincarnation = definition && object.Equals(value, itemIndex.GetValue(definition));
        try
        {
            GameObject sourceModel = isReincarnation ? null : HexShapePreviews.FindModel(value);
            // Items without a preview model keep the default rebuild.
            if (!isReincarnation && !sourceModel)
            {
                return;
            }
            // The mesh needs the icon texture, so it is built here on first use and also written
            // into the definition's pickupModelPrefab field.
            if (isReincarnation && !modelPrefab)
            {
                modelPrefab = CreateModel(icon);
                Set(definition, "pickupModelPrefab", modelPrefab);
                log.LogInfo("Created the Hex of Reincarnation world model.");
            }
            // The old model is removed first; the copy is then parented under the display in local
            // space.
            destroyModel.Invoke(__instance, null);
            GameObject replacement = UnityEngine.Object.Instantiate(
                isReincarnation ? modelPrefab : sourceModel, __instance.transform, false);
            replacement.layer = __instance.gameObject.layer;
            replacement.transform.localPosition = (Vector3)localModelPivot.GetValue(__instance);
            // Activated explicitly so the copy shows even if its source object is inactive.
            replacement.SetActive(true);
            __0 = replacement;
        }
        catch (Exception error)
        {
            // Exceptions raised through reflection calls arrive wrapped, so GetBaseException logs
            // the innermost cause; errors are swallowed so the original rebuild still runs.
            if (!reportedModelError)
            {
                log.LogError("Could not create a custom Hex pickup model: " + error.GetBaseException());
            }
            reportedModelError = true;
        }
    }

    /// <summary>
    /// Postfix on the logbook item check: makes this item's entry selectable and leaves every other
    /// result untouched.
    /// </summary>
    private static void IncludeInLogbook(ScriptableObject __0, ref bool __result)
    {
        if (__0 && __0.name == InternalName) __result = true;
    }

    /// <summary>
    /// Postfix on ItemCatalog.Init: by then the definition has its index, which is read through
    /// reflection and logged as an integer.
    /// </summary>
    private static void LogRegisteredIndex()
    {
        if (!definition) return;
        object index = AccessTools.Property(definition.GetType(), "itemIndex")
            .GetValue(definition);
        log.LogInfo(string.Format("Hex of Reincarnation registered as {0} (item index {1}).",
            InternalName, Convert.ToInt32(index)));
    }

    /// <summary>
    /// Postfix on Language.GetLocalizedStringByToken that replaces the result for the three item
    /// tokens only; loreToken also points at DescriptionToken, so the lore shows the description.
    /// </summary>
    private static void Localize(string __0, ref string __result)
    {
        if (__0 == NameToken)
        {
            __result = "Hex of Reincarnation";
        }
        else if (__0 == PickupToken)
        {
            __result = "An unfinished death.";
        }
        else if (__0 == DescriptionToken)
        {
            __result = Description;
        }
    }

    /// <summary>
    /// Prefix on ItemCatalog.Init that appends the definition to the content manager's static item
    /// array, so the catalog finds it among the loaded items.
    /// </summary>
    private static void RegisterItem()
    {
        try
        {
            Array current = (Array)contentItems.GetValue(null);
            // Taking the element type from the live array gives the replacement array exactly the
            // type the field holds.
            Type itemType = current.GetType().GetElementType();
            foreach (ScriptableObject item in current)
            {
                // An item already named InternalName means registration already happened;
                // appending again would duplicate it.
                if (item && item.name == InternalName) return;
            }
            if (!definition) definition = CreateItem(itemType);
            // Example: a 200-item array is replaced by a 201-item array with the definition at
            // index 200; the old array is not changed in place.
            Array registry = Array.CreateInstance(itemType, current.Length + 1);
            Array.Copy(current, registry, current.Length);
            registry.SetValue(definition, current.Length);
            contentItems.SetValue(null, registry);
        }
        catch (Exception error)
        {
            // A null array, a failed cast or a missing field ends here, and the catalog stays
            // without the item.
            log.LogError("Could not register Hex of Reincarnation: " + error.GetBaseException());
        }
    }

    /// <summary>
    /// Fills the game's item type through field reflection; each Set call throws if its field name
    /// is absent, and RegisterItem reports that.
    /// </summary>
    private static ScriptableObject CreateItem(Type itemType)
    {
        icon = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false)
        {
            name = "Hex of Reincarnation icon",
            wrapMode = TextureWrapMode.Clamp
        };
        using (Stream stream = typeof(ReincarnationHex).Assembly.GetManifestResourceStream("ReincarnationIcon.rgba"))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            // LoadRawTextureData needs exactly width*height*4 bytes for RGBA32; the resource is
            // read as raw pixels with no header.
            icon.LoadRawTextureData(reader.ReadBytes(IconSize * IconSize * 4));
        }
        // No mipmaps are rebuilt and the texture stays readable, which the GetPixels32 call in
        // CreateModel relies on.
        icon.Apply(false, false);
        ScriptableObject item = ScriptableObject.CreateInstance(itemType);
        item.name = InternalName;
        Set(item, "nameToken", NameToken);
        Set(item, "pickupToken", PickupToken);
        Set(item, "descriptionToken", DescriptionToken);
        Set(item, "loreToken", DescriptionToken);
        // The sprite covers the whole texture with its pivot at the center.
        Set(item, "pickupIconSprite", Sprite.Create(icon,
            new Rect(0f, 0f, IconSize, IconSize), Vector2.one * 0.5f));
        Set(item, "canRemove", false);
        Type tagType = AccessTools.TypeByName("RoR2.ItemTag");
        Array tags = Array.CreateInstance(tagType, 2);
        tags.SetValue(Enum.Parse(tagType, "WorldUnique"), 0);
        tags.SetValue(Enum.Parse(tagType, "IgnoreForDropList"), 1);
        Set(item, "tags", tags);
        // The enum type comes from the tier property, but the value is written to the
        // deprecatedTier field.
        object hex = Enum.Parse(AccessTools.Property(itemType, "tier").PropertyType, "Hex");
        Set(item, "deprecatedTier", hex);
        return item;
    }

    private static void Set(ScriptableObject item, string field, object value)
    {
        AccessTools.Field(item.GetType(), field).SetValue(item, value);
    }

    /// <summary>
    /// Builds a lens-shaped stone: 80 outline points (10 Stone corners times 8 steps) on each of 23
    /// rings from front to back, plus a pole at each end, giving 1842 vertices; the front half
    /// shows the icon and the back half the back texture, on one material.
    /// </summary>
    private static GameObject CreateModel(Texture2D icon)
    {
        int ringSize = Stone.Length * 8;
        int frontPole = ringSize * 23;
        int backPole = frontPole + 1;
        Vector3[] positions = new Vector3[backPole + 1];
        Vector2[] uv = new Vector2[positions.Length];
        // Each of the 1840 ring vertices owns one six-index slot: bands 0 to 21 hold quads between
        // neighbouring rings, and band 22 holds the two cap triangles for that outline point.
        int[] triangles = new int[ringSize * 23 * 6];
        Vector2 center = Vector2.one * 0.5f;
        // Ring 11 is where the sine reaches 1 and the silhouette is full size; bands before it
        // form the front and later bands the back.
        const int widestRing = 11;
        positions[frontPole] = new Vector3(0f, 0f, -0.32f);
        positions[backPole] = new Vector3(0f, 0f, 0.32f);
        uv[frontPole] = uv[backPole] = center;
        for (int point = 0; point < ringSize; point++)
        {
            // Example: point 0 is side 0 at amount 0, (26,14); previousCorner lies 80% of the way
            // from (10,43) to (26,14), at (22.8,19.8), and a pull of 0.25 moves the point to
            // (25.2,15.45).
            int side = point / 8;
            float amount = (point % 8) / 8f;
            Vector2 paintedStone = Vector2.Lerp(Stone[side], Stone[(side + 1) % Stone.Length], amount);
            Vector2 previousCorner = Vector2.Lerp(Stone[(side - 1 + Stone.Length) % Stone.Length],
                Stone[side], 0.8f);
            Vector2 nextCorner = Vector2.Lerp(Stone[(side + 1) % Stone.Length],
                Stone[(side + 2) % Stone.Length], 0.2f);
            // Points in the first and last fifth of a side are pulled toward the neighbouring
            // side, which rounds each corner; at amount 0.125 or 0.875 the pull is 0.09375.
            if (amount < 0.2f) paintedStone = Vector2.Lerp(paintedStone, previousCorner,
                0.25f * (1f - amount / 0.2f));
            else if (amount > 0.8f) paintedStone = Vector2.Lerp(paintedStone, nextCorner,
                0.25f * ((amount - 0.8f) / 0.2f));
            // Pixels become UVs with v flipped because Stone y grows downward; (25.2,15.45) gives
            // about (0.197,0.879).
            Vector2 startUv = new Vector2(paintedStone.x / IconSize, 1f - paintedStone.y / IconSize);
            int next = (point + 1) % ringSize;
            for (int lateral = 0; lateral < 23; lateral++)
            {
                // Ring angles run from pi/24 to 23pi/24, so no ring lands on a pole; the depth
                // -0.32*cos puts ring 0 near the front pole and ring 22 near the back pole.
                float rotation = Mathf.PI * (lateral + 1) / 24f;
                float rounding = Mathf.Sin(rotation);
                int vertex = lateral * ringSize + point;
                // The outline is scaled by 1.35 times the sine and shrinks toward the poles; at
                // ring 11, point 0 sits at about (-0.41,0.51).
                Vector2 horizontal = (startUv - center) * (1.35f * rounding);
                float depth = -0.32f * Mathf.Cos(rotation);
                // Shifts each outline column along depth by up to 0.035, one sine period around
                // the outline, warping the stone slightly; the shift fades toward the poles.
                depth += 0.035f * rounding * Mathf.Sin(point * 2f * Mathf.PI / ringSize);
                positions[vertex] = new Vector3(horizontal.x, horizontal.y, depth);
                // UVs shrink toward the icon center as rings approach the poles, so each face
                // shows the whole icon as if projected onto it.
                uv[vertex] = Vector2.Lerp(center, startUv, rounding);
                // The last ring has no outer neighbour; its slots hold the caps written below.
                if (lateral < 22)
                    WriteQuad(triangles, vertex * 6, vertex, lateral * ringSize + next, ringSize);
            }
            int bottom = 22 * ringSize;
            int cap = (bottom + point) * 6;
            // The front cap fans ring 0 to the front pole; the back cap fans ring 22 to the back
            // pole in reversed vertex order.
            triangles[cap] = frontPole;
            triangles[cap + 1] = point;
            triangles[cap + 2] = next;
            triangles[cap + 3] = backPole;
            triangles[cap + 4] = bottom + next;
            triangles[cap + 5] = bottom + point;
        }
        Mesh mesh = new Mesh { name = "Hex of Reincarnation stone" };
        mesh.vertices = positions;
        mesh.uv = uv;
        List<int> dagger = new List<int>();
        List<int> stone = new List<int>();
        // Cap slots are split by triangle: the front cap joins the front bands and the back cap
        // joins the back bands.
        for (int slot = 0; slot < triangles.Length; slot += 6)
        {
            int band = slot / (ringSize * 6);
            if (band == 22)
            {
                for (int index = 0; index < 3; index++)
                {
                    dagger.Add(triangles[slot + index]);
                    stone.Add(triangles[slot + 3 + index]);
                }
            }
            else
            {
                List<int> target = band < widestRing ? dagger : stone;
                for (int offset = 0; offset < 6; offset++)
                    target.Add(triangles[slot + offset]);
            }
        }
        mesh.subMeshCount = 2;
        mesh.SetTriangles(dagger, 0);
        mesh.SetTriangles(stone, 1);
        // Normals are computed while front and back still share the ring 11 vertices and are
        // reused below without recalculation, so shading stays smooth across the widest ring.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        Vector3[] normals = mesh.normals;
        int vertexCount = positions.Length;
        // Each vertex is stored twice, so the back triangles can sample the right half of a
        // 256-wide texture while the front keeps its UVs.
        Vector3[] doubledPositions = new Vector3[vertexCount * 2];
        Vector3[] doubledNormals = new Vector3[vertexCount * 2];
        Vector2[] doubledUv = new Vector2[vertexCount * 2];
        for (int vertex = 0; vertex < vertexCount; vertex++)
        {
            doubledPositions[vertex] = doubledPositions[vertex + vertexCount] = positions[vertex];
            doubledNormals[vertex] = doubledNormals[vertex + vertexCount] = normals[vertex];
            // The body occupies only the segment between x=0.5 and x=127.5 texels.
            float coloredU = (0.5f + uv[vertex].x * (IconSize - 1f)) / 256f;
            doubledUv[vertex] = new Vector2(coloredU, uv[vertex].y);
            doubledUv[vertex + vertexCount] = new Vector2(coloredU + 0.5f, uv[vertex].y);
        }
        // Back triangles are renumbered to the second copy and merged into one list, giving a
        // single submesh.
        foreach (int index in stone) dagger.Add(index + vertexCount);
        mesh.Clear();
        mesh.vertices = doubledPositions;
        mesh.normals = doubledNormals;
        mesh.uv = doubledUv;
        mesh.SetTriangles(dagger, 0);
        mesh.RecalculateBounds();
        // Shaders are tried in order: Unlit/Texture, then the deferred standard shader, then the
        // built-in default material; if none is found an exception is thrown and
        // PreparePickupModel catches it.
        Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
        Shader shader = Array.Find(loadedShaders, candidate =>
            candidate && candidate.isSupported && candidate.name == "Unlit/Texture");
        if (!shader)
        {
            shader = Array.Find(loadedShaders, candidate =>
                candidate && candidate.isSupported && candidate.name == "Hopoo Games/Deferred/Standard");
        }
        Material builtin = shader ? null : Resources.GetBuiltinResource<Material>("Default-Material.mat");
        if (!shader && !builtin) throw new InvalidOperationException(
            "No textured pickup material was available.");
        log.LogInfo("Reincarnation pickup shader: " + (shader ? shader.name : builtin.shader.name) + ".");
        Material material = shader ? new Material(shader) : new Material(builtin);
        byte[] backPixels;
        using (Stream stream = typeof(ReincarnationHex).Assembly.GetManifestResourceStream(
            "ReincarnationStoneBack.rgba"))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            // Raw RGBA32 bytes of the back face, 4 per pixel, indexed the same way as the icon's
            // GetPixels32 array.
            backPixels = reader.ReadBytes(IconSize * IconSize * 4);
        }
        Texture2D paintedIcon = new Texture2D(IconSize * 2, IconSize,
            TextureFormat.RGBA32, false)
        {
            name = "Hex of Reincarnation world texture",
            wrapMode = TextureWrapMode.Clamp
        };
        // In each 256-pixel row the left half takes the icon pixel and the right half the back
        // pixel; index 2*source+column equals row*256+column.
        Color32[] sideColors = new Color32[IconSize * 2 * IconSize];
        Color32[] daggerColors = icon.GetPixels32();
        for (int row = 0; row < IconSize; row++)
        {
            int source = row * IconSize;
            for (int column = 0; column < IconSize; column++)
            {
                int index = (source + column) * 4;
                Color32 stonePixel = new Color32(backPixels[index], backPixels[index + 1],
                    backPixels[index + 2], backPixels[index + 3]);
                // GetPixels32 rows start at the bottom, so each row is flipped into Stone's
                // downward y; row 0, column 0 maps to (0.5,127.5).
                Vector2 position = new Vector2(column + 0.5f, IconSize - row - 0.5f);
                // Pixels outside the outline or within 4 pixels of it become soot, and those 10 or
                // more pixels inside keep full color; a pixel 7 inside gets 0.5.
                float colorInside = Mathf.SmoothStep(0f, 1f,
                    (DistanceToStoneEdge(position) - 4f) / 6f);
                Color32 soot = new Color32(33, 28, 43, 255);
                sideColors[2 * source + column] = Color32.Lerp(soot,
                    daggerColors[source + column], colorInside);
                sideColors[2 * source + IconSize + column] = Color32.Lerp(soot,
                    stonePixel, colorInside);
            }
        }
        paintedIcon.SetPixels32(sideColors);
        // Left readable because ApplyDaggerEmission reads these pixels back.
        paintedIcon.Apply(false, false);
        material.mainTexture = paintedIcon;
        ApplyDaggerEmission(material, paintedIcon);
        // The prefab sits under an inactive root that survives scene loads, so it is never
        // rendered itself but stays available to Instantiate.
        GameObject storage = new GameObject("Hex of Reincarnation model storage");
        storage.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(storage);
        GameObject pickup = new GameObject("PickupHexOfReincarnation");
        pickup.transform.SetParent(storage.transform, false);
        pickup.AddComponent<MeshFilter>().sharedMesh = mesh;
        pickup.AddComponent<MeshRenderer>().sharedMaterial = material;
        return pickup;
    }

    /// <summary>
    /// Signed distance to the nearest Stone edge line: the cross product of edge and offset divided
    /// by edge length is positive on the inner side, so the minimum is positive only for points
    /// inside every edge.
    /// </summary>
    private static float DistanceToStoneEdge(Vector2 point)
    {
        float distance = float.PositiveInfinity;
        for (int side = 0; side < Stone.Length; side++)
        {
            Vector2 start = Stone[side];
            Vector2 edge = Stone[(side + 1) % Stone.Length] - start;
            Vector2 local = point - start;
            distance = Mathf.Min(distance, (edge.x * local.y - edge.y * local.x) / edge.magnitude);
        }
        return distance;
    }

    /// <summary>
    /// Writes two triangles that join the segment from start to next with the same segment on the
    /// following ring, ringSize indices further on.
    /// </summary>
    private static void WriteQuad(int[] triangles, int offset, int start, int next, int ringSize)
    {
        triangles[offset] = start;
        triangles[offset + 1] = start + ringSize;
        triangles[offset + 2] = next;
        triangles[offset + 3] = next;
        triangles[offset + 4] = start + ringSize;
        triangles[offset + 5] = next + ringSize;
    }
    /// <summary>
    /// Builds an emission map from the world texture, but only when the material has one of the
    /// property sets that ApplyEmission can use.
    /// </summary>
    private static void ApplyDaggerEmission(Material material, Texture2D icon)
    {
        if (!(material.HasProperty("_EmTex") && material.HasProperty("_EmColor"))
            && !material.HasProperty("_EmissionMap")) return;
        Color32[] source = icon.GetPixels32();
        for (int index = 0; index < source.Length; index++)
        {
            Color32 pixel = source[index];
            // Right half: the back texture dimmed, weighted toward blue, and faded at the outline
            // with the same soot falloff.
            if (index % icon.width >= IconSize)
            {
                Vector2 position = new Vector2(index % icon.width - IconSize + 0.5f,
                    IconSize - index / icon.width - 0.5f);
                float colorInside = Mathf.SmoothStep(0f, 1f,
                    (DistanceToStoneEdge(position) - 4f) / 6f);
                source[index] = new Color32((byte)(pixel.r * 0.35f * colorInside),
                    (byte)(pixel.g * 0.25f * colorInside),
                    (byte)(pixel.b * 0.5f * colorInside), pixel.a);
                continue;
            }
            // Left half glows only where the icon is bright green: green at least 150 and above
            // red, and blue at most half of green; (120,200,80) glows, while (200,180,50) turns
            // black.
            bool enchanted = pixel.g >= 150 && pixel.g > pixel.r && pixel.b <= pixel.g * 0.5f;
            source[index] = enchanted ? pixel : new Color32(0, 0, 0, 255);
        }
        Texture2D emission = new Texture2D(icon.width, icon.height, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        emission.SetPixels32(source);
        // Made non-readable, since its pixels are not read again.
        emission.Apply(false, true);
        ApplyEmission(material, emission, new Color(0.72f, 1.05f, 0.46f, 1f), 1.4f);
    }

    /// <summary>
    /// Writes the emission to the _EmTex/_EmColor set, with _EmPower if present, or otherwise to
    /// the standard _EmissionMap set; power is used only by the first set, and a material with
    /// neither set is left unchanged.
    /// </summary>
    internal static void ApplyEmission(Material material, Texture2D emission,
        Color glow, float power)
    {
        if (material.HasProperty("_EmTex") && material.HasProperty("_EmColor"))
        {
            material.SetTexture("_EmTex", emission);
            material.SetColor("_EmColor", glow);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", power);
        }
        else if (material.HasProperty("_EmissionMap"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetTexture("_EmissionMap", emission);
            material.SetColor("_EmissionColor", glow);
        }
    }
}
