/*
 * Picks curse targets by distance and runs timed death clouds. InRange filters the candidates to
 * eligible ones within a radius, orders them nearest first, and keeps one entry per id. A
 * CurseCloud pulses from its creation time until expiry and returns the InRange set on each due
 * pulse. CurseApplication pairs a cursed target with any id evicted to make room.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core
{
    public readonly struct CurseCandidate
    {
        public long Id { get; }
        public float Distance { get; }
        public bool IsBoss { get; }
        public bool Eligible { get; }

        public CurseCandidate(long id, float distance, bool isBoss = false, bool eligible = true)
        {
            Id = id; Distance = distance; IsBoss = isBoss; Eligible = eligible;
        }

        /// <summary>
        /// Rejects negative distances. Because it sorts before GroupBy, each id keeps its nearest
        /// entry, with ties broken by id.
        /// </summary>
        internal static IEnumerable<CurseCandidate> InRange(IReadOnlyList<CurseCandidate> candidates, float radius)
            => candidates.Where(c => c.Eligible && c.Distance >= 0f && c.Distance <= radius)
                .OrderBy(c => c.Distance)
                .ThenBy(c => c.Id)
                .GroupBy(c => c.Id)
                .Select(group => group.First());
    }

    public readonly struct CurseApplication
    {
        public long TargetId { get; }
        public long? Evicted { get; }

        internal CurseApplication(long targetId, long? evicted)
        {
            TargetId = targetId; Evicted = evicted;
        }
    }

    public sealed class CurseCloud
    {
        private readonly double _pulseSeconds;
        private double _nextPulse;

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float Radius { get; }
        public double ExpiresAt { get; }

        public CurseCloud(NecromancerConfig config, float x, float y, float z, double now)
        {
            X = x; Y = y; Z = z;
            Radius = config.DeathCloudRadius;
            ExpiresAt = now + config.DeathCloudSeconds;
            // The first pulse is due right at creation.
            _nextPulse = now;
            _pulseSeconds = config.DeathCloudPulseSeconds;
        }

        public IReadOnlyList<CurseCandidate> Pulse(double now, IReadOnlyList<CurseCandidate> candidates)
        {
            if (now >= ExpiresAt || now < _nextPulse) { return Array.Empty<CurseCandidate>(); }
            // Jumps past every missed slot without replaying it. For example, next 10, period 2
            // and now 13.5 give floor(1.75)+1 = 2 steps, so the next pulse is at 14. A
            // non-positive period allows this single pulse, because the next one lands on
            // ExpiresAt, where the expiry check blocks it.
            _nextPulse = _pulseSeconds > 0d
                ? _nextPulse + (Math.Floor((now - _nextPulse) / _pulseSeconds) + 1d) * _pulseSeconds
                : ExpiresAt;
            return CurseCandidate.InRange(candidates, Radius).ToArray();
        }
    }
}
