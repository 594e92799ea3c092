/*
 * Spawns a catastrophe shrine at the end of a trial encounter. When a player activates that same
 * shrine, the next qualifying stage's teleporter is made to roll the major catastrophe. Install
 * resolves every game type, member and enum value by reflection, then patches the shrine
 * activation and the provider's catastrophe handler; any failure unpatches everything and leaves
 * the feature off. SpawnShrine places the shrine at a fixed point on three maps, or else beside
 * the Gong or a nearby reward object, and records it in Shrines. ArmDescent sets a per-run Pending
 * flag. The teleporter prefix and finalizer read that flag, swap the catastrophe weights around
 * the original call, restore them, and clear the flag once the catastrophe has spawned.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

// Spawns a Shrine of Descent after a Winnowing clear. Activating it arms the
// major catastrophe for the next normal stage's teleporter.
internal static class TrialDescent
{
    internal const int SpawnAfterClear = 3;

    /// <summary>
    /// True only while SpawnShrine is inside its DoSpawn call. The finally block resets it even
    /// when the spawn throws. ThreadStatic gives each thread its own copy.
    /// </summary>
    [ThreadStatic] internal static bool SpawningShrine;
    static ManualLogSource log;
    static Type shrineType, trialType, placementType;
    // This RoR2 build still stores the progression singleton as a static property.
    static PropertyInfo progressionInstance, provider, runInstance, sceneInstance;
    /// <summary>
    /// Resolved with a by-ref second parameter; FindGongAnchor reads the found prop back out of its
    /// argument array.
    /// </summary>
    static MethodInfo findSceneProp;
    static Type prefabSpawner, rewardShrineType, grantHexesType;
    static FieldInfo spawnTarget;
    static PropertyInfo countsAsStage, trialRandom;
    static PropertyInfo catastropheStarted, catastropheArmed, serverActive;
    static FieldInfo card, origin, mode, position, rotation, baseWeight, pageWeight;
    /// <summary>
    /// Boxed enum value parsed once from the placement-mode field's own enum type, so it can be
    /// written into any placement rule by reflection.
    /// </summary>
    static object direct;
    /// <summary>
    /// Constructor matched on (SpawnCard, placement rule, the type of the trial's RNG property), in
    /// that order.
    /// </summary>
    static ConstructorInfo makeRequest;
    static MethodInfo spawnDirectly;
    /// <summary>
    /// Looked up on DoSpawn's return type, so it follows whatever result type that method declares.
    /// </summary>
    static FieldInfo spawnedInstance;
    /// <summary>
    /// Set only after every lookup and both patches succeed; SpawnShrine returns early while it is
    /// false.
    /// </summary>
    static bool installed;
    /// <summary>
    /// Fixed world positions for the three endgame maps; on those maps the Gong and reward-object
    /// search is skipped entirely.
    /// </summary>
    static readonly Vector3 Surv2ShrineAnchor = new Vector3(3293.719f, -976.8167f, -2119.042f);
    static readonly Vector3 Soul1ShrineAnchor = new Vector3(4449.736f, -2410.975f, 1244.708f);
    static readonly Vector3 Sad1ShrineAnchor = new Vector3(-4745.087f, 70.18487f, -5151.342f);
    /// <summary>
    /// Keyed weakly by the Run object, so a new Run instance starts with no Pending entry and an
    /// old run's entry does not keep that run alive.
    /// </summary>
    static readonly ConditionalWeakTable<object, Pending> Runs = new ConditionalWeakTable<object, Pending>();
    /// <summary>
    /// Only key presence matters; the value is a placeholder. Weak keys avoid keeping spawned
    /// shrines alive.
    /// </summary>
    static readonly ConditionalWeakTable<Component, object> Shrines = new ConditionalWeakTable<Component, object>();

    /// <summary>
    /// Prefixes the game namespace, so callers pass short names such as "TrialController".
    /// </summary>
    static Type GameType(string name) => AccessTools.TypeByName("RoR2." + name);

    public static void Install(ManualLogSource logger)
    {
        log = logger;
        // Created before the try so the catch can remove any patch already applied when a later
        // step fails.
        Harmony harmony = new Harmony("obnozo.weightedhexdrops.trialdescent");
        try
        {
            shrineType = GameType("ShrineCatastropheBehavior");
            trialType = GameType("TrialController");
            Type progressionType = GameType("DLC4ProgressionController");
            Type providerType = GameType("DLC4CatastropheProvider");
            Type sceneType = GameType("SceneInfo");
            placementType = GameType("DirectorPlacementRule");
            Type requestType = GameType("DirectorSpawnRequest");
            progressionInstance = AccessTools.Property(progressionType, "instance");
            provider = AccessTools.Property(progressionType, "catastropheProvider");
            runInstance = AccessTools.Property(GameType("Run"), "instance");
            sceneInstance = AccessTools.Property(sceneType, "instance");
            countsAsStage = AccessTools.Property(sceneType, "countsAsStage");
            trialRandom = AccessTools.Property(trialType, "trialRNG");
            catastropheStarted = AccessTools.Property(providerType, "HasSpawnedMajorCatastrophe");
            catastropheArmed = AccessTools.Property(providerType, "NetworkshouldDoMajorCatastrophe");
            serverActive = AccessTools.Property(AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"), "active");
            card = AccessTools.Field(providerType, "majorCatastropheSpawner");
            origin = AccessTools.Field(trialType, "pulseWaveOrigin");
            mode = AccessTools.Field(placementType, "placementMode");
            position = AccessTools.Field(placementType, "position");
            rotation = AccessTools.Field(placementType, "rotation");
            // Enum.Parse throws if the placement enum lacks this name, which routes into the catch
            // like any other failed lookup.
            direct = Enum.Parse(mode.FieldType, "DirectWithoutRandomRotation");
            baseWeight = AccessTools.Field(providerType, "majorCatastropheBaseWeight");
            pageWeight = AccessTools.Field(providerType, "additionalWeightPerExtraPage");
            makeRequest = requestType.GetConstructor(new[] { GameType("SpawnCard"), placementType, trialRandom.PropertyType });
            spawnDirectly = AccessTools.Method(
                GameType("SpawnCard"),
                "DoSpawn",
                new[] { typeof(Vector3), typeof(Quaternion), requestType });
            spawnedInstance = AccessTools.Field(spawnDirectly.ReturnType, "spawnedInstance");
            Type propType = GameType("ScenePropInstance");
            findSceneProp = AccessTools.Method(
                propType,
                "FindPropByCustomName",
                new[] { typeof(string), propType.MakeByRefType() });
            prefabSpawner = GameType("InstantiatePrefabBehavior");
            rewardShrineType = AccessTools.TypeByName("HallowingShrineSplitBase");
            grantHexesType = GameType("GrantHexesController");
            spawnTarget = AccessTools.Field(prefabSpawner, "targetTransform");
            // Catching these nulls here sends the failure into the catch now, so nothing stays
            // patched, instead of failing later inside a spawn.
            if (spawnedInstance == null || findSceneProp == null || spawnTarget == null)
                throw new MissingMemberException("Could not resolve Shrine of Descent placement data.");
            // The postfix runs after every shrine activation of this type; ArmDescent itself
            // filters for shrines spawned here.
            harmony.Patch(
                AccessTools.DeclaredMethod(shrineType, "ActivateMajorCatastrophe"),
                postfix: Patch(nameof(ArmDescent)));
            // A finalizer runs even when the original throws, so the weights swapped by the prefix
            // are always put back.
            harmony.Patch(
                AccessTools.DeclaredMethod(providerType, "HandleCatastrophesServer"),
                prefix: Patch(nameof(BeforeTeleporterChoice)),
                finalizer: Patch(nameof(AfterTeleporterChoice)));
            installed = true;
        }
        catch (Exception exception)
        {
            // installed stays false, so SpawnShrine becomes a no-op for the rest of the session.
            harmony.UnpatchSelf();
            log.LogError("Could not install Winnowing Shrine of Descent: " + exception.GetBaseException());
        }
    }

    // Per-endgame-map anchor. Other maps use the Gong anchor.
    internal static Vector3? GetShrineAnchor(string sceneName)
    {
        switch (sceneName)
        {
            case "soul1": return Soul1ShrineAnchor;
            case "sad1": return Sad1ShrineAnchor;
            case "surv2": return Surv2ShrineAnchor;
            default: return null;
        }
    }

    /// <summary>
    /// clear is used only in log messages. Any exception is logged rather than propagated, and the
    /// finally block always clears SpawningShrine.
    /// </summary>
    internal static void SpawnShrine(Component trial, int clear)
    {
        if (!installed || !trial) return;
        try
        {
            // Walks progression singleton → catastrophe provider → its major-catastrophe spawn
            // card. A missing link anywhere yields null and ends in the warning below.
            object progression = progressionInstance.GetValue(null, null);
            object interactableProvider = progression != null ? provider.GetValue(progression) : null;
            object spawnCard = interactableProvider != null ? card.GetValue(interactableProvider) : null;
            // The type pattern rejects non-ScriptableObject values, and Unity's bool conversion
            // also rejects a destroyed card.
            if (!(spawnCard is ScriptableObject descentCard) || !descentCard)
            {
                log.LogWarning("Winnowing Shrine of Descent spawn card was unavailable.");
                return;
            }
            // Each endgame map has its own authored anchor.
            string sceneName = SceneManager.GetActiveScene().name;
            Vector3? mapAnchor = GetShrineAnchor(sceneName);
            Vector3 anchor;
            string source;
            if (mapAnchor.HasValue)
            {
                anchor = mapAnchor.Value;
                source = "marked " + sceneName + " location";
                Vector3? ground = null;
                RaycastHit mappedHit;
                // Casts from 1 unit above the anchor, 3 units down on the World layer. Ground is
                // snapped only between 1 above and 2 below the anchor; otherwise the raw anchor is
                // used.
                if (Physics.Raycast(anchor + Vector3.up, Vector3.down, out mappedHit, 3f,
                        LayerMask.GetMask("World")))
                    ground = mappedHit.point;
                Vector3 mapSpawn = ground ?? anchor;
                // The placement rule is filled by reflection with the spawn point, identity
                // rotation and the direct mode, matching the position passed to DoSpawn.
                object mapPlacement = Activator.CreateInstance(placementType);
                position.SetValue(mapPlacement, mapSpawn);
                rotation.SetValue(mapPlacement, Quaternion.identity);
                mode.SetValue(mapPlacement, direct);
                object mapRequest = makeRequest.Invoke(new object[] {
                    spawnCard, mapPlacement, trialRandom.GetValue(trial) });
                SpawningShrine = true;
                object mapResult = spawnDirectly.Invoke(spawnCard, new object[] {
                    mapSpawn, Quaternion.identity, mapRequest });
                // A result whose spawnedInstance is not a GameObject gives null here and leads to
                // the warning branch.
                GameObject mapSpawned = spawnedInstance.GetValue(mapResult) as GameObject;
                // includeInactive is true, so the shrine component is found even on an inactive
                // child.
                Component mapShrine = mapSpawned
                    ? mapSpawned.GetComponentInChildren(shrineType, true)
                    : null;
                if (mapShrine)
                {
                    // Registering here is what lets ArmDescent accept an activation of this
                    // shrine.
                    Shrines.Add(mapShrine, new object());
                    log.LogInfo("Spawned Shrine of Descent after Winnowing clear " + clear +
                        " at " + mapShrine.transform.position + " in " + mapShrine.gameObject.scene.name +
                        " (anchor " + anchor + ", source " + source + ").");
                }
                else log.LogWarning("Could not place the Shrine of Descent after Winnowing clear " +
                    clear + " in " + sceneName + ".");
                // Skips the Gong path; the finally block still clears SpawningShrine.
                return;
            }
            // Prefer the encounter's own Gong.
            Transform gong = FindGongAnchor();
            // Without a Gong, the trial's pulse-wave origin serves as the anchor.
            anchor = gong ? gong.position : (Vector3)origin.GetValue(trial);
            // A reward object within 100 units replaces the anchor, and its name becomes the
            // logged source.
            Component rewardShrine = FindRewardShrine(trial, anchor);
            if (rewardShrine) anchor = rewardShrine.transform.position;
            source = rewardShrine ? rewardShrine.name : "exit area";
            // rewardShrine is passed to a bool parameter through Unity's implicit conversion, so a
            // missing or destroyed object reads as false.
            Vector3 spawnPosition = PlaceOnGround(anchor, gong, rewardShrine);
            object placement = Activator.CreateInstance(placementType);
            position.SetValue(placement, spawnPosition);
            rotation.SetValue(placement, Quaternion.identity);
            mode.SetValue(placement, direct);
            object request = makeRequest.Invoke(new object[] {
                spawnCard, placement, trialRandom.GetValue(trial) });
            SpawningShrine = true;
            object resultObject = spawnDirectly.Invoke(spawnCard, new object[] {
                spawnPosition, Quaternion.identity, request });
            GameObject spawned = spawnedInstance.GetValue(resultObject) as GameObject;
            Component shrine = spawned
                ? spawned.GetComponentInChildren(shrineType, true)
                : null;
            if (shrine)
            {
                Shrines.Add(shrine, new object());
                log.LogInfo("Spawned Shrine of Descent after Winnowing clear " + clear +
                    " at " + shrine.transform.position + " in " + shrine.gameObject.scene.name +
                    " (anchor " + anchor + ", source " + source + ").");
            }
            else log.LogWarning("Could not place the Shrine of Descent after Winnowing clear " +
                clear + " in " + sceneName + ".");
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps the TargetInvocationException that reflective Invoke calls
            // wrap around the real error.
            log.LogError("Winnowing Shrine of Descent spawn failed: " + exception.GetBaseException());
        }
        finally
        {
            SpawningShrine = false;
        }
    }

    /// <summary>
    /// Gathers objects of both reward types, skipping unresolved types. It keeps those in the
    /// trial's scene within 100 units of the anchor (squared distance ≤ 10000) and sorts nearest
    /// first.
    /// </summary>
    static Component FindRewardShrine(Component trial, Vector3 anchor)
    {
        var candidates = new[] { rewardShrineType, grantHexesType }
            .Where(type => type != null)
            .SelectMany(type => UnityEngine.Object.FindObjectsOfType(type).OfType<Component>())
            .Where(shrine => shrine.gameObject.scene == trial.gameObject.scene)
            .Select(shrine => new { shrine, distance = (shrine.transform.position - anchor).sqrMagnitude })
            .Where(candidate => candidate.distance <= 100f * 100f)
            .OrderBy(candidate => candidate.distance);
        // Returns the first, nearest candidate, or null when none qualified.
        foreach (var candidate in candidates) return candidate.shrine;
        return null;
    }

    /// <summary>
    /// Finds the scene prop named TrialGongSpawner. Prefers its prefab spawner's targetTransform,
    /// falls back to the prop's own transform, and returns null if no prop is found.
    /// </summary>
    static Transform FindGongAnchor()
    {
        object[] arguments = { "TrialGongSpawner", null };
        Component generator = (bool)findSceneProp.Invoke(null, arguments) ? arguments[1] as Component : null;
        if (generator == null) return null;
        Component spawner = generator.GetComponent(prefabSpawner);
        Transform target = spawner
            ? spawnTarget.GetValue(spawner) as Transform
            : null;
        return target ? target : generator.transform;
    }

    /// <summary>
    /// Picks a flat, reachable ground point near the anchor, offset away from the Gong when
    /// possible, and returns the anchor unchanged if nothing under it is hit.
    /// </summary>
    static Vector3 PlaceOnGround(Vector3 anchor, Transform gong, bool hasRewardAnchor)
    {
        int layerMask = LayerMask.GetMask("World");
        Vector3 awayFromGong = gong
            ? Vector3.ProjectOnPlane(anchor - gong.position, Vector3.up)
            : Vector3.right;
        // A horizontal offset shorter than 0.5 or longer than 30 units is replaced by the Gong's
        // flattened forward. For example, a 0.3-unit offset gives 0.09 < 0.25, so forward is used.
        if (awayFromGong.sqrMagnitude < 0.25f || awayFromGong.sqrMagnitude > 30f * 30f)
            awayFromGong = gong ? Vector3.ProjectOnPlane(gong.forward, Vector3.up) : Vector3.right;
        // Catches a Gong forward pointing almost straight up or down, whose flattened length is
        // near zero.
        if (awayFromGong.sqrMagnitude < 0.01f) awayFromGong = Vector3.right;

        RaycastHit centerHit;
        // Casts from 3 units above down to 6 below the anchor; a miss returns the anchor as is.
        if (!Physics.Raycast(anchor + Vector3.up * 3f, Vector3.down, out centerHit, 9f, layerMask))
            return anchor;
        foreach (float angle in new[] { 0f, 45f, -45f, 90f, -90f })
        {
            // Tries straight away from the Gong first, then ±45° and ±90°, at 3 units when a
            // reward object set the anchor and 7 units otherwise.
            Vector3 offset = Quaternion.AngleAxis(angle, Vector3.up) * awayFromGong.normalized *
                (hasRewardAnchor ? 3f : 7f);
            RaycastHit sideHit;
            // A candidate is accepted if it has ground within 2 units below its lifted start and a
            // normal with y ≥ 0.65 (slope under about 49°). It also needs no World geometry
            // between the two points lifted 1 unit, and at least 5 units of horizontal distance
            // from the Gong.
            if (Physics.Raycast(centerHit.point + offset + Vector3.up * 2f, Vector3.down,
                    out sideHit, 4f, layerMask) &&
                sideHit.normal.y >= 0.65f &&
                !Physics.Linecast(centerHit.point + Vector3.up, sideHit.point + Vector3.up, layerMask) &&
                (!gong || Vector3.ProjectOnPlane(sideHit.point - gong.position, Vector3.up).sqrMagnitude >= 25f))
                return sideHit.point;
        }
        // No side point passed, so the shrine sits directly on the anchor's ground.
        return centerHit.point;
    }

    /// <summary>
    /// Postfix on shrine activation. Acts only on the server with a live run, and only for shrines
    /// recorded in Shrines. The first arm creates the run's Pending; repeat activations just set it
    /// true again.
    /// </summary>
    static void ArmDescent(Component __instance)
    {
        object run = runInstance.GetValue(null, null);
        if (run == null || !(bool)serverActive.GetValue(null, null) ||
            !Shrines.TryGetValue(__instance, out _)) return;
        Runs.GetValue(run, _ => new Pending()).Armed = true;
        log.LogInfo("Winnowing Shrine of Descent armed for the next normal stage.");
    }

    /// <summary>
    /// Prefix on the provider's catastrophe handler; __0 is that method's first argument, whose
    /// scene is compared with trial scenes. Returning true runs the original, and returning false
    /// skips it for this call. A default __state tells the finalizer nothing changed.
    /// </summary>
    static bool BeforeTeleporterChoice(Component __instance, Component __0,
        out (Pending pending, object baseValue, object pageValue) __state)
    {
        __state = default((Pending, object, object));
        object run = runInstance.GetValue(null, null);
        Pending pending;
        if (run == null || !Runs.TryGetValue(run, out pending) || !pending.Armed) return true;
        object scene = sceneInstance.GetValue(null, null);
        // Trial-only stages mutate the trial-only weights. Leave them untouched.
        if (!__0 || scene == null || !(bool)countsAsStage.GetValue(scene) ||
            UnityEngine.Object.FindObjectsOfType(trialType).OfType<Component>()
                .Any(trial => trial.gameObject.scene == __0.gameObject.scene)) return false;
        catastropheArmed.SetValue(__instance, true); // required by the vanilla gate
        // The original boxed weights travel in __state together with the Pending instance, so the
        // finalizer can restore them and clear the same flag.
        __state = (pending, baseWeight.GetValue(__instance), pageWeight.GetValue(__instance));
        baseWeight.SetValue(__instance, 1f); // make this stage's only candidate
        pageWeight.SetValue(__instance, 0f);
        return true;
    }

    /// <summary>
    /// Finalizer: restores weights only when the prefix changed them. The flag is cleared only if
    /// the original finished without an exception and the provider reports the major catastrophe
    /// spawned; otherwise it stays armed. Returning void, it does not swallow __exception.
    /// </summary>
    static void AfterTeleporterChoice(Component __instance,
        (Pending pending, object baseValue, object pageValue) __state, Exception __exception)
    {
        if (__state.pending == null) return;
        baseWeight.SetValue(__instance, __state.baseValue);
        pageWeight.SetValue(__instance, __state.pageValue);
        if (__exception == null && (bool)catastropheStarted.GetValue(__instance))
        {
            __state.pending.Armed = false; // consumed by the stage it augmented
            log.LogInfo("Winnowing Shrine of Descent applied to the normal-stage teleporter.");
        }
    }

    /// <summary>
    /// A reference type, so the instance in Runs and the copy carried through __state are the same
    /// object, and clearing Armed updates the table entry.
    /// </summary>
    sealed class Pending { public bool Armed; }
    /// <summary>
    /// Builds a HarmonyMethod for one of this class's private static methods by name.
    /// </summary>
    static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(TrialDescent), name);
}
