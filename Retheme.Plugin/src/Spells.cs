/*
 * Casts the mage's spells. Each Cast method checks its own cooldown and picks a point or a line.
 * It then charges Eitr through Pay, which may spend a stored free cast instead or roll for one
 * after a paid cast. After that it starts the cooldown, deals damage through AreaStrike or
 * LanceLine and plays effects. Talent picks read by tier from ClassGate decide the element, which
 * spell the level 10 and level 20 buttons cast, and whether a delayed echo repeats it. Static
 * fields hold the cooldown deadlines, the Ward's absorb pool and the last cast's results for
 * logging and inspection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Retheme.Core;
using Retheme.Plugin;
using UnityEngine;

namespace Retheme.Plugin
{
    internal static class Spells
    {
        // Cooldowns.
        private static float _burstReadyAt;
        /// <summary>
        /// Both Ward variants use this one deadline, so casting either puts the other on cooldown
        /// too.
        /// </summary>
        private static float _wardReadyAt;

        // The Ward: the absorb pool and when it fades.
        internal static float WardPool;
        /// <summary>
        /// The ward counts as active only while the pool is above zero and Time.time is still
        /// before this moment; either one failing ends it.
        /// </summary>
        internal static float WardExpiresAt;
        /// <summary>
        /// Set equal to WardPool when the ward is cast and not changed again here, so the starting
        /// size stays readable.
        /// </summary>
        internal static float WardPoolMax;

        // Free Cast accounting, for the log.
        private static int _fcPaid;
        /// <summary>
        /// Counts paid casts whose roll armed a free cast; divided by _fcPaid it gives the proc
        /// rate shown in the log.
        /// </summary>
        private static int _fcProcs;
        /// <summary>
        /// Counts casts that Pay covered with a stored free cast instead of Eitr.
        /// </summary>
        private static int _fcFree;
        /// <summary>
        /// Pay resets this at its start and sets it only when a stored free cast paid. Dmg reads
        /// it, so Pay must run before Dmg or the damage reflects the previous cast.
        /// </summary>
        internal static bool LastCastFree;
        // The Echo's effect in the log, and the capstone's hits.
        internal static (string Kind, float Damage)? LastEcho;
        /// <summary>
        /// The Lance's full damage split by school, taken before any per-target falloff.
        /// </summary>
        internal static (float fire, float frost, float lightning)? LastLance;
        /// <summary>
        /// Targets struck, damage per target, and which spell ("burst" or "convergence").
        /// </summary>
        internal static (int Targets, float Damage, string Shape)? LastArea;
        // The capstone and control spells' cooldowns.
        private static float _lanceReadyAt;
        private static float _convergenceReadyAt;
        private static float _entangleReadyAt;
        private static float _spiritReadyAt;
        /// <summary>
        /// The configured spirit count at the time of the last volley.
        /// </summary>
        internal static int LastSpiritCount;

        /// <summary>
        /// Both tests are needed: a pool that has run dry and a ward past its time each end the
        /// ward.
        /// </summary>
        internal static bool WardActive => WardPool > 0 && Time.time < WardExpiresAt;

        // The element a spell uses, and the talents that act on spells.
        private static string Choice(int tier)
        {
            // Tiers used here: 1 picks the caster or conjurer path, 5 the element, 10 the ability,
            // 15 potency, flow or pack echo, 20 the capstone, and 40 the final talent.
            return ClassGate.MageChoice(tier);
        }

        /// <summary>
        /// Any tier-5 pick other than frost or lightning, including no pick at all, falls back to
        /// fire.
        /// </summary>
        internal static string Element => Choice(5) is "frost" or "lightning" ? Choice(5) : "fire";

        internal static bool Caster => Choice(1) == "caster";

        internal static bool Potency => Choice(15) == "potency";

        internal static bool Flow => Choice(15) == "flow";
        // The Caster's Echo: the spell fires twice.
        internal static bool SpellEcho => ClassGate.IsMage && Caster && Potency;

        /// <summary>
        /// Needs the conjurer path at tier 1 and pack_echo at tier 15; spirit hits are passed on to
        /// the pet only when it holds.
        /// </summary>
        internal static bool PackEcho => ClassGate.IsMage && Choice(1) == "conjurer"
                                             && Choice(15) == "pack_echo";

        internal static bool Proliferation => ClassGate.IsMage && Caster
                                                  && Choice(40) == "proliferation";

        internal static bool ElementalZones => ClassGate.IsMage && Caster
                                                  && Choice(40) == "elemental_zones";

        internal static bool SharedBond => ClassGate.IsMage && Choice(1) == "conjurer"
                                               && Choice(40) == "shared_bond";

        internal static bool GreaterCompanion => ClassGate.IsMage&& Choice(1) == "conjurer"
                                                     && Choice(40) == "greater_companion";

        /// <summary>
        /// Free casts exist only for a caster who took flow. Without that, Pay neither rolls for a
        /// free cast nor spends one.
        /// </summary>
        internal static bool FreeCastEnabled => ClassGate.IsMage && Caster && Flow;

        /// <summary>
        /// Ready means an earlier paid cast's roll armed the proc and it has not been consumed yet.
        /// </summary>
        internal static bool FreeCastReady => FreeCastEnabled && FreeCast.Armed;

        /// <summary>
        /// The chance grows from the ranks spent in eitr_flow, and a missing mage class counts as
        /// zero ranks.
        /// </summary>
        internal static double FreeCastChance => FreeCastMath.Chance(
            RethemePlugin.Config, true,
            RethemePlugin.State.GetClass("mage")?.Spent["eitr_flow"] ?? 0);

        /// <summary>
        /// One shared proc state: RollAfterPaidCast may arm it and Consume spends it.
        /// </summary>
        internal static readonly FreeCastProc FreeCast = new FreeCastProc();

        internal static float Dmg(MageConfig cfg, float baseDamage)
        {
            // The caster and potency scaling is applied first, then the free-cast effect, using
            // the flag that Pay has just set.
            return FreeCastEffect.Damage(cfg,
                SpellMath.Damage(cfg, baseDamage, Caster, Potency), LastCastFree);
        }

        internal static void Echo(Action echo)
        {
            // Without the echo talent the action is dropped and never runs.
            if (!SpellEcho)
                return;
            // The coroutine runs on the plugin's MonoBehaviour, so the delay counts Unity's scaled
            // game time.
            RethemePlugin.Instance.StartCoroutine(
                EchoRoutine(echo, RethemePlugin.Config.EchoDelaySeconds));
        }

        internal static IEnumerator EchoRoutine(Action echo, float delay)
        {
            yield return new WaitForSeconds(delay);
            // An exception from the delayed action is caught and logged as a warning, so a failing
            // echo ends quietly inside the coroutine.
            try
            {
                echo();
            }
            catch (Exception e)
            {
                RethemePlugin.Logger.LogWarning("[echo] " + e.Message);
            }
        }

        // The attunement scales the fire a hit deals and changes no other school.
        internal static int AttunementRanks =>
            RethemePlugin.State.GetClass("mage")?.Spent["attunement"] ?? 0;

        /// <summary>
        /// The whole amount goes into one school, and frost and lightning hits are tagged with a
        /// marker that the chill or shock systems look for. Fire gets the attunement factor
        /// instead. Other damage fields on the hit are left as they are.
        /// </summary>
        internal static void SetElement(HitData hit, float damage, bool echo = false)
        {
            switch (Element)
            {
                case "frost":
                    hit.m_damage.m_frost = damage;
                    // An echo marks its hit as frost only if the config lets it chill.
                    if (!echo || RethemePlugin.Config.EchoRollsChill)
                        hit.m_variant = ChillSystem.Marker;
                    break;
                case "lightning":
                    hit.m_damage.m_lightning = damage;
                    // Lightning hits are tagged whether or not they come from an echo.
                    hit.m_variant = ShockSystem.Marker;
                    break;
                default:
                    // Attunement scales fire, no other school.
                    hit.m_damage.m_fire = damage * AttunementMath.Factor(
                        RethemePlugin.Config, AttunementRanks);
                    break;
            }
        }

        /// <summary>
        /// Returns whether the cast may go ahead. A stored free cast is spent before any Eitr
        /// check, so a free cast works even with an empty Eitr bar, and a free cast never rolls for
        /// another.
        /// </summary>
        internal static bool Pay(Player player, float baseCost)
        {
            LastCastFree = false;
            if (FreeCastReady)
            {
                LastCastFree = true;
                _fcFree++;
                FreeCast.Consume();
                return true;
            }

            // Flow goes into the cost formula, and that same result is both checked against the
            // Eitr bar and spent.
            var cost = SpellMath.Cost(RethemePlugin.Config, baseCost, Flow);
            if (!player.HaveEitr(cost))
            {
                // Returns before anything is spent, so the caller neither pays nor starts its
                // cooldown.
                player.Message(MessageHud.MessageType.Center, "Not enough Eitr");

                return false;
            }

            player.UseEitr(cost);

            // The chance is decided by every paid Eitr cast, channelled or
            // instant -- never by gameplay state, so it cannot be farmed.
            if (FreeCastEnabled)
            {
                // The roll happens after the Eitr is spent, so a proc arms a later cast, never
                // this one.
                var chance = FreeCastChance;
                double roll = UnityEngine.Random.value;
                var procced = FreeCast.RollAfterPaidCast(chance, roll);
                // This is raised before the log line divides by it, so the ratio never divides by
                // zero.
                _fcPaid++;
                if (procced)
                    _fcProcs++;
                RethemePlugin.Logger.LogInfo(
                    $"[freecast] paid cast roll {roll:0.000} vs chance {chance:P0}: " +
                    $"{(procced ? "PROC" : "no")}; {_fcProcs}/{_fcPaid} paid casts proc'd " +
                    $"({(double)_fcProcs / _fcPaid:P0}), {_fcFree} free casts used");
            }

            return true;
        }

        internal static float BurstReadyAt => _burstReadyAt;
        internal static float WardReadyAt => _wardReadyAt;
        /// <summary>
        /// Clears only the Ward's deadline; every other cooldown stays.
        /// </summary>
        internal static void ResetWardCooldownForTest() => _wardReadyAt = 0f;

        internal static float LanceReadyAt => _lanceReadyAt;
        internal static float ConvergenceReadyAt => _convergenceReadyAt;
        internal static float EntangleReadyAt => _entangleReadyAt;

        internal static float SpiritReadyAt => _spiritReadyAt;

        /// <summary>
        /// Exposes the private tier lookup to other classes.
        /// </summary>
        internal static string ChoiceAt(int tier)
        {
            return Choice(tier);
        }

        internal static void ResetCooldowns()
        {
            // Zero means ready, because Time.time never goes below zero. The Ward pool, the
            // last-cast records and the free-cast state are left alone.
            _spiritReadyAt = _entangleReadyAt =
                _convergenceReadyAt = _lanceReadyAt = _wardReadyAt = _burstReadyAt = 0;
        }

        private static void Cooling(Player player, string spell, float readyAt)
        {
            // Rounds the time left upward, so 2.1 s remaining shows as "3s" and any remainder
            // above zero shows at least "1s".
            player.Message(MessageHud.MessageType.TopLeft,
                $"{spell} on cooldown ({Mathf.Ceil(readyAt - Time.time):0}s)");
        }

        /// <summary>
        /// Picks the level 10 spell from the tier-10 choice. Both ward picks lead into
        /// CastWardCore.
        /// </summary>
        internal static void CastAbility(Player player)
        {
            // A non-mage gets no message at all.
            if (!ClassGate.IsMage)
                return;

            switch (Choice(10))
            {
                case "elemental_burst":
                    CastBurst(player);
                    break;
                case "elemental_ward":
                    CastWard(player);
                    break;
                case "entangle":
                    CastEntangle(player);
                    break;
                case "pack_ward":
                    CastPackWard(player);
                    break;
                default:
                    player.Message(MessageHud.MessageType.TopLeft,
                        "Choose a level 10 ability in the spellbook");
                    break;
            }
        }

        /// <summary>
        /// Picks the level 20 spell from the tier-20 choice.
        /// </summary>
        internal static void CastCapstone(Player player)
        {
            if (!ClassGate.IsMage)
                return;

            switch (Choice(20))
            {
                case "prismatic_lance":
                    CastLance(player);
                    break;
                case "prismatic_convergence":
                    CastConvergence(player);
                    break;
                case "spirit_volley":
                    CastSpiritVolley(player);
                    break;
                default:
                    // The prompt is held back when the state marks the capstone as lost, so the
                    // button then does nothing visible.
                    if (!RethemePlugin.State.CapstoneLost)
                        player.Message(MessageHud.MessageType.TopLeft,
                            "Choose a level 20 ability in the spellbook");
                    break;
            }
        }

        // Where the player is looking, as landed on; false with a message if
        // nothing is in range.
        private static bool TryGroundPoint(Player player, float range, out Vector3 point)
        {
            point = default;
            var eye = GameCamera.instance != null
                ? GameCamera.instance.transform
                : null;
            // Without a camera this returns false and shows no message, unlike the out-of-range
            // case.
            if (eye == null)
                return false;
            // Character layers are left out, so the ray passes through creatures to the ground or
            // the build piece behind them.
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "piece_nonsolid", "terrain", "vehicle");
            if (!Physics.Raycast(eye.position, eye.forward, out var hit, range, mask))
            {
                player.Message(MessageHud.MessageType.TopLeft, "No target in range");

                return false;
            }

            point = hit.point;

            return true;
        }

        /// <summary>
        /// Hits the nearest maxTargets characters in the sphere that are living, untamed and not
        /// players, with one HitData each. setDamage fills in the damage and may also tag the
        /// variant. Returns how many were hit.
        /// </summary>
        internal static int AreaStrike(Player player, Vector3 point, float radius,
            int maxTargets, Action<HitData> setDamage, float stagger = 1f,
            float knockback = 0f, string effect = null, bool fx = true)
        {
            // One character can own several colliders, so Distinct runs before the cap. Sorting by
            // squared distance keeps the closest: five enemies found with maxTargets 3 means the
            // three nearest are hit.
            var victims = Physics.OverlapSphere(point, radius)
                .Select(c => c.GetComponentInParent<Character>())
                .Where(c => c != null && !(c is Player) && !c.IsTamed() && !c.IsDead())
                .Distinct()
                .OrderBy(c => (c.transform.position - point).sqrMagnitude)
                .Take(maxTargets)
                .ToList();

            foreach (var victim in victims)
            {
                var hit = new HitData();
                hit.m_point = victim.GetCenterPoint();
                // Pushes away from the centre; a victim standing exactly on the point gets a zero
                // direction.
                hit.m_dir = (victim.transform.position - point).normalized;
                hit.m_skill = Skills.SkillType.ElementalMagic;
                setDamage(hit);
                // Set after setDamage, so the callback cannot change the stagger or push.
                hit.m_staggerMultiplier = stagger;
                hit.m_pushForce = knockback;
                hit.SetAttacker(player);
                victim.Damage(hit);
            }

            if (fx)
                PlayEffect(point, effect);

            return victims.Count;
        }

        /// <summary>
        /// Splits the total evenly: 90 gives 30 fire, 30 frost and 30 lightning. Unlike SetElement,
        /// no attunement factor is applied and no variant marker is set.
        /// </summary>
        internal static void SetPrismatic(HitData hit, float total)
        {
            var each = total / 3f;
            hit.m_damage.m_fire = each;
            hit.m_damage.m_frost = each;
            hit.m_damage.m_lightning = each;
        }

        internal static void CastBurst(Player player, Vector3? at = null)
        {
            var cfg = RethemePlugin.Config;
            // The cooldown is checked before Pay, so casting while cooling costs no Eitr.
            if (Time.time < _burstReadyAt)
            {
                Cooling(player, "Elemental Burst", _burstReadyAt);

                return;
            }

            // Centred on the player unless a point is given; the echo reuses this point even if
            // the player moves.
            var point = at ?? player.transform.position;
            if (!Pay(player, cfg.BurstEitrCost))
                return;

            // The cooldown starts only after Pay succeeds. CooldownMultiplier scales every spell
            // alike: 20 s × 0.8 gives 16 s.
            _burstReadyAt = Time.time + cfg.BurstCooldownSeconds * cfg.CooldownMultiplier;
            var damage = Dmg(cfg, cfg.BurstDamage);
            var targets = AreaStrike(player, point, cfg.BurstRadius, cfg.BurstMaxTargets,
                h => SetElement(h, damage), cfg.BurstStaggerMultiplier,
                cfg.BurstKnockback, Element);
            LastArea = (targets, damage, "burst");
            // The echo's damage is fixed now from this cast's damage, so a later Pay resetting
            // LastCastFree does not change it.
            var burstEcho = EchoMath.Damage(cfg, damage);
            Echo(() =>
            {
                AreaStrike(player, point, cfg.BurstRadius, cfg.BurstMaxTargets,
                    h => SetElement(h, burstEcho, true), cfg.BurstStaggerMultiplier,
                    cfg.BurstKnockback, Element);
                LastEcho = ("burst", burstEcho);
            });
            // A ring of effects at 70% of the radius, 0.3 up; fire uses its own count. With 6
            // points the angle steps by 60°.
            var points = Mathf.RoundToInt(Element == "fire" ? FireRingPoints : BurstRingPoints);
            for (var i = 0; i < points; i++)
            {
                var a = i * Mathf.PI * 2f / points;
                PlayEffect(point + new Vector3(Mathf.Cos(a), 0.3f, Mathf.Sin(a)) * cfg.BurstRadius * 0.7f, Element);
            }

            RethemePlugin.Logger.LogInfo($"[burst] {Element} {damage:0.#} at {targets} target(s)");
        }

        internal static void CastConvergence(Player player, Vector3? at = null)
        {
            var cfg = RethemePlugin.Config;
            if (Time.time < _convergenceReadyAt)
            {
                Cooling(player, "Prismatic Convergence", _convergenceReadyAt);

                return;
            }

            Vector3 point;
            // A given point skips the raycast and so has no range limit.
            if (at.HasValue)
                point = at.Value;
            else if (!TryGroundPoint(player, cfg.ConvergenceRange, out point))
                return;

            // The ground point is found before paying, so a miss costs no Eitr and starts no
            // cooldown.
            if (!Pay(player, cfg.ConvergenceEitrCost))
                return;

            _convergenceReadyAt = Time.time + cfg.ConvergenceCooldownSeconds * cfg.CooldownMultiplier;
            var damage = Dmg(cfg, cfg.ConvergenceDamage);
            // Uses the default stagger of 1 and no knockback. The prismatic effect plays the fire,
            // frost and lightning effects together.
            var targets = AreaStrike(player, point, cfg.ConvergenceRadius, cfg.ConvergenceMaxTargets,
                h => SetPrismatic(h, damage), effect: "prismatic");
            LastArea = (targets, damage, "convergence");
            var convEcho = EchoMath.Damage(cfg, damage);
            Echo(() =>
            {
                AreaStrike(player, point, cfg.ConvergenceRadius, cfg.ConvergenceMaxTargets,
                    h => SetPrismatic(h, convEcho), effect: "prismatic");
                LastEcho = ("convergence", convEcho);
            });
            RethemePlugin.Logger.LogInfo($"[convergence] prismatic {damage:0.#} at {targets} target(s)");
        }

        internal static void CastLance(Player player, Vector3? origin = null,
            Vector3? direction = null)
        {
            var cfg = RethemePlugin.Config;
            if (Time.time < _lanceReadyAt)
            {
                Cooling(player, "Prismatic Lance", _lanceReadyAt);

                return;
            }

            // A dead player or one in a cutscene gets a silent return, with nothing spent.
            if (player.IsDead() || player.InCutscene())
                return;
            if (!Pay(player, cfg.LanceEitrCost))
                return;

            _lanceReadyAt = Time.time + cfg.LanceCooldownSeconds * cfg.CooldownMultiplier;
            var damage = Dmg(cfg, cfg.LanceDamage);
            // A throwaway HitData records how the full damage splits by school, before
            // LanceFactor's per-target scaling.
            var probe = new HitData();
            SetPrismatic(probe, damage);
            LastLance = (probe.m_damage.m_fire, probe.m_damage.m_frost,
                         probe.m_damage.m_lightning);
            // Start and direction are fixed now, so the echo fires along the same line from the
            // same place.
            var start = origin ?? player.GetEyePoint();
            var dir = (direction ?? player.GetLookDir()).normalized;
            // Only the main cast passes record as true and so replaces LastLanceHits.
            LanceLine(player, damage, start, dir, true);
            var echoDamage = EchoMath.Damage(cfg, damage);
            Echo(() =>
            {
                LanceLine(player, echoDamage, start, dir, false);
                LastEcho = ("lance", echoDamage);
            });
        }

        // The Lance's line from a point along a direction, as the spell casts
        // it and as a Spirit casts its smaller one.
        private static void LanceLine(Player player, float damage, Vector3 start,
            Vector3 dir, bool record, Action<Character, HitData> onHit = null,
            string tag = "lance")
        {
            // The line stops at the first wall within range, and creatures beyond it are never
            // hit.
            var cfg = RethemePlugin.Config;
            var range = cfg.LanceRange;
            var wallMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "vehicle");
            if (Physics.Raycast(start, dir, out var wall, range, wallMask))
                range = wall.distance;

            var mask = LayerMask.GetMask("character", "character_net", "character_noenv");
            // A 0.4 m sphere is swept along the line. The hits are sorted by distance before
            // Distinct, so each character keeps its nearest position in the order.
            var victims = Physics.SphereCastAll(start, 0.4f, dir, range, mask)
                .OrderBy(h => h.distance)
                .Select(h => h.collider.GetComponentInParent<Character>())
                .Where(c => c != null && !(c is Player) && !c.IsTamed() && !c.IsDead())
                .Distinct()
                .ToList();

            var hits = new List<(Character, float)>();
            for (var i = 0; i < victims.Count; i++)
            {
                var victim = victims[i];
                // Damage depends on position in the line: the first victim gets LanceFactor(cfg,
                // 0), the second LanceFactor(cfg, 1), and so on.
                var amount = damage * SpellMath.LanceFactor(cfg, i);
                var hit = new HitData();
                hit.m_point = victim.GetCenterPoint();
                hit.m_dir = dir;
                hit.m_skill = Skills.SkillType.ElementalMagic;
                SetPrismatic(hit, amount);
                hit.SetAttacker(player);
                victim.Damage(hit);
                PlayEffect(hit.m_point, "lightning");
                // Records the amount set on the hit for this victim.
                hits.Add((victim, amount));
                if (onHit != null)
                    onHit(victim, hit);
            }

            if (record)
                LastLanceHits = hits;
            // The end effect and the beam reach the wall or the full range, even when nothing was
            // hit.
            PlayEffect(start + dir * range, "prismatic");
            // The beam starts a little ahead of the start point and 0.2 below it.
            LanceBeam.Spawn(start + dir * 0.6f - Vector3.up * 0.2f,
                start + dir * range);
            // The tag names the source. " echo" is added only for a lance line that was not
            // recorded.
            RethemePlugin.Logger.LogInfo(
                $"[{tag}{(record || tag != "lance" ? "" : " echo")}] prismatic {damage:0.#} per full hit, " +
                $"{victims.Count} target(s), {range:0.#} m line");
        }

        private static void CastWard(Player player)
        {
            CastWardCore(player, "Elemental Ward", false);
        }

        // The Ward, with a shield granted to the pet as well.
        private static void CastPackWard(Player player)
        {
            CastWardCore(player, "Ward", true);
        }

        private static void CastWardCore(Player player, string name, bool pack)
        {
            var cfg = RethemePlugin.Config;

            if (Time.time < _wardReadyAt)
            {
                Cooling(player, name, _wardReadyAt);

                return;
            }

            // A new ward is refused while one still holds, even off cooldown, so recasting never
            // tops up the pool.
            if (WardActive)
            {
                player.Message(MessageHud.MessageType.TopLeft, "Ward already active");

                return;
            }

            // Pay comes after both checks, so a refused cast spends no Eitr.
            if (!Pay(player, cfg.WardEitrCost))
                return;

            _wardReadyAt = Time.time + cfg.WardCooldownSeconds * cfg.CooldownMultiplier;
            // The pool size follows the player's level and replaces whatever was left of a
            // previous pool.
            WardPool = WardPoolMax = SpellMath.WardPool(cfg, RethemePlugin.State.Level);
            WardExpiresAt = Time.time + cfg.WardDurationSeconds;
            RethemePlugin.Logger.LogInfo(
                $"[ward] pool {WardPool:0.#} for {cfg.WardDurationSeconds:0.#}s");
            // The pet's shield uses its own level-based pool but the same duration as the player's
            // ward.
            if (pack)
                PetManager.GrantPackWard(
                    ShieldStack.PackWardPetPool(cfg, RethemePlugin.State.Level),
                    cfg.WardDurationSeconds);
        }

        internal static void CastEntangle(Player player, Vector3? at = null)
        {
            var cfg = RethemePlugin.Config;
            if (Time.time < _entangleReadyAt)
            {
                Cooling(player, "Entangle", _entangleReadyAt);

                return;
            }

            Vector3 point;
            if (at.HasValue)
                point = at.Value;
            else if (!TryGroundPoint(player, cfg.EntangleRange, out point))
                return;

            if (!Pay(player, cfg.EntangleEitrCost))
                return;

            _entangleReadyAt = Time.time + cfg.EntangleCooldownSeconds * cfg.CooldownMultiplier;
            // Chooses targets the same way as AreaStrike, nearest first and capped, but deals no
            // damage.
            var cast = Physics.OverlapSphere(point, cfg.EntangleRadius)
                .Select(c => c.GetComponentInParent<Character>())
                .Where(c => c != null && !(c is Player) && !c.IsTamed() && !c.IsDead())
                .Distinct()
                .OrderBy(c => (c.transform.position - point).sqrMagnitude)
                .Take(cfg.EntangleMaxTargets)
                .ToList();
            var rooted = 0;
            foreach (var victim in cast)
            {
                // TryRoot may refuse a target; only those it accepts are counted.
                if (RootSystem.TryRoot(victim, cfg.EntangleSeconds))
                    rooted++;
            }

            // The values are rooted, not rooted and total: four caught with three rooted gives (3,
            // 1, 4).
            RootSystem.LastEntangle = (rooted, cast.Count - rooted, cast.Count);
            RootSystem.Pulse(point, cfg.EntangleRadius);
            RethemePlugin.Logger.LogInfo(
                $"[entangle] {rooted} of {cast.Count} in {cfg.EntangleRadius:0.#} m rooted for {cfg.EntangleSeconds:0.#}s");
        }

        internal static void CastSpiritVolley(Player player, Vector3? aimAt = null)
        {
            var cfg = RethemePlugin.Config;
            if (Time.time < _spiritReadyAt)
            {
                Cooling(player, "Spirit Volley", _spiritReadyAt);

                return;
            }

            if (player.IsDead() || player.InCutscene())
                return;
            if (!Pay(player, cfg.SpiritVolleyEitrCost))
                return;

            _spiritReadyAt = Time.time + cfg.SpiritVolleyCooldownSeconds * cfg.CooldownMultiplier;
            // Spirits start from the Lance's base damage, which SpiritVolleyMath then divides per
            // spirit.
            var damage = Dmg(cfg, cfg.LanceDamage);
            var each = SpiritVolleyMath.DamagePerSpirit(cfg, damage);
            // Spirits rise above the pet, or above the player without one.
            var pet = PetManager.Current;
            // The origin is 1.7 above the pet's position, or above the player's without a pet.
            var origin = (pet != null ? pet.transform.position : player.transform.position)
                + Vector3.up * 1.7f;
            Vector3 fired;
            // Spirits stand in a ring around the origin, turned at random
            // unless a point to aim at is given.
            IReadOnlyList<(float x, float z)> offsets;
            if (aimAt.HasValue)
            {
                fired = aimAt.Value;
                // A given aim point uses a fixed zero rotation for the ring, so placement repeats
                // exactly.
                offsets = SpiritVolleyMath.Ring(cfg.SpiritCount, 1.5f, 0f);
            }
            else
            {
                // Falls back to the player's transform when there is no camera.
                var eye = GameCamera.instance != null
                    ? GameCamera.instance.transform
                    : player.transform;
                // Unlike TryGroundPoint, this mask includes characters, so looking at a creature
                // aims at it. With nothing hit, the aim is the point at full Lance range.
                var mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "vehicle", "character", "character_net", "character_noenv");
                fired = Physics.Raycast(eye.position, eye.forward, out var aim, cfg.LanceRange, mask)
                    ? aim.point
                    : eye.position + eye.forward * cfg.LanceRange;
                offsets = SpiritVolleyMath.Ring(cfg.SpiritCount, 1.5f,
                    UnityEngine.Random.value * Mathf.PI * 2f);
            }

            // A new list for each volley; each spirit's hits are appended to it as they land over
            // the following moments.
            LastSpiritHits = new List<(Character, float)>();
            LastSpiritCount = cfg.SpiritCount;
            for (var i = 0; i < offsets.Count; i++)
                RethemePlugin.Instance.StartCoroutine(
                    SpiritRoutine(player,
                        origin + new Vector3(offsets[i].x, i % 2 * 0.3f, offsets[i].z),
                        fired, each, i * 0.08f));
            RethemePlugin.Logger.LogInfo(
                $"[spirits] {cfg.SpiritCount} spirits, {each:0.#} each (full Lance {damage:0.#})");
        }

        // A Spirit appears, lets the player see it arrive, then fires.
        private static IEnumerator SpiritRoutine(Player player, Vector3 at, Vector3 aim,
            float damage, float stagger)
        {
            var cfg = RethemePlugin.Config;
            // The first spirit has zero delay and spawns in the same frame.
            if (stagger > 0f)
                yield return new WaitForSeconds(stagger);
            SpiritVisual.Spawn(at, cfg.SpiritLifetimeSeconds);
            ChillSystem.PlayEffect("fx_summon_spirit_spawn", at, 0.6f);
            yield return new WaitForSeconds(cfg.SpiritFireDelaySeconds);
            // The player can be destroyed during the waits, and Unity's null check then ends the
            // spirit without firing.
            if (player == null)
                yield break;
            // Each spirit aims from its own position at the shared point, so the lines converge.
            var dir = (aim - at).normalized;
            // record is false, so spirit hits never overwrite LastLanceHits; the callback adds
            // them to LastSpiritHits instead.
            LanceLine(player, damage, at, dir, false, (victim, hit) =>
            {
                LastSpiritHits.Add((victim, hit.GetTotalDamage()));
                if (PackEcho)
                    PetManager.PackEchoHit(victim, hit, 1);
            }, "spirit");
        }

        // The staff each element's FX come from.
        private static string FxStaff(string element)
        {
            // Null and unknown elements fall to the fire staff.
            switch (element)
            {
                case "frost": return "StaffIceShards";
                case "lightning": return "StaffLightning";
                default: return "StaffFireball";
            }
        }

        // The staff's hit FX prefab names, for the log: what the element is
        // actually made of in this build.
        internal static string FxNames(string element)
        {
            var projectile = ObjectDB.instance?.GetItemPrefab(FxStaff(element))
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack
                .m_attackProjectile?.GetComponent<Projectile>();
            // Returns an empty string when the item, its projectile or its effect list is missing.
            if (projectile?.m_hitEffects?.m_effectPrefabs == null)
                return "";
            // Skips entries without a prefab and joins the names with "+", so two names come out
            // as "a+b".
            return string.Join("+", projectile.m_hitEffects.m_effectPrefabs
                .Where(e => e.m_prefab != null)
                .Select(e => e.m_prefab.name));
        }

        // Staffs whose hit effect was missing, warned about once each.
        private static readonly HashSet<string> MissingFx = new HashSet<string>();

        /// <summary>
        /// Times a non-fire impact effect plays: 3 means once now and two more through Layers.
        /// </summary>
        internal static float ImpactLayers = 3f;
        /// <summary>
        /// At 1, fire plays once with no extra layers.
        /// </summary>
        internal static float FireLayers = 1f;
        /// <summary>
        /// Count of ring effects a fire Burst spawns, rounded to a whole number.
        /// </summary>
        internal static float FireRingPoints = 2f;
        /// <summary>
        /// Any value above zero adds the chain lightning hit to lightning effects.
        /// </summary>
        internal static float LightningCrackle = 1f;
        internal static float CastFx = 1f;
        /// <summary>
        /// Count of ring effects a frost or lightning Burst spawns.
        /// </summary>
        internal static float BurstRingPoints = 6f;

        internal static void PlayEffect(Vector3 point, string element = null, float gain = 1f)
        {
            // Prismatic plays fire, frost and lightning one after another, each with its own extra
            // layers.
            if (element == "prismatic")
            {
                PlayEffect(point, "fire", gain);
                PlayEffect(point, "frost", gain);
                PlayEffect(point, "lightning", gain);

                return;
            }

            PlayEffectOnce(point, element, 1f);
            // A null element counts as fire here, matching FxStaff's fallback.
            var extra = element == null || element == "fire" ? FireLayers : ImpactLayers;
            // The extra layers need the plugin instance to run their coroutine; without it only
            // the first effect plays.
            if (extra > 1f && RethemePlugin.Instance != null)
                RethemePlugin.Instance.StartCoroutine(
                    Layers(point, element, Mathf.RoundToInt(extra) - 1, gain));
            // Lightning also gets the chain lightning's crackle.
            if (element == "lightning" && LightningCrackle > 0)
                PlayNamed("fx_chainlightning_hit", point);
        }

        // Effect lists by prefab name, built once; null where the prefab is missing.
        private static readonly Dictionary<string, EffectList> NamedFx =
            new Dictionary<string, EffectList>();

        internal static void PlayNamed(string prefabName, Vector3 point,
            float scale = 1f)
        {
            try
            {
                // A missing prefab is cached as null, so the warning prints once per name and
                // later calls spawn nothing.
                if (!NamedFx.TryGetValue(prefabName, out var list))
                {
                    var prefab = RewardCues.Find(prefabName);
                    if (prefab == null)
                        RethemePlugin.Logger.LogWarning(
                            $"[fx] {prefabName} not found");
                    list = prefab == null ? null : new EffectList
                    {
                        m_effectPrefabs = new[]
                        {
                            new EffectList.EffectData
                                { m_prefab = prefab, m_enabled = true },
                        },
                    };
                    NamedFx[prefabName] = list;
                }
                var spawned = list?.Create(point, Quaternion.identity);
                // Multiplies each spawned object's existing local scale rather than setting it.
                if (spawned != null && scale != 1f)
                    foreach (var go in spawned)
                        if (go != null)
                            go.transform.localScale *= scale;
            }
            catch (Exception e)
            {
                RethemePlugin.Logger.LogWarning(
                    $"[fx] {prefabName}: {e.Message}");
            }
        }

        /// <summary>
        /// Each layer waits 0.09 s and then plays within 0.35 of the point, so with extra at 2 the
        /// last lands about 0.18 s after the first.
        /// </summary>
        private static System.Collections.IEnumerator Layers(Vector3 point, string element,
            int extra, float gain = 1f)
        {
            for (var i = 0; i < extra; i++)
            {
                yield return new UnityEngine.WaitForSeconds(0.09f);
                PlayEffectOnce(point + UnityEngine.Random.insideUnitSphere * 0.35f, element, gain);
            }
        }

        private static void PlayEffectOnce(Vector3 point, string element, float gain = 1f)
        {
            // A null element uses the fire staff.
            var staff = FxStaff(element ?? "fire");
            var projectile = ObjectDB.instance?.GetItemPrefab(staff)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack
                .m_attackProjectile?.GetComponent<Projectile>();
            // Falls back to fire once. If the fire staff itself is missing, it stops here, so the
            // recursion goes at most one step.
            if (projectile == null || projectile.m_hitEffects == null)
            {
                // HashSet.Add is true only the first time, so each staff warns once per session.
                if (MissingFx.Add(staff))
                    RethemePlugin.Logger.LogWarning($"[fx] hit effect for {staff} not found; using the fire effect");

                if (staff != "StaffFireball")
                    PlayEffectOnce(point, "fire", gain);

                return;
            }

            projectile.m_hitEffects.Create(point, Quaternion.identity);
        }

        // The last Lance's and Spirit Volley's hits, with the damage each took.
        internal static List<(Character Character, float Damage)> LastLanceHits = new List<(Character Character, float Damage)>();
        /// <summary>
        /// Replaced at the start of each volley by CastSpiritVolley and filled as its spirits fire.
        /// </summary>
        internal static List<(Character Character, float Damage)> LastSpiritHits = new List<(Character Character, float Damage)>();
    }
}
