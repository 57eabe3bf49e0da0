// Stand-in for the BepInEx mod loader's plugin attribute and base class. The loader gives each
// plugin a log named after it and its own config file, BepInEx/config/<GUID>.cfg under the folder
// the game runs in.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : Attribute
{
    public string GUID => guid;
    public string Name => name;
    public string Version => version;
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected ManualLogSource Logger { get; }
    protected ConfigFile Config { get; }

    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }
}
