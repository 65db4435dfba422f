/*
 * Routes engine events for the Ranger's wolf into WolfManager and RangerGame through Harmony
 * patches, and adds two cheat console commands for testing. Death, following, hover text and
 * interaction are intercepted per character, and only wolves are changed. Wolf state goes through
 * a fixed load sequence: it is cleared before profile data loads, restored from the player's
 * custom data after Player.Load, and written back under the same key on Player.Save. Test mode
 * skips all three of these steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

// The Pack's death. The dying wolf is handed to DireWolfRagdollPatch, which plays its corpse.
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class WolfDeathPatch
{
    /// <summary>
    /// The previous DyingWolf is kept in __state and put back by the Finalizer, even if OnDeath
    /// throws. A nested death therefore cannot leave the outer call with the wrong wolf.
    /// </summary>
    private static void Prefix(Character __instance, out DireWolfAppearance __state)
    {
        __state = DireWolfRagdollPatch.DyingWolf;
        DireWolfRagdollPatch.DyingWolf = WolfManager.IsWolf(__instance) ? __instance.GetComponent<DireWolfAppearance>() : null;

        // This runs for every dying character, not only wolves; WolfManager.OnDeath receives each
        // one.
        WolfManager.OnDeath(__instance);
    }

    private static void Finalizer(DireWolfAppearance __state) => DireWolfRagdollPatch.DyingWolf = __state;
}

// The local player's own death.
[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class RangerPlayerDeathPatch
{
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) RangerGame.OnDeath();
    }
}

// Keeps the wolf near the Ranger: it stops inside the stop distance and runs beyond the run distance.
[HarmonyPatch(typeof(BaseAI), "Follow")]
internal static class WolfFollowPatch
{
    /// <summary>
    /// Returning false skips the engine's own Follow for wolves only. Every other character follows
    /// as usual.
    /// </summary>
    private static bool Prefix(BaseAI __instance, GameObject go, float dt)
    {
        if (!WolfManager.IsWolf(__instance.GetComponent<Character>())) return true;

        var config = RethemePlugin.Config;
        var distance = Vector3.Distance(go.transform.position, __instance.transform.position);
        // With a stop distance of 3 and a run distance of 10, a wolf 2 away stops, one 6 away
        // walks, and one 12 away runs.
        if (distance < config.PetStopDistance)
            StopMoving.Invoke(__instance, null);
        else
        {
            // The arguments follow the (float, Vector3, float, bool) order of MoveTo. The last one
            // is true only beyond the run distance.
            MoveTo.Invoke(__instance, new object[] { dt, go.transform.position, 0f, distance > config.PetRunDistance });
        }
        return false;
    }

    private static readonly MethodInfo StopMoving = AccessTools.Method(typeof(BaseAI), "StopMoving");
    /// <summary>
    /// The explicit parameter types select this exact MoveTo overload, and it is looked up only
    /// once.
    /// </summary>
    private static readonly MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo",
        new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
}

// Logout hands the wolf state over to the manager.
[HarmonyPatch(typeof(Game), nameof(Game.Logout))]
internal static class WolfLogoutPatch
{
    private static void Prefix()
    {
        if (!RethemePlugin.TestMode) WolfManager.OnLogout();
    }
}

// Character selection: clears the wolf state before the new character's data loads.
[HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
internal static class WolfProfileResetPatch
{
    private static void Prefix()
    {
        // This clearing comes before WolfLoadPatch restores the new character's state, so one
        // character's wolf never carries over to the next.
        if (!RethemePlugin.TestMode) WolfManager.Restore(null);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Load))]
internal static class WolfLoadPatch
{
    private static void Postfix(Player __instance)
    {
        if (RethemePlugin.TestMode) return;
        // A character with no saved "retheme.wolf" entry is restored with null, which is the same
        // as the reset above.
        WolfManager.Restore(__instance.m_customData.TryGetValue("retheme.wolf", out var data) ? data : null);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class WolfSavePatch
{
    private static void Prefix(Player __instance)
    {
        // Other players, test mode and a locked store all leave the previously saved entry
        // untouched.
        if (RethemePlugin.TestMode || __instance != Player.m_localPlayer || RethemePlugin.Store.Locked) return;

        __instance.m_customData["retheme.wolf"] = WolfManager.Encode();
    }
}

// Hides the wolf's hover text and name. Covers both hover-bearing roots of Tameable prefabs
// (Tameable and Character).
[HarmonyPatch]
internal static class WolfHoverPatch
{
    /// <summary>
    /// Only methods that exist and return string are patched, so the ref string __result in Prefix
    /// always matches the target.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var (type, name) in new[]
        {
            (typeof(Tameable),  nameof(Tameable.GetHoverText)),
            (typeof(Tameable),  nameof(Tameable.GetHoverName)),
            (typeof(Character), nameof(Character.GetHoverText)),
            (typeof(Character), nameof(Character.GetHoverName)),
        })
        {
            var method = AccessTools.Method(type, name);
            if (method != null && method.ReturnType == typeof(string)) yield return method;
        }
    }

    private static bool Prefix(object __instance, ref string __result)
    {
        // A Tameable is a Component, so its Character is looked up on the same object. A Character
        // instance is used directly.
        var character = __instance as Character ?? (__instance as Component)?.GetComponent<Character>();
        if (character == null || !WolfManager.IsWolf(character)) return true;

        __result = "";
        return false;
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
internal static class WolfNoPetPatch
{
    /// <summary>
    /// For wolves the original Interact is skipped and false is reported, so petting does nothing.
    /// </summary>
    private static bool Prefix(Tameable __instance, ref bool __result)
    {
        var character = __instance.GetComponent<Character>();
        if (character == null || !WolfManager.IsWolf(character)) return true;

        __result = false;
        return false;
    }
}

// Test helper: resets the character's class progress.
internal sealed class ResetCommand : ConsoleCommand
{
    public override string Name => "retheme_reset";
    public override string Help => "retheme_reset: reset ALL of this character's class progress to a fresh Mage at level 1 (test helper).";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // The whole state is replaced rather than edited, and any summoned pet is dismissed along
        // with it.
        RethemePlugin.State = new CharacterState(RethemePlugin.Config, null);
        PetManager.Dismiss();
        Console.instance.Print($"Progress reset to a fresh Mage; level {RethemePlugin.State.Level}");
    }

    internal static void Register() => CommandManager.Instance.AddConsoleCommand(new ResetCommand());
}

// Test helper: clears the ultimate cooldown so it can be cast again at once.
internal sealed class ResetUltimateCommand : ConsoleCommand
{
    public override string Name => "retheme_ult_reset";
    public override string Help => "Clear the shared ultimate cooldown (Hunt's End and any later ultimate) so it can be cast again now.";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // The remaining time is read before the reset so the message can report it.
        var remaining = RethemePlugin.State.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow);
        RethemePlugin.State.ResetUltimateCooldown();
        Console.instance?.Print(remaining > 0 ? $"Ultimate cooldown cleared ({remaining} s was left)." : "The ultimate was already ready.");
    }

    internal static void Register() => CommandManager.Instance.AddConsoleCommand(new ResetUltimateCommand());
}
