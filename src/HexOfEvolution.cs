/*
 * Turns some monster spawns into elites, depending on how many hex stacks the team holds. Install
 * looks up game types and members by name with AccessTools and caches them, then adds three
 * Harmony patches, so it must run before any patched method runs. Ordinary director spawns pass
 * through a transpiler that sends the requested elite definition to RollElite and uses the value
 * it returns. Scripted encounter spawns are bracketed by a per-thread depth counter. While that
 * counter is nonzero, a TrySpawnObject postfix gives a qualifying boss elite equipment and boost
 * items after it spawns. Both paths use SelectElite for the roll and the pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

// Hallowed Concepts Rework.
// Hex of Evolution. Each team stack raises the chance that a monster spawn
// without an elite definition is turned into a random elite. Minibosses roll
// at half that chance and major bosses at a flat 10%. Spawns that already
// carry an elite definition are left as they are.

internal static class HexOfEvolution
{
    /// <summary>
    /// Key passed to AdditionalHexEffects.TeamStacks when counting the team's stacks of this hex.
    /// </summary>
    internal const string InternalName = "WeightedHexEvolution";
    private static FieldInfo requestedElite;
    private static FieldInfo eliteTiers;
    private static FieldInfo eliteTypes;
    private static FieldInfo eliteEquipment;
    private static FieldInfo spawnCard;
    private static FieldInfo cardPrefab;
    private static PropertyInfo teamForMaster;
    private static FieldInfo team;
    private static FieldInfo halcyonSpawn;
    private static FieldInfo bossDirector;
    private static FieldInfo bodyPrefab;
    private static FieldInfo healthBoost;
    private static FieldInfo damageBoost;
    private static FieldInfo boostHp;
    private static FieldInfo boostDamage;
    private static PropertyInfo teleporter;
    private static PropertyInfo inventory;
    private static PropertyInfo isElite;
    private static PropertyInfo equipmentIndex;
    private static PropertyInfo activeEquipment;
    private static PropertyInfo equipmentLocation;
    private static MethodInfo getBody;
    private static MethodInfo giveItem;
    private static MethodInfo setEquipment;
    private static Type masterType;
    private static object monsterTeam;
    private static object noEquipment;
    /// <summary>
    /// Per-thread nesting count of ScriptedCombatEncounter.Spawn calls. The prefix raises it and
    /// the postfix lowers it, so a nonzero value means TrySpawnObject is running inside a scripted
    /// encounter.
    /// </summary>
    [ThreadStatic] private static int scriptedSpawnDepth;

    internal static void Install()
    {
        var director = AccessTools.TypeByName("RoR2.CombatDirector");
        var args = AccessTools.TypeByName("RoR2.CombatDirector+SpawnArgs");
        requestedElite = AccessTools.Field(args, "eliteDef");
        eliteTiers = AccessTools.Field(director, "eliteTiers");
        // eliteTiers holds an array, so its element type is the tier class that declares
        // eliteTypes.
        eliteTypes = AccessTools.Field(eliteTiers.FieldType.GetElementType(), "eliteTypes");
        eliteEquipment = AccessTools.Field(requestedElite.FieldType, "eliteEquipmentDef");
        team = AccessTools.Field(director, "teamIndex");
        halcyonSpawn = AccessTools.Field(director, "isHalcyonShrineSpawn");
        // The team enum type is only known at runtime, so Monster is kept boxed and compared with
        // Equals.
        monsterTeam = Enum.Parse(team.FieldType, "Monster");
        var trigger = AccessTools.TypeByName("RoR2.TeleporterInteraction");
        teleporter = AccessTools.Property(trigger, "instance");
        bossDirector = AccessTools.Field(trigger, "bossDirector");

        masterType = AccessTools.TypeByName("RoR2.CharacterMaster");
        getBody = AccessTools.Method(masterType, "GetBody");
        spawnCard = AccessTools.Field(args, "spawnCard");
        cardPrefab = AccessTools.Field(spawnCard.FieldType, "prefab");
        teamForMaster = AccessTools.Property(masterType, "teamIndex");
        bodyPrefab = AccessTools.Field(masterType, "bodyPrefab");
        inventory = AccessTools.Property(masterType, "inventory");
        isElite = AccessTools.Property(getBody.ReturnType, "isElite");
        equipmentIndex = AccessTools.Property(eliteEquipment.FieldType, "equipmentIndex");
        activeEquipment = AccessTools.Property(inventory.PropertyType, "currentEquipmentIndex");
        equipmentLocation = AccessTools.Property(inventory.PropertyType, "activeEquipmentLocation");
        noEquipment = Enum.Parse(equipmentIndex.PropertyType, "None");
        // The by-ref type is needed to match the SetEquipmentIndex overload whose second parameter
        // is a ref location.
        setEquipment = AccessTools.Method(inventory.PropertyType, "SetEquipmentIndex",
            new[] { equipmentIndex.PropertyType, equipmentLocation.PropertyType.MakeByRefType() });
        var items = AccessTools.TypeByName("RoR2.RoR2Content+Items");
        boostHp = AccessTools.Field(items, "BoostHp");
        boostDamage = AccessTools.Field(items, "BoostDamage");
        // The item parameter type is taken from the BoostHp field, and the count is an int.
        giveItem = AccessTools.Method(inventory.PropertyType, "GiveItemPermanent",
            new[] { boostHp.FieldType, typeof(int) });

        healthBoost = AccessTools.Field(requestedElite.FieldType, "healthBoostCoefficient");
        damageBoost = AccessTools.Field(requestedElite.FieldType, "damageBoostCoefficient");
        var harmony = new Harmony("obnozo.weightedhexdrops.evolution");
        harmony.Patch(AccessTools.DeclaredMethod(director, "Spawn", new[] { args }),
            transpiler: Patch("ChooseSpawnElite"));
        var scriptedEncounter = AccessTools.TypeByName("RoR2.ScriptedCombatEncounter");
        harmony.Patch(AccessTools.DeclaredMethod(scriptedEncounter, "Spawn"),
            prefix: Patch("BeginScriptedSpawn"), postfix: Patch("EndScriptedSpawn"));
        // This postfix fires for every director spawn, so ConvertScriptedBoss returns at once
        // outside scripted encounters.
        harmony.Patch(AccessTools.DeclaredMethod(AccessTools.TypeByName("RoR2.DirectorCore"), "TrySpawnObject"),
            postfix: Patch("ConvertScriptedBoss"));
    }

    /// <summary>
    /// Wraps a private static method of this class, found by name, as a Harmony patch method.
    /// </summary>
    private static HarmonyMethod Patch(string name)
    {
        return new HarmonyMethod(typeof(HexOfEvolution), name);
    }

    // Tracks whether a scripted combat encounter is currently spawning.
    private static void BeginScriptedSpawn()
    {
        scriptedSpawnDepth++;
    }

    private static void EndScriptedSpawn()
    {
        scriptedSpawnDepth--;
    }

    // Scripted encounters spawn without CombatDirector, so a non-elite monster
    // boss spawned there gets the elite equipment and its stat boosts directly.
    private static void ConvertScriptedBoss(GameObject __result)
    {
        // The Unity bool check also rejects a destroyed result object.
        if (scriptedSpawnDepth == 0 || !__result) return;
        var master = __result.GetComponent(masterType);
        if (master == null || !Equals(teamForMaster.GetValue(master, null), monsterTeam)) return;
        var body = getBody.Invoke(master, null) as Component;
        if (!body || (bool)isElite.GetValue(body, null)) return;
        var inventoryObject = inventory.GetValue(master, null);
        // A master that already holds equipment is skipped, so existing equipment is never
        // overwritten.
        if (inventoryObject == null ||
            !Equals(activeEquipment.GetValue(inventoryObject, null), noEquipment)) return;
        bool major = HexOfResurrection.IsMajorBoss(body.name);
        // Only major bosses and the SuperRoboBallBoss body are converted. Other scripted spawns
        // keep their normal state.
        if (!major && !body.name.StartsWith("SuperRoboBallBoss", StringComparison.Ordinal)) return;
        // Passing !major makes every non-major case here roll as a miniboss, at half the normal
        // chance.
        var selected = SelectElite(major, !major);
        if (!selected) return;
        object selectedEquipment = equipmentIndex.GetValue(eliteEquipment.GetValue(selected), null);
        setEquipment.Invoke(inventoryObject, new[] { selectedEquipment, equipmentLocation.GetValue(inventoryObject, null) });
        // Boost item counts are (coefficient - 1) * 10, rounded. For example, a health coefficient
        // of 4 gives 30 BoostHp, and a damage coefficient of 2 gives 10 BoostDamage.
        giveItem.Invoke(inventoryObject, new[] { boostHp.GetValue(null), Mathf.RoundToInt(((float)healthBoost.GetValue(selected) - 1f) * 10f) });
        giveItem.Invoke(inventoryObject, new[] { boostDamage.GetValue(null), Mathf.RoundToInt(((float)damageBoost.GetValue(selected) - 1f) * 10f) });
    }

    // Right after CombatDirector.Spawn reads the requested elite definition,
    // hand it with the director and the spawn card to RollElite and use the
    // result in its place.
    private static IEnumerable<CodeInstruction> ChooseSpawnElite(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        // Finds the first ldfld of SpawnArgs.eliteDef. If it is missing, an exception is thrown so
        // the patch fails openly instead of doing nothing.
        int read = code.FindIndex(instruction => instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, requestedElite));
        if (read < 0) throw new InvalidOperationException("Could not find the elite definition read in CombatDirector.Spawn.");
        // After the read, the original definition is on the stack. Arg 0 (the director instance)
        // and the spawnCard read through the address of argument 1 are pushed on top. RollElite
        // then replaces all three with its choice, and castclass restores the field type the
        // following code expects.
        code.InsertRange(read + 1, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarga_S, (byte)1),
            new CodeInstruction(OpCodes.Ldfld, spawnCard),
            new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(HexOfEvolution), "RollElite")),
            new CodeInstruction(OpCodes.Castclass, requestedElite.FieldType)
        });
        return code;
    }

    // Only monster-team spawns without an elite that are not Halcyon shrine
    // spawns are rolled. The teleporter's boss director and the
    // SuperRoboBallBoss body count as minibosses.
    private static ScriptableObject RollElite(ScriptableObject original, Component director, ScriptableObject card)
    {
        // Returns the original whenever one exists (non-null and not destroyed), or when the
        // director is not on the monster team, or when it is a Halcyon shrine spawn.
        if (original || !Equals(team.GetValue(director), monsterTeam) ||
            (bool)halcyonSpawn.GetValue(director)) return original;
        // No teleporter instance gives null here, and then only the body name can mark a miniboss.
        var trigger = teleporter.GetValue(null, null) as Component;
        var prefab = card ? cardPrefab.GetValue(card) as GameObject : null;
        var master = prefab ? prefab.GetComponent(masterType) : null;
        // Walks card, prefab, master and body prefab. Any missing step leaves body null, which
        // makes majorBoss false.
        var body = master ? bodyPrefab.GetValue(master) as GameObject : null;
        bool majorBoss = body && HexOfResurrection.IsMajorBoss(body.name);
        bool miniboss = (trigger && Equals(bossDirector.GetValue(trigger), director)) ||
            (body && body.name.StartsWith("SuperRoboBallBoss", StringComparison.Ordinal));
        // SelectElite checks major first, so a major boss uses the flat chance even if it is also
        // a miniboss.
        return SelectElite(majorBoss, miniboss);
    }

    private static ScriptableObject SelectElite(bool major, bool miniboss)
    {
        long stacks = AdditionalHexEffects.TeamStacks(InternalName);
        // Returns null with no stacks, so the hex has no effect until the team holds it.
        if (stacks <= 0) return null;
        // Chance per stack count: 1 stack gives 0.30, 2 give 0.44, 3 give 0.552, rising toward 1.
        double chance = 1.0 - (0.7 * Math.Pow(0.8, stacks - 1));
        // The roll fails when Random.value reaches the threshold. For example, a miniboss at one
        // stack succeeds below 0.15.
        if (UnityEngine.Random.value >= (major ? 0.1 : miniboss ? chance * 0.5 : chance)) return null;
        // Three or more stacks always use the honour pool. One stack uses it 40% of the time and
        // two stacks 70%.
        bool honour = stacks >= 3 || UnityEngine.Random.value < (stacks == 1 ? 0.4f : 0.7f);
        var tiers = eliteTiers.GetValue(null) as Array;
        if (tiers == null) return null;
        // Tier indices past the array end or holding null are skipped. Only elites with an
        // equipment definition are kept, and Distinct drops an elite listed in more than one tier.
        var options = (honour ? new[] { 5 } : new[] { 1, 4, 6 })
            .Where(index => index < tiers.Length && tiers.GetValue(index) != null)
            .SelectMany(index => ((Array)eliteTypes.GetValue(tiers.GetValue(index))).Cast<ScriptableObject>())
            .Where(elite => elite && (eliteEquipment.GetValue(elite) as ScriptableObject) != null)
            .Distinct().ToArray();
        // Returns null when no elite qualifies, otherwise a uniform pick, since the int Range
        // excludes its upper bound.
        return options.Length == 0 ? null : options[UnityEngine.Random.Range(0, options.Length)];
    }
}
