/*
 * Periodically rerolls the skill variants of each player holding this item, with a shorter period
 * for more stacks. Each fixed update advances a per-master timer. On the server, a finished timer
 * clones the master's loadout, picks new variants for each multi-variant slot, saves the pre-hex
 * loadout once and applies the clone to master and body. When the stacks are gone, that saved
 * loadout is restored. On clients, a prefix/postfix pair around CharacterMaster.OnDeserialize
 * compares the loadout before and after the update and sets the changed base skills directly.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

internal static class HexOfDisorientation
{
    internal const string InternalName = "WeightedHexDisorientation";

    private const float BaseInterval = 30;
    /// <summary>
    /// One PlayerState per master component, released along with the component.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, PlayerState> States = new();
    private static Type playerController;
    private static PropertyInfo serverActive, players, master, inventory, family, locator, allSkills, baseSkill;
    private static FieldInfo masterLoadout, bodyLoadouts, variants, bodyIndex, variantSkill;
    private static MethodInfo getBody, copyLoadout, getSlots, getVariant, setVariant, applyMaster, applyBody, setBaseSkill;

    internal static void Install()
    {
        Type network = AccessTools.TypeByName("UnityEngine.Networking.NetworkServer");
        playerController = AccessTools.TypeByName("RoR2.PlayerCharacterMasterController");
        Type characterMaster = AccessTools.TypeByName("RoR2.CharacterMaster");
        Type characterBody = AccessTools.TypeByName("RoR2.CharacterBody");
        Type loadout = AccessTools.TypeByName("RoR2.Loadout");
        Type bodyCatalog = AccessTools.TypeByName("RoR2.BodyCatalog");
        serverActive = AccessTools.Property(network, "active");
        players = AccessTools.Property(playerController, "instances");
        master = AccessTools.Property(playerController, "master");
        inventory = AccessTools.Property(characterMaster, "inventory");
        bodyIndex = AccessTools.Field(characterBody, "bodyIndex");
        masterLoadout = AccessTools.Field(characterMaster, "loadout");
        bodyLoadouts = AccessTools.Field(loadout, "bodyLoadoutManager");
        getBody = AccessTools.Method(characterMaster, "GetBody");
        copyLoadout = AccessTools.Method(loadout, "Copy", [loadout]);
        getSlots = AccessTools.Method(bodyCatalog, "GetBodyPrefabSkillSlots", [bodyIndex.FieldType]);
        family = AccessTools.Property(getSlots.ReturnType.GetElementType(), "skillFamily");
        variants = AccessTools.Field(family.PropertyType, "variants");
        getVariant = AccessTools.Method(bodyLoadouts.FieldType, "GetSkillVariant", [bodyIndex.FieldType, typeof(int)]);
        setVariant = AccessTools.Method(bodyLoadouts.FieldType, "SetSkillVariant", [bodyIndex.FieldType, typeof(int), typeof(uint)]);
        applyMaster = AccessTools.Method(characterMaster, "SetLoadoutServer", [loadout]);
        applyBody = AccessTools.Method(characterBody, "SetLoadoutServer", [loadout]);
        locator = AccessTools.Property(characterBody, "skillLocator");
        allSkills = AccessTools.Property(locator.PropertyType, "AllSkills");
        baseSkill = AccessTools.Property(getSlots.ReturnType.GetElementType(), "baseSkill");
        variantSkill = AccessTools.Field(variants.FieldType.GetElementType(), "skillDef");
        setBaseSkill = AccessTools.Method(getSlots.ReturnType.GetElementType(), "SetBaseSkill");

        Harmony harmony = new("obnozo.weightedhexdrops.disorientation");
        harmony.Patch(AccessTools.DeclaredMethod(characterMaster, "OnDeserialize"),
            prefix: new(typeof(HexOfDisorientation), nameof(CaptureClientLoadout)),
            postfix: new(typeof(HexOfDisorientation), nameof(SyncClientSkills)));
        AccessTools.TypeByName("RoR2.RoR2Application").GetEvent("onFixedUpdate").AddEventHandler(null, new Action(Update));
    }

    private static void Update()
    {
        bool authoritative = (bool)serverActive.GetValue(null);
        foreach (object entry in (IEnumerable)players.GetValue(null))
        {
            // Skips entries that are null or destroyed, or whose master is null or destroyed.
            if (entry is not Component { } player || !player || master.GetValue(entry) is not Component { } owner || !owner)
                continue;
            UpdatePlayer(owner, AdditionalHexEffects.HeldStacks(inventory.GetValue(owner), InternalName), authoritative);
        }
    }

    private static void UpdatePlayer(Component owner, int stacks, bool authoritative)
    {
        if (stacks == 0)
        {
            // Restores only when a reroll actually happened, since Original stays null until then.
            if (States.TryGetValue(owner, out PlayerState removed))
            {
                if (removed.Original is not null)
                    Apply(owner, getBody.Invoke(owner, null) as Component, removed.Original);
                States.Remove(owner);
            }
            return;
        }

        PlayerState state = States.GetOrCreateValue(owner);
        // A new or higher stack count sets progress to 1, so a reroll happens on this same tick; a
        // fresh state starts at 0 stacks, so the first pickup triggers one too.
        if (stacks > state.Stacks)
            state.Progress = 1;
        state.Stacks = stacks;
        // With a 0.02 s step and a 30 s interval, progress reaches 1 after 1500 ticks.
        state.Progress += Time.fixedDeltaTime / Interval(stacks);
        // Without a body, progress stays at or above 1 and the reroll fires as soon as a body
        // appears.
        if (state.Progress < 1 || getBody.Invoke(owner, null) is not Component { } body || !body)
            return;

        // Reset on clients as well, so the client countdown keeps cycling even though only the
        // server changes loadouts.
        state.Progress = 0;
        if (!authoritative)
            return;

        object current = masterLoadout.GetValue(owner);
        object next = Clone(current);
        if (!Reroll(next, bodyIndex.GetValue(body)))
            return;

        // Kept from the first successful reroll only, so restoring returns to the pre-hex loadout
        // rather than an earlier reroll.
        state.Original ??= Clone(current);
        Apply(owner, body, next);
    }

    /// <summary>
    /// 1 stack gives 30 s, 2 give 24 s, 5 give 15 s.
    /// </summary>
    private static float Interval(int stacks) => BaseInterval / (1 + (0.25f * (stacks - 1)));

    internal static string Countdown(Component owner)
    {
        if (!States.TryGetValue(owner, out PlayerState state))
            return null;
        // Progress 0.5 with 1 stack gives 15 s, shown as "0:15"; the clamp keeps overdue progress
        // at 0 s.
        int seconds = Mathf.CeilToInt(Mathf.Clamp01(1 - state.Progress) * Interval(state.Stacks));
        return $"Next loadout reroll: {seconds / 60}:{seconds % 60:00}";
    }

    private static object Clone(object source)
    {
        // Builds a new loadout and copies the source into it, so changes to the clone leave the
        // source as it was.
        object result = Activator.CreateInstance(masterLoadout.FieldType);
        copyLoadout.Invoke(source, [result]);
        return result;
    }

    private static bool Reroll(object loadout, object index)
    {
        if (getSlots.Invoke(null, [index]) is not Array { } slots)
            return false;
        object manager = bodyLoadouts.GetValue(loadout);
        bool changed = false;
        for (int i = 0; i < slots.Length; i++)
        {
            // Slots with fewer than two variants have nothing to reroll.
            if (slots.GetValue(i) is not Component { } skill || !skill ||
                family.GetValue(skill) is not ScriptableObject { } variantFamily || !variantFamily ||
                variants.GetValue(variantFamily) is not Array { } options || options.Length < 2)
                continue;
            uint current = (uint)getVariant.Invoke(manager, [index, i]);
            // The upper bound is exclusive; drawing the current variant leaves the slot unchanged,
            // and if no slot changes the caller applies nothing.
            int replacement = UnityEngine.Random.Range(0, options.Length);
            if (replacement == current)
                continue;
            setVariant.Invoke(manager, [index, i, (uint)replacement]);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Clones the loadout as it was before deserialization, only on a client and only for player
    /// masters; otherwise __state is null and the postfix does nothing.
    /// </summary>
    private static void CaptureClientLoadout(Component __instance, out object __state) =>
        __state = !(bool)serverActive.GetValue(null) && __instance.GetComponent(playerController)
            ? Clone(masterLoadout.GetValue(__instance))
            : null;

    private static void SyncClientSkills(Component __instance, object __state)
    {
        if (__state is null || getBody.Invoke(__instance, null) is not Component { } body || !body ||
            locator.GetValue(body) is not Component { } skills || !skills)
            return;

        object local = bodyLoadouts.GetValue(__state);
        object server = bodyLoadouts.GetValue(masterLoadout.GetValue(__instance));
        object index = bodyIndex.GetValue(body);
        Array slots = (Array)allSkills.GetValue(skills);
        // Slot index i is used both for the loadout variant and as the index into the body's
        // AllSkills array.
        for (int i = 0; i < slots.Length; i++)
        {
            object[] request = [index, i];
            uint current = (uint)getVariant.Invoke(local, request);
            uint authority = (uint)getVariant.Invoke(server, request);
            // Skips slots where the server variant matches the local one, the variant index is out
            // of range, or the base skill is already that variant's skill.
            if (current == authority || slots.GetValue(i) is not Component { } skill || !skill ||
                family.GetValue(skill) is not { } variantFamily || variants.GetValue(variantFamily) is not Array { } options ||
                authority >= options.Length || variantSkill.GetValue(options.GetValue((int)authority)) is not { } next ||
                Equals(baseSkill.GetValue(skill), next))
                continue;
            setBaseSkill.Invoke(skill, [next]);
        }
    }

    /// <summary>
    /// The body may be null or destroyed, as when restoring with no body present; the master is
    /// still updated.
    /// </summary>
    private static void Apply(Component owner, Component body, object loadout)
    {
        applyMaster.Invoke(owner, [loadout]);
        if (body)
            applyBody.Invoke(body, [loadout]);
    }

    /// <summary>
    /// Original is the pre-hex loadout, Progress runs from 0 to 1 toward the next reroll, and
    /// Stacks is the count seen on the last update.
    /// </summary>
    private sealed class PlayerState
    {
        public object Original;
        public float Progress;
        public int Stacks;
    }
}
