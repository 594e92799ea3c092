/*
 * Holds back the Winnowing trial's entrance gong until the connected players together hold enough
 * Hex points, and announces the gong in chat when it appears. Install resolves game members by
 * name, then puts prefixes on three spawn paths and on the gong's strike handler. A spawn or ring
 * is blocked only when HasGong, IsServerEntrance and a failing CheckPoints all apply. A postfix on
 * the network spawn sends one invitation per gong that actually spawned. The score table is built
 * from HallowedConceptsRework.Rarity on the first check.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

static class WinnowingGate
{
    /// <summary>
    /// Points needed per connected player. The group total must reach this times the player count.
    /// </summary>
    const int PointsPerPlayer=5;
    const string Invitation="An invitation echoes from beyond.";
    static ManualLogSource log;

    static Type gongType, trialControllerType;
    static PropertyInfo serverActive,players,connected,master,inventory;
    static FieldInfo prefab,directorPrefab;
    static MethodInfo findItem,countItem,findTrackedInstances;
    static MethodInfo broadcastChat,findLanguage;
    static FieldInfo languageStrings;
    static string styledInvitation;
    /// <summary>
    /// Each scored Hex's ItemIndex paired with its points, filled lazily by CheckPoints.
    /// </summary>
    static (object index,int points)[] scoredHexes;
    /// <summary>
    /// Points for one held Hex, indexed by rarity from HallowedConceptsRework.Rarity: common 1,
    /// uncommon 3, rare 5.
    /// </summary>
    static readonly int[] PointsByRarity={1,3,5};
    /// <summary>
    /// Gongs already announced. Weak keys let destroyed gong objects drop out with no clean-up.
    /// </summary>
    static readonly ConditionalWeakTable<GameObject,object> AnnouncedGongs=new ConditionalWeakTable<GameObject,object>();

    public static void Install(ManualLogSource logger)
    {
        log=logger;
        Harmony harmony=new Harmony("obnozo.weightedhexdrops.winnowing");
        try
        {
            Type networking=AccessTools.TypeByName("UnityEngine.Networking.NetworkServer"),
                 instantiate=AccessTools.TypeByName("RoR2.InstantiatePrefabBehavior"),
                 user=AccessTools.TypeByName("RoR2.PlayerCharacterMasterController"),
                 items=AccessTools.TypeByName("RoR2.ItemCatalog"),
                 spawnCard=AccessTools.TypeByName("RoR2.SpawnCard");
            directorPrefab=AccessTools.Field(spawnCard,"prefab");
            trialControllerType=AccessTools.TypeByName("RoR2.TrialController");
            findTrackedInstances=AccessTools.Method(AccessTools.TypeByName("RoR2.InstanceTracker"),"FindInstancesEnumerable",new[]{typeof(Type)});
            gongType=AccessTools.TypeByName("RoR2.TrialGongInteraction");
            serverActive=AccessTools.Property(networking,"active");
            players=AccessTools.Property(user,"instances");
            connected=AccessTools.Property(user,"isConnected");
            master=AccessTools.Property(user,"master");
            inventory=AccessTools.Property(master.PropertyType,"inventory");
            prefab=AccessTools.Field(instantiate,"prefab");
            findItem=AccessTools.Method(items,"FindItemIndex",new[]{typeof(string)});
            countItem=AccessTools.Method(inventory.PropertyType,"GetItemCountPermanent",new[]{findItem.ReturnType});
            harmony.Patch(AccessTools.Method(instantiate,"InstantiatePrefab"),prefix:Patch("BeforeInstantiate"));
            harmony.Patch(AccessTools.Method(spawnCard,"Spawn"),prefix:Patch("BeforeDirectorSpawn"));
            MethodInfo spawn=AccessTools.Method(networking,"Spawn",new[]{typeof(GameObject)});
            harmony.Patch(spawn,prefix:Patch("BeforeNetworkSpawn"));
            Type waiting=AccessTools.TypeByName("EntityStates.Interactables.TrialGong.GongWaitForInteraction");
            harmony.Patch(AccessTools.Method(waiting,"OnStruck"),prefix:Patch("BeforeRing"));
            log.LogInfo("Winnowing entrance gate installed (held Hexes 1/3/5; 5 points per connected player).");
            InstallAnnouncement(harmony,spawn);
        }
        catch(Exception exception)
        {
            // Removes every patch this instance already applied, so the gate is never left half
            // installed.
            harmony.UnpatchSelf();
            log.LogError("Could not install the Winnowing entrance gate: "+exception);
        }
    }

    static HarmonyMethod Patch(string name) => new HarmonyMethod(AccessTools.Method(typeof(WinnowingGate),name));

    /// <summary>
    /// Returning false skips InstantiatePrefab, so the gong prefab is never created. HasGong is
    /// tested first, so other prefabs never reach the server and point checks.
    /// </summary>
    static bool BeforeInstantiate(Component __instance)
    {
        GameObject candidate=prefab.GetValue(__instance) as GameObject;
        return !HasGong(candidate)||!IsServerEntrance()||CheckPoints("entrance spawn");
    }

    static bool BeforeDirectorSpawn(ScriptableObject __instance)
    {
        GameObject candidate=directorPrefab.GetValue(__instance) as GameObject;
        return !HasGong(candidate)||!IsServerEntrance()||CheckPoints("entrance director spawn");
    }

    /// <summary>
    /// NetworkServer.Spawn receives an object that already exists, so a blocked gong is destroyed
    /// here as well as being kept off the network.
    /// </summary>
    static bool BeforeNetworkSpawn(GameObject __0)
    {
        if(!HasGong(__0)||!IsServerEntrance()||CheckPoints("entrance network spawn"))return true;
        UnityEngine.Object.Destroy(__0);return false;
    }

    static void InstallAnnouncement(Harmony harmony,MethodInfo spawn)
    {
        try
        {
            Type chat=AccessTools.TypeByName("RoR2.Chat"),language=AccessTools.TypeByName("RoR2.Language");
            broadcastChat=AccessTools.Method(chat,"ServerAttemptBroadcastChat",new[]{typeof(string)});
            findLanguage=AccessTools.Method(language,"FindLanguageByName",new[]{typeof(string)});
            languageStrings=AccessTools.Field(language,"stringsByToken");
            // AccessTools.Method returns null instead of throwing, so a missing broadcast method
            // is raised as an exception to skip the postfix. A missing language method or field
            // only loses the styling.
            if(broadcastChat==null)throw new MissingMethodException("Could not resolve the world chat broadcast method.");
            harmony.Patch(spawn,postfix:Patch("AnnounceNetworkSpawn"));
        }
        catch(Exception exception){log.LogWarning("Could not install Winnowing entrance announcements: "+exception.GetBaseException().Message);}
    }

    /// <summary>
    /// __runOriginal is false when a prefix such as BeforeNetworkSpawn skipped the spawn, so
    /// blocked gongs are not announced. The gong is recorded before broadcasting, so a failed
    /// broadcast is not retried for it.
    /// </summary>
    static void AnnounceNetworkSpawn(GameObject __0,bool __runOriginal)
    {
        if(!__runOriginal||!HasGong(__0)||!IsServerEntrance()||AnnouncedGongs.TryGetValue(__0,out _))return;
        AnnouncedGongs.Add(__0,new object());
        try{broadcastChat.Invoke(null,new object[]{styledInvitation??(styledInvitation=FindStyledInvitation())});}
        catch(Exception exception){log.LogWarning("Could not announce the Winnowing entrance: "+exception.GetBaseException().Message);}
    }

    /// <summary>
    /// Finds the English string whose tag-free text is the thunder message, ignoring case and
    /// trailing periods, and swaps Invitation in while keeping its markup. Example: "&lt;i&gt;You
    /// hear thunder rumbling.&lt;/i&gt;" has its plain text at index 3, giving "&lt;i&gt;An
    /// invitation echoes from beyond.&lt;/i&gt;". Tags inside the sentence make IndexOf fail, and
    /// the search goes on. With no match, the bare Invitation is returned, and the caller caches
    /// either result.
    /// </summary>
    static string FindStyledInvitation()
    {
        object language=findLanguage?.Invoke(null,new object[]{"en"});
        if(language!=null&&languageStrings?.GetValue(language) is IDictionary values)
            foreach(object entry in values.Values)
                if(entry is string text)
                {
                    string plain=System.Text.RegularExpressions.Regex.Replace(text,"<[^>]+>","").Trim();
                    if(string.Equals(plain.TrimEnd('.'),"You hear thunder rumbling",StringComparison.OrdinalIgnoreCase))
                    {
                        int start=text.IndexOf(plain,StringComparison.Ordinal);
                        if(start>=0)return text.Substring(0,start)+Invitation+text.Substring(start+plain.Length);
                    }
                }
        return Invitation;
    }

    /// <summary>
    /// Blocks the strike itself at a first entrance whose points fall short, even if a gong got
    /// past the spawn checks.
    /// </summary>
    static bool BeforeRing()
    {
        return !IsServerEntrance()||CheckPoints("entrance ring");
    }

    static bool HasGong(GameObject candidate)
    {
        // Unity's bool conversion treats a destroyed or null object as false. Inactive children
        // are searched too.
        return candidate && candidate.GetComponentInChildren(gongType,true);
    }

    static bool IsServerEntrance()
    {
        // Only an active server gates or announces; elsewhere everything is allowed.
        if(!(bool)serverActive.GetValue(null))return false;
        // If this scene already contains a TrialController, this is not the first entrance.
        Scene scene=SceneManager.GetActiveScene();
        foreach(Component candidate in (IEnumerable)findTrackedInstances.Invoke(null,new object[]{trialControllerType}))
            if(candidate&&candidate.gameObject.scene==scene)return false;
        return true;
    }

    static bool CheckPoints(string action)
    {
        // Built once, on the first check. Hexes whose names resolve to ItemIndex None are dropped
        // and score nothing.
        if(scoredHexes==null)
        {
            object unavailable=Enum.Parse(findItem.ReturnType,"None");
            scoredHexes=HallowedConceptsRework.Rarity.Select(hex=>(findItem.Invoke(null,new object[]{hex.Key}),
                                                              PointsByRarity[hex.Value]))
                                                    .Where(hex=>!Equals(hex.Item1,unavailable))
                                                    .ToArray();
        }
        // Counts are pooled across players. Example: with two connected players 10 points are
        // needed; one rare plus one uncommon on one player and two commons on the other give
        // 5+3+2=10, which passes. A connected player without a master or inventory still raises
        // the requirement. No connected players always blocks.
        long held=0;int count=0;
        foreach(object player in (IEnumerable)players.GetValue(null))
            if((bool)connected.GetValue(player))
            {
                ++count;
                Component characterMaster=master.GetValue(player) as Component;
                Component heldItems=characterMaster?inventory.GetValue(characterMaster) as Component:null;
                if(heldItems)foreach((object index,int points) in scoredHexes)
                    held+=(int)countItem.Invoke(heldItems,new[]{index})*(long)points;
            }
        long needed=(long)PointsPerPlayer*count;
        bool allowed=count>0&&held>=needed;
        log.LogInfo($"Winnowing {action} {(allowed?"allowed":"blocked")}: {held}/{needed} held Hex points ({count} connected players, scene {SceneManager.GetActiveScene().name}).");
        return allowed;
    }
}
