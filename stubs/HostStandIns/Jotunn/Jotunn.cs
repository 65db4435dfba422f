// Stands in for Jotunn (the modding library): its main plug-in id, Logger, console commands, the command
// and GUI managers and the network-compatibility attribute.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// <summary>Jotunn's log source; the plug-in only imports the name.</summary>
    public static class Logger { }
}

namespace Jotunn.Entities
{
    /// <summary>A console command: a typed line starting with Name reaches Run with the words after it.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new();

        /// <summary>Registers the command into the game console.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd) =>
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, cmd.Run, cmd.IsCheat);
    }

    public static class GUIManager
    {
        /// <summary>Whether game input is blocked by an open mod window.</summary>
        public static bool InputBlocked;

        public static void BlockInput(bool block) => InputBlocked = block;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            EnforceSameVersion = strictness;
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>The plug-in imports this namespace but uses none of its types; one type keeps the namespace in the assembly.</summary>
    internal static class NamespaceAnchor { }
}
