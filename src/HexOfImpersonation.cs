/*
 * Runs a per-player invasion countdown and spawns a doppelganger clone when it completes. Install
 * resolves game members by name and adds patches; Tick is attached to the fixed-update event. Tick
 * keeps one Timer per master that holds the hex and advances it while the scene is not safe and
 * the body is alive. When a timer completes, Tick calls Spawn, which sets the shared invasionBody,
 * cloneSpawned and useDirectPlacement fields for the length of the synchronous CreateDoppelganger
 * call. The DirectorCore patches read those fields to move the clone to the player's feet and
 * record whether it spawned. The objective panel patches add countdown rows built from the same
 * timers, plus a Disorientation row whose text comes from HexOfDisorientation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

// Hallowed Concepts Rework.
// Hex of Vengeance. While a connected player holds the hex, a countdown runs
// (300 seconds, a quarter shorter for each further stack). When it runs out,
// the server spawns a doppelganger of that player at their feet. The countdown
// is shown in the objective panel and pauses in hub scenes, intermissions and
// once the stage's trial is over.

internal static class HexOfImpersonation
{
    /// <summary>
    /// Countdown state for one master. Stacks is the count seen last tick, Progress runs from 0 to
    /// 1 as a fraction of the interval, and Retry is the seconds left before another spawn attempt
    /// after a failure.
    /// </summary>
    private sealed class Timer
    {
        public int Stacks;
        public double Progress;
        public float Retry;
    }

    // Keyed weakly by master, so entries go away together with their masters.
    private static readonly ConditionalWeakTable<Component, Timer> Timers = new ConditionalWeakTable<Component, Timer>();
    internal const string InternalName = "WeightedHexImpersonation";
    private static PropertyInfo players;
    private static PropertyInfo playerMaster;
    private static PropertyInfo connected;
    private static PropertyInfo inventory;
    private static PropertyInfo health;
    private static PropertyInfo alive;
    private static PropertyInfo server;
    private static PropertyInfo sceneInstance;
    private static PropertyInfo sceneDef;
    private static PropertyInfo trialState;
    private static PropertyInfo footPosition;
    private static FieldInfo sceneType;
    private static FieldInfo requestCard;
    private static FieldInfo placement;
    private static FieldInfo target;
    private static FieldInfo position;
    private static FieldInfo descriptorMaster, descriptorSource, descriptorType, trackerSource;
    private static FieldInfo placementMode;
    private static FieldInfo spawnPosition;
    private static MethodInfo getBody;
    private static MethodInfo createClone;
    private static MethodInfo findTrials;
    private static ConstructorInfo makeRng;
    private static Type trialType;
    private static Type spawnCardType;
    private static Type sourceType, trackerType;
    private static Type disorientationTracker;
    // Set while the current scene is safe; countdowns stop then.
    private static bool paused;
    // DirectorCore invokes the patched placement synchronously during one clone request.
    private static Component invasionBody;
    /// <summary>
    /// Set by RecordSpawn during a Spawn call, and read by Spawn to decide whether to retry and
    /// what to return.
    /// </summary>
    private static bool cloneSpawned;
    // Set for the second attempt, which places the clone directly at the
    // player's feet.
    private static bool useDirectPlacement;
    /// <summary>
    /// Boxed Direct value of the placement mode enum, which is only known at runtime.
    /// </summary>
    private static object directPlacement;

    internal static void Install()
    {
        var playerType = AccessTools.TypeByName("RoR2.PlayerCharacterMasterController");
        players = AccessTools.Property(playerType, "instances");
        playerMaster = AccessTools.Property(playerType, "master");
        connected = AccessTools.Property(playerType, "isConnected");
        inventory = AccessTools.Property(playerMaster.PropertyType, "inventory");
        getBody = AccessTools.Method(playerMaster.PropertyType, "GetBody");
        health = AccessTools.Property(getBody.ReturnType, "healthComponent");
        alive = AccessTools.Property(health.PropertyType, "alive");
        footPosition = AccessTools.Property(getBody.ReturnType, "footPosition");
        server = AccessTools.Property(AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"), "active");

        var sceneInfo = AccessTools.TypeByName("RoR2.SceneInfo");
        sceneInstance = AccessTools.Property(sceneInfo, "instance");
        sceneDef = AccessTools.Property(sceneInfo, "sceneDef");
        sceneType = AccessTools.Field(sceneDef.PropertyType, "sceneType");
        trialType = AccessTools.TypeByName("RoR2.TrialController");
        trialState = AccessTools.Property(trialType, "trialControllerState");
        findTrials = AccessTools.Method(AccessTools.TypeByName("RoR2.InstanceTracker"),
            "FindInstancesEnumerable", new[] { typeof(Type) });

        var invasion = AccessTools.TypeByName("RoR2.Artifacts.DoppelgangerInvasionManager");
        createClone = AccessTools.DeclaredMethod(invasion, "CreateDoppelganger");
        // The Rng type is taken from CreateDoppelganger's second parameter and built through its
        // ulong seed constructor.
        makeRng = createClone.GetParameters()[1].ParameterType.GetConstructor(new[] { typeof(ulong) });
        spawnCardType = AccessTools.TypeByName("RoR2.Artifacts.DoppelgangerSpawnCard");
        var request = AccessTools.TypeByName("RoR2.DirectorSpawnRequest");
        requestCard = AccessTools.Field(request, "spawnCard");
        placement = AccessTools.Field(request, "placementRule");
        target = AccessTools.Field(placement.FieldType, "spawnOnTarget");
        position = AccessTools.Field(placement.FieldType, "position");
        placementMode = AccessTools.Field(placement.FieldType, "placementMode");
        directPlacement = Enum.Parse(placementMode.FieldType, "Direct");

        var directorCore = AccessTools.TypeByName("RoR2.DirectorCore");
        var nodeSearch = AccessTools.DeclaredMethod(directorCore, "TryGetSpawnPosition");
        // The second TryGetSpawnPosition parameter is by-ref, so its element type declares the
        // position field read in RejectDistantNode.
        spawnPosition = AccessTools.Field(nodeSearch.GetParameters()[1].ParameterType.GetElementType(), "position");
        var display = AccessTools.TypeByName("RoR2.UI.ObjectivePanelController");
        var tracker = display.GetNestedType("ObjectiveTracker");
        sourceType = display.GetNestedType("ObjectiveSourceDescriptor");
        descriptorMaster = AccessTools.Field(sourceType, "master");
        descriptorSource = AccessTools.Field(sourceType, "source");
        descriptorType = AccessTools.Field(sourceType, "objectiveType");
        trackerSource = AccessTools.Field(tracker, "sourceDescriptor");
        // Tracker classes reused for the countdown rows.
        trackerType = display.GetNestedType("FinishTeleporterObjectiveTracker", BindingFlags.NonPublic);
        disorientationTracker = display.GetNestedType("DefeatSolusWing", BindingFlags.NonPublic);

        var harmony = new Harmony("obnozo.weightedhexdrops.impersonation");
        // The prefix redirects placement before the spawn and the postfix records whether an
        // object came back.
        harmony.Patch(AccessTools.Method(directorCore, "TrySpawnObject", new[] { request }),
            prefix: Patch("PlaceNearPlayer"), postfix: Patch("RecordSpawn"));
        harmony.Patch(nodeSearch, postfix: Patch("RejectDistantNode"));
        harmony.Patch(AccessTools.DeclaredMethod(display, "GetObjectiveSources"), postfix: Patch("AddObjective"));
        harmony.Patch(AccessTools.DeclaredMethod(tracker, "GetString"), postfix: Patch("ShowCountdown"));
        // onFixedUpdate is a static event, so the handler is added with a null target and Tick
        // runs once per fixed step.
        AccessTools.TypeByName("RoR2.RoR2Application")
            .GetEvent("onFixedUpdate")
            .AddEventHandler(null, (Action)Tick);
    }

    private static HarmonyMethod Patch(string name)
    {
        return new HarmonyMethod(typeof(HexOfImpersonation), name);
    }

    // Scenes without scene info, the bazaar, the computational exchange,
    // intermissions and stages whose trial has ended count as safe.
    private static bool IsSafe()
    {
        var scene = sceneInstance.GetValue(null, null) as Component;
        // The null check and the Unity bool check are both needed, because the property may return
        // null or a destroyed object.
        if (scene == null || !scene) return true;
        var definition = sceneDef.GetValue(scene, null) as ScriptableObject;
        if (definition == null || !definition) return true;
        var gameObjectScene = scene.gameObject.scene;
        string sceneName = gameObjectScene.name;
        if (sceneName == "bazaar" || sceneName == "computationalexchange" ||
            sceneType.GetValue(definition).ToString() == "Intermission") return true;
        var trials = findTrials.Invoke(null, new object[] { trialType }) as IEnumerable;
        if (trials != null)
        {
            foreach (object instance in trials)
            {
                var trial = instance as Component;
                // Only trials in the same scene as the scene info count. A completed or failed
                // trial there makes the scene safe.
                if (trial == null || !trial || trial.gameObject.scene != gameObjectScene) continue;
                string state = trialState.GetValue(trial, null).ToString();
                if (state == "MissionComplete" || state == "MissionFailure") return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each extra stack multiplies the interval by 0.75: 1 stack gives 300 s, 2 give 225 s, 3 give
    /// 168.75 s.
    /// </summary>
    private static double Interval(int stacks) { return 300 * Math.Pow(0.75, stacks - 1); }

    // Timers are dropped once the hex is gone; a gained stack makes the next
    // invasion due at once.
    private static void Tick()
    {
        bool serverActive = (bool)server.GetValue(null, null);
        // IsSafe runs at most once per tick and only once a holder is found. With no holders,
        // paused keeps its last value.
        bool safetyChecked = false;
        foreach (object instance in (IEnumerable)players.GetValue(null, null))
        {
            var controller = instance as Component;
            if (controller == null || !controller || !(bool)connected.GetValue(controller, null)) continue;
            var master = playerMaster.GetValue(controller, null) as Component;
            if (master == null || !master) continue;
            int stacks = AdditionalHexEffects.HeldStacks(inventory.GetValue(master, null), InternalName);
            // Dropping the timer also removes the objective row, because AddObjective only adds
            // rows for masters that have timers.
            if (stacks == 0) { Timers.Remove(master); continue; }
            if (!safetyChecked)
            {
                paused = IsSafe();
                safetyChecked = true;
            }
            var timer = Timers.GetOrCreateValue(master);
            // A new timer starts with Stacks 0, so a first pickup also counts as a gain and the
            // invasion is due at once.
            if (stacks > timer.Stacks) { timer.Progress = 1; timer.Retry = 0; }
            timer.Stacks = stacks;
            // Stacks is updated before this check, so a stack change while paused is still
            // recorded.
            if (paused) continue;
            var body = getBody.Invoke(master, null) as Component;
            if (body == null || !body) continue;
            var bodyHealth = health.GetValue(body, null) as Component;
            if (bodyHealth == null || !bodyHealth || !(bool)alive.GetValue(bodyHealth, null)) continue;
            // Progress grows by the step over the interval and is capped at 1. For example, a 0.02
            // s step at one stack adds 0.02 / 300.
            timer.Progress = Math.Min(1, timer.Progress + Time.fixedDeltaTime / Interval(stacks));
            // Retry keeps falling below zero while unused, so it only delays attempts after a
            // failure sets it to 1.
            timer.Retry -= Time.fixedDeltaTime;
            if (timer.Progress < 1 || timer.Retry > 0) continue;
            // Without an active server no spawn is attempted and the countdown just restarts. A
            // failed server attempt keeps Progress at 1 and waits one second before the next try.
            if (!serverActive || Spawn(master, body)) timer.Progress = 0;
            else timer.Retry = 1f;
        }
    }

    private static bool Spawn(Component owner, Component body)
    {
        // The patches read these fields while CreateDoppelganger runs, so they must be set before
        // the call.
        invasionBody = body;
        cloneSpawned = false;
        try
        {
            // The seed is a positive value from Random.Range(1, int.MaxValue).
            object rng = makeRng.Invoke(new object[] { (ulong)UnityEngine.Random.Range(1, int.MaxValue) });
            createClone.Invoke(null, new[] { owner, rng });
            if (!cloneSpawned)
            {
                // The first attempt produced no clone. The second reuses the same rng and switches
                // the placement to Direct at the feet.
                useDirectPlacement = true;
                createClone.Invoke(null, new[] { owner, rng });
            }
            return cloneSpawned;
        }
        finally
        {
            // Cleared in finally so later director spawns are not treated as invasions, even if an
            // invoke throws.
            invasionBody = null;
            useDirectPlacement = false;
        }
    }

    private static bool IsInvasionRequest(object request)
    {
        // True only during Spawn, and only for requests whose card is a doppelganger spawn card.
        return invasionBody && spawnCardType.IsInstanceOfType(requestCard.GetValue(request));
    }

    // Clear the target before positioning: the target branch discards the
    // configured placement whenever one is set.
    private static void PlaceNearPlayer(object __0)
    {
        if (!IsInvasionRequest(__0)) return;
        var rule = placement.GetValue(__0);
        var foot = (Vector3)footPosition.GetValue(invasionBody, null);
        target.SetValue(rule, null);
        position.SetValue(rule, foot);
        // Direct mode is set only on the second attempt. The first keeps the configured mode with
        // the new position.
        if (useDirectPlacement) placementMode.SetValue(rule, directPlacement);
    }

    // On the first attempt, a found node more than 8 units from the player's
    // feet is rejected.
    private static void RejectDistantNode(object __0, object __1, ref bool __result)
    {
        if (!__result || useDirectPlacement || !IsInvasionRequest(__0)) return;
        var foot = (Vector3)footPosition.GetValue(invasionBody, null);
        // 64 is 8 squared, so the node must lie within 8 units of the feet. A rejected node can
        // leave the first attempt without a clone, which leads Spawn to retry with direct
        // placement.
        if ((((Vector3)spawnPosition.GetValue(__1)) - foot).sqrMagnitude > 64f)
            __result = false;
    }

    private static void RecordSpawn(object __0, GameObject __result)
    {
        // A null or destroyed result leaves cloneSpawned false.
        if (__result && IsInvasionRequest(__0)) cloneSpawned = true;
    }

    // Adds a countdown row for the master's own invasion timer and one for the
    // Disorientation hex when it has a countdown.
    private static void AddObjective(Component __0, IList __1)
    {
        if (!__0) return;
        // A timer exists only while Tick has recently seen the master holding the hex, so the row
        // disappears once it is dropped.
        if (Timers.TryGetValue(__0, out _)) AddObjectiveRow(__0, __1, trackerType);
        if (HexOfDisorientation.Countdown(__0) != null) AddObjectiveRow(__0, __1, disorientationTracker);
    }

    private static void AddObjectiveRow(Component owner, IList rows, Type tracker)
    {
        // The descriptor type is only known through reflection, so Activator creates it. Master
        // and source are both the owner, which is the pair ShowCountdown uses to recognise these
        // rows.
        var descriptor = Activator.CreateInstance(sourceType);
        descriptorMaster.SetValue(descriptor, owner);
        descriptorSource.SetValue(descriptor, owner);
        descriptorType.SetValue(descriptor, tracker);
        rows.Add(descriptor);
    }

    private static void ShowCountdown(object __instance, ref string __result)
    {
        Type kind = __instance.GetType();
        Component owner;
        // Other tracker types pass through unchanged. So do reused tracker instances whose source
        // is not their master, which keeps rows not added by AddObjectiveRow as they were.
        if ((kind != trackerType && kind != disorientationTracker) ||
            ReferenceEquals(owner = descriptorMaster.GetValue(trackerSource.GetValue(__instance)) as Component, null) ||
            !Equals(descriptorSource.GetValue(trackerSource.GetValue(__instance)), owner)) return;
        if (kind == disorientationTracker)
        {
            // A null Disorientation countdown shows as an empty string.
            __result = HexOfDisorientation.Countdown(owner) ?? string.Empty;
            return;
        }
        Timer timer;
        if (!Timers.TryGetValue(owner, out timer)) return;
        // Seconds left are rounded up. For example, Progress 0.5 at one stack gives 150, shown as
        // 2:30.
        double left = Math.Ceiling((1 - timer.Progress) * Interval(timer.Stacks));
        __result = string.Format("Next Vengeance invasion: {0:0}:{1:00}", Math.Floor(left / 60), left % 60);
        if (paused) __result += " (paused)";
    }
}
