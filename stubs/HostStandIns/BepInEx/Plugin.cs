// Stands in for BepInEx's plug-in base (BaseUnityPlugin), its attributes and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

/// <summary>
/// Rooted at the working directory, unlike BepInEx, which uses the game's folder.
/// </summary>
public static class Paths
{
    /// <summary>The BepInEx folder under the working directory.</summary>
    public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }
}

public sealed class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public string Location { get; internal set; }
}

/// <summary>A plug-in is a component: the loader adds it to a GameObject, which runs its Awake.</summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin()
    {
        // Without a BepInPlugin attribute this fails with a null reference below; BepInEx throws
        // an InvalidOperationException instead.
        var meta = GetType().GetCustomAttribute<BepInPlugin>();
        Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        Logger = new ManualLogSource(meta.Name);
    }
}
