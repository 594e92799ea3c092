/*
 * Scales the level used for stat growth down by held stacks and shows both levels on the level
 * display. Install caches reflection handles and applies two patches, so it must run before either
 * fires: a transpiler routes the two level-minus-one growth terms of the stat recalculation
 * through LevelForStatGrowth, and a postfix on the level text update strikes through the real
 * level and adds a cloned label with the effective one. Per-label state sits in a weak table and
 * is undone once stacks fall to zero.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

internal static class HexOfRegression
{
    internal const string InternalName = "WeightedHexRegression";

    /// <summary>
    /// Per-label state: the label's original rich-text setting, restored when stacks reach zero,
    /// and the cloned label that shows the effective level.
    /// </summary>
    private sealed class LevelDisplay
    {
        internal bool WasRichText;
        internal Component EffectiveLabel;
    }

    /// <summary>
    /// Keyed weakly by the original label, so an entry never keeps that label alive; an entry
    /// exists only while that label shows both levels.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Component, LevelDisplay> Displays =
        new System.Runtime.CompilerServices.ConditionalWeakTable<Component, LevelDisplay>();

    private static MethodInfo getLevel;
    private static PropertyInfo inventory;
    private static PropertyInfo text;
    private static PropertyInfo richText;
    private static FieldInfo source;
    private static FieldInfo targetText;

    internal static void Install()
    {
        System.Type bodyType = AccessTools.TypeByName("RoR2.CharacterBody");
        getLevel = AccessTools.PropertyGetter(bodyType, "level");
        inventory = AccessTools.Property(bodyType, "inventory");
        System.Type levelTextType = AccessTools.TypeByName("RoR2.UI.LevelText");
        source = AccessTools.Field(levelTextType, "source");
        targetText = AccessTools.Field(levelTextType, "targetText");
        text = AccessTools.Property(targetText.FieldType, "text");
        richText = AccessTools.Property(targetText.FieldType, "richText");

        Harmony harmony = new Harmony("obnozo.weightedhexdrops.regression");
        harmony.Patch(
            AccessTools.DeclaredMethod(bodyType, "RecalculateStats"),
            transpiler: new HarmonyMethod(typeof(HexOfRegression), nameof(ScaleLevelGrowth)));
        harmony.Patch(
            AccessTools.DeclaredMethod(levelTextType, "Update"),
            postfix: new HarmonyMethod(typeof(HexOfRegression), nameof(UpdateLevelText)));
    }

    /// <summary>
    /// Matches each level getter call followed by loading 1 and subtracting, and swaps only the
    /// getter call for LevelForStatGrowth; the body reference already on the stack becomes its
    /// argument, so the subtraction then works on the scaled level.
    /// </summary>
    private static IEnumerable<CodeInstruction> ScaleLevelGrowth(
        IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        MethodInfo replacement = AccessTools.DeclaredMethod(
            typeof(HexOfRegression),
            nameof(LevelForStatGrowth));
        int replaced = 0;
        for (int i = 0; i + 2 < code.Count; i++)
        {
            if (!code[i].Calls(getLevel) || code[i + 1].opcode != OpCodes.Ldc_R4 ||
                !Equals(code[i + 1].operand, 1f) || code[i + 2].opcode != OpCodes.Sub)
            {
                continue;
            }
            code[i].opcode = OpCodes.Call;
            code[i].operand = replacement;
            replaced++;
        }
        // Anything other than exactly two matches throws, so Install fails instead of leaving
        // growth partly scaled.
        if (replaced != 2)
        {
            throw new System.InvalidOperationException(
                "Expected two level growth calculations, found " + replaced + ".");
        }
        return code;
    }

    private static float LevelForStatGrowth(Component body)
    {
        float actual = (float)getLevel.Invoke(body, null);
        int stacks = AdditionalHexEffects.HeldStacks(inventory.GetValue(body, null), InternalName);
        return stacks > 0 ? EffectiveLevel(actual, stacks) : actual;
    }

    /// <summary>
    /// Only the part above level 1 shrinks, by 0.8 per stack: level 11 with 2 stacks gives 1 + 10 ×
    /// 0.64 = 7.4, and levels at or below 1 give 1.
    /// </summary>
    private static float EffectiveLevel(float actual, int stacks)
    {
        return 1f + Mathf.Max(0f, actual - 1f) * Mathf.Pow(0.8f, stacks);
    }

    private static void UpdateLevelText(Component __instance)
    {
        Component label = targetText.GetValue(__instance) as Component;
        if (label == null || !label)
        {
            return;
        }
        Component body = source.GetValue(__instance) as Component;
        int stacks = body ? AdditionalHexEffects.HeldStacks(inventory.GetValue(body, null), InternalName) : 0;
        // With no stacks, a label that was showing both levels gets back its saved rich-text
        // setting and the plain floored level, or empty text if the body is gone, and its clone is
        // destroyed; labels never paired are left alone.
        if (stacks == 0)
        {
            LevelDisplay display;
            if (Displays.TryGetValue(label, out display))
            {
                richText.SetValue(label, display.WasRichText, null);
                string value = body ? Mathf.Floor((float)getLevel.Invoke(body, null))
                    .ToString("0", CultureInfo.InvariantCulture) : string.Empty;
                text.SetValue(label, value, null);
                if (display.EffectiveLabel)
                {
                    Object.Destroy(display.EffectiveLabel.gameObject);
                }
                Displays.Remove(label);
            }
            return;
        }
        // First use per label clones it as a sibling shifted 15 units up with rich text on;
        // WasRichText is read from the original before any tags are written to it.
        LevelDisplay paired = Displays.GetValue(label, key =>
        {
            // A component clone keeps the same localized font and text layout;
            // this render-only label never participates in the level calculation.
            Component effectiveLabel = Object.Instantiate(key, key.transform.parent, false);
            // Disables a copied component of the patched type so the clone runs no Update of its
            // own, which would overwrite its text and clone it again.
            Behaviour behaviour = effectiveLabel.GetComponent(__instance.GetType()) as Behaviour;
            if (behaviour != null)
            {
                behaviour.enabled = false;
            }
            ((RectTransform)effectiveLabel.transform).anchoredPosition += new Vector2(0f, 15f);
            richText.SetValue(effectiveLabel, true, null);
            return new LevelDisplay
            {
                WasRichText = (bool)richText.GetValue(key, null),
                EffectiveLabel = effectiveLabel
            };
        });
        // Example: level 11.6 with one stack shows a struck-through 11 and an effective 1 + 10.6 ×
        // 0.8 = 9.48, printed as 9.5.
        float actual = (float)getLevel.Invoke(body, null);
        string actualText = Mathf.Floor(actual).ToString("0", CultureInfo.InvariantCulture);
        string effectiveText = EffectiveLevel(actual, stacks).ToString("0.#", CultureInfo.InvariantCulture);
        SetText(label, "<s>" + actualText + "</s>");
        SetText(paired.EffectiveLabel, "<color=#C9EF50>" + effectiveText + "</color>");
    }

    /// <summary>
    /// Writes only when the text differs, so unchanged frames leave the label alone, and forces
    /// rich text on so the tags render.
    /// </summary>
    private static void SetText(Component label, string value)
    {
        if (!Equals(text.GetValue(label, null), value))
        {
            richText.SetValue(label, true, null);
            text.SetValue(label, value, null);
        }
    }
}
