// Stand-in for the plug-in loader and the game's start-up: what they do before any play.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

public static class Start
{
    /// <summary>
    /// Starts the game stand-in, loads the plug-in as the loader does (its Awake installs every
    /// part), then runs the game's catalog start-up. Returns the plug-in.
    /// </summary>
    public static BaseUnityPlugin Run()
    {
        // The game is running when the loader starts: its assembly is loaded and its application
        // object raises the fixed update.
        new GameObject("RoR2Application").AddComponent<RoR2Application>();

        // The loader: the [BepInPlugin] class of the plug-in's assembly goes on a kept GameObject.
        Type pluginType = Assembly.Load("HallowedConceptsRework").GetTypes()
            .Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        BaseUnityPlugin plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);

        // The game's start-up: its content, then the item catalog (which builds the pickup catalog).
        ContentManager._itemDefs = typeof(RoR2Content.Items).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (ItemDef)field.GetValue(null)).ToArray();
        ItemCatalog.Init();
        return plugin;
    }
}
