// Stand-in for the BepInEx plug-in loader: the plug-in attributes, the plug-in base class and its info.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPluginAttribute : Attribute
{
    public BepInPluginAttribute(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

// Named without the Attribute suffix so that callers can write BepInDependency.DependencyFlags;
// C# still resolves [BepInDependency(...)] to it.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public BepInDependency(string guid, DependencyFlags flags)
    {
        DependencyGUID = guid;
        Flags = flags;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

public class PluginInfo
{
    public BaseUnityPlugin Instance { get; internal set; }
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    // Everything is set up here rather than in Awake, because AddComponent runs the
    // plug-in's own Awake at once and that Awake already uses Logger and Config.
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPluginAttribute>()
            ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
        Logger = new ManualLogSource(meta.Name);
        string folder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Config = new ConfigFile(Path.Combine(folder, meta.GUID + ".cfg"));
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Instance = this };
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
