/*
 * Tracks chill per creature through a ChillTracker and keeps its own table of frozen creatures,
 * each with the game time its freeze ends. OnHit, fed from the RPC_Damage prefix, filters hits
 * down to the Mage's marked hits and pet hits and passes them to the tracker. When a hit causes a
 * freeze, OnHit records the end time and plays a crack effect. Tick holds frozen creatures still
 * with paused animators and removes entries once their time has passed, so it must be called
 * repeatedly for creatures to thaw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>Chill meter per creature; a full meter freezes it for a while.</summary>
    internal static class ChillSystem
    {
        /// <summary>HitData variant carried by hits that build chill.</summary>
        internal const int Marker = 7701;

        internal static (double seconds, bool highRoll)? LastFreeze;
        internal static int Counted;
        internal static int SeenMarked;
        internal static string LastCrack;
        internal static string LastRejection = "";

        static readonly System.Random _rng = new System.Random();
        static readonly Dictionary<Character, double> Frozen = new();
        static ChillTracker _tracker = NewTracker(() => _rng.NextDouble());

        static ChillTracker NewTracker(Func<double> rng) => new ChillTracker(RethemePlugin.Config, rng);

        /// <summary>Swaps the dice (null for the default random ones) and clears all freezes.</summary>
        internal static void UseRolls(Func<double> rng)
        {
            // A new tracker discards all chill state along with the dice.
            _tracker = NewTracker(rng ?? (() => _rng.NextDouble()));
            Frozen.Clear();
            LastFreeze = null;
        }

        internal static double Meter(Character c) => _tracker.Meter(Key(c), Time.time);

        internal static double MeterByKey(long key) => _tracker.Meter(key, Time.time);

        internal static void Hold(Character c)
        {
            // Clears movement input and running; the AI patches and Tick call this for frozen
            // creatures.
            c.SetMoveDir(Vector3.zero);
            c.SetRun(false);
        }

        internal static bool IsFrozen(Character c) =>
            c != null && Frozen.TryGetValue(c, out double until) && Time.time < until;

        internal static long Key(Character c)
        {
            var id = c.GetZDOID();
            // Packs the ZDOID into one tracker key by XORing the user id with the object id
            // shifted into the upper 32 bits; UserID 5 and ID 3 give 12884901893.
            return id.UserID ^ ((long)id.ID << 32);
        }

        /// <summary>
        /// Passed to the tracker as the eligibility flag; players, bosses, tamed creatures and dead
        /// creatures are ineligible.
        /// </summary>
        internal static bool Eligible(Character c) => !(c is Player) && !c.IsBoss() && !c.IsTamed() && !c.IsDead();

        /// <summary>Marked hits by the local player or the pet, and any hit by a frost pet, count toward the freeze.</summary>
        internal static void OnHit(Character victim, HitData hit)
        {
            if (!ClassGate.IsMage) return;
            var local = Player.m_localPlayer;
            var attacker = hit.GetAttacker();
            if (hit.m_variant == Marker)
            {
                SeenMarked++;
                // Diagnostics for each marked hit are recorded before any filter, so they also
                // cover hits that are turned away below.
                LastRejection = $"attacker={(attacker == null ? "null" : attacker.m_name)} local={attacker == local} pet={PetManager.IsPet(attacker)} dmg={hit.GetTotalDamage():0.#}";
            }
            bool frostPet = PetManager.IsPet(attacker) && PetManager.CurrentKind == PetKind.Frost;
            // A frost pet's hits count even without the marker, and even with zero damage.
            if (local == null || !(hit.m_variant == Marker || frostPet)) return;
            if (attacker != local && !PetManager.IsPet(attacker)) return;
            if (hit.GetTotalDamage() <= 0f && !frostPet) return;

            // Ineligible victims are still passed, with the flag false, and the result decides
            // whether the hit counted.
            var result = _tracker.Hit(Key(victim), Time.time, Eligible(victim), AttunementMath.Factor(RethemePlugin.Config, Spells.AttunementRanks));
            if (!result.Counted) return;
            Counted++;
            if (result.Froze)
            {
                // The end time is absolute game time: a 2.5 s freeze at time 100 lasts until
                // 102.5, and a new freeze replaces any earlier end time.
                Frozen[victim] = Time.time + result.FreezeSeconds;
                LastFreeze = (result.FreezeSeconds, result.HighRoll);
                Crack(victim, result.HighRoll);
                RethemePlugin.Logger.LogInfo($"[chill] {victim.m_name} frozen {result.FreezeSeconds:0.##}s{(result.HighRoll ? " (snap)" : "")}");
            }
        }

        static void Crack(Character victim, bool snap)
        {
            float volume = RethemePlugin.Config.FreezeCrackVolume;
            var at = victim.GetCenterPoint();
            // Sounds are skipped at near-zero volume, which also leaves LastCrack unchanged; the
            // ice visual always plays at scale 1.
            if (volume > 0.001f)
            {
                PlayEffect("sfx_ice_destroyed", at, volume);
                if (snap) PlayEffect("sfx_frozenking_death_crystal_break", at, volume);
                LastCrack = snap ? "sfx_ice_destroyed+crystal_break" : "sfx_ice_destroyed";
            }
            PlayEffect("vfx_ice_hit", at, 1f);
        }

        /// <summary>Spawns a local, unnetworked copy of an effect prefab with its sound scaled.</summary>
        internal static void PlayEffect(string prefabName, Vector3 at, float volume)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                RethemePlugin.Logger.LogWarning("[chill] effect " + prefabName + " not found");
                return;
            }
            GameObject instance;
            // The flag keeps the copy's ZNetView from initialising, and finally restores it even
            // if Instantiate throws, so later spawns behave normally.
            ZNetView.m_forceDisableInit = true;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            foreach (var sfx in instance.GetComponentsInChildren<ZSFX>(true))
            {
                sfx.m_maxVol *= volume;
                sfx.m_minVol *= volume;
            }
            foreach (var source in instance.GetComponentsInChildren<AudioSource>(true))
            {
                // Volume is capped at 1: with volume 0.5 a source at 0.8 plays at 0.4, and with
                // volume 3 it plays at 1. Spatial blend is capped at 0.6, making the sound partly
                // non-positional.
                source.volume = Mathf.Min(1f, source.volume * volume);
                source.spatialBlend = Mathf.Min(source.spatialBlend, 0.6f);
            }
            // The copy removes itself after 6 seconds.
            UnityEngine.Object.Destroy(instance, 6f);
        }

        /// <summary>Keeps frozen creatures still with paused animators, and thaws them when their time is up.</summary>
        internal static void Tick()
        {
            if (Frozen.Count == 0) return;
            // Iterates over a snapshot so that entries can be removed inside the loop.
            foreach (var entry in Frozen.ToList())
            {
                var c = entry.Key;
                // A destroyed creature compares equal to null in Unity and is dropped.
                if (c == null)
                {
                    Frozen.Remove(entry.Key);
                    continue;
                }
                bool frozen = Time.time < entry.Value;
                foreach (var animator in c.GetComponentsInChildren<Animator>())
                    animator.speed = frozen ? 0f : 1f;
                if (frozen)
                {
                    Hold(c);
                    var body = c.GetComponent<Rigidbody>();
                    // Vertical velocity is kept, so a frozen creature still falls.
                    if (body != null) body.velocity = new Vector3(0f, body.velocity.y, 0f);
                }
                else
                {
                    Frozen.Remove(c);
                    RethemePlugin.Logger.LogInfo("[chill] " + c.m_name + " thawed");
                }
            }
        }
    }
}
