/*
 * Clears Final Oath state when the active network scene is destroyed, ignoring any other ZNetScene
 * instance.
 */
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    internal static class FinalOathSceneUnloadPatch
    {
        private static void Prefix(ZNetScene __instance)
        { if (ReferenceEquals(__instance, ZNetScene.instance)) NecromancerGame.ClearFinalOath(); }
    }
}
