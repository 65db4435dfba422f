/*
 * Runs the local player's necromancer class in the live game. It connects the rules object Kit,
 * which decides costs, cooldowns, curses, thrall counts and siphon heals by numeric ids, to real
 * Character bodies, HitData damage, effects and AI state. Tick, called with the current player,
 * detects class entry and exit, restores saved Revenant and spectre state, then prunes, expires,
 * ticks curses, keeps minions alive and drives the Revenant in a fixed order. Cast methods and
 * damage or death hooks ask Kit first, then spend Eitr, spawn bodies or deal hits, and turn the
 * siphon result into healing. ByChar, ThrallChars and Cursed tie Kit ids to bodies, and OnLeft,
 * OnPlayerDeath and OnLogout tear them down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal static class NecromancerGame
    {
        /// <summary>
        /// Kit is reassigned by ResetForTest and UseCheapRaiseForTest, so code should read the
        /// field each time instead of keeping its own copy of the instance.
        /// </summary>
        internal static readonly NecromancerConfig Config = new NecromancerConfig();
        internal static NecromancerKit Kit = new NecromancerKit(Config);
        /// <summary>
        /// ZDO int key that SpawnMinion sets to the minion kind; PurgeStrays treats any body with a
        /// non-zero value under this key as spawned by this class.
        /// </summary>
        private static readonly int MarkKey = "retheme_necro".GetStableHashCode();

        /// <summary>
        /// Written into HitData.m_variant on the Wither bolt so code reading a hit can tell it
        /// apart from ordinary weapon damage.
        /// </summary>
        internal const int WitherMarker = 7702;
        /// <summary>
        /// Written into m_variant on every curse tick built in AdvanceCurses, marking those poison
        /// hits as curse damage.
        /// </summary>
        internal const int TickMarker = 7703;
        /// <summary>
        /// Seconds the raise key must stay down before HoldKey starts raising; a release before
        /// this counts as a tap in RaiseKey.
        /// </summary>
        internal const float HoldSeconds = 0.5f;

        /// <summary>
        /// Holds every body created by SpawnMinion, including thralls, the Revenant, the spectre
        /// and test spawns. Entries leave through Remove, OnCharacterDeath and Prune, and IsMinion,
        /// IsEligible and the hit hooks read it.
        /// </summary>
        internal static readonly Dictionary<Character, Minion> ByChar = new Dictionary<Character, Minion>();
        /// <summary>
        /// Maps Kit's thrall id to its body; only SpawnThrall adds entries, so test spawns with
        /// negative ids never appear here.
        /// </summary>
        private static readonly Dictionary<int, Character> ThrallChars = new Dictionary<int, Character>();
        /// <summary>
        /// Maps a Kit curse target id (the instance id from IdOf) to its body, so curse ticks and
        /// hops reported by Kit can be applied to a real Character.
        /// </summary>
        private static readonly Dictionary<long, Character> Cursed = new Dictionary<long, Character>();
        /// <summary>
        /// Filled only in test mode, with the last tick damage per cursed target id.
        /// </summary>
        internal static readonly Dictionary<long, float> TestCurseTickDamage = new Dictionary<long, float>();
        internal static string LastRefusal = "";
        /// <summary>
        /// Original Eitr regen of the player, or -1 when not yet captured. Tick captures it once
        /// and always multiplies this base, so repeated ticks never compound the bonus; OnLeft
        /// writes it back and resets it to -1.
        /// </summary>
        private static float _baseEitrRegen = -1f;

        internal static Character RevenantChar;
        internal static Character SpectreChar;
        internal static NecroResult LastAbility;
        internal static WitherHit LastWither;
        internal static float LastWitherDamage;
        internal static int LastTargets;
        internal static float LastSiphon;
        internal static float LastCurseTickDamage;
        internal static (int, float)? LastBurst;
        /// <summary>
        /// Remembers the class gate from the previous Tick so leaving the class runs OnLeft exactly
        /// once.
        /// </summary>
        private static bool _wasActive;
        /// <summary>
        /// True from OnLogout until StashSaved; it stops health regen and ends any pestilence pit
        /// while the player is leaving.
        /// </summary>
        private static bool _loggingOut;
        /// <summary>
        /// Player instance for which PurgeStrays last ran; a different instance or a null player
        /// triggers a new purge.
        /// </summary>
        private static Player _purgedFor;
        /// <summary>
        /// Wall-clock time of the previous active Tick, used to derive the time step dt that
        /// spectre regen needs.
        /// </summary>
        private static double _lastTickTime;
        /// <summary>
        /// Last time a missing spectre body was respawned, so KeepMinions retries at most every two
        /// seconds.
        /// </summary>
        private static double _spectreCheck;
        /// <summary>
        /// Thrall cap seen on the previous Tick; zero until the first active tick, so the milestone
        /// message is not shown at login.
        /// </summary>
        private static int _lastCap;
        /// <summary>
        /// Game-clock time until which the Siphon status stays shown; Heal pushes it forward after
        /// each heal.
        /// </summary>
        internal static double SiphonUntil;
        /// <summary>
        /// Set once the raise key has been held past HoldSeconds, so its release does not also fire
        /// a tap.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Stops held raising until the key is pressed again, after a refusal or a recall.
        /// </summary>
        private static bool _holdStopped;

        /// <summary>
        /// Tried in order by SpawnMinion; the first prefab present in the scene is used for the
        /// Revenant.
        /// </summary>
        private static readonly string[] RevenantPrefabs = { "Draugr_Elite", "Skeleton" };
        /// <summary>
        /// Fraction of an instant Pestilence hit dealt as lightning, clamped to 0..1 in
        /// DealSpiritHit; the rest splits evenly into fire and poison.
        /// </summary>
        internal static float PestilenceInstantShare = 0.4f;
        /// <summary>
        /// Fraction of an instant Harvest or Final Oath hit dealt as lightning; the rest goes
        /// through AddSpiritDamage.
        /// </summary>
        internal static float HarvestInstantShare = 0.3f;
        private static readonly int LichStatusHash = "RethemeLichForm".GetStableHashCode();

        /// <summary>
        /// Player-facing text for refusal reasons; Why falls back to the enum name for any reason
        /// not listed here.
        /// </summary>
        private static readonly Dictionary<NecromancerFailure, string> Reasons = new Dictionary<NecromancerFailure, string> {
            {NecromancerFailure.NotEnoughEitr, "not enough Eitr"},
            {NecromancerFailure.OnCooldown, "on cooldown"},
            {NecromancerFailure.AbilityLocked, "not unlocked"},
            {NecromancerFailure.NoTarget, "no cursed enemy in range"},
            {NecromancerFailure.ThrallCap, "thrall cap reached"},
            {NecromancerFailure.LifeFloor, "too wounded to raise"},
            {NecromancerFailure.RaiseTooSoon, "too soon"},
            {NecromancerFailure.NoFallenEnemy, "no fallen enemy nearby"},
            {NecromancerFailure.RevenantFallen, "the Revenant has fallen"}
        };

        private static readonly int SiphonStatusHash = "RethemeSiphon".GetStableHashCode();

        /// <summary>
        /// Wall-clock Unix seconds with millisecond precision, the clock every Kit timing uses.
        /// Lich, Final Oath, siphon display and slow timers use Unity's game time instead, and
        /// values from the two clocks are never compared with each other.
        /// </summary>
        internal static double Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0; } }
        /// <summary>
        /// Rebuilt from the plugin state on every read and null while no state is loaded, so
        /// methods copy it into a local once and check for null.
        /// </summary>
        internal static NecromancerBuild Build { get { return RethemePlugin.State == null ? null : NecromancerBuild.From(RethemePlugin.State); } }
        /// <summary>
        /// True only for the local player while the necromancer class gate is on.
        /// </summary>
        internal static bool Owns(Player p) { return p != null && p == Player.m_localPlayer && ClassGate.IsNecromancer; }
        internal static bool HealthRegenActive(Player p) { return Owns(p) && !p.IsDead() && !_loggingOut; }
        /// <summary>
        /// Skips map entries whose body Unity has already destroyed; such entries compare equal to
        /// null until Prune removes them.
        /// </summary>
        internal static IEnumerable<Character> ThrallList { get { return ThrallChars.Values.Where(c => c != null); } }
        internal static float Skill(Player p) { return p.GetSkillFactor(Skills.SkillType.BloodMagic); }
        internal static bool IsMinion(Character c) { return c != null && ByChar.ContainsKey(c); }
        /// <summary>
        /// The instance id widened to long; the same value serves as Kit's target id and, for the
        /// player, as the curse owner id checked in AdvanceCurses.
        /// </summary>
        internal static long IdOf(Character c) { return c.GetInstanceID(); }

        /// <summary>
        /// A valid enemy for this class: a live creature that is not a player, not tamed, not one
        /// of our minions, and that BaseAI sees as an enemy of the local player. Our minions are
        /// tamed in SpawnMinion, so they fail twice over.
        /// </summary>
        internal static bool IsEligible(Character c)
        {
            return c != null && !(c is Player) && !c.IsTamed() && !c.IsDead() && !IsMinion(c)
                && Player.m_localPlayer != null && BaseAI.IsEnemy(c, Player.m_localPlayer);
        }

        /// <summary>
        /// OverlapSphere returns every collider, so one creature with three colliders appears three
        /// times. Each collider is mapped to its parent Character, IsEligible drops nulls and
        /// non-enemies, Distinct keeps one entry per creature, and the list is sorted nearest
        /// first. For example, creatures at 5 m and 2 m come back as the 2 m one, then the 5 m one.
        /// </summary>
        internal static List<Character> Hostiles(Vector3 point, float radius)
        {
            return Physics.OverlapSphere(point, radius).Select(c => c.GetComponentInParent<Character>())
                .Where(IsEligible).Distinct().OrderBy(c => (c.transform.position - point).sqrMagnitude).ToList();
        }

        /// <summary>
        /// Converts bodies to the id, boss flag and max health records that Kit's area abilities
        /// take.
        /// </summary>
        private static List<AreaTarget> Targets(IEnumerable<Character> list)
        {
            return list.Select(c => new AreaTarget(IdOf(c), c.IsBoss(), c.GetMaxHealth())).ToList();
        }

        /// <summary>
        /// The amount is the siphon heal request. The capped value defaults to
        /// Kit.Siphon.LastCapped, which still belongs to the siphon call just made, because that
        /// call is evaluated as an argument before this body runs. While the Bone Shield can fill,
        /// the capped heal is applied; if it is zero, the request is applied instead. LastSiphon
        /// adds up the requests. Any positive request keeps the Siphon status alive for the
        /// configured window, and a Lich shares the capped value with nearby minions.
        /// </summary>
        private static void Heal(Player p, float amount, float? cappedHeal = null)
        {
            float capped = cappedHeal ?? Kit.Siphon.LastCapped;
            if (BoneShieldCanFill(Time.timeAsDouble) && capped > 0f) { p.Heal(capped, true); }
            else if (amount > 0f) { p.Heal(amount, true); }
            LastSiphon += amount;
            if (amount > 0f) { SiphonUntil = Time.timeAsDouble + Config.SiphonWindowSeconds; }
            if (LichActive) { ShareLichDrain(p, capped); }
        }

        /// <summary>
        /// Looks up the reason text, falling back to the enum's own name.
        /// </summary>
        private static string Why(NecromancerFailure f) { string s; return Reasons.TryGetValue(f, out s) ? s : f.ToString(); }

        /// <summary>
        /// Stores the result for inspection. A refusal is shown top-left, with the wait in seconds
        /// added only when the Revenant has fallen, and a success is only logged. The ability name
        /// falls back to the given name when the result has none, with underscores shown as spaces,
        /// so grave_surge appears as "grave surge".
        /// </summary>
        private static void Report(Player p, NecroResult r, string fallbackName)
        {
            LastAbility = r;
            string name = (r.Ability.Length > 0 ? r.Ability : fallbackName).Replace('_', ' ');
            if (!r.Ok)
            {
                LastRefusal = Why(r.Reason);
                string extra = r.Reason == NecromancerFailure.RevenantFallen ? $" ({r.WaitSeconds:0}s)" : "";
                p.Message(MessageHud.MessageType.TopLeft, name + ": " + LastRefusal + extra);
                return;
            }
            RethemePlugin.Logger.LogInfo($"[necromancer] {name}: Eitr {r.EitrCost:0.#}, damage {r.Damage:0.#}, hits {r.Hits.Count}, raised {r.Raised.Count}");
        }

        internal static void Tick(Player player)
        {
            // Edge detection on the class gate: entering only sets the flag, leaving sets it back
            // and runs OnLeft once.
            bool active = ClassGate.IsNecromancer;
            if (active && !_wasActive) { _wasActive = true; }
            else if (!active && _wasActive) { _wasActive = false; OnLeft(); }

            // Final Oath and pestilence upkeep run before the null checks below, so they can end
            // themselves when the player is gone or has changed.
            TickFinalOath(player);
            MaintainPestilence(player);
            // With no player or no scene, taunts and the aura are released and the purge marker is
            // forgotten, so the next valid player gets a fresh stray purge.
            if (player == null || ZNetScene.instance == null) { ClearRevenantEffects(); _purgedFor = null; return; }
            // Purges untracked marked minions once per player instance, before any minion upkeep
            // runs.
            if (_purgedFor != player) { _purgedFor = player; PurgeStrays(); }
            // Everything below runs only for a living necromancer; a dead one keeps its Kit state
            // but nothing is ticked.
            if (!active || player.IsDead()) { return; }
            NecromancerBuild build = Build;

            LichTick(player);

            double now = Now;
            // The first tick yields 0. Later gaps are capped at one second, so after a 5 s hitch
            // dt is 1.0 and spectre regen adds at most one second's worth.
            double dt = _lastTickTime <= 0 ? 0 : Math.Min(1.0, now - _lastTickTime);
            _lastTickTime = now;
            // With a captured base of 2, a rules bonus of 0.25 and a config multiplier of 1, regen
            // becomes 2 × 1.25 × 1 = 2.5 on every tick, never 2.5 × 1.25.
            if (_baseEitrRegen < 0f) { _baseEitrRegen = player.m_eiterRegen; }
            player.m_eiterRegen = _baseEitrRegen * (1f + Kit.Rules.EitrRegenBonus(build)) * RethemePlugin.Config.EitrRegenMultiplier;

            // Saved Revenant and spectre state is applied before any step reads Kit.Revenant or
            // Kit.Spectre, so KeepMinions can respawn their bodies on this same tick.
            ApplyPending(build, player);
            int cap = Kit.Rules.ThrallCap(build);
            // The milestone is announced only when the cap rises after a cap was already known,
            // for example 3 to 4, and not on the first tick of a session.
            if (_lastCap > 0 && cap > _lastCap) { player.Message(MessageHud.MessageType.Center, $"Milestone: thrall cap is now {cap}"); }
            _lastCap = cap;

            // Prune runs first so that Kit forgets destroyed thralls and curses before expiry,
            // curse ticks and minion upkeep work on their lists.
            Prune();
            ExpireThralls(player, now);
            PulseDeathCloud(player, build, now);
            AdvanceCurses(player, build, now);
            KeepMinions(player, build, now, dt);
            UpkeepRevenant(player, build, now);
            TickRevenant(player, build, now);

            // The status effects are driven by the shown conditions and remaining times; a false
            // condition is passed the same way as a true one.
            BerserkerGame.UpdateUltStatus(player, WarCryHash, "War Cry",
                $"The Revenant's shout: you and your thralls near it deal +{Config.RevenantWarCryDamageBonus * 100f:0}% damage and take {Config.RevenantWarCryDamageReduction * 100f:0}% less.",
                WarCryCovers(player), (float)WarCryRemaining, false);
            PaintWarCryIcon(player);
            BerserkerGame.UpdateUltStatus(player, LichStatusHash, "Lich Form", "You are a lich: weapon attacks, running, jumping and dodging cost no stamina, your drain is doubled and healing past full fills your Bone Shield.",
                LichActive, (float)LichRemaining, false);
            // The icon is checked on each tick, because the status effect can be recreated with
            // its default icon.
            StatusEffect lich = player.GetSEMan()?.GetStatusEffect(LichStatusHash);
            if (lich != null && lich.m_icon != Retheme.Plugin.Ui.UiTheme.LichIcon) { lich.m_icon = Retheme.Plugin.Ui.UiTheme.LichIcon; }
            // Negative once the window has passed, which turns the Siphon status off.
            float siphonRemaining = (float)(SiphonUntil - Time.timeAsDouble);
            BerserkerGame.UpdateUltStatus(player, SiphonStatusHash, "Siphon", "Your curses are feeding you: damage to cursed enemies returns as health.",
                siphonRemaining > 0f, siphonRemaining, false);
            // Held-key raising runs last, after upkeep has pruned and expired thralls, so the cap
            // check sees current counts.
            HoldKey(player, now);
        }

        internal static void OnLeft()
        {
            ClearFinalOath();
            ClearPestilence();
            EndLich(Player.m_localPlayer, false);
            // The Revenant's health fraction is read before DestroyAll clears RevenantChar;
            // afterwards FractionOf would return 1 for a null body.
            float fraction = FractionOf(RevenantChar);
            Kit.OnClassSwitch(fraction);
            DestroyAll();
            Cursed.Clear();
            Player p = Player.m_localPlayer;
            // Puts the captured Eitr regen back and marks it uncaptured, so a later return to the
            // class captures a fresh base.
            if (p != null && _baseEitrRegen >= 0f) { p.m_eiterRegen = _baseEitrRegen; }
            _baseEitrRegen = -1f;
            // Resets the raise key state so a key held while leaving the class cannot tap or hold
            // into the next session.
            _kDown = -1f;
            _holding = false;
            RethemePlugin.Logger.LogInfo("[necromancer] left class: thralls, curses, Revenant and spectre cleared");
        }

        internal static void OnPlayerDeath()
        {
            // Oath ghosts and the pestilence pit end on any death, even when the class gate is
            // already off.
            ClearFinalOath();
            ClearPestilence();
            if (!ClassGate.IsNecromancer) { return; }
            EndLich(Player.m_localPlayer, false);
            // Kit gets the Revenant's current fraction before the body is removed. Thralls and the
            // Revenant are destroyed and curses cleared on both sides, while the spectre body is
            // not touched here.
            Kit.OnPlayerDeath(FractionOf(RevenantChar));
            foreach (Character c in ThrallChars.Values.ToList()) { Remove(c); }
            Remove(RevenantChar);
            ThrallChars.Clear();
            RevenantChar = null;
            Cursed.Clear();
            Kit.Curses.Clear();
        }

        internal static void OnLogout()
        {
            // Set before anything else so HealthRegenActive and MaintainPestilence see the logout
            // during the teardown; StashSaved clears it.
            _loggingOut = true;
            if (ClassGate.IsNecromancer) { MageFeedback.Clear(); }
            ClearFinalOath();
            ClearPestilence();
            if (!ClassGate.IsNecromancer) { return; }
            EndLich(Player.m_localPlayer, false);
            // Kit releases its thralls first, then their bodies are destroyed and the id map
            // emptied.
            Kit.DissolveThralls();
            foreach (Character c in ThrallChars.Values.ToList()) { Remove(c); }
            ThrallChars.Clear();
            if (RevenantChar != null)
            {
                // Kit's Revenant record is restored as active, with the body's current fraction
                // and the same ready time, so the state written for the save matches the body
                // being removed.
                Kit.Revenant.Restore(true, FractionOf(RevenantChar), Kit.Revenant.ReadyAt);
                Remove(RevenantChar);
                RevenantChar = null;
            }
            if (SpectreChar != null && Kit.Spectre != null)
            {
                // The spectre's live fraction is copied into its Kit state before the body goes
                // away.
                Kit.Spectre.SetHealthFraction(FractionOf(SpectreChar));
                Remove(SpectreChar);
                SpectreChar = null;
            }
            Cursed.Clear();
            Kit.Curses.Clear();
        }

        private static float FractionOf(Character c)
        {
            // A null body counts as full health. Max health is floored at 1 to avoid dividing by
            // zero, so 30 health of 120 gives 0.25.
            return c == null ? 1f : c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
        }

        private static void Prune()
        {
            // Destroyed Unity objects compare equal to null, so this picks up bodies destroyed
            // outside our own Remove path.
            foreach (Character c in ByChar.Keys.Where(c => c == null).ToList()) { ByChar.Remove(c); }
            foreach (KeyValuePair<int, Character> kv in ThrallChars.Where(kv => kv.Value == null).ToList())
            {
                ThrallChars.Remove(kv.Key);
                // Kit is told each thrall whose body vanished has died, so its count and cap stay
                // in step with real bodies.
                Kit.Thralls.Died(kv.Key);
            }
            foreach (KeyValuePair<long, Character> kv in Cursed.Where(kv => kv.Value == null).ToList())
            {
                Cursed.Remove(kv.Key);
                // Curse entries whose body is gone are dropped from Kit too, so the next
                // AdvanceCurses does not tick them.
                Kit.Curses.Remove(kv.Key);
            }
        }

        internal static void ExpireThralls(Player player, double now)
        {
            // Expired thralls fade with a burst, so a Rot thrall that runs out of time explodes
            // just as one that dies does.
            foreach (Thrall t in Kit.Thralls.Expire(now)) { Fade(t, true, player); }
        }

        internal static void UseCheapRaiseForTest()
        {
            // Lowers the life cost of raising at every rank for tests, then rebuilds Kit, which
            // discards all of Kit's thrall, curse and cooldown state.
            Config.ThrallLifeCostPct = 0.06f;
            Config.ThrallLifeCostPctRank3 = 0.048f;
            Config.ThrallLifeCostPctRank4 = 0.04f;
            Config.ThrallLifeCostPctRank5 = 0.035f;
            Kit = new NecromancerKit(Config);
        }

        internal static void ResetForTest()
        {
            // Returns the class to a blank state for tests: bodies, curses, slows, Kit and every
            // Last value are reset, and LastTargets goes to -1 to mean no area cast yet.
            ClearFinalOath();
            ClearPestilence();
            DestroyAll();
            Cursed.Clear();
            ClearOozeForTest();
            Kit = new NecromancerKit(Config);
            LastRevenantAbility = RevenantMiniAbility.None;
            LastRevenantUltimate = RevenantMiniUltimate.None;
            RevenantAbilityCasts = RevenantUltimateCasts = 0;
            LastAbility = null;
            LastWither = null;
            LastBurst = null;
            LastTargets = -1;
            LastSiphon = 0;
            LastRefusal = "";
            LastWitherDamage = LastCurseTickDamage = 0f;
            TestCurseTickDamage.Clear();
        }

        internal static void AdvanceCurses(Player p, NecromancerBuild b, double now)
        {
            // The flat bonus routed into curse ticks is computed once per call and added to every
            // tick below.
            float routed = Kit.Rules.RoutedCurseTickDamage(b, Skill(p));
            foreach (CurseTick t in Kit.AdvanceCurses(now))
            {
                Character c;
                // A tick whose body is unknown, destroyed or dead drops the mapping and deals
                // nothing.
                if (!Cursed.TryGetValue(t.TargetId, out c) || c == null || c.IsDead())
                {
                    Cursed.Remove(t.TargetId);
                    continue;
                }
                // Ticks owned by another id or aimed at a body that is no longer a valid enemy are
                // skipped, but the mapping is kept.
                if (t.OwnerId != IdOf(p) || !IsEligible(c)) { continue; }
                SpreadCloudCurse(p, b, c, t, now);
                // Tick damage plus the routed bonus, as poison: a 4-point tick with a 1.5 routed
                // bonus hits for 5.5.
                float damage = t.Damage + routed;
                HitData hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.up, m_skill = Skills.SkillType.BloodMagic, m_variant = TickMarker };
                hit.m_damage.m_poison = damage;
                LastCurseTickDamage = damage;
                if (RethemePlugin.TestMode) { TestCurseTickDamage[t.TargetId] = damage; }
                hit.SetAttacker(p);
                c.Damage(hit);
                // Each tick feeds the Curse siphon source, with the Soul Brand flag set for that
                // curse kind, and the result is applied through Heal.
                Heal(p, Kit.Siphon.Heal(b, SiphonSource.Curse, damage, true,
                    t.Kind == CurseKind.SoulBrand, p.GetHealth(), p.GetMaxHealth(), now));
            }
        }

        internal static void OnMinionKill()
        {
            Player p = Player.m_localPlayer;
            // Killing blows by minions raise Blood Magic only while the save is writable and the
            // configured gain is positive.
            if (p == null || !ClassGate.IsNecromancer || RethemePlugin.Store.Locked || Config.MinionKillSkillGain <= 0f) { return; }
            p.RaiseSkill(Skills.SkillType.BloodMagic, Config.MinionKillSkillGain);
        }

        internal static int SendIdleMinions(Character victim)
        {
            // Dead, tamed and player victims are ignored and report zero minions sent.
            if (victim == null || victim.IsDead() || victim.IsTamed() || victim is Player) { return 0; }
            int sent = 0;
            // Every tracked minion with a MonsterAI and no living target has the AI's private
            // target field set to the victim by reflection and is alerted. Minions already
            // fighting keep their target. The return value counts the minions redirected.
            foreach (Character c in ByChar.Keys)
            {
                if (c == null || c.IsDead()) { continue; }
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) { continue; }
                Character current = MinionTargetField.GetValue(ai) as Character;
                if (current != null && !current.IsDead()) { continue; }
                MinionTargetField.SetValue(ai, victim);
                PetManager.Alert(ai);
                sent++;
            }
            return sent;
        }

        /// <summary>
        /// Reflection handle on MonsterAI's private target field, used by SendIdleMinions.
        /// </summary>
        private static readonly FieldInfo MinionTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        internal static void OnWitherHit(Player p, Character victim, HitData hit)
        {
            NecromancerBuild b = Build;
            if (b == null || victim == null || victim is Player) { return; }
            // A Wither bolt that lands on one of our minions or on any tamed creature has all its
            // damage zeroed.
            if (IsMinion(victim) || victim.IsTamed()) { hit.m_damage = default(HitData.DamageTypes); return; }
            long id = IdOf(victim);
            bool eligible = IsEligible(victim);
            double now = Now;
            // Only the spreading_wither tier-30 pick gathers nearby enemies around an eligible
            // victim as spread candidates; otherwise Kit gets an empty list.
            List<Character> nearby = eligible && b.Tier30 == "spreading_wither" ? Hostiles(victim.transform.position, Config.SpreadingWitherRadius) : null;
            WitherHit w = Kit.OnWitherHit(b, now, id, IdOf(p), Skill(p), eligible, victim.IsBoss(),
                nearby == null ? Array.Empty<CurseCandidate>() : CurseCandidates(victim.transform.position, nearby));
            LastWither = w;
            // A positive direct bonus scales every damage type: a bonus of 0.2 turns a 10-point
            // bolt into 12.
            if (w.DirectBonus > 0f) { hit.m_damage.Modify(1f + w.DirectBonus); }
            // A curse Kit pushed out to make room is dropped here, then the victim is mapped if
            // Kit cursed it and any spread targets are mapped.
            if (w.Evicted is long evicted) { Cursed.Remove(evicted); }
            if (w.Cursed) { Cursed[id] = victim; }
            if (nearby != null) { BindCurses(w.Spread, nearby, victim); }
            if (eligible) { OozeSlow(victim); }
            // Idle minions are pointed at whatever the bolt hits, even a victim that could not be
            // cursed.
            SendIdleMinions(victim);
            PlagueBurst(BurstPoint(victim), 0.25f);
            hit.m_skill = Skills.SkillType.BloodMagic;
            // The heal is computed from the total after the bonus, as Spell-source siphon, and
            // Blood Magic gains 0.5 per hit while the save is writable.
            float total = hit.GetTotalDamage();
            LastWitherDamage = total;
            Heal(p, Kit.OnDamageDealt(b, SiphonSource.Spell, total, id, p.GetHealth(), p.GetMaxHealth(), now));
            if (!RethemePlugin.Store.Locked) { p.RaiseSkill(Skills.SkillType.BloodMagic, 0.5f); }
        }

        internal static void OnMinionHit(Character victim, HitData hit, Minion m)
        {
            Player p = Player.m_localPlayer;
            NecromancerBuild b = Build;
            if (p == null || b == null) { return; }
            // Minion hits on players or tamed creatures are zeroed here and skip the siphon.
            if (victim is Player || victim.IsTamed()) { hit.m_damage = default(HitData.DamageTypes); return; }
            long id = IdOf(victim);
            double now = Now;
            if (m.Kind == MinionKind.Spectre)
            {
                // The spectre keeps its native damage plus a routed flat spirit bonus, then all of
                // it is scaled: 10 slash plus 2 spirit at scale 1.5 becomes 15 slash and 3 spirit.
                AddSpiritDamage(hit, victim, Kit.Rules.RoutedFlatDamage(b, NecromancerDamageSource.Minion));
                hit.m_damage.Modify(m.DamageScale);
            }
            else if (m.Stats != null)
            {
                // Revenant ability hits keep the damage they were dealt with.
                if (hit.m_variant != RevenantSlamMarker)
                {
                // Native creature damage is replaced with the build's stats. A thrall's bonded
                // bonus applies only while a live Revenant exists, so 8 damage with a 0.25 bonus
                // becomes 10. The Revenant's own swings use RevenantHitDamage when the attacker is
                // a Character.
                MinionStats stats = m.Kind == MinionKind.Thrall ? Kit.ThrallStats(b, m.Type, now) : Kit.RevenantStats(b);
                float damage = m.Kind == MinionKind.Thrall
                    ? stats.Damage * (1f + (IsLiveRevenant(RevenantChar) ? stats.BondedDamageBonus : 0f))
                    : (hit.GetAttacker() is Character c ? RevenantHitDamage(b, c, now) : stats.Damage);
                hit.m_damage = default(HitData.DamageTypes);
                if (stats.DamageType == "spirit") { AddSpiritDamage(hit, victim, damage); }
                else { hit.m_damage.m_slash = damage; }
                }
                // The curse direct bonus for this victim applies to both thralls and the Revenant,
                // including slam hits.
                float bonus = Kit.DirectBonus(id, victim.IsBoss());
                if (bonus > 0f) { hit.m_damage.Modify(1f + bonus); }
            }
            else { return; }
            RethemePlugin.Logger.LogInfo($"[minion hit] {m.Kind} {(hit.GetAttacker() != null ? Utils.GetPrefabName(hit.GetAttacker().gameObject) : "?")} ->{Utils.GetPrefabName(victim.gameObject)}: {hit.GetTotalDamage():0.##} (slash {hit.m_damage.m_slash:0.##}, spirit {hit.m_damage.m_spirit:0.##}), victim health {victim.GetHealth():0.#}");
            // Minions without stats, such as the test spawns, returned above, so this line only
            // reads stats that exist. The spectre always siphons as Minion source.
            SiphonSource source = m.Kind == MinionKind.Spectre ? SiphonSource.Minion : m.Stats.Siphon;
            Heal(p, Kit.OnMinionDamageDealt(b, source, hit.GetTotalDamage(), id, p.GetHealth(), p.GetMaxHealth(), now));
            // Any spectre hit counts as combat, which delays its out-of-combat regen.
            if (SpectreChar != null && Kit.Spectre != null) { Kit.Spectre.OnCombat(Now); }
        }

        internal static void OnMinionHurt(Character victim)
        {
            // Being hurt also counts as combat for the spectre, which restarts its regen delay.
            if (victim == SpectreChar && Kit.Spectre != null) { Kit.Spectre.OnCombat(Now); }
        }

        internal static void OnCharacterDeath(Character c)
        {
            if (c == null || !ClassGate.IsNecromancer) { return; }
            double now = Now;
            Minion m;
            // Deaths of our own minions are handled here and return before any curse or corpse
            // logic runs.
            if (ByChar.TryGetValue(c, out m))
            {
                ByChar.Remove(c);
                if (m.Kind == MinionKind.Thrall)
                {
                    ThrallChars.Remove(m.ThrallId);
                    Thrall t = Kit.Thralls.Died(m.ThrallId);
                    // A dying Rot thrall bursts at its body's position.
                    if (t != null && t.Type == ThrallType.Rot) { Burst(Player.m_localPlayer, c.transform.position); }
                }
                else if (m.Kind == MinionKind.Revenant)
                {
                    ClearRevenantEffects();
                    RevenantChar = null;
                    // Unlike a leash dissolve, a Revenant death goes through Kit's death path with
                    // a cooldown, and a notice is queued for the player.
                    Kit.RevenantDied(now);
                    RethemePlugin.PendingNotice = $"Your Revenant fell ({Config.RevenantDeathCooldown:0}s until you can summon it again).";
                }
                else if (m.Kind == MinionKind.Spectre)
                {
                    SpectreChar = null;
                    Kit.SpectreGone();
                    RethemePlugin.PendingNotice = "Your spectre has been destroyed.";
                }
                return;
            }
            if (c is Player) { return; }
            Player p = Player.m_localPlayer;
            long id = IdOf(c);
            // Reaping Chain is resolved before the curse is cleared, so the death still sees the
            // pestilence cast.
            if (p != null) { ResolveReapingDeath(p, c, now); }
            if (p != null && Kit.Curses.IsCursed(id))
            {
                // The dead creature is excluded from the hop candidates. Kit may refund Eitr and
                // name one of these ids to hop the curse to, and that body is mapped at once.
                List<Character> nearby = Hostiles(c.transform.position, Config.BlightHopRange).Where(x => x != c).ToList();
                CurseDeath cd = Kit.OnTargetDied(id, Targets(nearby), now);
                Cursed.Remove(id);
                if (cd != null)
                {
                    if (cd.EitrRefund > 0f) { p.AddEitr(cd.EitrRefund); }
                    if (cd.HoppedTo is long to)
                    {
                        Character next = nearby.FirstOrDefault(x => IdOf(x) == to);
                        if (next != null) { Cursed[to] = next; }
                    }
                }
            }
            // Every non-tamed creature that dies is recorded with its prefab, max health and
            // position as a fallen enemy that can later be raised.
            if (!c.IsTamed())
            {
                Vector3 at = c.transform.position;
                Kit.Fallen.Record(Utils.GetPrefabName(c.gameObject), c.GetMaxHealth(), at.x, at.y, at.z, now,
                    c.IsBoss(), false, false, false, false);
            }
        }

        private static Vector3? GroundedSpawnPoint(Player player, Vector3 point)
        {
            // Casts down from 2 m above the player's height at the point's x and z over 5 m,
            // ignoring triggers, so ground is only found between 2 m above and 3 m below the
            // player.
            if (!Physics.Raycast(new Vector3(point.x, player.transform.position.y + 2f, point.z), Vector3.down,
                out RaycastHit ground, 5f, SpawnSolids, QueryTriggerInteraction.Ignore)) { return null; }
            // Ground more than 1 m above the player is refused unless it is terrain, which turns
            // down raised non-terrain surfaces above the player but allows hillsides.
            if (ground.point.y - player.transform.position.y > 1f &&
                ground.collider.gameObject.layer != LayerMask.NameToLayer("terrain")) { return null; }
            // The spawn height sits 0.3 m above the ground hit.
            point.y = ground.point.y + 0.3f;
            return point;
        }

        internal static Vector3 CompanionSpawnPoint(Player player)
        {
            Transform t = player.transform;
            // The preferred spot is 2 m ahead and 1 m to the right of the player; with no ground
            // there, it falls back to that spot at the player's height plus 0.3 m.
            Vector3 target = t.position + t.forward * 2f + t.right * 1f;
            Vector3? grounded = GroundedSpawnPoint(player, target);
            return grounded ?? new Vector3(target.x, t.position.y + 0.3f, target.z);
        }

        private static Vector3? SpawnPoint(Player player, CapsuleCollider body)
        {
            Transform t = player.transform;
            if (body == null) { return null; }

            // Transforms moved this frame are synced first, so the overlap and sweep tests below
            // see bodies where they really are.
            Physics.SyncTransforms();
            Vector3 scale = body.transform.lossyScale;
            // The capsule is sized from the prefab's collider and scale. For example, radius 0.5
            // at scale 1 gives clearance 0.55, and height 1.8 then gives a half segment of 0.9 −
            // 0.55 = 0.35.
            float outerRadius = Mathf.Max(0.3f, body.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
            float clearance = outerRadius + 0.05f;
            float halfSegment = Mathf.Max(0f, body.height * Mathf.Abs(scale.y) * 0.5f - clearance);
            Vector3 worldCenter = Vector3.Scale(body.center, scale);
            Vector3 up = Vector3.up * halfSegment;
            Vector3 bottom = worldCenter - up;
            Vector3 top = worldCenter + up;
            Vector3 ownOrigin = t.position + Vector3.up * 0.3f;
            // The ring spacing is at least 1.4 m. Rings start at max(2.2, clearance + player
            // radius) and stop past 6 m, so with a 1.4 step the rings are 2.2, 3.6 and 5.0 m.
            float step = Mathf.Max(1.4f, clearance * 2f);
            float yaw = t.eulerAngles.y;
            float distance = Mathf.Max(2.2f, clearance + player.GetRadius());
            while (distance <= 6.0f)
            {
                // The slot count fills each ring at the step spacing: at 2.2 m, floor(2π × 2.2 /
                // 1.4) gives 9 slots.
                int slots = Mathf.Max(1, Mathf.FloorToInt(6.2831855f * distance / step));
                for (int i = 0; i < slots; i++)
                {
                    // The offset sequence runs 0, +1, −1, +2, −2 and so on, so the search starts
                    // straight ahead of the player and fans out to alternate sides.
                    int offset = (i % 2 == 0 ? -1 : 1) * ((i + 1) / 2);
                    Vector3 direction = Quaternion.Euler(0f, yaw + 360f * offset / slots, 0f) * Vector3.forward;
                    Vector3? grounded = GroundedSpawnPoint(player, t.position + direction * distance);
                    if (!grounded.HasValue) { continue; }
                    Vector3 point = grounded.GetValueOrDefault();
                    // A slot is refused if another minion stands within 0.75 m, or if the
                    // creature's capsule would overlap solids or characters.
                    if (ByChar.Keys.Any(c => c != null && (c.transform.position - point).sqrMagnitude < 0.75f * 0.75f)) { continue; }
                    if (Physics.CheckCapsule(point + bottom, point + top, clearance, SpawnOccupants, QueryTriggerInteraction.Ignore)) { continue; }
                    Vector3 span = point - ownOrigin;
                    // The slot must also be visible from the player at the creature's centre
                    // height, and the capsule must be able to sweep from the player to it without
                    // striking solids; the first slot passing every test is returned.
                    if (Physics.Linecast(ownOrigin + worldCenter, point + worldCenter, SpawnSolids, QueryTriggerInteraction.Ignore)) { continue; }
                    if (Physics.CapsuleCast(ownOrigin + bottom, ownOrigin + top, clearance, span.normalized,
                        span.magnitude, SpawnSolids, QueryTriggerInteraction.Ignore)) { continue; }
                    return point;
                }
                distance += step;
            }
            return null;
        }

        internal static ThrallRole? ThrallRoleOf(Character c)
        {
            Minion m;
            // A role is reported only for Bone thralls; other thrall types and non-thralls give
            // null.
            return c != null && ByChar.TryGetValue(c, out m) && m.Kind == MinionKind.Thrall && m.Type == ThrallType.Bone
                ? (ThrallRole?)m.Role : null;
        }

        private static string[] PrefabsFor(ThrallType t, ThrallRole role)
        {
            // Each list ends with the plain Skeleton prefab, which SpawnMinion uses when the more
            // specific one is absent.
            switch (t)
            {
                case ThrallType.Rot: return new[] { "Skeleton_Poison", "Skeleton" };
                case ThrallType.Wraith: return new[] { "Ghost", "Skeleton" };
                default:
                    switch (role)
                    {
                        case ThrallRole.Archer: return new[] { "Skeleton" };
                        case ThrallRole.Poison: return new[] { "Skeleton_Poison", "Skeleton" };
                        default: return new[] { "Skeleton_NoArcher", "Skeleton" };
                    }
            }
        }

        /// <summary>
        /// Level 30 and above yields the crystal battleaxe prefab name.
        /// </summary>
        internal static string RevenantWeapon(int level) { return level >= 30 ? "BattleaxeCrystal" : "Battleaxe"; }

        private static void Remove(Character c)
        {
            if (c == null) { return; }
            // Taunts and the aura are released while the Revenant body still exists. Remove never
            // clears RevenantChar, SpectreChar or ThrallChars; callers do that.
            if (c == RevenantChar) { ClearRevenantEffects(); }
            ByChar.Remove(c);
            // Without a scene the body is only unmapped, not destroyed.
            if (ZNetScene.instance != null) { ZNetScene.instance.Destroy(c.gameObject); }
        }

        private static void DestroyAll()
        {
            // A copy of the keys is iterated because Remove edits ByChar. The maps and named
            // bodies are cleared after every tracked body is destroyed.
            foreach (Character c in ByChar.Keys.ToList()) { Remove(c); }
            ClearRevenantEffects();
            ByChar.Clear();
            ThrallChars.Clear();
            RevenantChar = null;
            SpectreChar = null;
        }

        private static void PurgeStrays()
        {
            int removed = 0;
            // Without a local player the owner name is empty, so only marked bodies that follow no
            // one would match.
            string owner = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                // Bodies this session already tracks are skipped; the rest must have a valid
                // network view and a non-zero mark.
                if (c == null || ByChar.ContainsKey(c)) { continue; }
                ZNetView zn = c.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) { continue; }
                if (zn.GetZDO().GetInt(MarkKey, 0) == 0) { continue; }
                // Marked minions that follow another player belong to that player and are kept.
                if (zn.GetZDO().GetString(ZDOVars.s_follow, "") != owner) { continue; }
                ZNetScene.instance.Destroy(c.gameObject);
                removed++;
            }
            if (removed > 0) { RethemePlugin.Logger.LogInfo($"[necromancer] removed {removed} stray minion(s)"); }
        }

        private static void MakeGhostly(GameObject go)
        {
            Color tint = new Color(0.55f, 0.8f, 1f, 0.55f);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) { continue; }
                // Unity's materials getter returns per-renderer copies, so the tint changes only
                // this creature; the edited array is assigned back.
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (m == null) { continue; }
                    if (m.HasProperty("_Color")) { m.color = tint; }
                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.2f, 0.4f, 0.7f)); }
                    // Mode 3 is the Standard shader's transparent mode; with the render-type tag
                    // and render queue 3000 the material draws as transparent.
                    if (m.HasProperty("_Mode")) { m.SetFloat("_Mode", 3f); }
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.renderQueue = 3000;
                }
                r.materials = mats;
            }
        }

        private static Character SpawnMinion(Player player, IEnumerable<string> prefabs, Minion m, float healthMax, float healthFraction)
        {
            GameObject prefab = null;
            // Prefabs are tried in order and the first one present in the scene is used; with none
            // found, the spawn is logged and returns null.
            foreach (string name in prefabs)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) { break; }
            }
            if (prefab == null)
            {
                RethemePlugin.Logger.LogWarning("[necromancer] no prefab found among " + string.Join(", ", prefabs));
                return null;
            }
            // Thralls get the clearance search sized to the prefab's capsule; the Revenant and
            // spectre use the simpler companion spot. No spot means no spawn.
            Vector3? spot = m.Kind == MinionKind.Thrall
                ? SpawnPoint(player, prefab.GetComponent<CapsuleCollider>())
                : (Vector3?)CompanionSpawnPoint(player);
            if (spot == null) { return null; }
            GameObject go = UnityEngine.Object.Instantiate(prefab, spot.Value, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            ZNetView zn = go.GetComponent<ZNetView>();
            // A prefab without a Character or ZNetView is destroyed at once and the spawn fails.
            if (c == null || zn == null) { UnityEngine.Object.Destroy(go); return null; }

            // For a Bone archer the random weapon list is cut down to its first bow-named entry;
            // with no bow present, the list is left unchanged.
            if (m.Kind == MinionKind.Thrall && m.Role == ThrallRole.Archer && m.Type == ThrallType.Bone)
            {
                Humanoid shown = go.GetComponent<Humanoid>();
                if (shown != null && shown.m_randomWeapon != null)
                {
                    // Keep only the bow among the prefab's random weapons.
                    GameObject bow = shown.m_randomWeapon.FirstOrDefault(w =>
                        w != null && w.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (bow != null) { shown.m_randomWeapon = new[] { bow }; }
                }
            }

            c.SetMaxHealth(healthMax);
            // The health fraction is clamped to 0.01..1, so a saved fraction of 0 still spawns at
            // 1% instead of dead.
            c.SetHealth(healthMax * Mathf.Clamp(healthFraction, 0.01f, 1f));
            // The drop component is destroyed, so minions leave no loot when they die.
            UnityEngine.Object.Destroy(go.GetComponent<CharacterDrop>());

            // Log the Revenant's native inventory so weapon choice can read real prefab names.
            if (m.Kind == MinionKind.Revenant)
            {
                Humanoid hum = go.GetComponent<Humanoid>();
                if (hum != null)
                {
                    RethemePlugin.Logger.LogInfo("[necromancer] revenant native weapons: " +
                        string.Join(", ", hum.m_defaultItems.Select(i => i.name)));
                }
            }

            if (m.Kind == MinionKind.Thrall)
            {
                Humanoid hum = go.GetComponent<Humanoid>();
                if (hum != null)
                {
                    RethemePlugin.Logger.LogInfo($"[necromancer] {m.Role} thrall {Utils.GetPrefabName(go)} defaults: " +
                        string.Join(", ", hum.m_defaultItems.Select(i => i.name)) + "; random weapons: " +
                        (hum.m_randomWeapon == null ? "none" : string.Join(", ", hum.m_randomWeapon.Select(i => i.name))));
                }
            }

            // The modifiers are copied, edited and assigned back. A physical reduction of 0.4 or
            // more gives Resistant, any smaller positive value gives SlightlyResistant, and zero
            // or less keeps the prefab's own values.
            HitData.DamageModifiers mods = c.m_damageModifiers;
            if (m.Stats != null && m.Stats.PhysicalReduction >= 0.4f)
            {
                mods.m_pierce = mods.m_slash = mods.m_blunt = HitData.DamageModifier.Resistant;
            }
            else if (m.Stats != null && m.Stats.PhysicalReduction > 0f)
            {
                mods.m_pierce = mods.m_slash = mods.m_blunt = HitData.DamageModifier.SlightlyResistant;
            }
            c.m_damageModifiers = mods;
            if (m.Stats != null)
            {
                // All three movement speeds scale by the same factor, so 1.2 makes a creature 20%
                // faster at every gait.
                float speed = m.Stats.SpeedMultiplier;
                c.m_speed *= speed;
                c.m_runSpeed *= speed;
                c.m_walkSpeed *= speed;
            }
            CompanionGroup.Detach(c);
            // Taming the body is what makes IsEligible and the hit hooks treat it as friendly.
            c.SetTamed(true);
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                if (m.Kind == MinionKind.Spectre)
                {
                    ai.m_viewRange = 50f;
                    ai.m_hearRange = 50f;
                    ai.m_alertRange = 50f;
                    ai.m_fleeIfLowHealth = 0f;
                    ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                    ai.m_fleeIfNotAlerted = false;
                }
                // The Revenant charges straight in, sees far and never flees.
                if (m.Kind == MinionKind.Revenant)
                {
                    ai.m_circleTargetInterval = 0f;
                    ai.m_circulateWhileCharging = false;
                    ai.m_viewRange = 60f;
                    ai.m_hearRange = 60f;
                    ai.m_alertRange = 60f;
                    ai.m_fleeIfLowHealth = 0f;
                    ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                    ai.m_fleeIfNotAlerted = false;
                }
                // Day despawn, event status and sleep are switched off, so minions persist and
                // stay awake; the attack interval comes from the build's stats.
                ai.SetDespawnInDay(false);
                ai.SetEventCreature(false);
                ai.m_sleeping = false;
                ai.m_wakeupRange = 0f;
                ai.m_fallAsleepDistance = 0f;
                if (m.Stats != null) { ai.m_minAttackInterval = m.Stats.AttackInterval; }
                // Always following keeps them alerted (no sleep/flee) — the pet AI pattern.
                ai.SetFollowTarget(player.gameObject);
            }
            // Both the network sleep flag and every animator's sleeping bool are cleared, so the
            // body does not show a sleeping pose.
            zn.GetZDO().Set(ZDOVars.s_sleeping, false);
            foreach (Animator a in go.GetComponentsInChildren<Animator>())
            {
                a.SetBool("sleeping", false);
            }

            // The follow name and the kind mark let PurgeStrays recognise this body later. The
            // body is registered in ByChar last, once every setup step has run.
            zn.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            zn.GetZDO().Set(MarkKey, (int)m.Kind);
            if (m.Kind == MinionKind.Spectre) { MakeGhostly(go); }
            ByChar[c] = m;
            return c;
        }

        internal static int SpawnFeelThralls(Player player, int count)
        {
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Test bodies with ids −1, −2 and so on carry no stats; they never enter
                // ThrallChars or Kit and skip OnMinionHit's damage logic.
                Minion m = new Minion { Kind = MinionKind.Thrall, ThrallId = -(i + 1), Type = ThrallType.Bone };
                if (SpawnMinion(player, new[] { "Skeleton" }, m, 100f, 1f) != null) { spawned++; }
            }
            return spawned;
        }

        internal static System.Collections.Generic.List<Character> SpawnArchersForTest(Player player, int count)
        {
            System.Collections.Generic.List<Character> made = new System.Collections.Generic.List<Character>();
            for (int i = 0; i < count; i++)
            {
                // Test archers use ids from −100 downward, so they cannot collide with the
                // feel-test ids.
                Minion m = new Minion { Kind = MinionKind.Thrall, ThrallId = -(100 + i), Type = ThrallType.Bone, Role = ThrallRole.Archer };
                Character c = SpawnMinion(player, PrefabsFor(ThrallType.Bone, ThrallRole.Archer), m, 100f, 1f);
                if (c != null) { made.Add(c); }
            }
            return made;
        }

        internal static void RemoveMinionForTest(Character c) { Remove(c); }

        private static bool SpawnThrall(Player player, Thrall t, MinionStats stats)
        {
            Minion m = new Minion { Kind = MinionKind.Thrall, ThrallId = t.Id, Type = t.Type, Role = t.Role, Stats = stats };
            Character c = SpawnMinion(player, PrefabsFor(t.Type, t.Role), m, stats.Health, 1f);
            if (c == null)
            {
                // If no body could be made, Kit is told the thrall died, so it does not count a
                // thrall that never appeared.
                Kit.Thralls.Died(t.Id);
                LastRefusal = "no clear spot or usable creature";
                player.Message(MessageHud.MessageType.TopLeft, "Raise: " + LastRefusal);
                return false;
            }
            // Only a successful spawn maps the Kit id to the body and plays the raise effect.
            ThrallChars[t.Id] = c;
            RaiseEffect(c.transform.position);
            Humanoid shown = c.GetComponent<Humanoid>();
            if (shown != null)
            {
                RethemePlugin.Logger.LogInfo($"[necromancer] raised {t.Type}/{t.Role} as {c.name}: " +
                    string.Join(", ", shown.m_defaultItems.Select(i => i.name)));
            }
            return true;
        }

        private static void Fade(Thrall t, bool burst, Player player)
        {
            Character c;
            // The mapping is removed before the null check, so a destroyed body still leaves the
            // map.
            if (!ThrallChars.TryGetValue(t.Id, out c)) { return; }
            ThrallChars.Remove(t.Id);
            if (c == null) { return; }
            if (burst && t.Type == ThrallType.Rot) { Burst(player, c.transform.position); }
            Remove(c);
        }

        internal static void Burst(Player player, Vector3 point)
        {
            NecromancerBuild b = Build;
            if (player == null || b == null) { return; }
            float dmg = Kit.Rules.RotBurstDamage(b);
            // Rot bursts split their damage evenly into poison and spirit: a 40-point burst deals
            // 20 of each to up to the configured number of targets.
            int hits = Spells.AreaStrike(player, point, Config.RotBurstRadius, Config.RotBurstMaxTargets,
                h => { h.m_damage.m_poison = dmg * 0.5f; h.m_damage.m_spirit = dmg * 0.5f; h.m_skill = Skills.SkillType.BloodMagic; });
            LastBurst = (hits, dmg);
            RethemePlugin.Logger.LogInfo($"[necromancer] rot burst {dmg:0.#} at {hits} target(s)");
        }

        internal static void CastWither(Player p, Vector3? dir = null)
        {
            NecromancerBuild b = Build;
            if (b == null || p.IsDead() || p.InCutscene()) { return; }
            // Kit checks Eitr, cooldown and unlock; Eitr is spent only after a successful result
            // is reported.
            NecroResult r = Kit.TryWither(b, Now, p.GetEitr(), Skill(p));
            Report(p, r, "wither");
            if (!r.Ok) { return; }
            p.UseEitr(r.EitrCost);
            HitData h = new HitData { m_variant = WitherMarker, m_skill = Skills.SkillType.BloodMagic };
            // The rules split the damage into poison and blunt parts. The damage rides on the
            // projectile's HitData and lands only when the bolt hits something.
            var split = Kit.Rules.WitherSplit(r.Damage);
            h.m_damage.m_poison = split.Item1;
            h.m_damage.m_blunt = split.Item2;
            LaunchOoze(p, h, dir);
        }

        internal static void CastActive10(Player p)
        {
            NecromancerBuild b = Build;
            if (b == null || p.IsDead() || p.InCutscene()) { return; }
            double now = Now;
            // Dispatches on the tier-10 pick stored in the build. Grave Surge raises every thrall
            // Kit returns, using the stats of that cast.
            switch (b.Active10)
            {
                case "harvest":
                    CastHarvest(p, b, now);
                    return;
                case "grave_surge":
                    NecroResult surge = Kit.TryGraveSurge(b, now, p.GetEitr());
                    Report(p, surge, "grave_surge");
                    if (!surge.Ok) { return; }
                    p.UseEitr(surge.EitrCost);
                    foreach (Thrall t in surge.Raised) { SpawnThrall(p, t, surge.Stats); }
                    return;
                case "bind_spectre":
                    CastBind(p, b, now);
                    return;
                default:
                    p.Message(MessageHud.MessageType.TopLeft, "Choose a level 10 ability in the spellbook");
                    return;
            }
        }

        internal static void CastCapstone(Player p)
        {
            NecromancerBuild b = Build;
            if (b == null || p.IsDead() || p.InCutscene()) { return; }
            double now = Now;
            // Dispatches on the tier-20 pick; an unset pick only prompts the player.
            switch (b.Capstone)
            {
                case "pestilence":
                    CastPestilence(p, b, now);
                    return;
                case "revenant":
                    CastRevenant(p, b, now);
                    return;
                default:
                    p.Message(MessageHud.MessageType.TopLeft, "Choose a level 20 ability in the spellbook");
                    return;
            }
        }

        /// <summary>
        /// Siphons only when the target was cursed (kind given), using the Spell siphon source,
        /// with the shadow flag set for Soul Brand curses.
        /// </summary>
        private static void DealSpirit(Player p, NecromancerBuild b, Character victim, float damage, CurseKind? kind,
            double now, short marker = 0, float stagger = 1f, bool instant = false, bool harvest = false)
        {
            // The hit itself always lands; siphon applies only when a curse kind is given, so
            // uncursed targets heal nothing.
            DealSpiritHit(p, victim, damage, Skills.SkillType.BloodMagic, marker, stagger, instant, harvest);
            if (kind != null)
            {
                Heal(p, Kit.Siphon.Heal(b, SiphonSource.Spell, damage, true, kind.Value == CurseKind.SoulBrand,
                    p.GetHealth(), p.GetMaxHealth(), now));
            }
        }

        internal static void AddSpiritDamage(HitData hit, Character victim, float amount)
        {
            // Zero and negative amounts add nothing.
            if (amount <= 0f) { return; }
            // Victims immune to Spirit take the share as lightning instead.
            if (victim != null && victim.m_damageModifiers.m_spirit == HitData.DamageModifier.Immune)
            { hit.m_damage.m_lightning += amount; return; }
            hit.m_damage.m_spirit += amount;
        }

        private static void DealSpiritHit(Player p, Character victim, float damage, Skills.SkillType skill,
            short marker = 0, float stagger = 1f, bool instant = false, bool harvest = false)
        {
            HitData h = new HitData { m_point = victim.GetCenterPoint(),
                m_dir = (victim.transform.position - p.transform.position).normalized,
                m_skill = skill, m_variant = marker };
            // Stagger above 1 also sets push force to 25 × stagger, so a stagger of 4 pushes with
            // 100.
            if (stagger > 1f) { h.m_staggerMultiplier = stagger; h.m_pushForce = 25f * stagger; }
            // Harvest style: with a share of 0.3, 100 damage becomes 30 lightning and 70 spirit,
            // or 70 more lightning on a spirit-immune victim.
            if (instant && harvest)
            {
                // Harvest splits between lightning and spirit.
                float lightning = Mathf.Clamp01(HarvestInstantShare);
                h.m_damage.m_lightning = damage * lightning;
                AddSpiritDamage(h, victim, damage * (1f - lightning));
            }
            else if (instant)
            {
                // Lightning share first; the rest is split evenly between fire and poison.
                float lightning = Mathf.Clamp01(PestilenceInstantShare);
                float rest = (1f - lightning) * 0.5f;
                h.m_damage.m_lightning = damage * lightning;
                h.m_damage.m_fire = damage * rest;
                h.m_damage.m_poison = damage * rest;
            }
            else { AddSpiritDamage(h, victim, damage); }
            h.SetAttacker(p);
            victim.Damage(h);
        }

        private static Vector3 BurstPoint(Character v)
        {
            Vector3 feet = v.transform.position;
            Vector3 mid = v.GetCenterPoint();
            // The effect point sits 40% of the way from the feet to the centre: feet at y 0 and
            // centre at y 1 give y 0.4.
            return new Vector3(mid.x, feet.y + (mid.y - feet.y) * 0.4f, mid.z);
        }

        private static void CastHarvest(Player p, NecromancerBuild b, double now)
        {
            List<Character> near = Hostiles(p.transform.position, Config.HarvestRadius);
            // The id maps and curse kinds are captured before Kit resolves Harvest, so the siphon
            // flag reflects curses as they were before the cast.
            Dictionary<long, Character> byId = near.ToDictionary(IdOf);
            Dictionary<long, CurseKind?> cursed = near.ToDictionary(IdOf, c => Kit.Curses.KindOf(IdOf(c)));
            NecroResult r = Kit.TryHarvest(b, now, p.GetEitr(), Skill(p), Targets(near));
            Report(p, r, "harvest");
            if (!r.Ok) { return; }
            p.UseEitr(r.EitrCost);
            LastTargets = r.Hits.Count;
            HarvestNova(p.transform.position, Config.HarvestRadius);
            foreach (AreaHit h in r.Hits)
            {
                Character c;
                // Hits for ids not found nearby are skipped. Each hit staggers at 2 and uses the
                // Harvest lightning and spirit split.
                if (!byId.TryGetValue(h.TargetId, out c)) { continue; }
                PlagueBurst(BurstPoint(c), 1.4f);
                DealSpirit(p, b, c, h.Damage, cursed[h.TargetId], now, stagger: 2f, instant: true, harvest: true);
            }
            // Skill rises once per cast that hit anything, while the save is writable.
            if (r.Hits.Count > 0 && !RethemePlugin.Store.Locked) { p.RaiseSkill(Skills.SkillType.BloodMagic, 1.0f); }
        }

        private static void CastPestilence(Player p, NecromancerBuild b, double now)
        {
            List<Character> near = Hostiles(p.transform.position, Config.PestilenceRange)
                .GroupBy(IdOf).Select(g => g.First()).ToList();
            Dictionary<long, Character> byId = near.ToDictionary(IdOf);
            Dictionary<long, CurseKind?> cursed = near.ToDictionary(IdOf, c => Kit.Curses.KindOf(IdOf(c)));
            // The pit centre is the average position of the nearest cursed targets, at most the
            // configured number of them: cursed enemies at (0,0,0) and (4,0,2) centre it at
            // (2,0,1). Without cursed targets it sits on the player.
            List<Character> marked = near.Where(c => Kit.Curses.IsCursed(IdOf(c))).Take(Config.PestilenceMaxTargets).ToList();
            Vector3 pit = marked.Count > 0
                ? marked.Aggregate(Vector3.zero, (sum, c) => sum + c.transform.position) / marked.Count
                : p.transform.position;
            NecroResult r = Kit.TryPestilence(b, now, p.GetEitr(), Skill(p), Targets(near), pit.x, pit.y, pit.z);
            Report(p, r, "pestilence");
            if (!r.Ok) { return; }
            p.UseEitr(r.EitrCost);
            LastTargets = r.Hits.Count;
            // The pit state starts before damage, so a Reaping Chain cast is recorded before its
            // hits can kill anything.
            BeginPestilence(p, b, r, now);
            if (r.Hits.Count > 0) { PestilenceBoom(pit); }
            foreach (AreaHit h in r.Hits)
            {
                // Every hit target's body mapping is dropped before its damage lands.
                Cursed.Remove(h.TargetId);
                Character c;
                if (!byId.TryGetValue(h.TargetId, out c)) { continue; }
                PlagueBurst(BurstPoint(c), 2.2f, HellGreen);
                PestilencePop(BurstPoint(c));
                // Hits are tagged with ReapingMarker only under the reaping_chain tier-40 pick;
                // they stagger at 4 and use the Pestilence three-way split.
                DealSpirit(p, b, c, h.Damage, cursed[h.TargetId],
                    now, b.Tier40 == "reaping_chain" ? ReapingMarker : (short)0,
                    stagger: 4f, instant: true);
            }
            // The cloud pulses once right at cast time, without waiting for the next tick.
            PulseDeathCloud(p, b, now);
            if (r.Hits.Count > 0 && !RethemePlugin.Store.Locked) { p.RaiseSkill(Skills.SkillType.BloodMagic, 1.0f); }
        }

        private static void CastBind(Player p, NecromancerBuild b, double now)
        {
            Vector3 pos = p.transform.position;
            NecroResult r = Kit.TryBindSpectre(b, now, p.GetEitr(), pos.x, pos.y, pos.z);
            Report(p, r, "bind_spectre");
            if (!r.Ok) { return; }
            p.UseEitr(r.EitrCost);
            // A replaced spectre's body is removed before the new one is spawned.
            if (r.ReplacedSpectre) { Remove(SpectreChar); }
            SpectreChar = null;
            // If the new body cannot be made, Kit drops the spectre and the Eitr just spent is
            // given back.
            if (!SpawnSpectre(p, r.Spectre))
            {
                Kit.SpectreGone();
                p.AddEitr(r.EitrCost); // refund: nothing was created
                p.Message(MessageHud.MessageType.TopLeft, "The spectre would not bind (creature not found)");
            }
        }

        internal static bool SpawnSpectre(Player p, SpectreState s)
        {
            // The spectre keeps the prefab, health fraction and damage scale stored in its Kit
            // state.
            Minion m = new Minion { Kind = MinionKind.Spectre, DamageScale = s.DamageScale };
            Character c = SpawnMinion(p, new[] { s.Prefab }, m, s.MaxHealth, s.HealthFraction);
            if (c == null) { return false; }
            SpectreChar = c;
            return true;
        }

        internal static void CastRevenant(Player p, NecromancerBuild b, double now)
        {
            // While a live Revenant is out, the capstone key gives it an order instead of casting.
            if (Kit.Revenant.Active && RevenantChar != null && !RevenantChar.IsDead())
            {
                OrderRevenant(p, now);
                return;
            }
            NecroResult r = Kit.TryRevenant(b, now, p.GetEitr(), FractionOf(RevenantChar));
            Report(p, r, "revenant");
            if (!r.Ok) { return; }
            // A Recall result removes the body without spending Eitr.
            if (r.Revenant == RevenantAction.Recall) { Remove(RevenantChar); RevenantChar = null; return; }
            p.UseEitr(r.EitrCost);
            // The Revenant spawns at the health fraction Kit holds for it.
            SpawnRevenant(p, b, Kit.Revenant.HealthFraction, now);
        }

        internal static void RecallRevenantForTest(Player p, NecromancerBuild b, double now)
        {
            if (!Kit.Revenant.Active) { return; }
            // Test recall: Kit is asked to act on the live Revenant and the body is then removed.
            Kit.TryRevenant(b, now, p.GetEitr(), FractionOf(RevenantChar));
            Remove(RevenantChar);
            RevenantChar = null;
        }

        private static void SpawnRevenant(Player p, NecromancerBuild b, float frac, double now)
        {
            MinionStats stats = Kit.RevenantStats(b);
            Minion m = new Minion { Kind = MinionKind.Revenant, Stats = stats };
            Character c = SpawnMinion(p, RevenantPrefabs, m, stats.Health, frac);
            if (c == null)
            {
                // A failed spawn hands the intended fraction back to Kit as a dismissal.
                Kit.DismissRevenant(frac);
                p.Message(MessageHud.MessageType.TopLeft, "The Revenant would not rise (creature not found)");
                return;
            }
            // The prefab's native scale is kept, so later rescaling multiplies from the original
            // and does not compound.
            m.SpawnScale = c.transform.localScale;
            if (stats.Scale != 1f) { c.GetComponent<ZNetView>().SetLocalScale(m.SpawnScale * stats.Scale); }
            RevenantChar = c;
            // Kit is told whether thralls now have a live bonded host.
            Kit.Thralls.GrantBondedHost(b, IsLiveRevenant(c), now);
        }

        internal static string ThrallCountText()
        {
            NecromancerBuild b = Build;
            if (b == null) { return ""; }
            int capped = Kit.Thralls.CappedCount;
            int overflow = Kit.Thralls.Count - capped;
            // For example, with 3 thralls within the cap of 3 and 5 in total, the text reads "3/3
            // +2".
            return $"{capped}/{Kit.Rules.ThrallCap(b)}" + (overflow > 0 ? $" +{overflow}" : "");
        }

        internal static float? SoonestThrallSeconds()
        {
            double? first = Kit.Thralls.SoonestExpiry;
            // Seconds until the next thrall expiry, never below zero; null when no thrall is
            // timed.
            return first == null ? (float?)null : Mathf.Max(0f, (float)(first.Value - Now));
        }

        internal static float SoonestThrallShade()
        {
            NecromancerBuild b = Build;
            if (b == null) { return 0f; }
            double? first = Kit.Thralls.SoonestExpiry;
            if (!first.HasValue) { return 0f; }
            double lifetime = Math.Max(1.0, Kit.Rules.ThrallLifetime(b));
            // Rises from 0 for a fresh thrall to 1 for one about to expire: 15 s left of a 60 s
            // lifetime gives 0.75. The lifetime is floored at 1 s.
            return Mathf.Clamp01(1f - ((float)((first.Value - Now) / lifetime)));
        }

        internal static string Status()
        {
            NecromancerBuild b = Build;
            if (b == null) { return ""; }
            // Thrall counts are not part of this line.
            return (Kit.Spectre == null ? "" : "  Spectre") +
                (LichActive ? $"  Lich {LichRemaining:0}s" : "") +
                (Shield.Pool > 0f ? $"  Bone Shield {Shield.Pool:0}" : "");
        }

        internal static void RaiseKey(Player p, KeyCode key)
        {
            // A press records the game time and resets hold state; a negative recorded time means
            // no press is in progress.
            if (Input.GetKeyDown(key)) { _kDown = Time.time; _holding = false; _holdStopped = false; }
            if (_kDown < 0f || !Input.GetKeyUp(key)) { return; }
            // A release counts as a tap only when the hold phase never began.
            if (!_holding) { TapK(p); }
            _kDown = -1f;
            _holding = false;
        }

        private static void HoldKey(Player p, double now)
        {
            // Nothing happens until the key has been down for HoldSeconds, and nothing more after
            // a stop in this press.
            if (_kDown < 0f || _holdStopped || Time.time - _kDown < HoldSeconds) { return; }
            NecromancerBuild b = Build;
            if (!_holding) { _holding = true; }
            // When a tap would mean recall, holding stops instead of raising.
            if (Kit.Thralls.Tap(b) == TapKAction.Recall) { _holdStopped = true; return; }
            NecromancerFailure why;
            // Each call tries one quiet raise. RaiseTooSoon keeps the hold going, so raises come
            // at the rules' pace; any other refusal stops holding until the key is pressed again.
            if (!TryRaiseOne(p, b, now, true, out why) && why != NecromancerFailure.RaiseTooSoon)
            {
                _holdStopped = true; // held mashing never thins the pool and never pays at the cap
            }
        }

        internal static void TapK(Player p)
        {
            TapK(p, Now);
        }

        internal static void TapK(Player p, double now)
        {
            NecromancerBuild b = Build;
            if (b == null || p.IsDead() || p.InCutscene()) { return; }
            NecromancerFailure why;
            // A tap may replace the oldest thrall when at the cap, which held raising never asks
            // for.
            TryRaiseOne(p, b, now, false, out why, true);
        }

        internal static bool TryRaiseOne(Player p, NecromancerBuild b, double now, bool quiet, out NecromancerFailure why, bool replaceOldest = false)
        {
            why = NecromancerFailure.None;
            // A read-only save refuses every raise, reported as AbilityLocked.
            if (RethemePlugin.Store != null && RethemePlugin.Store.Locked)
            {
                why = NecromancerFailure.AbilityLocked;
                if (!quiet) { p.Message(MessageHud.MessageType.TopLeft, "Raise: your save is read-only (state unreadable)"); }
                return false;
            }
            RaiseResult result = Kit.TryRaise(b, now, p.GetHealth(), p.GetMaxHealth(), replaceOldest);
            // A replaced thrall's body is destroyed only when the raise succeeded.
            if (result.Ok && result.Replaced != null)
            {
                Character old;
                if (ThrallChars.TryGetValue(result.Replaced.Id, out old))
                {
                    ThrallChars.Remove(result.Replaced.Id);
                    Remove(old);
                }
            }
            if (!result.Ok)
            {
                why = result.Reason;
                LastRefusal = Why(result.Reason);
                // Quiet mode hides only RaiseTooSoon; every other refusal is still shown.
                if (!quiet || result.Reason != NecromancerFailure.RaiseTooSoon)
                {
                    p.Message(MessageHud.MessageType.TopLeft, "Raise: " + LastRefusal);
                }
                return false;
            }
            // If the body cannot spawn, SpawnThrall has already told Kit and no life is paid.
            if (!SpawnThrall(p, result.Thrall, result.Stats)) { return false; }
            float cost = result.LifeCost;
            if (cost > 0f)
            {
                if (Config.ThrallRaiseSkillGain > 0f) { p.RaiseSkill(Skills.SkillType.BloodMagic, Config.ThrallRaiseSkillGain); }
                // Health above 0.5 after paying is simply reduced: 10 health with a cost of 9.6
                // would leave 0.4, so that case goes down the kill path below.
                if (p.GetHealth() - cost > 0.5f)
                {
                    p.SetHealth(p.GetHealth() - cost);
                    if (DamageText.instance != null) { DamageText.instance.ShowText(DamageText.TextType.Normal, p.GetHeadPoint(), cost, true); }
                }
                else
                {
                    // Paying the raise would leave no health: kill through the regular damage path.
                    HitData kill = new HitData { m_point = p.GetCenterPoint(), m_dir = Vector3.up, m_hitType = HitData.HitType.Self };
                    // The self hit exceeds max plus current health, so it kills through the
                    // regular damage path and ignores PvP rules.
                    kill.m_damage.m_damage = p.GetMaxHealth() + p.GetHealth() + 1000f;
                    kill.m_ignorePVP = true;
                    p.Damage(kill);
                }
            }
            RethemePlugin.Logger.LogInfo($"[necromancer] raised {result.Thrall.Type} thrall for {cost:0.##} life");
            return true;
        }

        private static void KeepMinions(Player p, NecromancerBuild b, double now, double dt)
        {
            // If the capstone is no longer the Revenant, an active Revenant is dismissed with its
            // current health and its body removed.
            if (b.Capstone != "revenant" && Kit.Revenant.Active)
            {
                Kit.DismissRevenant(FractionOf(RevenantChar));
                Remove(RevenantChar); RevenantChar = null;
            }
            // Kit says the Revenant is active but no body exists, as after a restored save, so one
            // is spawned at Kit's stored fraction.
            if (Kit.Revenant.Active && RevenantChar == null) { SpawnRevenant(p, b, Kit.Revenant.HealthFraction, now); }

            // A missing spectre body is respawned at most every two seconds; if its creature
            // cannot be found, the spectre is dropped with a notice.
            if (Kit.Spectre != null && SpectreChar == null && now - _spectreCheck > 2.0)
            {
                _spectreCheck = now;
                if (!SpawnSpectre(p, Kit.Spectre))
                {
                    Kit.SpectreGone();
                    RethemePlugin.PendingNotice = "Your spectre's creature is missing from this game; it was dropped.";
                }
            }
            if (SpectreChar != null && Kit.Spectre != null)
            {
                SpectreState sp = Kit.Spectre;
                // Out-of-combat regen is a percentage of max health per second times dt: 200 max
                // at 2% per second over 0.5 s heals 2. The live fraction is then written back to
                // Kit.
                if (now - sp.LastCombat >= Config.SpectreRegenDelaySeconds && dt > 0)
                {
                    SpectreChar.Heal(SpectreChar.GetMaxHealth() * Config.SpectreRegenPctPerSecond * (float)dt, false);
                }
                sp.SetHealthFraction(FractionOf(SpectreChar));
            }

            // Any minion farther than 60 m from the player is moved back near them.
            foreach (Character c in new[] { RevenantChar, SpectreChar }.Concat(ThrallChars.Values))
            {
                if (c == null || Vector3.Distance(c.transform.position, p.transform.position) <= 60f) { continue; }
                Vector3? at;
                Minion m;
                // Thralls use the body-clearance search; companions use the generic point.
                if (ByChar.TryGetValue(c, out m) && m.Kind == MinionKind.Thrall) { at = SpawnPoint(p, c.GetCollider()); }
                else { at = CompanionSpawnPoint(p); }
                if (at == null) { continue; }
                c.transform.position = at.Value;
                // Follow-teleports must move the body before any cached physics-origin query sees it.
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Saved Revenant and spectre strings are read now and applied on the next active Tick,
        /// once a build exists; a missing key leaves the field null.
        /// </summary>
        internal static void StashSaved(Player p)
        {
            _loggingOut = false;
            p.m_customData.TryGetValue(RevenantKey, out _pendingRev);
            p.m_customData.TryGetValue(SpectreKey, out _pendingSpec);
            _hasPending = true;
        }

        /// <summary>
        /// Custom-data keys under which Save writes the Revenant and spectre state.
        /// </summary>
        internal const string RevenantKey = "retheme.necro.rev";
        internal const string SpectreKey = "retheme.necro.spec";
        private static string _pendingRev, _pendingSpec;
        private static bool _hasPending;

        private static void ApplyPending(NecromancerBuild b, Player p)
        {
            // Runs once per stash; the Revenant string must be exactly four fields starting with
            // rev1.
            if (!_hasPending) { return; }
            _hasPending = false;
            string[] r = _pendingRev?.Split('|');
            float hp; double ready;
            if (r != null && r.Length == 4 && r[0] == "rev1" && float.TryParse(r[2], out hp) && double.TryParse(r[3], out ready))
            {
                // The Revenant is restored as active only if the saved flag is 1 and the current
                // capstone is still the Revenant. A string that does not parse leaves Kit's state
                // untouched.
                Kit.Revenant.Restore(r[1] == "1" && b.Capstone == "revenant", hp, ready);
            }
            if (!string.IsNullOrEmpty(_pendingSpec))
            {
                // An unreadable spectre string is logged and the spectre dropped, not carried
                // forward.
                try { Kit.RestoreSpectre(SpectreState.Decode(_pendingSpec)); }
                catch (FormatException e)
                {
                    RethemePlugin.Logger.LogWarning($"[necromancer] saved spectre unreadable ({e.Message}); dropped");
                    Kit.RestoreSpectre(null);
                }
            }
            _pendingSpec = null; _pendingRev = null;
        }

        internal static void Save(Player p)
        {
            // While stashed data is still unapplied, saving is skipped, so Kit's empty state
            // cannot overwrite it.
            if (_hasPending) { return; }
            // For another class only the spectre key is removed; the Revenant key is left as it
            // was.
            if (!ClassGate.IsNecromancer) { p.m_customData.Remove(SpectreKey); return; }
            PetLifecycle rv = Kit.Revenant;
            float hp = RevenantChar != null ? FractionOf(RevenantChar) : rv.HealthFraction;
            // Format is rev1|active|fraction|readyAt: an inactive Revenant at full health with
            // ready time 0 is written as "rev1|0|1|0".
            p.m_customData[RevenantKey] = $"rev1|{(rv.Active ? 1 : 0)}|{hp:0.###}|{rv.ReadyAt:0.###}";
            if (Kit.Spectre != null)
            {
                // The live body's fraction is copied into the spectre state before it is encoded.
                if (SpectreChar != null) { Kit.Spectre.SetHealthFraction(FractionOf(SpectreChar)); }
                p.m_customData[SpectreKey] = Kit.Spectre.Encode();
            }
            else { p.m_customData.Remove(SpectreKey); }
        }

        // ---- Active mechanics ------------------------------------------------------------
        internal static bool LichActive;
        internal static double LichEndsAt;
        internal static UltimateResult LastUltimate;
        internal static readonly BoneShield Shield = new BoneShield();
        /// <summary>
        /// Seconds of Lich form left on the game clock; 0 when the form is off.
        /// </summary>
        internal static double LichRemaining { get { return LichActive ? Math.Max(0, LichEndsAt - Time.timeAsDouble) : 0; } }
        /// <summary>
        /// Run speed captured on the first Lich start, or -1 when not captured, so repeated starts
        /// scale the original speed.
        /// </summary>
        private static float _lichBaseRun = -1f;
        internal static string LastLaugh = "";
        private const string RattleSound = "sfx_skeleton_big_alerted";

        /// <summary>
        /// Test readings: heal shared with minions in total, the last overheal, and the number of
        /// minions healed.
        /// </summary>
        internal static float LastShared, LastOverheal;
        internal static int LastSharedCount;

        internal static void CastUltimate(Player p)
        {
            if (p == null) { return; }
            NecromancerBuild build = Build;
            // The ultimate needs a build, a living player outside a cutscene, an available
            // ultimate and a chosen pick.
            if (build == null || p.IsDead() || p.InCutscene() || !RethemePlugin.State.IsUltimateAvailable ||
                !RethemePlugin.State.HasUltimatePick) { return; }
            // The core state applies its own cooldown; a cooldown refusal shows the remaining
            // seconds, and any other refusal shows its reason.
            UltimateResult result = RethemePlugin.State.TryNecromancerUltimate(Config, DateTimeOffset.UtcNow);
            LastUltimate = result;
            if (!result.Ok)
            {
                p.Message(MessageHud.MessageType.TopLeft, result.Reason == Core.Failure.UltimateOnCooldown
                    ? $"Ultimate: on cooldown ({RethemePlugin.State.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow)}s)"
                    : $"Ultimate: {result.Reason}");
                return;
            }
            if (result.Ability == "lich_form") { StartLich(p, build); }
            else if (result.Ability == "final_oath") { StartFinalOath(p, build); }
        }

        /// <summary>
        /// Contact radius in metres between a ghost and a target.
        /// </summary>
        internal const float FinalOathHitDistance = 1f;
        /// <summary>
        /// Ghosts move on the ground plane; only their visual sits this far above it.
        /// </summary>
        private const float GhostVisualHeight = 0.9f;

        /// <summary>
        /// A homing ghost. Its heading is in degrees measured from +x toward +z, matching the
        /// cosine and sine step in TickFinalOath; a null target means it flies straight.
        /// </summary>
        private sealed class OathGhost
        {
            internal readonly GameObject Visual;
            internal float Heading;
            internal Vector3 Position;
            internal Character Target;

            internal OathGhost(Vector3 at, float heading)
            {
                Position = at;
                Heading = heading;
                Visual = SpiritVisual.CreateOathGhost(at + Vector3.up * GhostVisualHeight);
            }
        }

        /// <summary>
        /// OathCandidates and OathCandidatePositions are rebuilt together each tick and share
        /// indices, which the index-based predicate and PickTarget depend on.
        /// </summary>
        private static readonly List<OathGhost> OathGhosts = new List<OathGhost>();
        private static readonly List<Character> OathCandidates = new List<Character>();
        private static readonly List<ValueTuple<float, float>> OathCandidatePositions = new List<ValueTuple<float, float>>();
        private static Player _oathCaster;
        private static ZNetScene _oathScene;
        private static double _oathEndsAt;
        private static double _oathLastTick;
        private static float _oathGhostDamage;
        private static readonly Predicate<int> OathCandidateIsValid = index => IsOathTarget(OathCandidates[index]);

        internal static int FinalOathGhostsAlive { get { return OathGhosts.Count; } }

        private static void StartFinalOath(Player caster, NecromancerBuild build)
        {
            // Any earlier volley is cleared first. Caster and scene are recorded so a change of
            // either ends the volley.
            ClearFinalOath();
            _oathCaster = caster;
            _oathScene = ZNetScene.instance;
            _oathLastTick = Time.timeAsDouble;
            _oathEndsAt = _oathLastTick + Config.FinalOathLifetimeSeconds;
            int ghosts = Kit.Rules.FinalOathGhostCount(build);
            _oathGhostDamage = Kit.Rules.FinalOathGhostDamage(build);
            for (int index = 0; index < ghosts; index++)
            {
                // Every ghost starts at the caster's position, with its heading chosen by
                // FinalOathMath for its index in the volley.
                OathGhosts.Add(new OathGhost(caster.transform.position,
                    FinalOathMath.LaunchHeading(index, ghosts)));
            }
        }

        internal static void ClearFinalOath()
        {
            // Visuals are destroyed and the caster cleared; TickFinalOath then exits early until
            // the next start.
            foreach (OathGhost ghost in OathGhosts)
            {
                if (ghost.Visual != null) { UnityEngine.Object.Destroy(ghost.Visual); }
            }
            OathGhosts.Clear();
            OathCandidates.Clear();
            OathCandidatePositions.Clear();
            _oathCaster = null;
            _oathScene = null;
        }

        private static bool IsOathTarget(Character c)
        {
            // A valid target must be eligible, alive and following no one; a creature without a
            // network view passes the follow test.
            return IsEligible(c) && c.GetHealth() > 0f &&
                string.IsNullOrEmpty(c.GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_follow, ""));
        }

        internal static int FinalOathGhostsTargeting(Character target)
        {
            return OathGhosts.Count(ghost => ghost.Target == target);
        }

        private static void TickFinalOath(Player player)
        {
            // Returns at once when no volley exists.
            if (_oathCaster == null && OathGhosts.Count == 0) { return; }
            double now = Time.timeAsDouble;
            NecromancerBuild build = Build;
            // The volley ends if the player changed or died, the build or scene is gone or
            // changed, the lifetime is over, or no ghosts remain.
            if (player == null || player != _oathCaster || player.IsDead() || build == null ||
                _oathScene == null || _oathScene != ZNetScene.instance ||
                now >= _oathEndsAt || OathGhosts.Count == 0) { ClearFinalOath(); return; }
            // Zero or negative elapsed time skips the tick without moving anything.
            float delta=(float)(now-_oathLastTick);if(delta<=0){return;} _oathLastTick=now;
            OathCandidates.Clear(); OathCandidatePositions.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsOathTarget(c)) { continue; }
                Vector3 at = c.transform.position;
                OathCandidates.Add(c); OathCandidatePositions.Add(new ValueTuple<float, float>(at.x, at.z));
            }
            // Iterates backwards so ghosts can be removed by index during the loop; a ghost whose
            // visual was destroyed elsewhere is dropped.
            for (int index = OathGhosts.Count - 1; index >= 0; index--)
            {
                OathGhost ghost = OathGhosts[index];
                if (ghost.Visual == null) { OathGhosts.RemoveAt(index); continue; }
                Vector3 here = ghost.Position;
                // A ghost retargets when its target is invalid or more than the fallback radius
                // away on the ground plane.
                if (!IsOathTarget(ghost.Target) || PlanarOffset(here, ghost.Target.transform.position).sqrMagnitude
                    > Config.FinalOathFallbackRadius * Config.FinalOathFallbackRadius)
                {
                    // Lost means the ghost had a target reference whose body is now destroyed,
                    // dead or at zero health; the object cast bypasses Unity's
                    // destroyed-equals-null check.
                    bool lost = (object)ghost.Target != null && (ghost.Target == null || ghost.Target.IsDead() || ghost.Target.GetHealth() <= 0f);
                    // A lost ghost searches only forward within the fallback radius. Otherwise it
                    // tries the wider seek radius first, then the forward fallback.
                    int? chosen = FinalOathMath.PickTarget(here.x, here.z, ghost.Heading,
                        lost ? Config.FinalOathFallbackRadius : Config.FinalOathSeekRadius,
                        OathCandidatePositions, forwardOnly: lost, eligible: OathCandidateIsValid);
                    if (!chosen.HasValue && !lost)
                    {
                        chosen = FinalOathMath.PickTarget(here.x, here.z, ghost.Heading,
                            Config.FinalOathFallbackRadius, OathCandidatePositions, forwardOnly: true, eligible: OathCandidateIsValid);
                    }
                    // A lost ghost with nothing found keeps its stale reference, so it stays lost
                    // and keeps searching forward on later ticks.
                    if (chosen.HasValue) { ghost.Target = OathCandidates[chosen.Value]; }
                    else if (!lost) { ghost.Target = null; }
                }
                if (IsOathTarget(ghost.Target))
                {
                    // Heading toward the target, in the same degrees from +x toward +z, turned at
                    // most at the configured rate per second.
                    Vector3 toTarget = PlanarOffset(here, ghost.Target.transform.position);
                    float wanted = Mathf.Atan2(toTarget.z, toTarget.x) * Mathf.Rad2Deg;
                    ghost.Heading = FinalOathMath.SteerHeading(ghost.Heading, wanted,
                        Config.FinalOathTurnDegreesPerSecond, delta);
                }
                float radians = ghost.Heading * Mathf.Deg2Rad;
                // Distance per tick is speed times elapsed time: 12 m/s over 0.05 s moves 0.6 m.
                Vector3 step = new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians)) *
                    (Config.FinalOathSpeed * delta);
                // A contact along this tick's step consumes the ghost and hits the victim;
                // otherwise the ghost advances and its visual follows.
                Character victim = FirstOathContact(here, step);
                if (victim != null)
                {
                    UnityEngine.Object.Destroy(ghost.Visual); OathGhosts.RemoveAt(index);
                    HitFinalOath(player, build, victim);
                }
                else
                {
                    ghost.Position += step;
                    ghost.Visual.transform.position = ghost.Position + Vector3.up * GhostVisualHeight;
                }
            }
            // The volley ends once every ghost is spent.
            if (OathGhosts.Count == 0) { ClearFinalOath(); }
        }

        private static Vector3 PlanarOffset(Vector3 from, Vector3 to)
        {
            return new Vector3(to.x - from.x, 0f, to.z - from.z);
        }

        private static Character FirstOathContact(Vector3 from, Vector3 step)
        {
            // Sweeps a 1 m circle along the step. A candidate already within 1 m is returned at
            // once in list order; otherwise the earliest entry point along the step wins.
            Character result = null; float nearest = float.PositiveInfinity;
            float distance = step.magnitude; Vector3 direction = distance <= 0f ? Vector3.zero : step / distance;
            foreach (Character c in OathCandidates)
            {
                if (c == null || c.IsDead() || c.GetHealth() <= 0f) { continue; }
                // The offset keeps height, so a vertical gap counts toward the lateral distance.
                Vector3 offset = c.transform.position - from;
                // One metre is already a collision for the one-tick sweep.
                if (offset.sqrMagnitude <= FinalOathHitDistance * FinalOathHitDistance) { return c; }
                if (distance <= 0f) { continue; }
                float along = Vector3.Dot(offset, direction); if (along <= 0f) { continue; }
                float lateralSquared = (offset - along * direction).sqrMagnitude;
                if (lateralSquared > FinalOathHitDistance * FinalOathHitDistance) { continue; }
                // A target 3 m ahead and 0.6 m to the side gives an entry at 3 − √(1 − 0.36) =
                // 2.2, a hit for any step of at least 2.2 m.
                float entry = along - Mathf.Sqrt(FinalOathHitDistance * FinalOathHitDistance - lateralSquared);
                if (entry <= distance && entry < nearest) { nearest = entry; result = c; }
            }
            return result;
        }

        private static void HitFinalOath(Player caster, NecromancerBuild build, Character victim)
        {
            long id = IdOf(victim);
            double now = Now;
            // Kit returns the damage and whether the victim became cursed. On a new curse,
            // mappings Kit no longer holds are purged before the victim is added.
            var hit = Kit.OnFinalOathHit(build, now, id, IdOf(caster), Skill(caster), true, victim.IsBoss(),
                _oathGhostDamage);
            if (hit.Item2)
            {
                foreach (long old in Cursed.Keys.Where(key => !Kit.Curses.IsCursed(key)).ToList()) { Cursed.Remove(old); }
                Cursed[id] = victim;
            }
            // Ghost hits use the Harvest lightning and spirit split and siphon only when the
            // victim is cursed.
            DealSpirit(caster, build, victim, hit.Item1, Kit.Curses.KindOf(id), now, instant: true, harvest: true);
            if (!RethemePlugin.Store.Locked) { caster.RaiseSkill(Skills.SkillType.BloodMagic, 1.0f); }
        }

        private static void StartLich(Player p, NecromancerBuild build)
        {
            // A restart ends the current form without linger, clearing the shield before it is
            // held again.
            if (LichActive) { EndLich(p, false); }
            LichActive = true;
            double duration = Kit.Rules.LichDuration(build);
            LichEndsAt = Time.timeAsDouble + duration;
            Kit.Siphon.Lich = true;
            Shield.Hold();
            if (_lichBaseRun < 0f) { _lichBaseRun = p.m_runSpeed; }
            // The speed is derived from the captured base: 7 with a 0.3 bonus gives 9.1 on every
            // start.
            p.m_runSpeed = _lichBaseRun * (1f + Config.LichRunSpeedBonus);
            // A failed model swap is logged but the form still starts; the laugh records the sound
            // name, or empty if it could not play.
            bool swapped = LichSwapSpike.Swap(p);
            if (!swapped) { RethemePlugin.Logger.LogWarning($"[lich] model swap did not apply: {LichSwapSpike.LastNote}"); }
            DarkPuff(p.transform.position + Vector3.up * GhostVisualHeight, Config.LichSmokeScale);
            LastLaugh = Laugh(p.transform.position + Vector3.up * 1.6f);
            RethemePlugin.Logger.LogInfo($"[lich] form for {duration:0.#}s (swap {swapped}, laugh {(LastLaugh.Length > 0 ? LastLaugh : "none")})");
        }

        internal static void EndLich(Player p, bool linger)
        {
            // With no form, no fill window and no active shield, only the siphon Lich flag is
            // cleared.
            if (!LichActive && !BoneShieldCanFill(Time.timeAsDouble) && !Shield.Active(Time.timeAsDouble))
            { Kit.Siphon.Lich = false; return; }
            bool wasActive = LichActive;
            LichActive = false; LichEndsAt = 0; Kit.Siphon.Lich = false;
            // Run speed returns to the captured base and the base is forgotten. The model is
            // restored even when the form was not active.
            if (p != null && _lichBaseRun >= 0f) { p.m_runSpeed = _lichBaseRun; }
            _lichBaseRun = -1f;
            if (wasActive && p != null) { DarkPuff(p.transform.position + Vector3.up * GhostVisualHeight, Config.LichSmokeScale * 0.7f); }
            LichSwapSpike.Restore(p);
            // Linger keeps the shield for the configured window after a natural expiry; any other
            // ending clears it.
            if (linger) { Shield.StartLinger(Time.timeAsDouble, Config.LichShieldLingerSeconds); }
            else { Shield.Clear(); }
            if (wasActive) { RethemePlugin.Logger.LogInfo($"[lich] form ended, shield {Shield.Pool:0.#} {(linger ? "lingering" : "cleared")}"); }
        }

        // Spawns one pooled effect; a missing prefab yields null instead of failing the cast.
        private static GameObject[] Create(string prefabName, Vector3 point)
        {
            // The effect list holds just this prefab; a missing prefab is logged and yields null.
            GameObject prefab = RewardCues.Find(prefabName);
            if (prefab == null) { RethemePlugin.Logger.LogWarning($"[lich] effect {prefabName} not found"); return null; }
            EffectList list = new EffectList();
            list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } };
            return list.Create(point, Quaternion.identity, null, 1f, -1, default(ZDOID));
        }

        private static string Laugh(Vector3 point)
        {
            // Returns the sound name when the effect was created, empty otherwise.
            return Create(RattleSound, point) != null ? RattleSound : "";
        }

        private static void DarkPuff(Vector3 point, float scale)
        {
            // Each spawned object is stripped of damage, scaled, darkened, given a stretched
            // particle life and capped to the configured lifetime.
            GameObject[] made = Create("smokebomb_explosion", point);
            if (made == null) { return; }
            foreach (GameObject go in made)
            {
                if (go == null) { continue; }
                // The puff is visual only: strip anything that could deal damage.
                StripDamage(go);
                go.transform.localScale *= scale;
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    m.startColor = new Color(0.03f, 0.03f, 0.05f, 0.92f);
                    m.startLifetimeMultiplier *= Config.LichSmokeLifetime;
                }
                TimedDestruction auto = go.GetComponent<TimedDestruction>();
                if (auto != null) { auto.m_timeout = Mathf.Min(auto.m_timeout, Config.LichSmokeSeconds); }
            }
        }

        private static void LichTick(Player p)
        {
            // Expiry ends the form with linger, so the shield stays for the linger window.
            if (LichActive && Time.timeAsDouble >= LichEndsAt) { EndLich(p, true); return; }
            // Outside the form, Shield.Active is called while a pool remains; its result is
            // discarded.
            if (!LichActive && Shield.Pool > 0f) { Shield.Active(Time.timeAsDouble); }
        }

        // The shield only fills while the Lich form or its lingering window lasts.
        internal static bool BoneShieldCanFill(double now) { return LichActive || Shield.Lingering(now); }

        internal static void FillBoneShield(Character player, float amount)
        {
            float max = player.GetMaxHealth();
            // Overheal is the part beyond missing health: 90 of 100 health with a 25 heal gives 15
            // for the shield.
            LastOverheal = Math.Max(0f, amount - Math.Max(0f, max - player.GetHealth()));
            if (LastOverheal <= 0f) { return; }
            NecromancerBuild build = Build;
            if (build == null) { return; }
            // Shield fill is capped at the configured share of max health and scaled by the
            // build's fill multiplier.
            Shield.Fill(LastOverheal, max * Config.LichShieldMaxPct, Time.timeAsDouble,
                Kit.Rules.LichShieldFillMultiplier(build));
        }

        // As a Lich, each drain heal is shared with every minion within the configured radius.
        private static void ShareLichDrain(Player p, float share)
        {
            // Each living minion within the radius gets the full share: 5 shared with 3 minions
            // adds 15 to LastShared.
            if (share <= 0f) { return; }
            int given = 0;
            foreach (Character c in Minions())
            {
                if (c == null || c.IsDead()) { continue; }
                if ((c.transform.position - p.transform.position).sqrMagnitude > Config.LichMinionShareRadius * Config.LichMinionShareRadius) { continue; }
                c.Heal(share, true);
                given++;
            }
            LastShared += share * given;
            LastSharedCount = given;
        }

        private static IEnumerable<Character> Minions()
        {
            // Yields live thralls, then the Revenant and the spectre if present; the caller skips
            // dead ones.
            foreach (Character c in ThrallList) { yield return c; }
            if (RevenantChar != null) { yield return RevenantChar; }
            if (SpectreChar != null) { yield return SpectreChar; }
        }

        internal static void DrainForTest(Player p, float damage, long targetId)
        {
            NecromancerBuild b = Build;
            if (b == null) { return; }
            // Test path running a Spell-source drain through Kit and Heal, as a Wither hit does.
            Heal(p, Kit.OnDamageDealt(b, SiphonSource.Spell, damage, targetId, p.GetHealth(), p.GetMaxHealth(), Now));
        }

        internal static void ResetLichForTest()
        {
            // Ends the form without linger and zeroes the Lich test readings.
            EndLich(Player.m_localPlayer, false);
            Shield.Clear(); LastShared = LastOverheal = 0; LastSharedCount = 0; LastUltimate = null;
        }

        /// <summary>
        /// Game time when the raise key went down, or −1 when it is not held.
        /// </summary>
        private static float _kDown = -1f;

        // ---- Wither: the fired, slowing bolt ---------------------------------------------

        internal static bool IsOozed(Character c) { return c != null && Oozed.ContainsKey(c); }

        // Wither fires a visible dark ball from the staff in the given or aimed direction.
        internal static void LaunchOoze(Player p, HitData hit, Vector3? dir)
        {
            // Launches the configured tar-ball source at the configured speed multiplier. If the
            // source is missing, a staff fireball carries the same HitData at normal speed with no
            // restyling.
            if (!BasicBolt.Launch(p, hit, OozeSource, 0f, dir, null, false, Config.WitherSpeedMultiplier))
            {
                RethemePlugin.Logger.LogWarning("[wither] tar ball source not found; falling back to the staff bolt");
                BasicBolt.Launch(p, hit, "StaffFireball", 0f, dir, null, false, 1f);
                LastOozeBall = null;
                return;
            }
            LastOozeBall = BasicBolt.LastLaunched;
            if (LastOozeBall != null)
            {
                Projectile tuned = LastOozeBall.GetComponent<Projectile>();
                if (tuned != null)
                {
                    // Logs the projectile's area, lifetime, gravity and spawn-on-hit prefab as
                    // launched.
                    RethemePlugin.Logger.LogInfo($"[wither] tar ball: aoe {tuned.m_aoe}, ttl {tuned.m_ttl}, gravity {tuned.m_gravity}, spawnOnHit {(tuned.m_spawnOnHit != null ? tuned.m_spawnOnHit.name : "none")}");
                }
            }
            // Scale and gravity come from config; a scale of 1 leaves the ball as it is.
            if (LastOozeBall != null && Config.WitherBallScale != 1f) { LastOozeBall.transform.localScale *= Config.WitherBallScale; }
            Projectile shot = LastOozeBall != null ? LastOozeBall.GetComponent<Projectile>() : null;
            if (shot != null) { shot.m_gravity = Config.WitherBallGravity; }
            if (LastOozeBall != null) { DarkBolt(LastOozeBall); }
        }

        private static readonly Color BoltViolet = new Color(0.5f, 0.15f, 0.8f, 0.95f);

        /// <summary>
        /// Hides mesh renderers, tints particles violet, destroys any area damage component on the
        /// ball, and adds a fading violet trail and a point light.
        /// </summary>
        private static void DarkBolt(GameObject ball)
        {
            // No white orb: the projectile's own mesh steps aside and the FX are recoloured
            // dark.
            foreach (Renderer mesh in ball.GetComponentsInChildren<Renderer>(true))
            {
                if (mesh is MeshRenderer || mesh is SkinnedMeshRenderer) { mesh.enabled = false; }
            }
            foreach (ParticleSystem ps in ball.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                m.startColor = new Color(BoltViolet.r, BoltViolet.g, BoltViolet.b, 0.35f);
            }
            foreach (Aoe strike in ball.GetComponentsInChildren<Aoe>(true)) { UnityEngine.Object.Destroy(strike); }
            TrailRenderer trail = ball.AddComponent<TrailRenderer>();
            trail.time = 0.3f; trail.minVertexDistance = 0.05f;
            trail.startWidth = 0.2f; trail.endWidth = 0f;
            trail.sharedMaterial = LanceBeam.StreakMaterial();
            trail.startColor = BoltViolet; trail.endColor = new Color(0.1f, 0.02f, 0.2f, 0f);
            GameObject glow = new GameObject("RethemeBoltGlow");
            glow.transform.SetParent(ball.transform, false);
            Light l = glow.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(0.6f, 0.25f, 1f); l.range = 4f; l.intensity = 1.6f;
        }

        internal static float LastOozeSlow;
        internal static GameObject LastOozeBall;
        internal const string OozeSource = "blobtar_attack";
        /// <summary>
        /// Per slowed creature: its original speed, run and walk values, plus the Time.time at
        /// which this slow ends.
        /// </summary>
        private static readonly Dictionary<Character, ValueTuple<float, float, float, float>> Oozed =
            new Dictionary<Character, ValueTuple<float, float, float, float>>();

        internal static void OozeSlow(Character c)
        {
            if (c == null || c.IsDead()) { return; }
            // Bosses take a scaled slow: 0.5 with a boss factor of 0.5 gives 0.25, so speeds drop
            // to 75%.
            float factor = Config.WitherSlow * (c.IsBoss() ? Config.WitherSlowBossFactor : 1f);
            if (factor <= 0f || Config.WitherSlowSeconds <= 0) { return; }
            ValueTuple<float, float, float, float> original;
            // Originals are captured only on the first slow, so refreshing a slow scales the true
            // speeds and never compounds.
            if (!Oozed.TryGetValue(c, out original))
            {
                original = new ValueTuple<float, float, float, float>(c.m_speed, c.m_runSpeed, c.m_walkSpeed, 0f);
            }
            float scale = 1f - Mathf.Clamp01(factor);
            c.m_speed = original.Item1 * scale;
            c.m_runSpeed = original.Item2 * scale;
            c.m_walkSpeed = original.Item3 * scale;
            float until = Time.time + (float)Config.WitherSlowSeconds;
            // A refresh replaces the end time, and a new coroutine starts for every call.
            Oozed[c] = new ValueTuple<float, float, float, float>(original.Item1, original.Item2, original.Item3, until);
            LastOozeSlow = factor;
            RethemePlugin.Instance.StartCoroutine(RunOoze(c, until));
        }

        // Restores the original speeds when this slow ends, unless a newer slow has replaced it.
        private static IEnumerator RunOoze(Character c, float until)
        {
            // Each coroutine watches only its own end time. A newer slow stores a different time,
            // so the older coroutine exits without restoring anything.
            while (Time.time < until)
            {
                yield return null;
                // A destroyed or dead creature stops the wait; its entry is then removed and
                // speeds are restored only if the body still exists.
                if (c == null || c.IsDead()) { break; }
                ValueTuple<float, float, float, float> current;
                if (!Oozed.TryGetValue(c, out current) || current.Item4 != until) { yield break; }
            }
            ValueTuple<float, float, float, float> original;
            if (!Oozed.TryGetValue(c, out original) || original.Item4 != until) { yield break; }
            Oozed.Remove(c);
            if (c == null) { yield break; }
            c.m_speed = original.Item1; c.m_runSpeed = original.Item2; c.m_walkSpeed = original.Item3;
        }

        internal static void ClearOozeForTest()
        {
            // Puts back the original speeds of every slowed creature that still exists, then
            // forgets them all.
            foreach (KeyValuePair<Character, ValueTuple<float, float, float, float>> kv in Oozed)
            {
                if (kv.Key != null) { kv.Key.m_speed = kv.Value.Item1; kv.Key.m_runSpeed = kv.Value.Item2; kv.Key.m_walkSpeed = kv.Value.Item3; }
            }
            Oozed.Clear();
        }
        /// <summary>
        /// Tags Reaping Chain hits and their burning ticks so ResolveReapingDeath can recognise
        /// them.
        /// </summary>
        internal const short ReapingMarker = 7705;
        /// <summary>
        /// Deaths within this many wall-clock seconds of the cast count for Reaping Chain even
        /// without a tagged last hit.
        /// </summary>
        private const double ReapingBurnWindowSeconds = 12.0;
        private static double _reapingCastAt;
        /// <summary>
        /// Pestilence pit state: the cloud, its visual, the owner and scene it belongs to, the
        /// reaping cast and the next pulse time.
        /// </summary>
        private static CurseCloud _deathCloud;
        private static GameObject _cloudVisual;
        private static Player _pestilenceOwner;
        private static ZNetScene _pestilenceScene;
        private static NecroResult _reapingCast;
        private static double _nextCloudPoll;

        internal static bool DeathCloudActive { get { return _deathCloud != null; } }
        internal static ReapingChain LastReaping { get; private set; }
        internal static float ReapingRefundTotal { get; private set; }

        private static CurseCandidate[] CurseCandidates(Vector3 point, List<Character> candidates)
        {
            // Each candidate carries its id, its distance from the point, and a boss flag, for Kit
            // to choose spread targets.
            return candidates.Select(c => new CurseCandidate(IdOf(c),
                Vector3.Distance(point, c.transform.position), c.IsBoss(), true)).ToArray();
        }

        private static void BindCurses(IReadOnlyList<CurseApplication> applications,
            List<Character> candidates, Character origin = null)
        {
            foreach (CurseApplication application in applications)
            {
                // Curses Kit evicted are unmapped first. Applications whose target is not among
                // the candidates are skipped.
                if (application.Evicted is long evicted) { Cursed.Remove(evicted); }
                Character target = candidates.Find(c => IdOf(c) == application.TargetId);
                if (target == null) { continue; }
                Cursed[application.TargetId] = target;
                // A spread from a known origin draws a short line between the two creatures.
                if (origin != null) { SpreadVisual(origin.GetCenterPoint(), target.GetCenterPoint()); }
            }
        }

        private static void SpreadCloudCurse(Player p, NecromancerBuild b, Character origin,
            CurseTick tick, double now)
        {
            // Spreads only under spreading_wither, and only for ticks from the cloud or ticks one
            // hop out.
            if (b.Tier30 != "spreading_wither" || (!tick.FromCloud && tick.CloudSpreadHops != 1)) { return; }
            Vector3 point = origin.transform.position;
            List<Character> near = Hostiles(point, Config.SpreadingWitherRadius);
            BindCurses(Kit.SpreadCloudTick(b, tick, now, Skill(p), CurseCandidates(point, near)), near, origin);
        }

        private static void BeginPestilence(Player p, NecromancerBuild b, NecroResult cast, double now)
        {
            // A new cast replaces any earlier pit and resets the Reaping readings and refund
            // total.
            ClearPestilence();
            LastReaping = default(ReapingChain);
            ReapingRefundTotal = 0f;
            _pestilenceOwner = p;
            _reapingCastAt = now;
            _pestilenceScene = ZNetScene.instance;
            // The cast is kept for Reaping Chain only when that tier-40 pick is active; without a
            // cloud in the result, no pit is created.
            if (b.Tier40 == "reaping_chain") { _reapingCast = cast; }
            CurseCloud created = cast.Cloud;
            if (created == null) { return; }
            _deathCloud = created;
            _nextCloudPoll = now;
            _cloudVisual = CloudVisual(new Vector3(created.X, created.Y, created.Z), created.Radius);
        }

        // A pit outlives the cast, but not its caster or the scene it was cast in.
        private static void MaintainPestilence(Player player)
        {
            // Returns at once when no pit state exists.
            if (_pestilenceOwner == null && _deathCloud == null && _reapingCast == null) { return; }
            // The pit ends if its owner changed, died, lost the class or is logging out, or if the
            // scene changed.
            if (!Owns(player) || player != _pestilenceOwner || player.IsDead() || _loggingOut ||
                _pestilenceScene == null || _pestilenceScene != ZNetScene.instance) { ClearPestilence(); }
        }

        internal static void PulseDeathCloud(Player p, NecromancerBuild b, double now)
        {
            CurseCloud cloud = _deathCloud;
            if (cloud == null) { return; }
            // The cloud clears at expiry or once the build no longer has the death_cloud pick.
            if (now >= cloud.ExpiresAt || b.Tier40 != "death_cloud") { ClearDeathCloud(); return; }
            if (now < _nextCloudPoll) { return; }
            Vector3 point = new Vector3(cloud.X, cloud.Y, cloud.Z);
            List<Character> near = Hostiles(point, cloud.Radius);
            BindCurses(Kit.PulseCloud(b, cloud, now, IdOf(p), Skill(p), CurseCandidates(point, near)), near);
            double cadence = Config.DeathCloudPulseSeconds;
            // Pulses stay on a fixed beat and missed beats are skipped: next 10, cadence 2 and now
            // 15.3 give 10 + (2 + 1) × 2 = 16. A cadence of zero or less means one pulse for the
            // cloud's whole life.
            _nextCloudPoll = cadence > 0
                ? _nextCloudPoll + (Math.Floor((now - _nextCloudPoll) / cadence) + 1.0) * cadence
                : cloud.ExpiresAt;
        }

        private static void ClearDeathCloud()
        {
            // Clears the cloud and destroys its visual.
            _deathCloud = null;
            _nextCloudPoll = 0;
            if (_cloudVisual != null) { UnityEngine.Object.Destroy(_cloudVisual); }
            _cloudVisual = null;
        }

        internal static void ClearPestilence()
        {
            // Clears the cloud, the reaping cast, the tracked burns, the owner and the scene.
            ClearDeathCloud();
            _reapingCast = null;
            ReapingSpirit.Clear();
            _pestilenceOwner = null;
            _pestilenceScene = null;
        }

        // SE_Burning.UpdateStatusEffect has no attacker syntax, but its accumulated hit carries it.
        internal static void NoteReapingSpirit(Character victim, short marker, SE_Burning spirit, bool mixed)
        {
            // Any earlier record for the victim is dropped. A burn is recorded only for a
            // ReapingMarker hit that is pure spirit while a reaping cast is live.
            ReapingSpirit.Remove(victim);
            if (marker == ReapingMarker && spirit != null && !mixed && _reapingCast != null) { ReapingSpirit[victim] = spirit; }
        }

        internal static void AttributeReapingTick(Character victim, SE_Burning spirit, HitData hit)
        {
            SE_Burning expected;
            // Only burn ticks from the exact recorded effect, with spirit and no fire, from a pit
            // whose owner is still the local necromancer are rewritten.
            if (_pestilenceOwner == null || !Owns(_pestilenceOwner) ||
                !ReapingSpirit.TryGetValue(victim, out expected) || expected != spirit ||
                hit.m_hitType != HitData.HitType.Burning || hit.m_damage.m_spirit <= 0f ||
                hit.m_damage.m_fire > 0f) { return; }
            // The tick takes the marker and the pit owner as attacker, so a death from the burn is
            // credited as a hooked Reaping kill.
            hit.m_variant = ReapingMarker;
            hit.SetAttacker(_pestilenceOwner);
        }

        private static void ResolveReapingDeath(Player p, Character victim, double now)
        {
            // The victim's burn record is dropped whether or not the chain applies.
            ReapingSpirit.Remove(victim);
            NecroResult cast = _reapingCast;
            NecromancerBuild b;
            if (cast == null || p != _pestilenceOwner || (b = Build) == null || b.Tier40 != "reaping_chain") { return; }
            HitData last = ReapingLastHit(victim);
            // Hooked means the last hit read from Character.m_lastHit carries ReapingMarker and
            // came from this player. Unhooked deaths still count within the burn window after the
            // cast.
            bool hooked = last != null && last.m_variant == ReapingMarker && last.GetAttacker() == p;
            if (!hooked && Now - _reapingCastAt > ReapingBurnWindowSeconds) { return; }
            // Kit resolves the chain for this one victim; a refund of zero or less means nothing
            // happens.
            ReapingChain chain = Kit.ResolveReapingChain(b, cast, new[] { IdOf(victim) },
                p.GetHealth(), p.GetMaxHealth(), now);
            if (chain.EitrRefund <= 0f) { return; }
            LastReaping = chain;
            p.AddEitr(chain.EitrRefund);
            ReapingRefundTotal += chain.EitrRefund;
            // The refund is added to Eitr and to the running total, and the chain's capped heal is
            // passed on so Heal does not read a stale LastCapped.
            Heal(p, chain.HealRequest, chain.CappedHeal);
        }

        internal static void StripDamage(GameObject go)
        {
            // Destroys every area-damage component and smoke spawner on the effect, leaving only
            // visuals.
            foreach (Aoe strike in go.GetComponentsInChildren<Aoe>(true))
            {
                RethemePlugin.Logger.LogInfo($"[fx] removed damaging Aoe from {go.name}");
                UnityEngine.Object.Destroy(strike);
            }
            foreach (SmokeSpawner vent in go.GetComponentsInChildren<SmokeSpawner>(true))
            { UnityEngine.Object.Destroy(vent); }
        }

        // A short, harmless smoke burst, violet unless another colour is given.
        private static void PlagueBurst(Vector3 point, float scale, Color? color = null)
        {
            // Stripped of damage, scaled, tinted violet unless a colour is given, its particle
            // life cut to 35%, and capped at one second.
            GameObject[] made = Create("smokebomb_explosion", point);
            if (made == null) { return; }
            foreach (GameObject go in made)
            {
                if (go == null) { continue; }
                StripDamage(go);
                // Logs the distinct component types on each spawned effect.
                RethemePlugin.Logger.LogInfo($"[fx] {go.name} components: " + string.Join(", ",
                    go.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name).Distinct()));
                go.transform.localScale *= scale;
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    m.startColor = color ?? new Color(0.5f, 0.15f, 0.8f, 0.4f);
                    m.startLifetimeMultiplier *= 0.35f;
                }
                TimedDestruction auto = go.GetComponent<TimedDestruction>();
                if (auto != null) { auto.m_timeout = Mathf.Min(auto.m_timeout, 1.0f); }
            }
        }

        // Removes any start delay and fast-forwards the particles so the effect shows at once.
        private static void SkipWindUp(GameObject[] made, float seconds)
        {
            // A null array does nothing; each particle system is advanced the given seconds and
            // played.
            if (made == null) { return; }
            foreach (GameObject go in made)
            {
                if (go == null) { continue; }
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    m.startDelay = 0f;
                    ps.Simulate(seconds, false, true);
                    ps.Play(false);
                }
            }
        }

        // Once per victim hit: a green ring at the enemy.
        private static readonly Color HellGreen = new Color(0.25f, 1f, 0.3f, 0.95f);

        private static void PestilencePop(Vector3 enemyPoint)
        {
            // A ring scaled by 1.4, advanced a quarter second, with green particles and lights.
            GameObject[] made = Create("fx_DvergerMage_Nova_ring", enemyPoint);
            if (made == null) { return; }
            SkipWindUp(made, 0.25f);
            foreach (GameObject go in made)
            {
                if (go == null) { continue; }
                go.transform.localScale *= 1.4f;
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    m.startColor = HellGreen;
                }
                foreach (Light light in go.GetComponentsInChildren<Light>(true))
                {
                    light.color = new Color(0.3f, 1f, 0.35f);
                }
            }
        }

        // The Harvest pulse: one readable ring scaled to the radius.
        private static void HarvestNova(Vector3 centre, float radius)
        {
            // Lifted slightly so the ring is not buried in uneven ground.
            GameObject[] made = Create("fx_DvergerMage_Nova_ring", centre + Vector3.up * 0.2f);
            // The ring scales with the radius but never below half size: a radius of 8 gives 2.
            if (made != null)
            {
                SkipWindUp(made, 0.25f);
                foreach (GameObject go in made)
                {
                    if (go == null) { continue; }
                    go.transform.localScale *= Mathf.Max(0.5f, radius / 4f);
                    foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule m = ps.main;
                        m.startColor = new Color(0.9f, 0.2f, 0.85f, 0.95f);
                    }
                    foreach (Light light in go.GetComponentsInChildren<Light>(true))
                    {
                        light.color = new Color(1f, 0.3f, 0.85f);
                    }
                }
            }
            // The summon sound plays even if the ring prefab is missing.
            Create("sfx_staffspiritcaller_summon", centre);
        }

        // The Pestilence impact: slam and club sounds, a camera shake and a green nova.
        private static void PestilenceBoom(Vector3 point)
        {
            // Each sound and effect is created on its own, so a missing one does not stop the
            // others.
            Create("sfx_trollfire_attack_slam_impact", point);
            Create("sfx_club_hit", point);
            Create("fx_hit_camshake", point);
            GameObject[] nova = Create("fx_fireskeleton_nova", point);
            if (nova != null)
            {
                SkipWindUp(nova, 0.35f);
                foreach (GameObject go in nova)
                {
                    if (go == null) { continue; }
                    go.transform.localScale *= 1.6f;
                    foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule m = ps.main;
                        m.startColor = HellGreen;
                    }
                    foreach (Light light in go.GetComponentsInChildren<Light>(true))
                    {
                        light.color = new Color(0.3f, 1f, 0.35f);
                    }
                }
            }
        }

        // Radius of the small mote burst shown when a thrall is raised.
        internal static float RaiseFxScale = 0.3f;

        /// <summary>
        /// A dial at 0.001 or less turns the effect off. Otherwise it is a one-off burst of 14
        /// motes on a flat circle of this radius, fading to transparent and destroyed after 1.5 s.
        /// </summary>
        private static void RaiseEffect(Vector3 point)
        {
            if (RaiseFxScale <= 0.001f) { return; } // dial at zero: the raise is silent
            GameObject go = new GameObject("RethemeRaiseMotes");
            go.transform.position = point + Vector3.up * 0.1f;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.duration = 0.5f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.0f);
            m.startColor = new Color(0.95f, 0.3f, 0.9f, 0.9f);
            m.gravityModifier = 0f;
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 0;
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)14) });
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = RaiseFxScale;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            // Borrow the smoke material from a pooled prefab; fall back to the streak material.
            ParticleSystemRenderer moteRenderer = RewardCues.Find("smokebomb_explosion")
                ?.GetComponentInChildren<ParticleSystemRenderer>(true);
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                moteRenderer != null ? moteRenderer.sharedMaterial : LanceBeam.StreakMaterial();
            ps.Play();
            UnityEngine.Object.Destroy(go, 1.5f);
        }

        // Pit gas: a steady green mist over the pit. The particle material is borrowed
        // off a prefab the build is known to ship.
        private static GameObject CloudVisual(Vector3 point, float radius)
        {
            // A looping mist laid flat over the pit radius, 0.45 m above its centre; 24 particles
            // are emitted at once so it shows immediately. The caller destroys it through
            // ClearDeathCloud.
            GameObject go = new GameObject("RethemeDeathCloud"){transform={position=point+Vector3.up*0.45f}};
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.startLifetime = 1.1f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.4f, 1.1f);
            m.startSpeed = 0.3f;
            m.startColor = new Color(HellGreen.r, HellGreen.g, HellGreen.b, 0.3f);
            ParticleSystem.EmissionModule e = ps.emission;
            e.rateOverTime = 36f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.rotation = new Vector3(90f, 0f, 0f);
            sh.radius = radius;
            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            ParticleSystemRenderer sample =
                RewardCues.Find("smokebomb_explosion")?.GetComponentInChildren<ParticleSystemRenderer>(true);
            psr.sharedMaterial = sample != null ? sample.sharedMaterial : LanceBeam.StreakMaterial();
            ps.Play();
            // Start full rather than waiting for emission to build up, so the cloud is visible at once.
            ps.Emit(24);
            return go;
        }

        // Infection leaping to a new body reads as something, not just a number.
        private static void SpreadVisual(Vector3 from, Vector3 to)
        {
            // No streak material means no line; otherwise a thin violet line is drawn and
            // destroyed after 0.18 s.
            Material streak = LanceBeam.StreakMaterial();
            if (streak == null) { return; }
            GameObject go = new GameObject("RethemeWitherSpread");
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = streak;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.startWidth = 0.05f;
            line.endWidth = 0.015f;
            line.startColor = line.endColor = CurseColor;
            UnityEngine.Object.Destroy(go, 0.18f);
        }

        private static readonly Color CurseColor = new Color(0.5f, 0.15f, 0.8f, 0.7f);
        /// <summary>
        /// Accessor for Character's private last-hit field, which ResolveReapingDeath reads.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, HitData> ReapingLastHit =
            HarmonyLib.AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        /// <summary>
        /// Per victim, the burning effect started by a Reaping hit.
        /// </summary>
        private static readonly Dictionary<Character, SE_Burning> ReapingSpirit =
            new Dictionary<Character, SE_Burning>();

        /// <summary>
        /// RevenantSlamMarker tags Titan Slam hits, RevenantEchoMarker tags echo repeats; neither
        /// can start new echoes.
        /// </summary>
        internal const short RevenantSlamMarker = 7706;
        internal const short RevenantEchoMarker = 7707;
        private static GameObject _revenantAura;
        private static double _nextRevenantScan;
        private static RevenantLineageKind _visibleLineage;
        internal static RevenantMiniAbility LastRevenantAbility;
        internal static RevenantMiniUltimate LastRevenantUltimate;
        internal static int RevenantAbilityCasts;
        internal static int RevenantUltimateCasts;
        private static double _nextAcquire;
        private static double _nextDiag;
        private static Character _held;
        private static Sprite _warCryIcon;
        private static Sprite _warCrySource;
        /// <summary>
        /// An attack order's target and the wall-clock time it lasts until; _nextCall is when the
        /// recall order is ready again.
        /// </summary>
        private static Character _orderTarget;
        private static double _orderUntil;
        private static double _nextCall;

        internal static bool RevenantAuraActive { get { return _revenantAura != null; } }
        /// <summary>
        /// Live only if this is the tracked Revenant, Kit counts it active, it is alive with health
        /// above zero, and ByChar still holds it.
        /// </summary>
        private static bool IsLiveRevenant(Character c) { return c != null && c == RevenantChar && Kit.Revenant.Active && !c.IsDead() && c.GetHealth() > 0f && ByChar.ContainsKey(c); }
        /// <summary>
        /// Immune only for a necromancer with a live Revenant during its lineage's immunity window.
        /// </summary>
        private static bool RevenantIsImmune(Character c) { return ClassGate.IsNecromancer && IsLiveRevenant(c) && Build is { } b && Kit.RevenantLineage.ImmunityActive(b, Now); }
        /// <summary>
        /// Per taunted AI: the Revenant it must attack and the wall-clock end of the taunt.
        /// </summary>
        private static readonly Dictionary<MonsterAI, ValueTuple<Character, double>> Taunts = new Dictionary<MonsterAI, ValueTuple<Character, double>>();
        /// <summary>
        /// Accessors for MonsterAI's private target, static target and retarget timer, plus its
        /// alert method; SetAlerted is called only when found.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, Character> AiTarget = HarmonyLib.AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, StaticTarget> AiStaticTarget = HarmonyLib.AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, float> AiTargetTimer = HarmonyLib.AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
        private static readonly System.Reflection.MethodInfo SetAiAlerted = HarmonyLib.AccessTools.Method(typeof(MonsterAI), "SetAlerted");
        internal static void UpkeepRevenant(Player p, NecromancerBuild b, double now)
        {
            // Runs only for a live Revenant while the capstone pick is still the Revenant.
            if (!IsLiveRevenant(RevenantChar) || b.Capstone != "revenant") { return; }
            Character c = RevenantChar;
            // Beyond the leash range the Revenant is dismissed with its current health, not
            // killed, and the player is told.
            if (Vector3.Distance(c.transform.position, p.transform.position) > Config.RevenantLeashRange)
            {
                // Leash loss is a controlled dissolve, not a death that starts a cooldown lockout.
                Kit.DismissRevenant(FractionOf(c));
                Remove(c); RevenantChar = null;
                p.Message(MessageHud.MessageType.TopLeft, "The Revenant lost you and dissolved");
                return;
            }
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai == null) { return; }
            // Targets are reviewed every half second of wall-clock time.
            if (now >= _nextAcquire)
            {
                _nextAcquire = now + 0.5;
                Character current = AiTarget(ai);
                // A living enemy target within 25 m of the player is kept and remembered for
                // RestoreHeldTarget.
                if (current != null && !current.IsDead() && IsEligible(current) && Vector3.Distance(current.transform.position, p.transform.position) < 25f)
                { _held = current; SetAiAlerted?.Invoke(ai, new object[] { true }); }
                else
                {
                    // Otherwise the enemy within 14 m of the player that is closest to the
                    // Revenant is forced as the target, with a one-second retarget timer.
                    Character best = null; float bestSqr = float.MaxValue;
                    foreach (Character h in Hostiles(p.transform.position, 14f))
                    {
                        float distanceSqr = (h.transform.position - c.transform.position).sqrMagnitude;
                        if (distanceSqr >= bestSqr) { continue; }
                        bestSqr = distanceSqr; best = h;
                    }
                    if (best == null) { return; }
                    _held = best; AiTarget(ai) = best; AiTargetTimer(ai) = 1f;
                    SetAiAlerted?.Invoke(ai, new object[] { true });
                }
            }
        }

        /// <summary>
        /// Solid layers for ground and line-of-sight tests; SpawnOccupants adds the character
        /// layers for overlap tests.
        /// </summary>
        private static readonly int SpawnSolids = LayerMask.GetMask("Default", "Default_small", "static_solid", "terrain", "piece", "vehicle");
        private static readonly int SpawnOccupants = SpawnSolids | LayerMask.GetMask("character", "character_net", "character_noenv", "character_ghost");

        private static void RevenantEchoes(Character victim, Character revenant, HitData hit)
        {
            // Echo and slam hits never echo again, and the chance is rolled once per landed hit.
            if (hit.m_variant == RevenantEchoMarker || hit.m_variant == RevenantSlamMarker) { return; }
            if (UnityEngine.Random.value >= Config.RevenantTripleChance) { return; }
            // Two echoes at 0.15 s and 0.30 s, each half the landed total as slash: a 40 hit
            // echoes twice for 20.
            float echo = hit.GetTotalDamage() * 0.5f; Vector3 dir = hit.m_dir;
            for (int repeat = 1; repeat <= 2; repeat++)
            {
                RethemePlugin.Instance.StartCoroutine(Spells.EchoRoutine(() =>
                {
                    // An echo is skipped if either creature has died or been destroyed by then.
                    if (victim == null || victim.IsDead() || revenant == null || revenant.IsDead()) { return; }
                    HitData echoed = new HitData { m_point = victim.GetCenterPoint(), m_dir = dir, m_variant = RevenantEchoMarker };
                    echoed.m_damage.m_slash = echo; echoed.SetAttacker(revenant); victim.Damage(echoed);
                }, 0.15f * repeat));
            }
        }

        internal static void TickRevenant(Player p, NecromancerBuild b, double now)
        {
            // Without a live Revenant, the capstone or a lineage, stats are still refreshed when
            // possible and Kit's lineage is ticked with zero inputs when no lineage is chosen.
            // Auras and taunts are then cleared.
            if (!IsLiveRevenant(RevenantChar) || b.Capstone != "revenant" || b.Lineage == RevenantLineageKind.None)
            {
                if (IsLiveRevenant(RevenantChar) && b.Capstone == "revenant") { RefreshRevenantStats(RevenantChar, b); }
                if (b.Lineage == RevenantLineageKind.None) { Kit.RevenantLineage.Tick(b, now, 0f, 0f, 0, 0f); }
                ClearRevenantEffects();
                return;
            }
            // Changing the lineage clears the effects of the old one.
            if (_visibleLineage != b.Lineage) { ClearRevenantEffects(); _visibleLineage = b.Lineage; }
            Character c = RevenantChar;
            RefreshRevenantStats(c, b);
            // Expired or ineligible taunts are released; entries are never refreshed here.
            foreach (MonsterAI ai in Taunts.Keys.ToArray())
            {
                if (ai == null) { Taunts.Remove(ai); }
                else if (Taunts[ai].Item2 <= now || !IsEligible(ai.GetComponent<Character>())) { ReleaseTaunt(ai); }
            }
            Vector3 point = c.transform.position;
            RevenantLineage lineage = Kit.RevenantLineage;
            float radius = lineage.AbilityRadius(b);
            List<Character> targets = null;
            // Targets are scanned at most every 0.2 s; between scans the list stays null, so no
            // ability can fire on those ticks.
            if (now >= _nextRevenantScan)
            {
                _nextRevenantScan = now + 0.2;
                // Warrior takes only targets whose AI this client owns, the only ones Taunt acts on.
                targets = RevenantTargets(point, radius, b.Lineage == RevenantLineageKind.Warrior);
            }
            // Kit returns an ability, a mini ultimate and a taunt count from the Revenant's
            // health, target count and distance to the player.
            ValueTuple<RevenantMiniAbility, RevenantMiniUltimate, int, float> tick = lineage.Tick(
                b, now, c.GetHealth(), c.GetMaxHealth(), targets?.Count ?? 0, Vector3.Distance(point, p.transform.position));
            ApplyMiniUltimate(c, b, tick.Item2, now);
            UpdateRevenantAura(c, b, now);
            if (tick.Item1 == RevenantMiniAbility.None || targets == null) { return; }
            RevenantAbilityCasts++; LastRevenantAbility = tick.Item1;
            // Titan Slam hits every scanned target with blunt damage of RevenantHitDamage times
            // the ability's factor, plus its stagger.
            if (tick.Item1 == RevenantMiniAbility.TitanSlam)
            {
                Spells.PlayNamed("fx_goblinbrute_groundslam", point, 1f);
                foreach (Character target in targets)
                {
                    HitData hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - point).normalized,
                        m_variant = RevenantSlamMarker, m_skill = Skills.SkillType.BloodMagic };
                    hit.SetAttacker(c);
                    ValueTuple<float, float, double> effect = lineage.AbilityEffect(tick.Item1, target.IsBoss());
                    hit.m_damage.m_blunt = RevenantHitDamage(b, c, now) * effect.Item1;
                    hit.m_staggerMultiplier = effect.Item2;
                    target.Damage(hit);
                }
            }
            else
            {
                Spells.PlayNamed("vfx_clubhit", c.GetCenterPoint(), 0.85f);
                // Any other ability is the war cry: it opens the buff window and taunts the
                // nearest targets, up to the returned count, for the ability's duration.
                _warCryUntil = now + Config.RevenantWarCrySeconds;
                Spells.PlayNamed("sfx_wolf_alerted", c.GetCenterPoint(), 1f);
                Spells.PlayNamed(RattleSound, c.GetCenterPoint(), 1f);
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "War cry: allies hit harder and take less");
                foreach (Character target in targets.Take(tick.Item3))
                    Taunt(target, c, now + lineage.AbilityEffect(tick.Item1, target.IsBoss()).Item3);
            }
        }

        private static List<Character> RevenantTargets(Vector3 point, float radius, bool requireAi)
        {
            // Repeats the radius check on body position. Warrior scans keep only targets with an
            // AI whose network view this client owns.
            return Hostiles(point, radius).Where(c => (c.transform.position - point).sqrMagnitude <= radius * radius
                && (!requireAi || (c.GetComponent<MonsterAI>() != null && c.GetComponent<ZNetView>().IsOwner()))).ToList();
        }

        // Rules decide the bonus; this layer supplies the Revenant's current body fraction.
        internal static float RevenantHitDamage(NecromancerBuild b, Character c, double now)
        {
            // Kit computes the bonus from the build, the Revenant's health fraction and the time.
            return Kit.RevenantHitDamage(b, FractionOf(c), now);
        }

        // Applies the current build's Revenant stats to the live body.
        private static void RefreshRevenantStats(Character c, NecromancerBuild b)
        {
            Minion m;
            if (!ByChar.TryGetValue(c, out m) || m.Stats == null) { return; }
            MinionStats fresh = Kit.RevenantStats(b);
            // Scale is reapplied from the spawn scale whenever the stats' scale changes.
            if (fresh.Scale != m.Stats.Scale) { c.GetComponent<ZNetView>().SetLocalScale(m.SpawnScale * fresh.Scale); }
            // A max health change keeps the fraction: 150 of 200 becomes 225 of a new 300. A body
            // at zero health is left alone.
            if (fresh.Health != c.GetMaxHealth() && c.GetHealth() > 0f)
            {
                float frac = FractionOf(c);
                c.SetMaxHealth(fresh.Health); c.SetHealth(fresh.Health * frac);
            }
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai != null) { ai.m_minAttackInterval = fresh.AttackInterval; }
            m.Stats = fresh;
        }

        private static void ApplyMiniUltimate(Character c, NecromancerBuild b, RevenantMiniUltimate ultimate, double now)
        {
            // A mini ultimate counts as a cast and refreshes the aura; only Shield Wall taunts
            // too.
            if (ultimate == RevenantMiniUltimate.None) { return; }
            LastRevenantUltimate = ultimate; RevenantUltimateCasts++; UpdateRevenantAura(c, b, now);
            Spells.PlayNamed("vfx_clubhit", c.GetCenterPoint(), 0.85f);
            if (ultimate != RevenantMiniUltimate.ShieldWall) { return; }
            // Owned nearby enemies are taunted for the remaining immunity, scaled by the boss
            // factor for bosses.
            double seconds = Kit.RevenantLineage.ImmunityRemaining(b, now);
            foreach (Character enemy in RevenantTargets(c.transform.position, Config.RevenantShieldWallRadius, true))
                Taunt(enemy, c, now + seconds * (enemy.IsBoss() ? Config.RevenantBossFactor : 1f));
        }

        private static void UpdateRevenantAura(Character c, NecromancerBuild b, double now)
        {
            // Outside an immunity window the aura is destroyed. Inside one, an empty child object
            // is created once on the Revenant and RevenantAuraActive reports it.
            if (!Kit.RevenantLineage.ImmunityActive(b, now))
            {
                if (_revenantAura != null) { UnityEngine.Object.Destroy(_revenantAura); }
                _revenantAura = null; return;
            }
            if (_revenantAura != null) { return; } // one aura per immunity window; no per-frame respawn
            _revenantAura = new GameObject("RethemeRevenantImmunity"); _revenantAura.transform.SetParent(c.transform, false);
        }

        private static void Taunt(Character target, Character revenant, double until)
        {
            MonsterAI ai = target.GetComponent<MonsterAI>();
            ZNetView zn = target.GetComponent<ZNetView>();
            // Only AIs this client owns are taunted; a repeat from the same Revenant keeps the
            // later end time.
            if (ai == null || zn == null || !zn.IsOwner()) { return; }
            // A repeated taunt from the same Revenant keeps the longer window.
            ValueTuple<Character, double> existing;
            if (Taunts.TryGetValue(ai, out existing) && existing.Item1 == revenant) { until = Math.Max(until, existing.Item2); }
            Taunts[ai] = new ValueTuple<Character, double>(revenant, until);
            // The taunt takes effect at once through ApplyRevenantTaunt.
            SetAiAlerted?.Invoke(ai, new object[] { true });
            ApplyRevenantTaunt(ai);
        }

        internal static double RevenantTauntRemaining(MonsterAI ai, double now)
        {
            ValueTuple<Character, double> entry;
            // Zero when the entry is missing or its Revenant is not live.
            return Taunts.TryGetValue(ai, out entry) && IsLiveRevenant(entry.Item1) ? Math.Max(0, entry.Item2 - now) : 0;
        }

        /// <summary>
        /// Only the Warrior lineage holds taunts. In any other state, on expiry, or for an ineligible
        /// target, the taunt is released. Otherwise the AI is pointed at the Revenant, its static
        /// target is cleared, and its retarget timer is held at 1 or more.
        /// </summary>
        internal static void ApplyRevenantTaunt(MonsterAI ai)
        {
            ValueTuple<Character, double> entry;
            if (!Taunts.TryGetValue(ai, out entry)) { return; }
            if (!ClassGate.IsNecromancer || !(Build is { } build) ||
                build.Lineage != RevenantLineageKind.Warrior ||
                !IsEligible(ai.GetComponent<Character>()) ||
                RevenantTauntRemaining(ai, Now) <= 0) { ReleaseTaunt(ai); return; }
            AiTarget(ai) = entry.Item1; AiStaticTarget(ai) = null;
            AiTargetTimer(ai) = Mathf.Max(1f, AiTargetTimer(ai));
        }

        private static void ReleaseTaunt(MonsterAI ai)
        {
            ValueTuple<Character, double> entry;
            if (!Taunts.TryGetValue(ai, out entry)) { return; }
            Taunts.Remove(ai);
            if (ai == null || AiTarget(ai) != entry.Item1) { return; }
            AiTarget(ai) = null; AiTargetTimer(ai) = 0f;
        }

        internal static void ClearRevenantEffects()
        {
            // Destroys the aura, releases every taunt, resets the scan timer and forgets the shown
            // lineage.
            if (_revenantAura != null) { UnityEngine.Object.Destroy(_revenantAura); }
            _revenantAura = null;
            foreach (MonsterAI ai in Taunts.Keys.ToArray()) { ReleaseTaunt(ai); }
            _nextRevenantScan = 0;
            _visibleLineage = RevenantLineageKind.None;
        }

        private static void RetintWarCry()
        {
            // Clearing the cached icon makes PaintWarCryIcon rebuild it with the current tint.
            _warCryIcon = null;
        }

        internal static void WarCryTintChanged() { RetintWarCry(); }

        private static void PaintWarCryIcon(Player p)
        {
            // The tinted copy is built once from the original icon and rebuilt after a tint change.
            StatusEffect se = p.GetSEMan()?.GetStatusEffect(WarCryHash);
            if (se == null) { return; }
            if (_warCrySource == null && se.m_icon != null) { _warCrySource = se.m_icon; }
            if (_warCryIcon == null) { _warCryIcon = Ui.UiTheme.Recolor(_warCrySource, WarCryTint); }
            if (_warCryIcon != null && se.m_icon != _warCryIcon) { se.m_icon = _warCryIcon; }
        }

        /// <summary>
        /// Tint used for the recoloured War Cry icon; call WarCryTintChanged after changing it.
        /// </summary>
        internal static Color WarCryTint = new Color(0.45f, 0.7f, 1f, 1f);
        private static double _warCryUntil;
        private static readonly int WarCryHash = StringExtensionMethods.GetStableHashCode("RethemeWarCry");
        // Covers the local player and the minions within the war-cry radius of the Revenant.
        private static bool WarCryCovers(Character c)
        {
            // The war cry counts only for the Warrior lineage, only within its window, and only with
            // a live Revenant.
            if (c == null || Now >= _warCryUntil || !IsLiveRevenant(RevenantChar) || !(Build is { } b) || b.Lineage != RevenantLineageKind.Warrior) { return false; }
            // Covers only the local player and our minions within the war-cry radius of the
            // Revenant.
            if (c != Player.m_localPlayer && !ByChar.ContainsKey(c)) { return false; }
            return (c.transform.position - RevenantChar.transform.position).sqrMagnitude <= Config.RevenantWarCryRadius * Config.RevenantWarCryRadius;
        }

        /// <summary>
        /// Wall-clock seconds left in the war-cry window, never below zero.
        /// </summary>
        internal static double WarCryRemaining { get { return Math.Max(0, _warCryUntil - Now); } }

        internal static bool BeforeMinionDamage(Character victim, HitData hit)
        {
            // Attacker and victim checks stack: 100 damage with a 0.2 bonus and 0.2 reduction
            // becomes 100 × 1.2 × 0.8 = 96.
            if (WarCryCovers(hit.GetAttacker())) { hit.m_damage.Modify(1f + Config.RevenantWarCryDamageBonus); }
            if (WarCryCovers(victim)) { hit.m_damage.Modify(1f - Config.RevenantWarCryDamageReduction); }
            Player p = Player.m_localPlayer; NecromancerBuild b; Minion m; ZNetView z;
            // The rest needs the local necromancer, a build, and a tracked, owned, living minion
            // with stats; otherwise the hit goes through.
            if (!Owns(p) || (b = Build) == null || !ByChar.TryGetValue(victim, out m) || m.Stats == null || (z = victim.GetComponent<ZNetView>()) == null || !z.IsOwner() || victim.GetHealth() <= 0f) { return true; }
            double now = Now;
            if (m.Kind == MinionKind.Thrall)
            {
                // Under bonded_host, thralls take the multiplied damage only while a live Revenant
                // exists.
                if (IsLiveRevenant(RevenantChar) && b.Tier40 == "bonded_host")
                { hit.m_damage.Modify(Kit.ThrallStats(b, m.Type, now).BondedDamageTakenMultiplier); }
                return true;
            }
            if (!IsLiveRevenant(victim) || b.Lineage == RevenantLineageKind.None) { return true; }
            RevenantLineage lineage = Kit.RevenantLineage;
            // The lineage scales damage by distance to the player. Kit then gets the amount after
            // the difficulty scale and player damage rate.
            hit.m_damage.Modify(lineage.DamageTakenMultiplier(b, Vector3.Distance(victim.transform.position, p.transform.position)));
            float amount = hit.GetTotalDamage() * Game.instance.GetDifficultyDamageScaleEnemy(victim.transform.position) * Game.m_playerDamageRate;
            ValueTuple<RevenantMiniUltimate, bool> incoming = lineage.OnIncomingHit(b, now, amount, victim.GetMaxHealth());
            ApplyMiniUltimate(victim, b, incoming.Item1, now);
            // A Warrior block is rolled only when the lineage has not already absorbed the hit, and
            // only for hits that carry damage.
            if (!incoming.Item2 && b.Lineage == RevenantLineageKind.Warrior && hit.GetTotalDamage() > 0f && UnityEngine.Random.value < Config.RevenantBlockChance)
            { lineage.OnBlock(b); Spells.PlayNamed("vfx_clubhit", victim.GetCenterPoint(), 0.6f); UltimateImmunity.ClearHit(hit); return false; }
            // An absorbed hit is cleared and cancelled too.
            if (incoming.Item2) { UltimateImmunity.ClearHit(hit); return false; }
            return true;
        }

        internal static void AfterMinionDamage(Character victim, HitData hit, float before)
        {
            // The health recorded before the hit must be positive, and a drop must be seen, before
            // any echo or lineage hook runs.
            if (before > 0f && victim != null && victim.GetHealth() < before && IsLiveRevenant(hit.GetAttacker()) && IsEligible(victim))
            { RevenantEchoes(victim, hit.GetAttacker(), hit); }
            NecromancerBuild b;
            if (before <= 0f || victim == null || victim.GetHealth() >= before || (b = Build) == null || b.Lineage == RevenantLineageKind.None) { return; }
            double now = Now; RevenantLineage lineage = Kit.RevenantLineage;
            // Hits on the Revenant feed the lineage's damage-taken hook; Revenant swings except
            // slams play an impact effect.
            if (IsLiveRevenant(victim)) { lineage.OnDamageTaken(b, now); }
            if (IsLiveRevenant(hit.GetAttacker()) && hit.m_variant != RevenantSlamMarker) { Spells.PlayNamed("vfx_clubhit", victim.GetCenterPoint(), 1.1f); }
            if (IsLiveRevenant(hit.GetAttacker()) && IsEligible(victim))
            {
                // Slam hits only count as landed attacks for the Berserker lineage.
                if (hit.m_variant != RevenantSlamMarker || b.Lineage == RevenantLineageKind.Berserker) { if (lineage.OnAttackLanded(b, now)) { victim.Stagger(hit.m_dir); } }
            }
        }

        internal static void OrderRevenant(Player p, double now)
        {
            Character c = RevenantChar;
            Character hovered = p.GetHoverCreature();
            // Hovering a valid enemy orders an attack for ten seconds; ApplyRevenantOrder keeps
            // re-pointing the AI until then.
            if (hovered != null && hovered != c && IsEligible(hovered) && !hovered.IsDead())
            {
                _orderTarget = hovered; _orderUntil = now + 10.0;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null) { AiTarget(ai) = hovered; AiTargetTimer(ai) = 1f; SetAiAlerted?.Invoke(ai, new object[] { true }); }
                p.Message(MessageHud.MessageType.TopLeft, "Revenant: attack");
            }
            else
            {
                // Without a hover target the order is a call: it has its own cooldown, cancels any
                // attack order, and moves the Revenant beside the player with its velocity zeroed.
                if (now < _nextCall) { p.Message(MessageHud.MessageType.TopLeft, $"Revenant: call ready in {_nextCall - now:0}s"); return; }
                _nextCall = now + Config.RevenantCallCooldown; _orderTarget = null;
                Vector3 at = CompanionSpawnPoint(p);
                c.transform.position = at;
                Rigidbody rb = c.GetComponent<Rigidbody>();
                if (rb != null) { rb.velocity = Vector3.zero; }
                Spells.PlayNamed("vfx_clubhit", at + Vector3.up, 0.85f);
                p.Message(MessageHud.MessageType.TopLeft, "Revenant: to me");
            }
        }

        internal static void RestoreHeldTarget(MonsterAI ai)
        {
            // Applies only to the Revenant's AI. A dead or no longer valid held target is
            // forgotten; otherwise it refills an empty target.
            if (_held == null || ai.GetComponent<Character>() != RevenantChar) { return; }
            if (_held.IsDead() || !IsEligible(_held)) { _held = null; return; }
            if (AiTarget(ai) == null) { AiTarget(ai) = _held; SetAiAlerted?.Invoke(ai, new object[] { true }); }
        }

        internal static void ApplyRevenantOrder(MonsterAI ai)
        {
            if (_orderTarget == null || ai.GetComponent<Character>() != RevenantChar) { return; }
            // A dead order target or an expired order is dropped; otherwise the target is forced
            // and the retarget timer kept at one second or more.
            if (_orderTarget.IsDead() || Now > _orderUntil) { _orderTarget = null; return; }
            AiTarget(ai) = _orderTarget; AiTargetTimer(ai) = Mathf.Max(1f, AiTargetTimer(ai));
        }

        internal static string RevenantStatus()
        {
            if (!IsLiveRevenant(RevenantChar) || !(Build is { } b)) { return ""; }
            Character c = RevenantChar;
            double immunity = Kit.RevenantLineage.ImmunityRemaining(b, Now);
            string state;
            // Shows the immunity name for the lineage, or else the current target, marked as
            // ordered when it matches the attack order.
            if (immunity > 0) { state = (b.Lineage == RevenantLineageKind.Warrior ? "Shield-Wall " : "Last Stand ") + $"{immunity:0}s"; }
            else
            {
                state = "following";
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null) { Character current = AiTarget(ai); if (current != null && !current.IsDead()) { state = (_orderTarget == current ? "ordered on " : "fighting ") + current.m_name; } }
            }
            if (WarCryRemaining > 0) { state += $" - war cry {WarCryRemaining:0}s"; }
            // For example: "Revenant 75% - following - war cry 3s".
            return $"Revenant {c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth()) * 100f:0}% - {state}";
        }

        /// <summary>
        /// True while the tracked Revenant is inside its immunity window.
        /// </summary>
        internal static bool RevenantImmuneNow { get { return RevenantChar != null && RevenantIsImmune(RevenantChar); } }
        /// <summary>
        /// Suppresses a hit on this body only while that body is the immune Revenant.
        /// </summary>
        internal static bool SuppressRevenantHit(Character c) { return RevenantIsImmune(c); }
    }
}
