using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>Burst damage splits between ward and health while the ward holds.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class WardAbsorbPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only the local player's mage with a raised ward is affected; every other character
            // takes damage untouched.
            if (__instance != Player.m_localPlayer || !ClassGate.IsMage || !Spells.WardActive)
            {
                return;
            }

            float total = hit.GetTotalDamage();
            // Zero or negative damage returns here, which also keeps taken / total from dividing
            // by zero.
            if (total <= 0f)
            {
                return;
            }

            float pool = Spells.WardPool;
            float taken = SpellMath.Absorb(ref pool, total);
            // The pool is passed by ref, so writing it back is what makes any change to it stick.
            Spells.WardPool = pool;

            // Scale every damage type by the share the ward failed to cover.
            hit.m_damage.Modify(taken / total);
        }
    }
}
