using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;

/// <summary>
/// Publishes the run's Winnowing progress to every player through the world chat after each
/// counted clear.
/// </summary>
static class WinnowingTimer
{
    static ManualLogSource log;
    static MethodInfo broadcastChat;

    public static void Install(ManualLogSource logger)
    {
        log=logger;
        try
        {
            broadcastChat=AccessTools.Method(AccessTools.TypeByName("RoR2.Chat"),"ServerAttemptBroadcastChat",new[]{typeof(string)});
            if(broadcastChat==null)throw new MissingMethodException("Could not resolve the world chat broadcast method.");
        }
        catch(Exception exception){log.LogWarning("Could not install Winnowing progress messages: "+exception.GetBaseException().Message);}
    }

    public static void PublishProgress()
    {
        // Called from inside a clear's reward, so a failure here only warns and the clear keeps
        // its rewards.
        try
        {
            string line=$"Winnowing clears: {TrialHexRewards.CompletedClears}/{TrialHexRewards.MaxClears}.";
            broadcastChat.Invoke(null,new object[]{line});
            log.LogInfo(line);
        }
        catch(Exception exception){log.LogWarning("Could not publish Winnowing progress: "+exception.GetBaseException().Message);}
    }
}
