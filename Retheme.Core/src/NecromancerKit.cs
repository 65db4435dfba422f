/*
 * Tracks the necromancer class's cooldowns and reaping-chain state, and routes every cast and game
 * event through the sub-systems it builds from one config: rules math, curse tracking, siphon
 * healing, thralls, fallen records and the Revenant. Casts check their gate in a fixed order, then
 * compute results, and set a cooldown timestamp only once they have found something to act on.
 * Curses are applied in three ways: by direct hits, by a Death Cloud pulse, and by Spreading
 * Wither spreading a curse to neighbors. Pestilence detonates curses and can leave Reaping Chain
 * state behind, which ResolveReapingChain later settles against the same result object. Player
 * death and class switch tear that state down, the switch more deeply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Retheme.Core
{
    public sealed class NecromancerKit
    {
        private readonly NecromancerConfig _c;
        /// <summary>
        /// Absolute times at which each cooldown group is ready again. A value of 0 means ready.
        /// Harvest, Grave Surge and Bind Spectre all share _tier10Ready, so casting one locks the
        /// other two.
        /// </summary>
        private double _witherReady, _tier10Ready, _capstoneReady;
        /// <summary>
        /// The exact result object of the last Reaping Chain Pestilence. ResolveReapingChain
        /// matches against it by reference, so a copy or a different cast is ignored.
        /// </summary>
        private NecroResult _reapingCast;
        /// <summary>
        /// Cooldown already trimmed from the current Pestilence by earlier resolves. It counts
        /// against ReapingChainMaxCooldownTrim.
        /// </summary>
        private double _reapingTrim;
        /// <summary>
        /// Target ids from the last Reaping Chain Pestilence that have not yet been credited as
        /// kills.
        /// </summary>
        private readonly HashSet<long> _pendingReapingKills = new HashSet<long>();

        public NecromancerMath Rules { get; }
        public CurseTracker Curses { get; }
        public Siphon Siphon { get; }
        public ThrallRoster Thralls { get; }
        public FallenLog Fallen { get; }
        public PetLifecycle Revenant { get; }
        public RevenantLineage RevenantLineage { get; }

        public SpectreState Spectre { get; private set; }

        public NecromancerKit(NecromancerConfig cfg)
        {
            _c = cfg ?? throw new ArgumentNullException(nameof(cfg));
            Rules = new NecromancerMath(_c);
            Curses = new CurseTracker(_c);
            Siphon = new Siphon(_c, Rules);
            Thralls = new ThrallRoster(_c, Rules);
            Fallen = new FallenLog(_c);
            // The Revenant reuses the mage pet lifecycle. Of that config, only the death cooldown
            // is set here.
            Revenant = new PetLifecycle(new MageConfig { PetDeathCooldownSeconds = _c.RevenantDeathCooldown });
            RevenantLineage = new RevenantLineage(_c);
        }

        /// <summary>
        /// For example, if the ability is ready at 12 and now is 10, this returns 2. At now = 15 it
        /// returns 0 rather than -3.
        /// </summary>
        public double CooldownRemaining(string ability, double now) =>
            Math.Max(0, ReadyAt(ability) - now);

        /// <summary>
        /// Unknown ability names map to 0, so they always report no cooldown remaining.
        /// </summary>
        private double ReadyAt(string ability) => ability switch
        {
            "wither" => _witherReady,
            "harvest" or "grave_surge" or "bind_spectre" => _tier10Ready,
            "pestilence" or "revenant" => _capstoneReady,
            _ => 0
        };

        /// <summary>Wither (Q): readiness and eitr only. The mod reports the landed hit back
        /// through <see cref="OnWitherHit"/>.</summary>
        public NecroResult TryWither(NecromancerBuild b, double now, float eitr, float skill)
        {
            // The cooldown is checked before the eitr cost. A failed attempt leaves the cooldown
            // untouched.
            if (now < _witherReady)
                return NecroResult.Fail(NecromancerFailure.OnCooldown, "wither");
            if (eitr < _c.WitherEitr)
                return NecroResult.Fail(NecromancerFailure.NotEnoughEitr, "wither");

            // The cooldown starts when the cast is accepted, before any hit lands. Eitr is not
            // deducted here; the cost is handed back to the caller in EitrCost.
            _witherReady = now + _c.WitherCooldown;
            return new NecroResult(true, NecromancerFailure.None, "wither")
            {
                EitrCost = _c.WitherEitr,
                Damage = Rules.WitherDirect(b, skill),
            };
        }

        /// <summary>The target passed Necromancy's own eligibility, so it is cursed.</summary>
        public WitherHit OnWitherHit(NecromancerBuild b, double now,
            long targetId, long ownerId, float skill, bool eligible, bool isBoss) =>
            OnWitherHit(b, now, targetId, ownerId, skill, eligible, isBoss,
                Array.Empty<CurseCandidate>());

        /// <param name="neighbors">Candidates around the target. Only Spreading Wither
        /// consults them.</param>
        public WitherHit OnWitherHit(NecromancerBuild b, double now,
            long targetId, long ownerId, float skill, bool eligible, bool isBoss,
            IReadOnlyList<CurseCandidate> neighbors)
        {
            // Expired curses are pruned only for these two Tier 30 picks, before the new curse is
            // applied.
            if (b.Tier30 == "deep_curse" || b.Tier30 == "spreading_wither") Curses.RemoveExpired(now);

            // The Frailty bonus is read before this hit applies its own curse. It therefore
            // reflects only a curse the target already carried, and a hit that first applies
            // Frailty gains nothing from it.
            var hit = new WitherHit { DirectBonus = DirectBonus(targetId, isBoss) };
            // An ineligible target still gets the direct bonus, but it is not cursed and the curse
            // spreads to no one.
            if (!eligible) return hit;

            (hit.Kind, hit.DotTotal, hit.Seconds, hit.Evicted) = ApplyHitCurse(
                b, now, targetId, ownerId, skill, isBoss);
            hit.Cursed = true;
            if (b.Tier30 == "spreading_wither")
                hit.Spread = SpreadCurse(b, now, targetId, ownerId, skill, neighbors);
            return hit;
        }

        public (float PerGhost, bool Cursed) OnFinalOathHit(
            NecromancerBuild build, double now,
            long targetId, long ownerId, float skill, bool eligible,
            bool isBoss, float hitDamage)
        {
            // Damage per ghost is computed whether or not the target is eligible. The returned
            // flag is simply eligible, because only eligible targets are cursed.
            float perGhost = FinalOathMath.DamagePerGhost(_c, hitDamage, isBoss);
            if (eligible)
                ApplyHitCurse(build, now, targetId, ownerId, skill, isBoss);
            return (perGhost, eligible);
        }

        /// <returns>The curse the hit applied, its DoT total, its duration and any curse it
        /// evicted. Cloud-born curses start their spread hop count at zero.</returns>
        private (CurseKind Kind, float DotTotal, double Seconds, long? Evicted) ApplyHitCurse(
            NecromancerBuild b, double now,
            long targetId, long ownerId, float skill, bool isBoss, bool fromCloud = false) {
            CurseKind kind = Rules.CurseFor(b);
            float dot = Rules.CurseDotTotal(b, kind, skill);
            double seconds = Rules.CurseDuration(b, skill);
            // Direct-hit curses are never marked as spread. Only cloud-born curses get a hop
            // count, starting at 0; others pass null.
            long? evicted = Curses.Apply(targetId, ownerId, kind, dot, seconds, now,
                isBoss, deepCurse: b.Tier30 == "deep_curse",
                spread: false,
                cloudSpreadHops: fromCloud ? 0 : null);
            return (kind, dot, seconds, evicted);
        }

        public float DirectBonus(long targetId, bool isBoss) =>
            Curses.KindOf(targetId) == CurseKind.Frailty
                ? Rules.FrailtyBonus(isBoss) : 0f;

        public List<CurseTick> AdvanceCurses(double now) => Curses.Advance(now);

        /// <summary>Read the cloud and curse what it reports, returning the targets cursed so
        /// Spreading Wither can ride along.</summary>
        public IReadOnlyList<CurseApplication> PulseCloud(NecromancerBuild b, CurseCloud cloud,
            double now, long ownerId, float skill,
            IReadOnlyList<CurseCandidate> candidates)
        {
            var applications = new List<CurseApplication>();
            // Each target the cloud's pulse reports gets the full build curse, with its hop count
            // started at 0.
            foreach (var dot in cloud.Pulse(now, candidates))
            {
                (_, _, _, long? evicted) = ApplyHitCurse(b, now, dot.Id, ownerId, skill,
                    dot.IsBoss, fromCloud: true);
                applications.Add(new CurseApplication(dot.Id, evicted));
            }
            return applications;
        }

        /// <summary>A cloud-applied DoT's own advance, so it can ride Spreading Wither onward
        /// to <paramref name="neighbors"/> while its hop is zero or one.</summary>
        public IReadOnlyList<CurseApplication> SpreadCloudTick(NecromancerBuild b, CurseTick tick,
            double now, float skill,
            IReadOnlyList<CurseCandidate> neighbors)
        {
            // Ticks with CloudHop other than 0 or 1, or a build without Spreading Wither, spread
            // to no one. Otherwise the tick's CloudSpreadHops is carried on incremented by one.
            if (tick.CloudHop is not (0 or 1)
                || b.Tier30 != "spreading_wither")
                return Array.Empty<CurseApplication>();
            return SpreadCurse(b, now, tick.TargetId, tick.OwnerId, skill, neighbors,
                cloudSpreadHops: tick.CloudSpreadHops + 1);
        }

        /// <summary>Spreading Wither's chain: candidates within the radius, the origin excluded,
        /// up to the target cap.</summary>
        private IReadOnlyList<CurseApplication> SpreadCurse(
            NecromancerBuild b, double now, long origin, long ownerId, float skill,
            IReadOnlyList<CurseCandidate> neighbors, int? cloudSpreadHops = null)
        {
            CurseKind kind = Rules.CurseFor(b);
            // Spread curses are weaker than direct ones. For example, a 100-point DoT with a
            // factor of 0.5 spreads as 50 over the same duration.
            float dot = Rules.CurseDotTotal(b, kind, skill) * _c.SpreadingWitherDotFactor;
            double seconds = Rules.CurseDuration(b, skill);
            var applications = new List<CurseApplication>();
            // The origin is filtered out before Take, so it never uses up one of the target-cap
            // slots. Candidates keep the order InRange yields them in.
            foreach (var candidate in CurseCandidate.InRange(neighbors,
                         _c.SpreadingWitherRadius)
                     .Where(c => c.Id != origin)
                     .Take(_c.SpreadingWitherMaxTargets))
            {
                // Spread curses never carry Deep Curse, even on a Deep Curse build.
                long? evicted = Curses.Apply(candidate.Id, ownerId, kind, dot, seconds, now,
                    candidate.IsBoss, deepCurse: false, spread: true,
                    cloudSpreadHops: cloudSpreadHops);
                applications.Add(new CurseApplication(candidate.Id, evicted));
            }
            return applications;
        }

        // ---------------- Deaths & Siphon ---------------------------------------------

        public CurseDeath OnTargetDied(long targetId,
            IReadOnlyList<AreaTarget> hopCandidates, double now)
            => Curses.TargetDied(targetId, hopCandidates, now);

        /// <summary>
        /// Siphon decides the heal from whether the target is cursed and whether its curse is Soul
        /// Brand.
        /// </summary>
        public float OnDamageDealt(NecromancerBuild b, SiphonSource src, float damage, long targetId, float health, float maxHealth, double now)
            => Siphon.Heal(b, src, damage, Curses.IsCursed(targetId),
                Curses.KindOf(targetId) == CurseKind.SoulBrand, health, maxHealth, now);

        /// <summary>
        /// While the Lich state holds, minion damage siphons as the Minion source whatever source
        /// the caller passes.
        /// </summary>
        public float OnMinionDamageDealt(NecromancerBuild b, SiphonSource normalSource, float damage, long targetId, float health, float maxHealth, double now)
            => OnDamageDealt(b, Siphon.Lich ? SiphonSource.Minion : normalSource,
                damage, targetId, health, maxHealth, now);

        // ---------------- Thralls & Spectre -------------------------------------------

        public TapKAction TapK(NecromancerBuild b) => Thralls.Tap(b);

        /// <summary>
        /// The Thrall roster needs whether the Revenant is active, the current Fury bonus and the
        /// Lich state to size and cost the raise.
        /// </summary>
        public RaiseResult TryRaise(NecromancerBuild b, double now, float health, float maxHealth, bool replaceOldest = false) =>
            Thralls.TryRaise(b, now, health, maxHealth, Revenant.Active,
                RevenantLineage.FuryDamageBonus(b, now), Siphon.Lich, replaceOldest);

        public MinionStats ThrallStats(NecromancerBuild b, ThrallType type, double now)
            => Rules.Thrall(b, type, Revenant.Active,
                RevenantLineage.FuryDamageBonus(b, now));

        /// <summary>
        /// Shared gate for the three tier-10 abilities: locked, then cooldown, then eitr. It sets
        /// no cooldown itself, so each caller starts the cooldown only after its own target check
        /// passes. A locked failure names the build's chosen ability, not the requested one.
        /// </summary>
        private NecroResult Gate10(NecromancerBuild b, string ability, double now, float eitr, float cost)
        {
            if (b.Active10 != ability) return NecroResult.Fail(NecromancerFailure.AbilityLocked, b.Active10);
            if (now < _tier10Ready) return NecroResult.Fail(NecromancerFailure.OnCooldown, ability);
            if (eitr < cost) return NecroResult.Fail(NecromancerFailure.NotEnoughEitr, ability);
            return NecroResult.Success(ability, cost);
        }

        // ---------------- Harvest -----------------------------------------------------

        public NecroResult TryHarvest(NecromancerBuild b, double now, float eitr, float skill, IReadOnlyList<AreaTarget> inRange)
        {
            NecroResult r = Gate10(b, "harvest", now, eitr, _c.HarvestEitr);
            if (!r.Ok) return r;
            // Only cursed targets count, taken in input order up to the cap. Duplicate ids are not
            // merged here.
            var targets = inRange.Where(t => Curses.IsCursed(t.Id)).Take(_c.HarvestMaxTargets).ToList();
            // With no cursed target in range, the cast fails and no cooldown starts.
            if (targets.Count == 0) return NecroResult.Fail(NecromancerFailure.NoTarget, "harvest");
            float one = Rules.HarvestDamage(b, skill);
            // No consumption: the curse is only shortened.
            foreach (AreaTarget t in targets) Curses.Shorten(t.Id, _c.HarvestCurseCutSeconds);
            r.Hits = targets.Select(t => new AreaHit(
                t.Id, t.IsBoss ? Math.Min(one, Rules.BossAreaCap(t.MaxHealth)) : one)).ToList();
            _tier10Ready = now + _c.HarvestCooldown;
            return r;
        }

        // ---------------- Grave Surge -------------------------------------------------

        public NecroResult TryGraveSurge(NecromancerBuild b, double now, float eitr)
        {
            NecroResult r = Gate10(b, "grave_surge", now, eitr, _c.GraveSurgeEitr);
            if (!r.Ok) return r;
            var results = Thralls.AddSurge(b, now, Revenant.Active,
                RevenantLineage.FuryDamageBonus(b, now));
            r.Raised = results.Select(x => x.Thrall).ToList();
            // The stats reported are those of the first raised thrall.
            r.Stats = results[0].Stats;
            _tier10Ready = now + _c.GraveSurgeCooldown;
            return r;
        }

        // ---------------- Bind Spectre ------------------------------------------------

        public NecroResult TryBindSpectre(NecromancerBuild b, double now, float eitr,
            float x, float y, float z)
        {
            NecroResult r = Gate10(b, "bind_spectre", now, eitr, _c.BindSpectreEitr);
            if (!r.Ok) return r;
            // Takes the freshest fallen record within range of the given point. With none, the
            // cast fails and no cooldown starts.
            FallenRecord rec = Fallen.TakeFreshest(x, y, z, now, _c.BindSpectreRange);
            if (rec == null) return NecroResult.Fail(NecromancerFailure.NoFallenEnemy, "bind_spectre");
            // A new bind always overwrites any existing Spectre; this flag tells the caller one
            // was replaced.
            r.ReplacedSpectre = Spectre != null;
            Spectre = new SpectreState(rec.Prefab, rec.MaxHealth,
                Rules.SpectreHealth(rec.MaxHealth), _c.SpectreDamageScale, 1f);
            r.Spectre = Spectre;
            _tier10Ready = now + _c.BindSpectreCooldown;
            return r;
        }

        /// <summary>
        /// Sets the Spectre directly, without gates or cooldown, for state coming from outside.
        /// </summary>
        public void RestoreSpectre(SpectreState s) => Spectre = s;
        public void SpectreGone() => Spectre = null;

        // ---------------- Pestilence --------------------------------------------------

        public NecroResult TryPestilence(NecromancerBuild b, double now, float eitr, float skill,
            IReadOnlyList<AreaTarget> inRange) =>
            TryPestilence(b, now, eitr, skill, inRange, 0, 0, 0);

        /// <summary>The position <paramref name="x"/>/<paramref name="y"/>/<paramref name="z"/> is
        /// the one Pestilence was cast at and seeds only the Death Cloud; callers without Death
        /// Cloud may omit it.</summary>
        public NecroResult TryPestilence(NecromancerBuild b, double now, float eitr, float skill,
            IReadOnlyList<AreaTarget> inRange, float x, float y, float z)
        {
            if (b.Capstone != "pestilence")
                return NecroResult.Fail(NecromancerFailure.AbilityLocked, b.Capstone);
            if (now < _capstoneReady)
                return NecroResult.Fail(NecromancerFailure.OnCooldown, "pestilence");
            if (eitr < _c.PestilenceEitr)
                return NecroResult.Fail(NecromancerFailure.NotEnoughEitr, "pestilence");

            // Prune only when a Tier 30 or Tier 40 pick is taken.
            if (b.Tier30 != null || b.Tier40 != null) Curses.RemoveExpired(now);
            // Repeated ids are collapsed to their first entry before Take, so one target can
            // neither be hit twice nor fill two cap slots.
            var targets = inRange
                .Where(t => Curses.IsCursed(t.Id))
                .GroupBy(t => t.Id)
                .Select(g => g.First())
                .Take(_c.PestilenceMaxTargets)
                .ToList();
            if (targets.Count == 0)
                return NecroResult.Fail(NecromancerFailure.NoTarget, "pestilence");
            // Earlier pending kills are discarded on every cast that finds targets. The set is
            // refilled only for Reaping Chain builds.
            _pendingReapingKills.Clear();
            if (b.Tier40 == "reaping_chain")
                _pendingReapingKills.UnionWith(targets.Select(t => t.Id));

            float flat = Rules.PestilenceFlat(b, skill);
            var hits = new List<AreaHit>();
            foreach (AreaTarget t in targets)
            {
                // Each target's curse is detonated with the DoT multiplier, the flat amount is
                // added, and the total goes through PestilenceDamage.
                float one = Rules.PestilenceDamage(b, Curses.Detonate(t.Id, _c.PestilenceDotMultiplier, now) + flat);
                hits.Add(new AreaHit(t.Id, t.IsBoss ? Math.Min(one, Rules.BossAreaCap(t.MaxHealth)) : one));
            }
            _capstoneReady = now + Rules.PestilenceCooldown(b);
            var cast = new NecroResult(true, NecromancerFailure.None, "pestilence")
            {
                EitrCost = _c.PestilenceEitr,
                Hits = hits
            };
            // The cloud is seeded at the given point. The shorter overload passes 0, 0, 0.
            if (b.Tier40 == "death_cloud") cast.Cloud = new CurseCloud(_c, x, y, z, now);
            // Remembering this exact object ties a later ResolveReapingChain to this cast. The
            // trim budget restarts for every new cast.
            _reapingCast = b.Tier40 == "reaping_chain" ? cast : null;
            _reapingTrim = 0;
            return cast;
        }

        /// <returns>The eitr refund, the cooldown trimmed, and the heal and capped amount earned
        /// by the confirmed kills of the last Pestilence cast.</returns>
        public ReapingChain ResolveReapingChain(NecromancerBuild b, NecroResult cast,
            IReadOnlyList<long> confirmedKills, float health, float maxHealth, double now)
        {
            // Any result other than the remembered Reaping Chain cast yields an all-default
            // ReapingChain.
            if (_reapingCast == null || !ReferenceEquals(cast, _reapingCast))
                return default;
            int kills = 0;
            float healed = 0, capped = 0;
            foreach (long id in confirmedKills)
            {
                // Removing the id means each target credits at most once, even across several
                // resolves. Ids that were not targets of the cast are skipped.
                if (!_pendingReapingKills.Remove(id)) continue;
                kills++;
                // Each heal is computed against the health already raised by earlier kills in this
                // loop, so the heals stack toward maxHealth rather than each assuming the original
                // health.
                healed += Siphon.HealAmount(b, maxHealth * _c.ReapingChainHealFraction,
                    health + healed, maxHealth, now);
                capped += Siphon.LastCapped;
            }
            // The trim is the smallest of three limits. For example, 3 kills at 2 s give 6; a
            // maximum of 10 with 7 already trimmed leaves 3; with 5 s of cooldown left, the trim
            // is 3. The outer Max keeps it from going negative once the cooldown has already
            // passed.
            double trim = Math.Max(0, Math.Min(kills * _c.ReapingChainCooldownPerKill,
                Math.Min(_c.ReapingChainMaxCooldownTrim - _reapingTrim, _capstoneReady - now)));
            _capstoneReady -= trim;
            _reapingTrim += trim;
            // Refund example: 2 kills × 40 eitr × 0.25 gives back 20 eitr.
            return new ReapingChain(kills * cast.EitrCost * _c.ReapingChainRefundFraction,
                trim, healed, capped);
        }

        // ---------------- The Revenant (level-20 capstone) ----------------------------

        public NecroResult TryRevenant(NecromancerBuild b, double now, float eitr,
            float revenantHealthFraction)
        {
            // RevenantLineage.Select runs on every unlocked press, including recalls and failed
            // summons.
            if (b.Capstone != "revenant")
                return NecroResult.Fail(NecromancerFailure.AbilityLocked, b.Capstone);
            RevenantLineage.Select(b);

            // Pressing while the Revenant is active recalls it, at no eitr cost.
            if (Revenant.Active)
            {
                DismissRevenant(revenantHealthFraction);
                return new NecroResult(true, NecromancerFailure.None, "revenant")
                { Revenant = RevenantAction.Recall };
            }
            if (Revenant.Fallen(now))
                return new NecroResult(false, NecromancerFailure.RevenantFallen, "revenant")
                { WaitSeconds = Revenant.SecondsUntilReady(now) };
            if (eitr < _c.RevenantEitr)
                return NecroResult.Fail(NecromancerFailure.NotEnoughEitr, "revenant");

            // A summon sets no _capstoneReady, although ReadyAt reports "revenant" under that
            // timer.
            Revenant.Summoned();
            return new NecroResult(true, NecromancerFailure.None, "revenant")
            {
                EitrCost = _c.RevenantEitr,
                Revenant = RevenantAction.Summon,
                Stats = Rules.Revenant(b)
            };
        }

        public MinionStats RevenantStats(NecromancerBuild b) => Rules.Revenant(b);

        /// <summary>
        /// The bonuses multiply. For example, 40 damage with a 0.25 Fury bonus and a 0.5 Last Stand
        /// bonus gives 40 × 1.25 × 1.5 = 75.
        /// </summary>
        public float RevenantHitDamage(NecromancerBuild b, float healthFraction, double now)
            => RevenantStats(b).Damage * (1 + RevenantLineage.FuryDamageBonus(b, now))
                * (1 + RevenantLineage.LastStandDamageBonus(b, healthFraction));

        public void RevenantDied(double now)
        {
            // Death starts the lifecycle's death cooldown, and the lineage state is reset along
            // with it.
            Revenant.Died(now);
            RevenantLineage.Reset();
        }

        public void DismissRevenant(float healthFraction)
        {
            // Dismissing when no Revenant is active does nothing.
            if (Revenant.Active) Revenant.Dismissed(healthFraction);
        }

        // ---------------- Teardown ----------------------------------------------------

        public List<Thrall> DissolveThralls() => Thralls.DissolveAll();

        public List<Thrall> OnPlayerDeath(float revenantHealthFraction)
        {
            // Dropping the cast reference makes any later resolve of the old Pestilence return
            // default. Curses, siphon and fallen records survive a death.
            _reapingCast = null;
            _pendingReapingKills.Clear();
            DismissRevenant(revenantHealthFraction);
            return DissolveThralls();
        }

        public List<Thrall> OnClassSwitch(float revenantHealthFraction)
        {
            // A class switch also wipes curses, siphon, fallen records and the Spectre, then runs
            // the same steps as a player death.
            Curses.Clear();
            Siphon.Reset();
            Fallen.Clear();
            Spectre = null;
            return OnPlayerDeath(revenantHealthFraction);
        }
    }
}
