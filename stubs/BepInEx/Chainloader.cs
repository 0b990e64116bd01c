// Stand-in for the BepInEx plug-in loader: finds plug-ins, orders them by dependency and starts them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource log = new("BepInEx");
    private static GameObject manager;

    // Filled by each plug-in as it is made, so a plug-in can look up the others it knows by GUID.
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    // This is the loader's work, which here the example or a test asks for instead of the game start.
    public static void Start(params Assembly[] assemblies)
    {
        var found = new Dictionary<string, Type>();
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
        {
            var meta = type.GetCustomAttribute<BepInPluginAttribute>();
            if (meta != null && !type.IsAbstract && type.IsSubclassOf(typeof(BaseUnityPlugin)))
                found[meta.GUID] = type;
        }

        // One hidden object holds every plug-in, and it lives for the whole run.
        if (manager == null)
        {
            manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(manager);
        }

        var visited = new HashSet<string>();
        foreach (string guid in found.Keys) Load(guid, found, visited);
    }

    // Depth first, so whatever a plug-in depends on is already loaded when it starts.
    private static void Load(string guid, Dictionary<string, Type> found, HashSet<string> visited)
    {
        if (!visited.Add(guid)) return;
        Type type = found[guid];
        var needs = type.GetCustomAttributes<BepInDependency>().ToList();
        foreach (var need in needs.Where(n => found.ContainsKey(n.DependencyGUID)))
            Load(need.DependencyGUID, found, visited);

        // A hard dependency that is missing or failed to load keeps the plug-in out; a soft one does not.
        var missing = needs.Where(n => n.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
                                       && !PluginInfos.ContainsKey(n.DependencyGUID)).ToList();
        if (missing.Count > 0)
        {
            log.LogWarning($"Could not load [{guid}]: missing dependencies {string.Join(", ", missing.Select(n => n.DependencyGUID))}");
            return;
        }
        if (PluginInfos.ContainsKey(guid)) return;
        manager.AddComponent(type);
    }
}
