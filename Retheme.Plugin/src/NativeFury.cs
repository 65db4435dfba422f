/*
 * Exposes the local player's adrenaline as a capped integer fury meter, reading and writing the
 * player's private fields through Harmony field references. Each call looks up
 * Player.m_localPlayer and returns 0 or false, or does nothing, when there is none. Granting fury
 * restarts the drain delay, scaled by fullness and a build bonus.
 */
using Retheme.Core;
using HarmonyLib;
using UnityEngine;

namespace Retheme.Plugin
{
    // Adapts berserker's native adrenaline to the Fury contract.
    internal sealed class NativeFury : IFuryMeter
    {
        private static readonly AccessTools.FieldRef<Player, float> Adrenaline =
            AccessTools.FieldRefAccess<Player, float>("m_adrenaline");
        private static readonly AccessTools.FieldRef<Player, float> DegenTimer =
            AccessTools.FieldRefAccess<Player, float>("m_adrenalineDegenTimer");

        private int _cap = 30;
        public int Cap
        {
            get => _cap;
            // Negative caps become zero, and adrenaline above the new cap is trimmed at once.
            set { _cap = Mathf.Max(0, value); Clamp(); }
        }

        public int Value
        {
            get
            {
                Player p = Player.m_localPlayer;
                // The epsilon stops a value like 4.99995 from flooring to 4.
                return p == null ? 0 : Mathf.FloorToInt(Adrenaline(p) + 0.0001f);
            }
        }

        private void Clamp()
        {
            Player p = Player.m_localPlayer;
            if (p != null && Adrenaline(p) > _cap) Adrenaline(p) = _cap;
        }

        public float AddRaw(float amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null || amount <= 0f) return 0f;
            // Only the headroom below the cap is granted; e.g. cap 30, adrenaline 27, amount 5
            // grants 3.
            float granted = Mathf.Min(amount, Mathf.Max(0f, _cap - Adrenaline(p)));
            if (granted <= 0f) return 0f;
            Adrenaline(p) += granted;
            RestartDrainDelay(p);
            return granted;
        }

        /// <summary>
        /// Returns the rounded amount actually granted, which may be less than requested.
        /// </summary>
        public int Add(int amount) => Mathf.RoundToInt(AddRaw(amount));

        public bool TrySpend(int amount)
        {
            Player p = Player.m_localPlayer;
            // The check uses the floored Value, so a fractional remainder cannot pay for a whole
            // point.
            if (p == null || amount < 0 || amount > Value) return false;
            Adrenaline(p) = Mathf.Max(0f, Adrenaline(p) - amount);
            return true;
        }

        public void Clear()
        {
            Player p = Player.m_localPlayer;
            if (p != null) Adrenaline(p) = 0f;
        }

        internal void Lose(float amount)
        {
            Player p = Player.m_localPlayer;
            if (p != null) Adrenaline(p) = Mathf.Max(0f, Adrenaline(p) - amount);
        }

        // Maintains Player.m_adrenalineDegenTimer.
        internal static void RestartDrainDelay(Player p)
        {
            // Fullness is measured against BerserkerGame.Meter.Cap, with Max(1) avoiding division
            // by zero.
            float fullness = Adrenaline(p) / Mathf.Max(1f, BerserkerGame.Meter.Cap);
            BerserkerBuild b = BerserkerGame.Build;
            float bonus = b != null ? BerserkerGame.Math.DrainDelayBonus(b) : 0f;
            DegenTimer(p) = Mathf.Max(0f, p.m_adrenalineDegenDelay.Evaluate(fullness) + bonus);
        }

        internal static void HoldDrain(Player p)
        {
            // Guarantees half a second before draining, without shortening a longer delay.
            if (DegenTimer(p) < 0.5f) DegenTimer(p) = 0.5f;
        }
    }
}
