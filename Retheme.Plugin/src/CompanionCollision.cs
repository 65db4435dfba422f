using System.Collections.Generic;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>Companions (pet, minions, wolves) ignore collisions with the player and with each other;
    /// everything else, enemies and terrain included, still blocks them.</summary>
    internal static class CompanionCollision
    {
        /// <summary>Seconds between passes.</summary>
        private const float Interval = 1f;

        private static float _next;
        internal static int LastNewPairs;

        /// <summary>Pet OR minion OR wolf.</summary>
        internal static bool IsCompanion(Character c) =>
            c != null && (PetManager.IsPet(c) || NecromancerGame.IsMinion(c) || WolfManager.IsWolf(c));

        internal static void Tick()
        {
            // Throttled to one pass per Interval, since a pass scans every character.
            if (Time.time < _next) return;
            _next = Time.time + Interval;
            Apply();
        }

        /// <summary>Idempotent, and every collider of a creature is visited, child colliders included.</summary>
        internal static void Apply()
        {
            // The lists are reused between passes and rebuilt each time, so characters that are
            // gone drop out.
            _companions.Clear();
            _bodies.Clear();
            LastNewPairs = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                bool companion = IsCompanion(c);
                if (companion) _companions.Add(c);
                // Only players and companions are collected, so companion-versus-enemy collisions
                // are never changed.
                if (companion || c is Player) _bodies.Add(c);
            }
            foreach (var mine in _companions)
            {
                // includeInactive is true, so colliders on inactive children are made to ignore
                // collisions too.
                var mineColliders = mine.GetComponentsInChildren<Collider>(true);
                foreach (var body in _bodies)
                {
                    if (mine == body) continue;
                    foreach (var a in mineColliders)
                    {
                        if (a == null) continue;
                        foreach (var b in body.GetComponentsInChildren<Collider>(true))
                        {
                            if (b == null) continue;
                            // Pairs already ignored are skipped, so repeated passes change nothing
                            // and LastNewPairs counts only new pairs.
                            if (Physics.GetIgnoreCollision(a, b)) continue;
                            Physics.IgnoreCollision(a, b, true);
                            LastNewPairs++;
                        }
                    }
                }
            }
        }

        private static readonly List<Character> _companions = new();
        private static readonly List<Character> _bodies = new();

        /// <summary>Whether no collider on <paramref name="b"/> blocks <paramref name="a"/> any more.</summary>
        internal static bool PassesThrough(Character a, Character b)
        {
            var bcols = b.GetComponentsInChildren<Collider>(true);
            var acols = a.GetComponentsInChildren<Collider>(true);
            // A creature with no colliders is reported as not passing through.
            if (acols.Length == 0 || bcols.Length == 0) return false;
            foreach (var x in acols)
                foreach (var y in bcols)
                {
                    if (x == null || y == null) continue;
                    if (!Physics.GetIgnoreCollision(x, y)) return false;
                }
            return true;
        }
    }

    /// <summary>Clears a companion's group so it fights wild creatures of its own kind.</summary>
    internal static class CompanionGroup
    {
        /// <summary>A no-op on anything with an empty group.</summary>
        internal static void Detach(Character c)
        {
            if (c == null) return;
            if (!string.IsNullOrEmpty(c.m_group))
                RethemePlugin.Logger.LogInfo($"[companion] {Utils.GetPrefabName(c.gameObject)}: cleared group '{c.m_group}' so it fights wild creatures of its own kind");
            // The group is always cleared; the log line only appears when a group was actually
            // set.
            c.m_group = "";
        }
    }
}
