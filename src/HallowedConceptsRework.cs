/*
 * Replaces the Hallowed Cauldron's Hex roll with a weighted pick and installs the other rework
 * modules. Awake resolves game types and members by name into static reflection handles. It then
 * patches GrantHexes.SpawnHex so its single GeneratePickup call goes to RollHex, and patches
 * teleporter completion so the shrine check always passes. RollHex gets the table's pool from
 * ReadPool, sorts it into three rarity buckets keyed by Rarity, and Choose picks one entry using
 * the table's own random value. If any step fails, the original GeneratePickup runs. Awake must
 * fill the handles before any patched roll runs.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

[BepInPlugin("obnozo.weightedhexdrops", "Hallowed Concepts Rework", "1.2.85")]
public sealed class HallowedConceptsRework : BaseUnityPlugin
{
    static ManualLogSource log;
    /// <summary>
    /// Maps each Hex item's internal name to its rarity index: 0 common, 1 uncommon, 2 rare.
    /// RollHex, ReadPool and WinnowingGate all read it. A pool item missing from it makes ReadPool
    /// fall back.
    /// </summary>
    internal static readonly Dictionary<string,int> Rarity = new Dictionary<string,int>(StringComparer.Ordinal) { ["HexHaunting"]=0,
        ["Mimicry"]=0,["RandomDebuffOnInteract"]=0,["OutOfTPRadius"]=0,["SlipperyGround"]=1,["LowerHealing"]=1,
        ["ShareItemsWithEnemies"]=1,["WeakAssHamstring"]=1,["RoamingItemDisable"]=1,["HexCurse"]=1,["Blindness"]=2,
        ["BarrierEnemiesOnKill"]=2,["IncreasedDifficulty"]=2,["HexMountain"]=2 };
    /// <summary>
    /// Chance per rarity index, summing to 1.0. Choose walks them as the bands [0,.55), [.55,.85)
    /// and [.85,1).
    /// </summary>
    static readonly double[] Weights = { .55,.30,.15 };
    static MethodInfo generatePickup,generateDistinct,pickupCount,getItemDef,findItem,findPickup;
    static ConstructorInfo makePickup;
    static object noPickup;
    static FieldInfo pickupIndex;
    static PropertyInfo itemIndex,normalizedFloat;
    static Type pickupListType,explicitTableType,basicTableType;
    /// <summary>
    /// Generator built with 1UL and used only to list a table's pool, so the real roll's generator
    /// is never advanced by the preview. Its state carries over from one roll to the next.
    /// </summary>
    static object previewRandom;
    /// <summary>
    /// Last logged pool, so the pool is logged again only when its contents change.
    /// </summary>
    static string lastPoolSummary;
    /// <summary>
    /// Set after the first fallback warning, so later fallbacks stay silent.
    /// </summary>
    static bool warned;

    void Awake()
    {
        log=Logger;
        // A failure at any step, including a type or member that cannot be found, stops every
        // later install call in this block. Patches already applied stay in place and the error is
        // logged.
        try
        {
            Type table=AccessTools.TypeByName("RoR2.PickupDropTable"),unique=AccessTools.TypeByName("RoR2.UniquePickup"),pickupIndexType=AccessTools.TypeByName("RoR2.PickupIndex"),catalogType=AccessTools.TypeByName("RoR2.ItemCatalog"),itemIndexType=AccessTools.TypeByName("RoR2.ItemIndex");
            findItem=AccessTools.Method(catalogType,"FindItemIndex",new[]{typeof(string)});
            findPickup=AccessTools.Method(AccessTools.TypeByName("RoR2.PickupCatalog"),"FindPickupIndex",new[]{itemIndexType});
            makePickup=unique.GetConstructor(new[]{pickupIndexType});
            noPickup=AccessTools.Field(pickupIndexType,"none").GetValue(null);
            explicitTableType=AccessTools.TypeByName("RoR2.ExplicitPickupDropTable");basicTableType=AccessTools.TypeByName("RoR2.BasicPickupDropTable");
            pickupListType=typeof(List<>).MakeGenericType(unique);
            generatePickup=AccessTools.Method(table,"GeneratePickup");
            // The generator type comes from GeneratePickup's first parameter, so the
            // distinct-pickup overload and nextNormalizedFloat are looked up on that same type.
            Type random=generatePickup.GetParameters()[0].ParameterType;
            generateDistinct=AccessTools.Method(table,"GenerateDistinctPickupsPreReplacement",new[]{pickupListType,typeof(int),random});
            pickupCount=AccessTools.Method(table,"GetPickupCount");
            getItemDef=AccessTools.Method(catalogType,"GetItemDef",new[]{itemIndexType});
            pickupIndex=AccessTools.Field(unique,"pickupIndex");itemIndex=AccessTools.Property(pickupIndexType,"itemIndex");normalizedFloat=AccessTools.Property(random,"nextNormalizedFloat");previewRandom=Activator.CreateInstance(random,1UL);
            MethodInfo spawn=AccessTools.Method(AccessTools.TypeByName("EntityStates.HallowedCauldron.GrantHexes"),"SpawnHex"),
                       replacement=AccessTools.Method(typeof(HallowedConceptsRework),"ReplaceShrineRoll");
            new Harmony("obnozo.weightedhexdrops").Patch(spawn,transpiler:new HarmonyMethod(replacement));
            HexExchange.Install(new Harmony("obnozo.weightedhexdrops.exchange"),log,this);
            InstallShrineSpawnPatch();
            WinnowingGate.Install(log);
            WinnowingTimer.Install(log);
            TrialHexRewards.Install(log);
            TrialDescent.Install(log);
            TrialLockboxRewards.Install(log);TrialLoadout.Install(log);
            RemovedStageEvents.Install(log);
            RemovedBookRewards.Install(log);
            HexRarityColors.Install(log);
            ReincarnationHex.Install(log);
            HexShapePreviews.Install(Config);
            HexOfCreep.Install();
            AdditionalHexEffects.Install();
            HexOfCalamity.Install();
            HexOfDisorientation.Install();
            HexOfRegression.Install();
            HexOfEvolution.Install();
            HexOfImpersonation.Install();
            HexOfResurrection.Install();
            ReincarnationTrade.Install(log);
        }
        catch(Exception exception){log.LogError("Could not install the weighted Hex drop patch: "+exception);}
    }

    static void InstallShrineSpawnPatch()
    {
        try
        {
            MethodInfo handleCompleted=AccessTools.Method(AccessTools.TypeByName("RoR2.DLC4ProgressionController"),"HandleTeleporterCompleted"),
                       bypass=AccessTools.Method(typeof(HallowedConceptsRework),"BypassShrineInventoryCheck");
            new Harmony("obnozo.weightedhexdrops.shrines").Patch(handleCompleted,transpiler:new HarmonyMethod(bypass));
        }
        catch(Exception exception){log.LogError("Could not install the end-of-stage Hallowed Shrine patch: "+exception);}
    }

    /// <summary>
    /// Swaps the only DoesAnyPlayerHaveHexes call in HandleTeleporterCompleted for AllowShrine, so
    /// the end-of-stage shrine no longer depends on held Hexes. Zero or several matches leave the
    /// method unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> BypassShrineInventoryCheck(IEnumerable<CodeInstruction> instructions,MethodBase original)
    {
        List<CodeInstruction> code=instructions.ToList();
        MethodInfo hasHexes=AccessTools.Method(original.DeclaringType,"DoesAnyPlayerHaveHexes");
        List<CodeInstruction> matches=code.Where(instruction=>instruction.Calls(hasHexes)).ToList();
        if(matches.Count!=1)
        {
            log.LogWarning("Could not locate the shrine inventory check. Using vanilla shrine spawning.");
            return code;
        }
        // Forced to a plain call because AllowShrine is static, and callvirt cannot target a
        // static method.
        matches[0].opcode=OpCodes.Call;
        matches[0].operand=AccessTools.Method(typeof(HallowedConceptsRework),nameof(AllowShrine));
        log.LogInfo("Hallowed Shrine inventory requirement removed for teleporter completion.");
        return code;
    }

    public static bool AllowShrine(object progressionController) => true;

    /// <summary>
    /// The GeneratePickup call consumes the table and the generator from the stack, and RollHex
    /// takes those same two values, so only the opcode and target change. T is closed over
    /// GeneratePickup's return type, so the value left on the stack keeps its type.
    /// </summary>
    static IEnumerable<CodeInstruction> ReplaceShrineRoll(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code=instructions.ToList();
        List<CodeInstruction> matches=code.Where(instruction=>instruction.Calls(generatePickup)).ToList();
        if(matches.Count!=1)
        {
            log.LogWarning("Expected one shrine drop roll; found "+matches.Count+". Using vanilla drops.");
            return code;
        }
        matches[0].opcode=OpCodes.Call;
        matches[0].operand=AccessTools.Method(typeof(HallowedConceptsRework),nameof(RollHex))
                                      .MakeGenericMethod(generatePickup.ReturnType);
        log.LogInfo("Weighted Hex drops installed (55% common / 30% uncommon / 15% rare).");
        return code;
    }
    /// <summary>
    /// Falls back to the original roll when ReadPool returns null, when a rarity has no entries, or
    /// when reflection throws.
    /// </summary>
    public static T RollHex<T>(object table,object random)
    {
        string fallback;
        try
        {
            Dictionary<string,object> pool=ReadPool(table,out fallback);
            if(pool!=null)
            {
                // Groups by rarity in the order 0 to 2 and sorts each bucket by name, so the same
                // roll picks the same Hex whatever order the table lists them in.
                T[][] buckets=pool.GroupBy(pair=>Rarity[pair.Key])
                                  .OrderBy(group=>group.Key)
                                  .Select(group=>group.OrderBy(pair=>pair.Key,StringComparer.Ordinal).Select(pair=>(T)pair.Value).ToArray())
                                  .ToArray();
                // With fewer than three groups the bucket indices would shift, so rarity and
                // weight would no longer line up.
                if(buckets.Length==3)
                {
                    string summary=string.Join(", ",pool.Keys.OrderBy(key=>key,StringComparer.Ordinal));
                    if(summary!=lastPoolSummary)
                    {
                        log.LogInfo("Weighted shrine pool ("+buckets[0].Length+"/"+buckets[1].Length+"/"+buckets[2].Length+"): "+summary);
                        lastPoolSummary=summary;
                    }
                    // Only nextNormalizedFloat is read from the real generator, once per roll.
                    return Choose(buckets,(float)normalizedFloat.GetValue(random));
                }
                fallback="a rarity bucket is empty";
            }
        }
        catch(Exception exception){fallback=exception.GetBaseException().Message;}
        if(!warned){log.LogWarning("Using vanilla Hex drops: "+fallback);warned=true;}
        // The original GeneratePickup is invoked by reflection on the same table and generator.
        return (T)generatePickup.Invoke(table,new object[]{random});
    }

    /// <summary>
    /// Builds the pool as a map from item name to UniquePickup. Only the exact
    /// ExplicitPickupDropTable and BasicPickupDropTable types are read, so subclasses fall back.
    /// fallback holds the reason whenever null is returned.
    /// </summary>
    static Dictionary<string,object> ReadPool(object table,out string fallback)
    {
        Type type=table.GetType();
        fallback="unrecognized shrine drop table "+type.FullName;
        if(type!=explicitTableType&&type!=basicTableType)return null;
        IList pool=(IList)Activator.CreateInstance(pickupListType);
        int count=(int)pickupCount.Invoke(table,null);
        // Asks the table for as many distinct pickups as it holds, which lists its contents. If a
        // name appears twice, the last entry wins.
        generateDistinct.Invoke(table,new object[]{pool,count,previewRandom});
        Dictionary<string,object> result=new Dictionary<string,object>(StringComparer.Ordinal);
        foreach(object entry in pool)
        {
            object index=pickupIndex.GetValue(entry),item=itemIndex.GetValue(index);
            UnityEngine.Object def=getItemDef.Invoke(null,new[]{item}) as UnityEngine.Object;
            string name=def?.name;
            // One unknown or nameless item rejects the whole pool, so the weights never apply to a
            // partly classified list.
            if(name==null||!Rarity.ContainsKey(name)){fallback="unclassified pickup in shrine pool: "+(name??"(no item)");return null;}
            result[name]=entry;
        }
        // Then adds each Hex the table lacks, unless HexShapePreviews gives it a negative rarity
        // or the catalog has no pickup for it. Hexes absent from the table can therefore still be
        // rolled.
        foreach(string name in Rarity.Keys)
        {
            if(result.ContainsKey(name)||HexShapePreviews.GetRarity(name)<0)continue;
            object pickup=findPickup.Invoke(null,new[]{findItem.Invoke(null,new object[]{name})});
            if(!Equals(pickup,noPickup))result.Add(name,makePickup.Invoke(new object[]{pickup}));
        }
        return result;
    }

    /// <summary>
    /// Subtracts each band's weight until the roll falls inside one, then spreads the remainder
    /// across that bucket. Example: roll 0.70 with six uncommons leaves 0.15 after the first band,
    /// which is below 0.30, so the rarity is 1 and the index is (int)(0.15/0.30*6)=3. The last
    /// bucket takes whatever remains.
    /// </summary>
    static T Choose<T>(T[][] buckets,double roll)
    {
        int rarity=0;
        while(rarity<Weights.Length-1&&roll>=Weights[rarity])roll-=Weights[rarity++];
        T[] source=buckets[rarity];
        // Math.Min keeps a remainder at or just past the band's top, from float rounding, on the
        // last entry instead of past the end of the array.
        int entry=Math.Min(source.Length-1,(int)(roll/Weights[rarity]*source.Length));
        return source[entry];
    }
}
