using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Retheme.Core;

namespace Retheme.Plugin
{
    /// <summary>
    /// The Berserker: weapon classification, the mapping from the game's melee and damage events
    /// to the engine, applying its results, and the buff effects that follow it.
    /// </summary>
    internal static class BerserkerGame
    {
        internal static readonly BerserkerConfig Config = new BerserkerConfig();
        internal static readonly NativeFury Meter = new NativeFury();
        internal static readonly BerserkerMath Math = new BerserkerMath(Config);
        internal static BerserkerKit Kit = new BerserkerKit(Config, Meter);
        internal static double Now => Time.timeAsDouble;
        internal static WeaponClass MeleeWeapon = WeaponClass.None;
        internal static bool InMelee;
        internal static bool InBlock;
        internal static BerserkerBuild Build
            => RethemePlugin.State == null ? null : BerserkerBuild.From(RethemePlugin.State);

        /// <summary>
        /// Only the local player counts, and only while the class is active.
        /// </summary>
        internal static bool Owns(Player p)
            => p != null && p == Player.m_localPlayer && ClassGate.IsBerserker;

        // ===== weapon classification =====

        internal static WeaponClass Classify(ItemDrop.ItemData w)
        {
            if (w == null) return WeaponClass.None;
            // The unarmed skill is checked first, so an item with that skill is Unarmed whatever
            // its item type.
            if (w.m_shared.m_skillType == Skills.SkillType.Unarmed) return WeaponClass.Unarmed;
            switch (w.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return WeaponClass.OneHanded;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return WeaponClass.TwoHanded;
                default: return WeaponClass.None;
            }
        }

        // ===== player tick / lifecycle =====

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        private static float _baseStaminaRegen = -1f, _baseRun = -1f, _baseJump = -1f;
        private static readonly AccessTools.FieldRef<StatusEffect, float> SeTime =
            AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
        private static readonly int FrenzySeHash = "RethemeFrenzy".GetStableHashCode();

        internal static void Tick(Player player)
        {
            bool active = player != null && !player.IsDead() && ClassGate.IsBerserker;
            // Drop state only on the transition to inactive: this runs every frame and
            // clearing there would wipe an armed Crushing Blow the instant it was cast.
            if (active && !_wasActive) _wasActive = true;
            else if (!active && _wasActive) { _wasActive = false; OnLeft(); }
            // Nothing below runs while the class is inactive or the player is dead.
            if (!active) return;

            var build = Build;
            double now = Now;
            Kit.Sync(build, now);

            // While the engine suspends the drain, the native meter is held in place.
            if (Kit.DrainSuspended(now)) NativeFury.HoldDrain(player);

            // The equipped trinket's charge size and effect duration tune the engine's trinket charge.
            ItemDrop.ItemData trinketItem = TrinketRef(player);
            // Without a trinket that has a full-adrenaline effect, the engine's trinket charge is
            // zeroed.
            if (trinketItem != null && trinketItem.m_shared.m_fullAdrenalineSE != null)
                Kit.Trinket.SetTrinket(Mathf.RoundToInt(trinketItem.m_shared.m_maxAdrenaline),
                    trinketItem.m_shared.m_fullAdrenalineSE.m_ttl);
            else
                Kit.Trinket.SetTrinket(0, 0);

            // The native values are captured once, with -1 as the unset marker. Every tick
            // recomputes from these bases, so the multipliers never compound. OnLeft restores them
            // and resets the marker so the next entry captures again.
            if (_baseStaminaRegen < 0f)
            {
                _baseStaminaRegen = player.m_staminaRegen;
                _baseRun = player.m_runStaminaDrain;
                _baseJump = player.m_jumpStaminaUsage;
            }
            player.m_staminaRegen = _baseStaminaRegen * (1f + Math.StaminaRegenBonus(build));
            // The passives' cost reductions lower the native run drain and jump cost.
            player.m_runStaminaDrain = _baseRun
                * Passives.Multiplier("berserker", PassiveStat.RunCost, build.Level);
            player.m_jumpStaminaUsage = _baseJump
                * Passives.Multiplier("berserker", PassiveStat.JumpCost, build.Level);

            // An armed blow whose window has passed is dropped, so it cannot apply to a later
            // swing.
            if (ActiveBlow != null && now > _blowExpires) ActiveBlow = null;

            UpdateFrenzyStatus(player, now);
            TickUltimates(player);

            // A Crushing Blow left armed with no weapon out must not linger into the next
            // unrelated swing.
            if (Kit.CrushingBlowArmed(now) && RightItem(player) == null
                && Classify(LeftItem(player)) == WeaponClass.None) Kit.Disarm();
        }

        // Frenzy's remaining time rides on a temporary status effect so the portrait can
        // show time left through the game's own tooltip; it carries no mechanics.
        private static void UpdateFrenzyStatus(Player player, double now)
        {
            var seMan = player.GetSEMan();
            if (seMan == null) return;
            float frenzy = (float)Kit.FrenzyRemaining(now);
            var se = seMan.GetStatusEffect(FrenzySeHash);
            if (frenzy <= 0f)
            {
                if (se != null) seMan.RemoveStatusEffect(FrenzySeHash, false);
                return;
            }
            if (se == null)
            {
                var made = ScriptableObject.CreateInstance<SE_Stats>();
                // This name must match the string behind FrenzySeHash, or the next tick would not
                // find the effect and would add another.
                made.name = "RethemeFrenzy";
                made.m_name = "Frenzy";
                made.m_tooltip = "Your Fury is committed: bonus damage, cheaper attacks, and abilities cost no Fury.";
                try
                {
                    // If the game's effect or its icon cannot be found, the status keeps no icon
                    // and is still added.
                    made.m_icon = ObjectDB.instance?.GetStatusEffect("Burning".GetStableHashCode())?.m_icon;
                }
                catch { }
                made.m_ttl = frenzy;
                se = seMan.AddStatusEffect(made, false, 0, 0f, -1);
                if (se == null) return;  // an effect vetoed the add; try again next tick
            }
            // The status timer counts elapsed time in m_time against m_ttl, so setting ttl to
            // elapsed plus remaining keeps the shown time equal to Frenzy's. For example, 4s
            // elapsed and 6s of Frenzy left gives a ttl of 10 and 6s shown.
            se.m_ttl = SeTime(se) + frenzy;
        }

        private static void ClearFrenzyStatus()
        {
            var player = Player.m_localPlayer;
            if (player != null && player.GetSEMan() != null)
                player.GetSEMan().RemoveStatusEffect(FrenzySeHash, false);
        }

        /// <summary>Leaving the class drops everything it ran off.</summary>
        internal static void OnLeft()
        {
            Kit.Reset();
            ClearFrenzyStatus();
            EndUltimateEffects();
            ActiveBlow = null;
            InMelee = false;
            var player = Player.m_localPlayer;
            if (player != null)
            {
                if (_baseStaminaRegen >= 0f)
                {
                    player.m_staminaRegen = _baseStaminaRegen;
                    player.m_runStaminaDrain = _baseRun;
                    player.m_jumpStaminaUsage = _baseJump;
                }
                // Discard excess native Fury: the meter belongs to the class now idle.
                float max = player.GetMaxAdrenaline();
                // Fury above the native maximum is cleared. A meter at or below the maximum is
                // kept.
                if (player.GetAdrenaline() > max) Meter.Clear();
            }
            // Reset after the restore so a later entry into the class re-reads the native values
            // instead of reusing stale ones.
            _baseStaminaRegen = _baseRun = _baseJump = -1f;
            RethemePlugin.Logger.LogInfo("[berserker] left class: Fury, Frenzy, trinket charge and modifiers cleared");
        }

        internal static void OnDeath()
        {
            if (!ClassGate.IsBerserker) return;
            Kit.Reset();          // Frenzy ends on death
            ClearFrenzyStatus();
            ActiveBlow = null;
            EndUltimateEffects();
        }

        // ===== Ultimates =====

        // Last Stand's immunity is held by UltimateImmunity.
        internal static bool Immune => UltimateImmunity.Active;
        // Bloodbath's enrage state drives the portrait icon and fire.
        internal static bool Enraged => _enraged;
        internal static int ImmuneBlocked => UltimateImmunity.Blocked;

        private static double _enrageUntil;
        private static bool _enraged;

        /// <summary>Damage factor the two ultimates add for the next damaged swing.</summary>
        internal static float UltimateDamageFactor()
        {
            var build = Build;
            if (build == null) return 1f;
            // Enrage adds a flat fraction and Last Stand adds a fraction based on current health.
            // They are summed, so 0.3 and 0.2 give a factor of 1.5.
            float factor = _enraged ? Config.BloodbathEnrageDamage : 0f;
            var player = Player.m_localPlayer;
            if (player != null)
                factor += Math.LastStandDamageBonus(build, player.GetHealthPercentage());
            return 1f + factor;
        }

        /// <summary>The Berserker's "Press" branch: spend the ultimate and run it.</summary>
        internal static void CastUltimate(Player player)
        {
            var build = Build;
            if (build == null || player.IsDead() || player.InCutscene()) return;
            // Both checks come before TryBerserkerUltimate, which is the call that spends the
            // ultimate.
            if (!RethemePlugin.State.IsUltimateAvailable) return;
            if (!RethemePlugin.State.HasUltimatePick) return;
            var res = RethemePlugin.State.TryBerserkerUltimate(Config, DateTimeOffset.UtcNow);
            if (!res.Ok)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    $"Ultimate: {(res.Reason == Failure.UltimateOnCooldown ? $"on cooldown ({RethemePlugin.State.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow)}s)" : res.Reason.ToString())}");
                return;
            }
            // Any ability other than bloodbath is treated as Last Stand.
            if (res.Ability == "bloodbath") CastBloodbath(player);
            else CastLastStand(player);
        }

        internal static int BloodbathCasts, LastStandCasts;

        private static void CastBloodbath(Player player)
        {
            var build = Build;
            BloodbathCasts++;
            var result = Kit.BloodbathStrike(build, Now, player.GetHealthPercentage());
            Strike(player, player.transform.position, result, knockback: 6f);
            player.Heal(Config.BloodbathHealFraction * player.GetMaxHealth());
            // The base scale is captured on first entry only, so a recast does not grow it further.
            if (!_enraged) _enrageBaseScale = player.transform.localScale;
            _enraged = true;
            _enrageUntil = Now + Config.BloodbathEnrageSeconds;
            player.transform.localScale = _enrageBaseScale * Config.BloodbathEnrageScale;
            Spells.PlayNamed("fx_goblinbrute_groundslam", player.transform.position);
            Spells.PlayNamed("sfx_troll_rock_destroyed", player.transform.position);
            RethemePlugin.Logger.LogInfo($"[bloodbath] strike hit {LastTargets}, healed {Config.BloodbathHealFraction:P0}, enraged {Config.BloodbathEnrageSeconds:0.#}s");
        }

        private static void CastLastStand(Player player)
        {
            LastStandCasts++;
            UltimateImmunity.Grant(Config.LastStandImmunitySeconds);
            Spells.PlayNamed("sfx_troll_rock_destroyed", player.transform.position);
            PlayShout(player.transform.position);
            RethemePlugin.Logger.LogInfo($"[last_stand] immune for {Config.LastStandImmunitySeconds:0.#}s");
        }

        private static Vector3 _enrageBaseScale = Vector3.one;
        private static readonly int EnrageSeHash = "RethemeBloodbath".GetStableHashCode();
        private static readonly int LastStandSeHash = "RethemeLastStand".GetStableHashCode();

        private static void TickUltimates(Player player)
        {
            double now = Now;
            // Enrage is ended before the status update, so the icon goes away on the same tick the
            // time runs out.
            if (_enraged && now >= _enrageUntil) EndEnrage(player);
            UpdateUltStatus(player, EnrageSeHash, "Bloodbath",
                "Enraged: you are larger and deal more damage.",
                _enraged, (float)(_enrageUntil - now), flames: true);
            UpdateUltStatus(player, LastStandSeHash, "Last Stand",
                "Unbroken: you take no damage and no knockback.",
                Immune, (float)(UltimateImmunity.Until - now), flames: false);
        }

        /// <summary>
        /// An ultimate's remaining time rides on a temporary status effect so the portrait
        /// shows a timer for it. The native burning effect lends its icon and, for the
        /// flaming variant, its start and stop effects.
        /// </summary>
        internal static void UpdateUltStatus(Player player, int hash, string name, string tooltip,
            bool active, float left, bool flames)
        {
            var seMan = player.GetSEMan();
            if (seMan == null) return;
            var se = seMan.GetStatusEffect(hash);
            // The effect is removed when the ultimate is no longer active or its time has run out.
            if (!active || left <= 0f)
            {
                if (se != null) seMan.RemoveStatusEffect(hash, false);
                return;
            }
            if (se == null)
            {
                var made = ScriptableObject.CreateInstance<SE_Stats>();
                // Spaces are stripped so the created name matches the hashed name. "Last Stand"
                // becomes "RethemeLastStand" and "Bloodbath" becomes "RethemeBloodbath", which are
                // the strings behind LastStandSeHash and EnrageSeHash.
                made.name = "Retheme" + name.Replace(" ", "");
                made.m_name = name;
                made.m_tooltip = tooltip;
                // Dress the status like the native burning effect: its icon and, with flames,
                // its start and stop effects.
                HashSet<ParticleSystem> before = null;
                try
                {
                    var burning = ObjectDB.instance?.GetStatusEffect("Burning".GetStableHashCode());
                    if (burning != null)
                    {
                        made.m_icon = burning.m_icon;
                        if (flames)
                        {
                            made.m_startEffects = burning.m_startEffects;
                            made.m_stopEffects = burning.m_stopEffects;
                        }
                    }
                }
                catch { }
                made.m_ttl = left;
                // Snapshot the particle systems already on the player so only the
                // added effect's ones are tamed.
                before = new HashSet<ParticleSystem>(player.GetComponentsInChildren<ParticleSystem>(true));
                se = seMan.AddStatusEffect(made, false, 0, 0f, -1);
                if (flames) TameFlames(player, before);
                RethemePlugin.Logger.LogInfo($"[{name.ToLowerInvariant().Replace(' ', '_')}] status effect {(se != null ? "applied" : "FAILED")}");
                if (se == null) return;
            }
            // Same timer rule as Frenzy: ttl is reset each tick to elapsed time plus the
            // ultimate's remaining time, so the portrait tracks the real end time.
            se.m_ttl = SeTime(se) + left;
        }

        private const float FlameSize = 0.45f;
        private const float FlameDensity = 0.4f;

        /// <summary>Shrinks and thins the particle systems the status effect added to the player.</summary>
        private static void TameFlames(Player player, HashSet<ParticleSystem> before)
        {
            foreach (var ps in player.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (before.Contains(ps)) continue;
                var main = ps.main;
                // Runs only when the effect is first added, so each new system is shrunk once:
                // size ×0.45 and emission ×0.4.
                main.startSizeMultiplier *= FlameSize;
                var emission = ps.emission;
                emission.rateOverTimeMultiplier *= FlameDensity;
            }
        }

        private static void EndEnrage(Player player)
        {
            if (!_enraged) return;
            _enraged = false;
            if (player != null)
            {
                player.transform.localScale = _enrageBaseScale;
                player.GetSEMan()?.RemoveStatusEffect(EnrageSeHash, false);
            }
        }

        internal static void EndUltimateEffects()
        {
            EndEnrage(Player.m_localPlayer);
            UltimateImmunity.End();
            Player.m_localPlayer?.GetSEMan()?.RemoveStatusEffect(LastStandSeHash, false);
        }

        /// <summary>
        /// Native Fury changed on the local player. Losses pass to the meter outside Frenzy;
        /// melee contact converts through the engine; other gains are scaled the game's way.
        /// </summary>
        internal static void NativeAdd(Player p, float v)
        {
            var build = Build;
            if (build == null) return;
            double now = Now;
            Kit.Sync(build, now);
            if (v < 0)
            {
                // Outside Frenzy, losses pass to the meter. During Frenzy the meter is held.
                if (!Kit.FrenzyActive(now)) Meter.Lose(-v);
                return;
            }
            // No gain at zero, during Frenzy, or while blocking. Block contact must not charge the
            // meter.
            if (v == 0f || Kit.FrenzyActive(now) || InBlock) return;
            if (InMelee)
            {
                // Melee contact converts at the weapon's rate through the engine.
                Kit.OnMeleeHit(build, MeleeWeapon, Mathf.Max(1, Mathf.RoundToInt(v)), now);
                return;
            }
            // Max(1, ...) keeps an empty cap from dividing by zero. A fill of 50 out of 100 gives
            // 0.5, and the gain curve is evaluated at that point.
            float fillRatio = p.GetAdrenaline() / Mathf.Max(1, Meter.Cap);
            v *= Game.m_adrenalineRate;
            v *= p.m_adrenalineGainMultiplier.Evaluate(fillRatio);
            // Status effects can adjust the gain through the ref argument before it reaches the
            // meter.
            p.GetSEMan().ModifyAdrenaline(v, ref v);
            Meter.AddRaw(v);
        }

        /// <summary>The result awaiting application to the current outgoing hit.</summary>
        internal static AbilityResult ActiveBlow;
        private static double _blowExpires;
        private static bool _wasActive;
        internal const int AbilityMarker = 7704;

        /// <summary>Extra damage onto outgoing melee hits; called by the Hitbox prefix.</summary>
        internal static void ModifyOutgoing(HitData hit)
        {
            var build = Build;
            if (build == null) return;
            double now = Now;
            // An armed ability result applies to the next outgoing melee hit.
            if (ActiveBlow != null && now <= _blowExpires)
            {
                // Consuming the armed secondary leaves a short window for the blow's remaining hits.
                if (Kit.ConsumeArmedSecondary(now) != null) _blowExpires = now + 0.4;
                // Order matters here. The weapon multiplier applies before the flat damage, and
                // the bonus and ultimate factors apply after, so they also scale the flat part.
                // For example, 50 base ×1.5 is 75, +10 flat is 85, ×1.2 is 102, and then the
                // ultimate factor applies.
                hit.m_damage.Modify(ActiveBlow.WeaponDamage);
                AddFlat(ref hit.m_damage, Math.FlatDamage(build));
                hit.m_damage.Modify(1f + ActiveBlow.DamageBonus);
                // The marker is what OnHitLanded checks before adding a Rend stack, and what
                // Strike sets on area hits.
                hit.m_variant = AbilityMarker;   // the bar must not charge from its own hits
                hit.m_staggerMultiplier *= ActiveBlow.Stagger;
                hit.m_damage.Modify(UltimateDamageFactor());
                return;
            }
            AddFlat(ref hit.m_damage, Math.FlatDamage(build));
            hit.m_damage.Modify(1 + Kit.AttackModifiers(build, now).DamageFactor);
            hit.m_damage.Modify(UltimateDamageFactor());
            // Giant Breaker: two-handed weapons stagger harder.
            if (build.Specialization == "giantbreaker" && MeleeWeapon == WeaponClass.TwoHanded)
                hit.m_staggerMultiplier *= 1.25f;
        }

        /// <summary>Stamina fraction saved per attack.</summary>
        internal static float StaminaSaving()
        {
            var build = Build;
            return build == null ? 0f : Kit.AttackModifiers(build, Now).StaminaSaving;
        }

        /// <summary>
        /// Reduces incoming damage when a Backlash or Juggernaut window is open.
        /// </summary>
        internal static void ModifyIncoming(HitData hit)
        {
            var build = Build;
            if (build == null) return;
            // Last Stand: the hit is nullified while immune.
            if (Immune) { UltimateImmunity.Nullify(hit); return; }
            float reduction = Kit.DamageReduction(build, Now);
            if (reduction <= 0f) return;
            // Only blunt, slash and pierce are reduced. A reduction of 0.3 leaves 70% of each.
            float factor = 1f - reduction;
            hit.m_damage.m_blunt *= factor;
            hit.m_damage.m_slash *= factor;
            hit.m_damage.m_pierce *= factor;
        }

        /// <summary>
        /// Adds a flat amount across damage types in their existing proportions.
        /// </summary>
        internal static void AddFlat(ref HitData.DamageTypes d, float flat)
        {
            if (flat <= 0f) return;
            float total = d.m_blunt + d.m_slash + d.m_pierce;
            // With no physical damage there is no ratio to keep, so the whole flat amount goes to
            // blunt.
            if (total <= 0f) { d.m_blunt += flat; return; }
            // Scales every physical type by one factor, so their ratio is kept. Blunt 20 and slash
            // 30 with flat 10 gives a factor of 60/50 = 1.2, which yields 24 and 36. Non-physical
            // types are neither counted nor scaled.
            float factor = (total + flat) / total;
            d.m_blunt *= factor;
            d.m_slash *= factor;
            d.m_pierce *= factor;
        }

        /// <summary>The player's native run/jump prices (captured on first passive tick).</summary>
        internal static (float run, float jump) PassiveBases => (_baseRun, _baseJump);

        // ===== build-side application =====

        internal static float LastRendFactor = 1f;

        /// <summary>A monster hit connected: Rend bonus and stacks.</summary>
        internal static void OnHitLanded(Character victim, HitData hit)
        {
            var build = Build;
            if (build == null || build.Tier30 != "sundering") return;
            // Rend applies only to monsters: players, tamed creatures and null victims are
            // skipped.
            if (victim == null || victim is Player || victim.IsTamed()) return;
            double now = Now;
            int id = victim.GetInstanceID();
            float rendFactor = Kit.RendFactor(build, id, now);
            // Only a factor above 1 changes the hit, but the factor is always recorded.
            if (rendFactor > 1f) hit.m_damage.Modify(rendFactor);
            LastRendFactor = rendFactor;
            // A Rend stack lands only on the build's own ability hits, which wear the marker.
            if (hit.m_variant == AbilityMarker)
                LastRendStacks = Kit.OnAbilityHit(build, id, now);
        }

        internal static int LastRendStacks;

        /// <summary>Hit types that count as damage over time and do not charge Fury.</summary>
        private static readonly HashSet<string> DamageOverTime = new HashSet<string>
        {
            "Burning", "Poisoned", "Freezing", "Smoke", "Drowning", "Water", "EdgeOfWorld",
        };

        internal static bool IsDamageOverTime(HitData hit)
            => DamageOverTime.Contains(hit.m_hitType.ToString());

        internal static int OnDamageTaken(Player player, HitData hit)
        {
            var build = Build;
            // Damage over time never charges Fury.
            if (build == null || !Owns(player) || hit == null || IsDamageOverTime(hit)) return 0;
            int gained = Kit.OnDamageTaken(
                build, hit.GetTotalDamage(), player.GetMaxHealth(), Now);
            if (gained > 0)
                RethemePlugin.Logger.LogInfo($"[berserker] damage taken {hit.GetTotalDamage():0.#}: +{gained} Fury");
            return gained;
        }

        /// <summary>A melee swing struck an object.</summary>
        internal static int OnStructureHit(HitData hit)
        {
            var build = Build;
            var player = Player.m_localPlayer;
            // Only the local player's own melee swing counts.
            if (build == null || player == null || !InMelee || hit == null || hit.GetAttacker() != player)
                return 0;
            int gained = Kit.OnStructureHit(build, MeleeWeapon, Now);
            if (gained > 0)
                RethemePlugin.Logger.LogInfo($"[berserker] structure hit: +{gained} Fury");
            return gained;
        }

        /// <summary>Mead grants immediate Fury.</summary>
        internal static bool IsMead(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // The drop prefab name is used when present, otherwise the item name. A label
            // containing both "mead" and "base" grants nothing.
            string label = item.m_dropPrefab != null ? item.m_dropPrefab.name : (item.m_shared?.m_name ?? "");
            return label.IndexOf("mead", StringComparison.OrdinalIgnoreCase) >= 0
                && label.IndexOf("base", StringComparison.OrdinalIgnoreCase) < 0;
        }

        internal static int OnConsumed(Player player, ItemDrop.ItemData item)
        {
            if (!Owns(player) || !IsMead(item) || Config.MeadFury <= 0 || Kit.FrenzyActive(Now))
                return 0;
            // The reported gain is the meter's actual change, not MeadFury as configured.
            int before = Meter.Value;
            Meter.AddRaw(Config.MeadFury);  // flat: mead is not an attack gain
            int gained = Meter.Value - before;
            RethemePlugin.Logger.LogInfo($"[berserker] mead: +{gained} Fury");
            return gained;
        }

        /// <summary>An enemy died to a local hit: healing and the kill rewards.</summary>
        internal static void OnKill(Player player)
        {
            var build = Build;
            if (build == null || !Owns(player)) return;
            float healFraction = Kit.OnKill(build, player.GetHealthPercentage(), Now,
                out int gained);
            if (healFraction > 0f)
                player.Heal(healFraction * player.GetMaxHealth());
            if (gained > 0 || healFraction > 0f)
                RethemePlugin.Logger.LogInfo($"[berserker] kill: +{gained} Fury, heal {healFraction:P0}");
        }

        // ===== ability execution =====

        internal static AbilityResult LastAbility;
        internal static int LastTargets;

        private static readonly Dictionary<Failure, string> Reasons = new Dictionary<Failure, string>
        {
            [Failure.OnCooldown] = "on cooldown", [Failure.NotEnoughFury] = "not enough Fury",
            [Failure.NotEnoughStamina] = "not enough stamina",
            [Failure.NoTarget] = "no enemy in range", [Failure.AbilityLocked] = "not unlocked",
            [Failure.AlreadyActive] = "already active",
        };

        private static void Report(Player player, AbilityResult r, string fallbackName)
        {
            LastAbility = r;
            // An empty ability name falls back to the caller's label, and underscores become
            // spaces for display.
            string name = (r.Ability.Length > 0 ? r.Ability : fallbackName).Replace('_', ' ');
            if (!r.Ok)
            {
                RethemePlugin.Logger.LogInfo($"[berserker] {name} failed: {r.Reason}");
                player.Message(MessageHud.MessageType.TopLeft, name + ": " +
                    (Reasons.TryGetValue(r.Reason, out string why) ? why : r.Reason.ToString()));
            }
            else
            {
                RethemePlugin.Logger.LogInfo($"[berserker] {name}: spent {r.FurySpent} Fury, gained {r.FuryGained}," +
                    $" stamina {r.StaminaCost:0.#}, weapon x{r.WeaponDamage:0.##}, bonus {r.DamageBonus:P0}, trinket proc {r.TrinketProc}");
            }
        }

        /// <summary>Spends the stamina, fires the trinket, applies the effects the engine's result describes.</summary>
        private static void Settle(Player player, AbilityResult r)
        {
            if (!r.Ok) return;
            if (r.StaminaCost > 0f) player.UseStamina(r.StaminaCost);
            if (r.TrinketProc) FireTrinket(player);
            if (r.HealFraction > 0f) player.Heal(r.HealFraction * player.GetMaxHealth());
            // Unchained is the one ability that gets no stamina refund.
            if (r.Ability != "unchained") RefundStamina(player);
        }

        /// <summary>Restores the passives' share of maximum stamina (in tenths of a percent).</summary>
        internal static float RefundStamina(Player player)
        {
            var build = Build;
            if (build == null) return 0f;
            int total = Passives.Total("berserker", PassiveStat.AbilityRefund, build.Level);
            if (total <= 0) return 0f;
            // The passive total is in tenths of a percent. A total of 25 with 100 max stamina
            // restores 2.5.
            float amount = total / 1000f * player.GetMaxStamina();
            player.AddStamina(amount);
            return amount;
        }

        // ===== Frenzy =====

        /// <summary>
        /// The Berserker's Frenzy: spend Fury on the Frenzy window.
        /// </summary>
        internal static void CastFrenzy(Player player)
        {
            var build = Build;
            if (build == null || player.IsDead() || player.InCutscene()) return;
            var result = Kit.TryFrenzy(build, Now);
            Report(player, result, "frenzy");
            Settle(player, result);
            if (result.Ok) FrenzyCue(player);
        }

        // ===== casting in the world =====

        /// <summary>
        /// The Frenzy cue uses the game's own channels: a roar-style emote plus a shout sound.
        /// </summary>
        private static GameObject _shout;
        private static bool _shoutResolved;
        /// <summary>The shout used when no charred mage alert sound is found.</summary>
        internal const string FrenzyShoutFallback = "sfx_fenring_alerted";
        private const float FrenzyShoutVolume = 1.0f;

        private static GameObject FindShout()
        {
            // A found or missing result is cached once the scene exists. Before that, the method
            // returns null without caching, so it tries again on a later call.
            if (_shoutResolved) return _shout;
            var zs = ZNetScene.instance;
            if (zs == null) return null;
            var all = zs.m_prefabs.AsEnumerable();
            // The non-network prefab list is read by reflection. If the field is absent, only
            // m_prefabs is searched.
            var nonNet = AccessTools.Field(typeof(ZNetScene), "m_nonNetViewPrefabs")?.GetValue(zs)
                as List<GameObject>;
            if (nonNet != null) all = all.Concat(nonNet);
            // Prefer the charred mage alert when present; otherwise the fallback name.
            _shout = all.FirstOrDefault(g => NameContains(g, "sfx_") && NameContains(g, "charred") && NameContains(g, "mage") && NameContains(g, "alert"))
                     ?? zs.GetPrefab(FrenzyShoutFallback);
            _shoutResolved = true;
            RethemePlugin.Logger.LogInfo($"[berserker] Frenzy shout: {(_shout != null ? _shout.name : "none found")}");
            return _shout;
        }

        /// <summary>Plays a sound prefab locally at a point (ZSFX.Spawn carries no volume).</summary>
        internal static void PlayShout(Vector3 at)
        {
            var shout = FindShout();
            if (shout == null) return;
            var made = new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = shout, m_enabled = true } },
            };
            var clones = made.Create(at, Quaternion.identity);
            if (clones == null) return;
            var volField = AccessTools.Field(typeof(ZSFX), "m_vol");
            foreach (var c in clones)
            {
                if (c == null) continue;
                foreach (var src in c.GetComponentsInChildren<AudioSource>(true))
                    src.volume *= FrenzyShoutVolume;
                foreach (var zsfx in c.GetComponentsInChildren<ZSFX>(true))
                {
                    zsfx.m_minVol *= FrenzyShoutVolume;
                    zsfx.m_maxVol *= FrenzyShoutVolume;
                    if (volField != null) volField.SetValue(zsfx, (float)volField.GetValue(zsfx) * FrenzyShoutVolume);
                }
            }
        }

        internal static void FrenzyCue(Player player)
        {
            try
            {
                var animator = player.GetComponentInChildren<Animator>();
                // The first of these emotes that exists on the animator as an "emote_" parameter
                // is played.
                string emote = new[] { "roar", "challenge", "flex" }
                    .FirstOrDefault(e => animator != null &&
                        animator.parameters.Any(p => p.name == "emote_" + e));
                if (emote != null) player.StartEmote(emote);
                else RethemePlugin.Logger.LogWarning("[berserker] no roar-style emote found on the player animator");
                PlayShout(player.transform.position);
            }
            catch (Exception e)
            {
                RethemePlugin.Logger.LogWarning($"[berserker] Frenzy cue failed: {e.Message}");
            }
        }

        // A temporary quickening restores the animator speed it found.
        private static IEnumerator Quicken(Animator animator, float factor, float seconds)
        {
            float before = animator.speed;
            animator.speed = before * factor;
            yield return new WaitForSeconds(seconds);
            // The animator may be destroyed during the wait, so the old speed is only restored
            // when it still exists.
            if (animator != null) animator.speed = before;
        }

        /// <summary>Ground ability: the whirlwind around the player, or arming Crushing Blow.</summary>
        internal static void CastActive10(Player player, Vector3? at = null)
        {
            var build = Build;
            if (build == null || player.IsDead() || player.InCutscene()) return;
            float radius = Config.WhirlwindRadius;
            var point = at ?? player.transform.position;
            // Only the whirlwind needs a real count. Crushing Blow gets 1 so a target check in the
            // engine does not fail it.
            int hostiles = build.Active10 == "whirlwind" ? Hostiles(point, radius).Count : 1;
            var result = Kit.TryActive10(build, Now, player.GetStamina(), hostiles, player.GetHealthPercentage());
            Report(player, result, "ability");
            if (!result.Ok) return;
            Settle(player, result);
            if (result.Ability == "whirlwind") Strike(player, point, result, knockback: 0f);
            else
            {
                // Crushing Blow: armed until the next secondary attack.
                ActiveBlow = null;  // applies to the secondary attack, not this one
                player.Message(MessageHud.MessageType.TopLeft, "Crushing Blow ready: use your secondary attack");
            }
        }

        /// <summary>Ground ability 3: the capstone at its own position.</summary>
        internal static void CastCapstone(Player player, Vector3? at = null)
        {
            var build = Build;
            if (build == null || player.IsDead() || player.InCutscene()) return;
            var point = at ?? player.transform.position;
            int hostiles = build.Capstone == "titan_slam"
                ? Hostiles(point, Config.TitanSlamRadius).Count : 1;
            var result = Kit.TryCapstone(build, Now, player.GetStamina(), hostiles, player.GetHealthPercentage());
            Report(player, result, "capstone");
            if (!result.Ok) return;
            Settle(player, result);
            if (result.Ability == "titan_slam") Strike(player, point, result, knockback: TitanKnockback);
        }

        internal const float TitanKnockback = 12f;

        /// <summary>A secondary attack started: an armed Crushing Blow becomes the active blow.</summary>
        internal static void OnSecondaryStarted()
        {
            var armed = Kit.PeekArmedSecondary(Now);
            // The blow stays live for 1.5s from the start of the secondary attack. After that,
            // Tick clears it.
            if (armed != null) { ActiveBlow = armed; _blowExpires = Now + 1.5; LastAbility = armed; }
        }

        /// <summary>
        /// One character can own several colliders, so Distinct keeps it from being counted or hit
        /// more than once.
        /// </summary>
        private static List<Character> Hostiles(Vector3 point, float radius)
            => Physics.OverlapSphere(point, radius)
                .Select(c => c.GetComponentInParent<Character>())
                .Where(c => c != null && !(c is Player) && !c.IsTamed() && !c.IsDead())
                .Distinct().ToList();

        internal static int FxPlayed;

        private static void Strike(Player player, Vector3 point, AbilityResult r, float knockback)
        {
            var weapon = player.GetCurrentWeapon();
            // With no weapon the base is empty, so each target takes only the flat damage, which
            // AddFlat places in blunt.
            var baseDamage = weapon != null ? weapon.GetDamage() : new HitData.DamageTypes();
            float flat = Math.FlatDamage(Build);
            float factor = r.WeaponDamage * (1f + r.DamageBonus);
            var skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;
            LastTargets = Spells.AreaStrike(player, point, r.Radius, r.MaxTargets,
                h =>
                {
                    h.m_damage = baseDamage;
                    h.m_damage.Modify(r.WeaponDamage);
                    AddFlat(ref h.m_damage, flat);
                    h.m_damage.Modify(1f + r.DamageBonus);
                    // Hits land as the character's own weapon skill.
                    h.m_skill = skill;
                    h.m_variant = AbilityMarker;  // build-side hook keys on this
                },
                r.Stagger, knockback);
            PlayAbilityFx(player, point, r);
            RethemePlugin.Logger.LogInfo($"[berserker] {r.Ability.Replace('_', ' ')} hit {LastTargets} target(s), weapon damage {baseDamage.GetTotalDamage():0.#} x {factor:0.##}");
        }

        /// <summary>Plays the casting animation: a forced trigger when the avatar has it,
        /// otherwise the weapon's own secondary or primary attack animation.</summary>
        internal static string LastSwing = "";
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        private static void Swing(Player player, string forced = null)
        {
            try
            {
                var weapon = player.GetCurrentWeapon();
                var animator = player.GetComponentInChildren<Animator>();
                // Prefer the forced trigger when it exists on this avatar;
                // otherwise fall back to the weapon's own animation.
                string name = forced ?? "";
                // A forced trigger is used only if the avatar's animator defines it. Otherwise the
                // weapon's own secondary animation is tried, and then its primary.
                if (name != "" && (animator == null || !animator.parameters.Any(p => p.name == name)))
                {
                    RethemePlugin.Logger.LogWarning($"[berserker] animation trigger '{name}' not found on the player; using the weapon's own");
                    name = "";
                }
                if (name == "")
                    name = (weapon?.m_shared.m_secondaryAttack?.m_attackAnimation ?? "") ;
                if (string.IsNullOrEmpty(name))
                    name = weapon?.m_shared.m_attack?.m_attackAnimation ?? "";
                if (string.IsNullOrEmpty(name)) return;
                Zanim(player).SetTrigger(name);
                LastSwing = name;
            }
            catch (Exception e)
            {
                RethemePlugin.Logger.LogWarning($"[berserker] swing animation failed: {e.Message}");
            }
        }

        private static void PlayAbilityFx(Player player, Vector3 point, AbilityResult r)
        {
            // The whirlwind swings with the atgeir's secondary, the rest with the weapon's own.
            Swing(player, r.Ability == "whirlwind" ? "atgeir_secondary" : null);
            FxPlayed++;
            if (r.Ability == "titan_slam")
            {
                Spells.PlayNamed("fx_goblinbrute_groundslam", point);
                Spells.PlayNamed("sfx_troll_rock_destroyed", point);
                return;
            }
            // A ring of club hits around the point.
            for (int i = 0; i < 8; i++)
            {
                // The eight hits sit 45° apart. The whole vector is scaled by 0.7 of the radius,
                // so with radius 5 each hit lands 3.5m out and 2.1m up.
                float ang = i * Mathf.PI * 2f / 8f;
                Spells.PlayNamed("vfx_clubhit",
                    point + new Vector3(Mathf.Cos(ang), 0.6f, Mathf.Sin(ang)) * (r.Radius * 0.7f));
            }
            Spells.PlayNamed("sfx_club_hit", point);
        }

        internal static bool NameContains(GameObject g, string w)
            => g != null && g.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Fires the player's own adrenaline trinket effect (pop effects, status effect).</summary>
        internal static void FireTrinket(Player player)
        {
            foreach (var item in player.GetInventory().GetAllItems())
            {
                // Only equipped items that carry a full-adrenaline effect fire, and each one fires
                // separately.
                var se = item.m_equipped ? item.m_shared.m_fullAdrenalineSE : null;
                if (se == null) continue;
                var active = player.GetSEMan().GetStatusEffect(se.NameHash());
                // An effect that is already running has its timer reset instead of being added a
                // second time.
                if (active != null) active.ResetTime();
                else player.GetSEMan().AddStatusEffect(se, false, 0, 0f, -1);
                player.m_adrenalinePopEffects.Create(player.transform.position, Quaternion.identity);
                RethemePlugin.Logger.LogInfo($"[berserker] trinket fired: {item.m_shared.m_name}");
            }
        }
    }
}
