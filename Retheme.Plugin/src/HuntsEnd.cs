/*
 * Casts the ranger's Hunt's End ultimate and runs its effects. Cast checks the weapon and the
 * ranger state, spends Eitr and arrows, and starts the Volley coroutine, which deals pierce damage
 * to the target at offsets taken from RangerMath. For any pick other than "lone_kill", Cast also
 * marks the target, spawns wolves and sets a pack timer. Tick, when called, re-aims those wolves
 * every half second and ends the hunt when the pack's lifetime or its linger window runs out.
 * Clear stops the volley, resets the shared static fields and destroys the pack, and Cast calls it
 * before setting up each new cast.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>
    /// Ranger ultimate Hunt's End, cast with a bow at the enemy under the crosshair.
    /// Fires a timed volley of arrows; unless the pick is the lone kill, a wolf pack
    /// also hunts the target.
    /// </summary>
    internal static class HuntsEnd
    {
        /// <summary>
        /// The current hunt's target; Clear sets it to null. Tick aims the wolves at this field,
        /// while Volley uses its own captured copy.
        /// </summary>
        internal static Character Target;
        /// <summary>
        /// Time.time at which the pack expires, or zero when there is no pack hunt. A lone_kill
        /// cast leaves it at zero, so Active is false during that volley.
        /// </summary>
        private static float _packEndsAt;
        /// <summary>
        /// Zero until the target is gone. It is then set once to now plus the linger time, unless
        /// the pick keeps its pack after the target dies.
        /// </summary>
        private static float _lingerUntil;
        /// <summary>
        /// Held so that Clear can stop a volley early. Volley sets it back to null when it finishes
        /// normally.
        /// </summary>
        private static UnityEngine.Coroutine _volley;
        /// <summary>
        /// Gives access to the private m_zanim field, which Loose uses to fire the release trigger.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// Activity counters. Clear leaves them untouched.
        /// </summary>
        internal static int ShotsFired;
        internal static int Casts;
        internal static int PackSpawned;
        internal static float LastShotDamage;

        /// <summary>
        /// Result of the latest TryHuntsEnd call, failed attempts included.
        /// </summary>
        internal static RangerResult Last;
        internal static int Looses;
        private static bool _howlLogged;

        private static RangerConfig Config => RangerGame.Config;
        private static RangerMath Math => RangerGame.Math;

        internal static bool Active => _packEndsAt > 0f;

        /// <summary>
        /// Earliest Time.time at which Tick may command the wolves again.
        /// </summary>
        private static float _nextCommand;
        /// <summary>
        /// Volley reads this when it starts, and StartCoroutine runs the body up to its first yield
        /// at once, so Cast must set it before starting the coroutine.
        /// </summary>
        private static string _pick = "";

        private static void Fx(string prefab, Vector3 at) => Spells.PlayNamed(prefab, at, 1f);

        private static void Shake(Vector3 at, float strength)
        {
            // Camera shake is presentation only, so any failure here is ignored.
            try { GameCamera.instance?.AddShake(at, 30f, strength, false); } catch { }
        }

        /// <summary>A visible streak from the bow to the target, gone in 0.25 seconds.</summary>
        private static void Tracer(Player p, Vector3 end)
        {
            var mat = LanceBeam.StreakMaterial();
            // The streak starts 0.7 units ahead of the eyes along the look direction and 0.25
            // units below them.
            var start = p.GetEyePoint() + p.GetLookDir() * 0.7f + Vector3.down * 0.25f;
            // The streak is skipped when there is no material or when the target is closer than
            // 0.5 units (a squared distance below 0.25).
            if (mat == null || (end - start).sqrMagnitude < 0.25f) return;
            var go = new GameObject("RethemeHuntsEndTracer");
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.SetPosition(0, start);
            lr.SetPosition(1, end);
            lr.widthMultiplier = 0.12f;
            // The width tapers from 0.12 at the bow to 0.036 at the target (0.12 × 0.3).
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f));
            lr.startColor = new Color(0.65f, 1f, 0.45f, 1f);
            lr.endColor = new Color(1f, 0.85f, 0.3f, 1f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // The fade runs on the plugin instance because a static class cannot host a coroutine.
            RethemePlugin.Instance.StartCoroutine(FadeOut(go, lr, 0.25f));
        }

        private static IEnumerator FadeOut(GameObject go, LineRenderer lr, float seconds)
        {
            float t0 = Time.time;
            while (go != null && Time.time - t0 < seconds)
            {
                // Alpha falls linearly from 1 to 0. For example, 0.125 s into a 0.25 s fade the
                // alpha is 0.5.
                float a = 1f - (Time.time - t0) / seconds;
                lr.startColor = new Color(lr.startColor.r, lr.startColor.g, lr.startColor.b, a);
                lr.endColor = new Color(lr.endColor.r, lr.endColor.g, lr.endColor.b, a);
                yield return null;
            }
            // The object may already have been destroyed elsewhere, which also ends the loop
            // above.
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        private static void CastPresentation(Player p, Character target)
        {
            Fx("sfx_fenring_alerted", p.transform.position + Vector3.up * 1.2f);
            Fx("fx_chainlightning_hit", target.GetCenterPoint());
            Shake(p.transform.position, 0.35f);
        }

        private static void ShotPresentation(Player p, Character target, bool last)
        {
            var at = target.GetCenterPoint();
            Tracer(p, at);
            Fx("sfx_arrow_hit", at);
            Fx("fx_chainlightning_hit", at);
            Shake(at, last ? 0.5f : 0.12f);
            if (last)
            {
                Fx("fx_goblinbrute_groundslam", target.transform.position);
                Fx("sfx_troll_rock_destroyed", target.transform.position);
            }
        }

        /// <summary>Wolf howl when the hunt is cast, taken from the wolf prefab's own effect lists.</summary>
        private static void PlayHowl(Player p)
        {
            try
            {
                var wolf = ZNetScene.instance?.GetPrefab("Wolf")?.GetComponent<BaseAI>();
                // The idle sound is listed before the alerted effects, so the idle sound plays
                // whenever it has prefabs.
                var candidates = new[] { wolf?.m_idleSound, wolf?.m_alertedEffects }
                    .Where(l => l != null && l.m_effectPrefabs != null && l.m_effectPrefabs.Length > 0)
                    .ToList();
                // The available effect names are logged once, the first time a howl plays.
                if (!_howlLogged)
                {
                    _howlLogged = true;
                    RethemePlugin.Logger.LogInfo("[hunts_end] howl effects: " + string.Join(" | ", candidates.Select(l =>
                        string.Join(",", l.m_effectPrefabs.Select(e => e.m_prefab != null ? e.m_prefab.name : "null")))));
                }
                var at = p.transform.position + Vector3.up * 1.5f;
                // When the wolf prefab has no usable effect list, a named sound plays instead.
                if (candidates.Count > 0) candidates[0].Create(at, Quaternion.identity, null, 1f, -1);
                else Spells.PlayNamed("sfx_wolf_alerted", at);
            }
            catch (Exception ex)
            {
                RethemePlugin.Logger.LogWarning("[hunts_end] howl failed: " + ex.Message);
            }
        }

        /// <summary>Turns the player toward the target and plays the weapon's release animation and effect.</summary>
        private static void Loose(Player p, Character target)
        {
            try
            {
                var dir = target.GetCenterPoint() - p.GetEyePoint();
                // The direction is flattened to the horizontal plane. The turn is skipped when the
                // target is almost straight above or below, where the flattened vector is too
                // short to normalize.
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f) p.SetLookDir(dir.normalized);

                var weapon = p.GetCurrentWeapon();
                string anim = weapon?.m_shared.m_attack?.m_attackAnimation ?? "";
                var anims = p.GetComponentInChildren<Animator>();
                // The trigger is set only when the animator has a parameter with that name.
                if (anim != "" && anims != null && anims.parameters.Any(x => x.name == anim))
                    Zanim.Invoke(p).SetTrigger(anim);

                weapon?.m_shared.m_attack?.m_triggerEffect?.Create(
                    p.transform.position + Vector3.up * 1.4f, p.transform.rotation);
                // Counts only releases that got past the animation and effect without an
                // exception.
                Looses++;
            }
            catch (Exception ex) { RethemePlugin.Logger.LogWarning("[hunts_end] release presentation failed: " + ex.Message); }
        }

        /// <summary>
        /// Turns a failure reason into a player message. Reasons not listed here show their enum
        /// name.
        /// </summary>
        private static string Why(RangerResult r) => r.Reason switch
        {
            Failure.WrongClass => "Rangers only",
            Failure.AbilityLocked => "unlocks at level 50",
            Failure.NoTarget => "aim at an enemy within range",
            Failure.UltimateOnCooldown => $"on cooldown ({RethemePlugin.State.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow)}s)",
            Failure.NotEnoughEitr => "not enough Eitr",
            Failure.NotEnoughArrows => "not enough arrows",
            Failure.NoBow => "equip a bow",
            _ => r.Reason.ToString(),
        };

        /// <summary>Validate, spend, then run the pick's effect on a volley clock.</summary>
        internal static void Cast(Player p)
        {
            var b = RangerGame.Build;
            // These checks return silently, with no message to the player.
            if (b == null || !RangerGame.Owns(p) || p.IsDead() || p.InCutscene()) return;
            var state = RethemePlugin.State;
            if (!state.IsHuntsEndAvailable) return;
            if (!state.HasUltimatePick) return;

            var skill = p.GetCurrentWeapon()?.m_shared.m_skillType;
            var target = RangerGame.Crosshair(Config.HuntsEndRangeMeters);
            int arrows = RangerGame.ArrowCount(p, out var loaded);
            // A cast without a bow equipped stops here, so it never reaches TryHuntsEnd and spends
            // nothing.
            if (skill != Skills.SkillType.Bows)
            {
                p.Message(MessageHud.MessageType.Center, "Hunt's End: equip a bow", 0, null);
                return;
            }
            // TryHuntsEnd receives only whether a target exists, not the target itself. It decides
            // whether the cast is allowed and what it costs.
            var r = state.TryHuntsEnd(Config, target != null, p.GetEitr(), p.GetMaxEitr(), arrows,
                DateTimeOffset.UtcNow);
            Last = r;
            if (!r.Ok)
            {
                p.Message(MessageHud.MessageType.Center, "Hunt's End: " + Why(r), 0, null);
                return;
            }

            // Read once, so every shot in the volley uses this value as its full-draw damage.
            float loadedDamage = RangerGame.LoadedArrowDamage(p, loaded);
            if (r.EitrCost > 0f) p.UseEitr(r.EitrCost);
            // Arrows are spent only when the loaded arrow stack was found.
            if (r.ArrowsConsumed > 0 && loaded != null)
                RangerGame.SpendRainArrows(p, loaded, r.ArrowsConsumed);
            Casts++;
            // Clear ends any earlier hunt first, which stops its volley and destroys its pack.
            // Target is assigned afterwards because Clear sets it to null.
            Clear();
            Target = target;

            // A lone kill gets no mark, no wolves and no pack timer, so Tick does nothing for it.
            if (r.Ability == "lone_kill")
            {
                _pick = r.Ability;
                _volley = RethemePlugin.Instance.StartCoroutine(Volley(p, b, target, loadedDamage));
                PlayHowl(p);
                CastPresentation(p, target);
                RethemePlugin.Logger.LogInfo($"[lone_kill] cast on {target.m_name}: Eitr {r.EitrCost:0.#}, arrows {r.ArrowsConsumed}");
                return;
            }

            _pick = r.Ability;
            double now = RangerGame.Now;
            var pack = Math.HuntsEndPack(b);
            RangerGame.Kit.ApplyHuntsEndMark(b, RangerGame.IdOf(target), target.IsBoss(), now, pack.LifetimeSeconds);
            // For example, a 20 s lifetime cast at Time.time 100 ends the pack at 120.
            _packEndsAt = Time.time + (float)pack.LifetimeSeconds;
            _lingerUntil = 0f;
            _nextCommand = 0f;
            for (int i = 0; i < pack.Count; i++)
            {
                var wolf = WolfManager.SpawnPackWolf(p, b, pack.ScaleFactor, "hunts_end");
                // Spawns that return null are neither counted nor commanded.
                if (wolf != null) { PackSpawned++; WolfManager.Command(wolf, target); }
            }
            WolfManager.JoinHunt(target);
            _volley = RethemePlugin.Instance.StartCoroutine(Volley(p, b, target, loadedDamage));
            PlayHowl(p);
            CastPresentation(p, target);
            RethemePlugin.Logger.LogInfo($"[hunts_end] cast on {target.m_name}: Eitr {r.EitrCost:0.#}, arrows {r.ArrowsConsumed}, pack {pack.Count} for {pack.LifetimeSeconds:0.#}s");
        }

        private static IEnumerator Volley(Player p, RangerBuild b, Character target, float fullDraw)
        {
            float start = Time.time;
            bool lone = _pick == "lone_kill";
            var times = lone ? Math.LoneKillShotTimes() : Math.HuntsEndShotTimes();
            int shot = 0;
            int shots = times.Count;
            // Offsets are seconds after the volley starts. If a frame runs past several offsets at
            // once, those shots all fire in that same frame.
            foreach (double offset in times)
            {
                while (Time.time - start < offset) yield return null;
                // The volley stops as soon as the target or the player is gone or dead, and the
                // remaining shots are dropped.
                if (target == null || target.IsDead() || p == null || p.IsDead()) break;

                string id = RangerGame.IdOf(target);
                double now = RangerGame.Now;
                // The context is rebuilt for each shot, so mark, crossfire and pack-hunt state are
                // read at the moment of firing. Draw is always treated as full.
                var ctx = new ArrowContext(
                    marked: RangerGame.Kit.IsMarked(id, now),
                    boss: target.IsBoss(),
                    drawFraction: 1f,
                    crossfire: RangerGame.Kit.CrossfireActive(id, now),
                    dodgeArmed: false,
                    packHunt: RangerGame.Kit.PackHuntActive(now));
                float dmg = lone
                    ? Math.LoneKillShotDamage(b, fullDraw, ctx, target.GetHealthPercentage())
                    : Math.HuntsEndShotDamage(b, fullDraw, ctx);

                var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - p.transform.position).normalized };
                hit.m_damage.m_pierce = dmg;
                hit.m_skill = Skills.SkillType.None;
                hit.SetAttacker(p);
                target.Damage(hit);

                LastShotDamage = dmg;
                ShotsFired++;
                Loose(p, target);
                // The final-shot effects play only on the last scheduled offset. With five
                // offsets, only the fifth shot gets them, and a volley cut short never plays them.
                ShotPresentation(p, target, ++shot >= shots);
            }
            _volley = null;
        }

        internal static void Tick(Player p)
        {
            if (!Active) return;
            float now = Time.time;
            bool targetGone = Target == null || Target.IsDead();
            // The linger window is started only once, the first time the target is found gone.
            if (targetGone && _lingerUntil <= 0f && !RangerMath.PackPersistsAfterTargetDeath(_pick))
                _lingerUntil = now + (float)Config.HuntsEndPackLingerSeconds;

            // The hunt ends at whichever comes first, the pack's lifetime or the linger deadline.
            if (now >= _packEndsAt || (_lingerUntil > 0f && now >= _lingerUntil)) { Clear(); return; }

            // Once the target is gone the wolves are no longer commanded. They stay until one of
            // the timers ends the hunt.
            if (targetGone || now < _nextCommand) return;
            _nextCommand = now + 0.5f;
            // Iterates over a copy of the pack, so Command may change the pack without breaking
            // the loop.
            foreach (var wolf in WolfManager.Pack.ToList())
                if (wolf != null && WolfManager.IsHuntsEndWolf(wolf)) WolfManager.Command(wolf, Target);
        }

        internal static void Clear()
        {
            // The volley can only be stopped while the plugin instance exists. The handle is
            // cleared either way.
            if (_volley != null && RethemePlugin.Instance != null) RethemePlugin.Instance.StopCoroutine(_volley);
            _volley = null;
            _packEndsAt = _lingerUntil = 0f;
            _pick = "";
            Target = null;
            // The pack is destroyed only while ZNetScene exists.
            if (ZNetScene.instance != null) WolfManager.DestroyPack("hunts_end");
        }
    }
}
