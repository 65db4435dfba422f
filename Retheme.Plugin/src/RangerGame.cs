/*
 * Connects the Ranger class rules in the core kit to live game objects: it reads input, casts
 * abilities, runs Rain of Arrows zones, adjusts bow hits and handles kill and dodge rewards. Each
 * cast follows one order: the kit's Try method decides, Report shows or logs the result, Pay
 * spends Eitr, then the effect is spawned. State is static and shared: Kit holds marks, cooldowns
 * and armed shots; RainFields holds the active rain zone; Slowed holds pinned characters;
 * _killshotTarget links a Killshot hit to the later kill. Tick must run each frame so rain damage
 * and the wolf advance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

internal static class RangerGame
{
    /// <summary>
    /// One config instance feeds both Math and Kit, so tuning values always agree between damage
    /// formulas and ability rules.
    /// </summary>
    internal static readonly RangerConfig Config = new();
    internal static readonly RangerMath Math = new(Config);
    /// <summary>
    /// Not readonly, unlike Config and Math, so the kit instance can be replaced.
    /// </summary>
    internal static RangerKit Kit = new(Config, null);
    // Rain of Arrows fields.
    private static readonly ZoneTracker RainFields = new();
    /// <summary>
    /// Null until BindInput runs; Keys checks for null before reading it.
    /// </summary>
    private static ConfigEntry<KeyboardShortcut> _modeKey;

    /// <summary>
    /// The Last fields record the most recent ability result, arrow resolution, rain tick and kill,
    /// each overwritten by the next event.
    /// </summary>
    internal static RangerResult LastAbility;
    internal static ArrowResult LastArrow;
    internal static int LastTargets;
    internal static int RainTicks;
    internal static float LastRainDamage;
    private static GameObject _rainOutline;
    internal static Character LastPierced;
    internal static KillRewards? LastKill;

    /// <summary>
    /// Network id of the last character struck by a Killshot arrow; OnKill compares the victim's id
    /// with it and clears it once that character dies.
    /// </summary>
    private static string _killshotTarget;
    /// <summary>
    /// Writes the player's private stamina field directly; OnKill and OnDodge add refunds through
    /// it and clamp to max stamina.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> StaminaRef =
        AccessTools.FieldRefAccess<Player, float>("m_stamina");

    /// <summary>
    /// Wall-clock seconds with millisecond resolution (1500 ms gives 1.5), used for kit cooldowns
    /// and mark timers; rain and pins use Time.time instead.
    /// </summary>
    internal static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Rebuilt from plugin state on every access and null when there is no state, so callers copy
    /// it into a local once.
    /// </summary>
    internal static RangerBuild Build => RethemePlugin.State == null ? null : RangerBuild.From(RethemePlugin.State);

    internal static bool Owns(Player p) =>
        p != null && p == Player.m_localPlayer && ClassGate.IsRanger;

    internal static void BindInput(ConfigFile file)
        => _modeKey = file.Bind("Input", "WolfMode", new KeyboardShortcut(KeyCode.B),
            "Ranger: cycles the Dire Wolf mode (Assist, Opener, Guard, Heel).");

    /// <summary>
    /// Failure codes missing from this map fall back to the enum name in Report.
    /// </summary>
    private static readonly Dictionary<Retheme.Core.Failure, string> Reasons = new()
    {
        [Retheme.Core.Failure.OnCooldown] = "on cooldown",
        [Retheme.Core.Failure.NotEnoughEitr] = "not enough Eitr",
        [Retheme.Core.Failure.NotEnoughArrows] = "not enough arrows",
        [Retheme.Core.Failure.NoTarget] = "aim at ground in range",
        [Retheme.Core.Failure.AbilityLocked] = "not unlocked",
        [Retheme.Core.Failure.AlreadyActive] = "already active",
        [Retheme.Core.Failure.NoWolf] = "you need a Dire Wolf",
        [Retheme.Core.Failure.NoBow] = "equip a bow",
    };

    /// <summary>
    /// The ZDOID string is the key the kit uses for marks, crossfire and openers on a character.
    /// </summary>
    internal static string IdOf(Character c) => c.GetZDOID().ToString();

    // ------------------------------------------------------------------

    internal static void Tick(Player player)
    {
        // _wasActive turns the per-frame check into edges: OnLeft runs once, on the frame Ranger
        // stops being active or the player becomes null.
        bool active = player != null && ClassGate.IsRanger;
        if (active && !_wasActive)
        {
            _wasActive = true;
        }
        else if (!active && _wasActive)
        {
            _wasActive = false;
            OnLeft();
        }

        if (!active || player.IsDead() || ZNetScene.instance == null)
        {
            return;
        }

        var build = Build;
        // An armed Pinning Shot is dropped as soon as the build's tenth-level active is something
        // else.
        if (build.Active10 != "pinning_shot")
        {
            Kit.ClearPinning();
        }
        // Rain damage is applied first, then Hunt's End, then the wolf update with the same
        // timestamp.
        TickRain(player, build);
        HuntsEnd.Tick(player);
        WolfManager.Tick(player, build, Now);
    }

    // Drops marks, armed shots, rain and the wolf when leaving Ranger.
    internal static void OnLeft()
    {
        // Unlike OnDeath, leaving also dismisses the wolf and restores base Eitr regeneration.
        Kit.Reset();
        ClearRain();
        _killshotTarget = null;
        HuntsEnd.Clear();
        WolfManager.Dismiss();
        RethemePlugin.Instance.RestoreBaseEitrRegen();
        RethemePlugin.Logger.LogInfo("[ranger] left class: marks, armed shots and wolf cleared");
    }

    internal static void OnDeath()
    {
        // Death keeps the wolf and regen settings; only marks, armed shots, rain and Hunt's End
        // are cleared.
        if (ClassGate.IsRanger)
        {
            Kit.Reset();
            ClearRain();
            _killshotTarget = null;
            HuntsEnd.Clear();
        }
    }

    internal static float RegenMultiplier()
    {
        var b = Build;
        // With no build the regen is left unchanged at a factor of 1.
        return b == null ? 1f : Math.EitrRegenMultiplier(b);
    }

    // ------------------------------------------------------------------
    // Input.

    internal static void Keys(Player p, bool quickShot, bool active10, bool capstone,
        bool summonOrWhistle, bool dismiss, bool send, bool huntsEnd = false)
    {
        // Flags are independent, so one call can cast several abilities; dismiss wins over summon
        // or whistle in the same frame.
        if (quickShot) CastQuickShot(p);
        if (active10) CastActive10(p);
        if (capstone) CastCapstone(p);

        if (dismiss)
        {
            WolfManager.Dismiss();
        }
        else if (summonOrWhistle)
        {
            if (WolfManager.Current != null) WolfManager.Whistle(p);
            else WolfManager.Summon(p);
        }
        if (send) WolfManager.Send(p);
        if (huntsEnd) HuntsEnd.Cast(p);
        // Only the shortcut's main key is polled here, straight from Unity input.
        if (_modeKey != null && UnityEngine.Input.GetKeyDown(_modeKey.Value.MainKey)) CycleMode(p);
    }

    internal static void CycleMode(Player p)
    {
        Kit.Mode = WolfModes.Next(Kit.Mode);
        p.Message(MessageHud.MessageType.TopLeft, $"Dire Wolf mode: {Kit.Mode}");
        RethemePlugin.Logger.LogInfo($"[ranger] wolf mode {Kit.Mode}");
    }

    internal static void Report(Player player, RangerResult r, string fallbackName)
    {
        LastAbility = r;
        // Uses the result's ability id when present, else the fallback, with underscores turned
        // into spaces: "pinning_shot" shows as "pinning shot".
        string name = (r.Ability.Length > 0 ? r.Ability : fallbackName).Replace('_', ' ');
        if (!r.Ok)
        {
            // Failures are shown to the player; successes are only logged with cost and arrows
            // used.
            string why = Reasons.TryGetValue(r.Reason, out string s) ? s : r.Reason.ToString();
            player.Message(MessageHud.MessageType.TopLeft, name + ": " + why);
            return;
        }
        RethemePlugin.Logger.LogInfo($"[ranger] {name}: Eitr {r.EitrCost:0.#}, arrows {r.ArrowsConsumed}");
    }

    private static void Pay(Player p, RangerResult r)
    {
        // Eitr is spent only for a successful result with a positive cost.
        if (r.Ok && r.EitrCost > 0) p.UseEitr(r.EitrCost);
    }

    // First hostile under the camera crosshair within range.
    internal static Character Crosshair(float range = 40f)
    {
        // Without a game camera there is no aim, so nothing is targeted.
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null) return null;

        // The mask is built on first use and cached; zero means not yet computed.
        if (_crosshairMask == 0)
        {
            _crosshairMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece",
                "piece_nonsolid", "vehicle", "character", "character_net", "character_ghost",
                "character_noenv");
        }
        var hits = Physics.RaycastAll(cam.position, cam.forward, range, _crosshairMask,
            QueryTriggerInteraction.Ignore);
        // Hits are sorted by distance so the nearest collider decides; the first non-character hit
        // blocks the ray and returns null.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            Character c = hit.collider.GetComponentInParent<Character>();
            // Solid terrain or a building stops the ray.
            if (c == null) return null;
            // Players, tamed and dead characters are passed through, so the ray keeps looking
            // behind them.
            if (!(c is Player) && !c.IsTamed() && !c.IsDead()) return c;
        }
        return null;
    }

    private static int _crosshairMask; // lazy: LayerMask.NameToLayer needs Unity running

    /// <summary>
    /// OverlapSphere returns one entry per collider, and a character can own several, so Distinct
    /// keeps each character once; players, tamed and dead ones are filtered out.
    /// </summary>
    internal static List<Character> Hostiles(Vector3 point, float radius) =>
        Physics.OverlapSphere(point, radius)
            .Select(c => c.GetComponentInParent<Character>())
            .Where(c => c != null && !(c is Player) && !c.IsTamed() && !c.IsDead())
            .Distinct()
            .ToList();

    // Arrows are normal item stacks; the equipped stack is drawn from first.
    internal static int ArrowCount(Player p, out ItemDrop.ItemData loaded)
    {
        // Sums every arrow stack; loaded becomes the equipped ammo if it is an arrow, else the
        // first arrow stack found. With stacks of 20 and 30 where the second is equipped, the
        // total is 50 and loaded is the second.
        loaded = null;
        int total = 0;
        foreach (var it in p.GetInventory().GetAllItems())
        {
            if (!IsArrow(it)) continue;
            total += it.m_stack;
            if (loaded == null || ReferenceEquals(it, p.GetAmmoItem())) loaded = it;
        }
        return total;
    }

    /// <summary>
    /// Only ammo items with the arrow ammo type count, so other ammo is never counted or spent.
    /// </summary>
    private static bool IsArrow(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo &&
        item.m_shared.m_ammoType == "$ammo_arrows";

    internal static void SpendRainArrows(Player player, ItemDrop.ItemData loaded, int count)
    {
        Inventory inv = player.GetInventory();
        // Ordering by the boolean puts the loaded stack first; ToArray snapshots the list before
        // removals change the inventory. For 12 arrows with 5 loaded and 20 spare, 5 then 7 are
        // removed; if fewer exist, the loop ends with the rest unspent.
        foreach (ItemDrop.ItemData arrow in inv.GetAllItems().Where(IsArrow).OrderByDescending(item => ReferenceEquals(item, loaded)).ToArray())
        {
            int remove = System.Math.Min(arrow.m_stack, count);
            inv.RemoveItem(arrow, remove);
            count -= remove;
            if (count == 0) break;
        }
    }

    // Bow and loaded arrow damage, scaled by the midpoint of the player's Bows skill range.
    internal static float LoadedArrowDamage(Player p, ItemDrop.ItemData arrow)
    {
        // Bow damage counts only when the current weapon uses the Bows skill; the loaded arrow
        // adds its own damage.
        HitData.DamageTypes dmg = default;
        var weapon = p.GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Bows)
            dmg.Add(weapon.GetDamage());
        if (arrow != null) dmg.Add(arrow.GetDamage());
        p.GetSkills().GetRandomSkillRange(out float low, out float high,
            Skills.SkillType.Bows);
        // With a skill range of 0.4 to 0.6 the factor is 0.5, so 60 total damage becomes 30.
        return dmg.GetTotalDamage() * ((low + high) * 0.5f);
    }

    internal static Projectile CastQuickShot(Player player, Vector3? aimAt = null)
    {
        var build = Build;
        if (build == null || !Owns(player) || player.IsDead() || player.InCutscene()) return null;

        // The projectile prefab is taken from the wood arrow's attack, falling back to the bow's
        // attack; without a Projectile component the cast is abandoned before any Eitr check.
        var prefab = ObjectDB.instance?.GetItemPrefab("ArrowWood")?.GetComponent<ItemDrop>()
            ?.m_itemData.m_shared.m_attack.m_attackProjectile;
        if (prefab == null)
        {
            prefab = ObjectDB.instance?.GetItemPrefab("Bow")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_attack.m_attackProjectile;
        }
        if (prefab == null || prefab.GetComponent<Projectile>() == null)
        {
            RethemePlugin.Logger.LogWarning("[ranger] Quick Shot projectile is unavailable");
            return null;
        }

        RangerResult r = Kit.TryQuickShot(build, player.GetEitr(), Now);
        // Cooldown failures show no message, so repeated presses during cooldown stay silent.
        if (r.Reason != Retheme.Core.Failure.OnCooldown)
        {
            Report(player, r, "Quick Shot");
        }
        if (!r.Ok)
        {
            return null;
        }

        (Vector3 origin, Vector3 aim) = BasicBolt.HandAim(player);
        // An explicit target changes only the direction; the shot still starts from the hand
        // position.
        if (aimAt.HasValue)
        {
            aim = (aimAt.Value - origin).normalized;
        }
        Projectile projectile = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.LookRotation(aim))
            .GetComponent<Projectile>();
        // Overrides make the shot fly straight, hit a single target, spawn nothing and drop no
        // item on impact, and never hit the caster or friendly targets.
        projectile.m_aoe = 0f;
        projectile.m_gravity = 0f;
        projectile.m_onlyStopOnTerrain = false;
        projectile.m_onlySpawnedProjectilesDealDamage = false;
        projectile.m_spawnOnHit = null;
        projectile.m_respawnItemOnHit = false;
        projectile.m_hitOwner = false;
        projectile.m_noDamageFriendly = true;

        // A skill of None marks the projectile as a Quick Shot: OnArrowHit ignores it and
        // OnQuickShotHit accepts only it.
        var hit = new HitData { m_blockable = true, m_dodgeable = true, m_skill = Skills.SkillType.None };
        hit.m_damage.m_pierce = Math.QuickShotDamage(build, UnityEngine.Random.value);
        projectile.Setup(player, aim * Config.QuickShotSpeed, -1f, hit, null, null);
        RangerProjectileSetupPatch.TrackQuickShot(projectile);
        // Eitr is spent only after the projectile exists and is set up.
        Pay(player, r);
        QuickShotEffects.AddTrail(projectile);
        return projectile;
    }

    internal static void CastActive10(Player player, Vector3? at = null)
    {
        var build = Build;
        // Unlike Quick Shot, this path does not check Owns.
        if (build == null || player.IsDead() || player.InCutscene())
        {
            return;
        }
        if (build.Active10 != "pinning_shot")
        {
            Kit.ClearPinning();
        }

        // Defaults to the player's position with a clear aim; only Rain of Arrows with a bow
        // equipped aims elsewhere, and a failed camera or ground raycast passes clear as false to
        // the kit.
        var point = player.transform.position;
        bool clear = true;
        bool bow = player.GetCurrentWeapon()?.m_shared.m_skillType == Skills.SkillType.Bows;
        if (build.Active10 == "rain_of_arrows" && bow)
        {
            if (at.HasValue)
            {
                point = at.Value;
            }
            else
            {
                var camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
                clear = camera != null && TryRainPoint(new Ray(camera.position, camera.forward), Config.RainRange, out point);
            }
        }

        // The arrow total feeds the kit's cost check; loaded supplies damage and is the stack
        // spent first.
        int arrows = ArrowCount(player, out ItemDrop.ItemData loaded);
        var r = Kit.TryActive10(build, player.GetEitr(), arrows, Now, bow, clear);
        Report(player, r, "ability");
        if (!r.Ok)
        {
            return;
        }
        Pay(player, r);

        // Pinning Shot only arms the next arrow here; no arrows are spent and no rain starts.
        if (r.Ability == "pinning_shot")
        {
            player.Message(MessageHud.MessageType.TopLeft, "Pinning Shot ready");
            return;
        }

        // Damage is read from the loaded arrow before its stack is spent.
        float damage = LoadedArrowDamage(player, loaded);
        if (r.ArrowsConsumed > 0 && loaded != null) SpendRainArrows(player, loaded, r.ArrowsConsumed);
        StartRain(point, r, damage);
    }

    private static void StartRain(Vector3 point, RangerResult result, float arrowDamage)
    {
        // Clearing first keeps a single rain zone active at a time.
        ClearRain();
        RainTicks = LastTargets = 0;
        LastRainDamage = 0f;
        // The ability's total damage is split across the configured ticks: 60 arrow damage at a
        // 1.5 fraction over 6 ticks gives 15 per tick.
        RainFields.Add(point.x, point.y, point.z, arrowDamage * result.DamageFraction /
            RangerConfig.RainTicks, Time.time, 6.0, RangerConfig.RainTickSeconds, 1);
    }

    private static void TickRain(Player player, RangerBuild build)
    {
        if (RainFields.Count == 0) return;
        double now = Now;
        // Due returns the zones whose next tick has come by Time.time; each tick hits the nearest
        // hostiles in the radius, up to the configured maximum.
        foreach (ZoneTracker.Zone zone in RainFields.Due(RangerConfig.RainTickSeconds, Time.time))
        {
            var point = new Vector3(zone.X, zone.Y, zone.Z);
            var targets = Hostiles(point, Config.RainRadius).OrderBy(c => (c.transform.position - point).sqrMagnitude)
                .Take(Config.RainMaxTargets).ToList();
            LastTargets = targets.Count;
            RainTicks++;
            // The impact visuals play on every tick, even when no target is hit.
            RainImpacts(point, Config.RainRadius);
            foreach (Character target in targets)
            {
                string id = IdOf(target);
                // The hunter multiplier is worked out per target from its mark and crossfire state
                // and the pack-hunt timer, so marked targets take more from the same tick.
                float multiplier = Math.HunterMultiplier(build, new ArrowContext(Kit.IsMarked(id, now),
                    target.IsBoss(), 0f, Kit.CrossfireActive(id, now), false, Kit.PackHuntActive(now)));
                // Overwritten for each target, so it holds the value given to the last one hit.
                LastRainDamage = zone.DamagePerTick * multiplier;
                var hit = new HitData
                {
                    m_point = target.GetCenterPoint(),
                    m_skill = Skills.SkillType.None,
                };
                // These hits carry skill None and no collider, so OnArrowHit rejects them.
                hit.m_damage.m_pierce = LastRainDamage;
                hit.SetAttacker(player);
                target.Damage(hit);
            }
        }
    }

    // Visual only: scatters ArrowWood prefabs across the zone on each tick.
    private static void RainImpacts(Vector3 point, float radius)
    {
        // Skipped entirely when the effects setting is below one half.
        if (Spells.CastFx < 0.5f) return;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("ArrowWood") : null;
        if (prefab == null)
        {
            RethemePlugin.Logger.LogWarning("[rain] ArrowWood prefab not found");
            return;
        }
        for (int i = 0; i < 9; i++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
            var spawn = point + new Vector3(offset.x, 0f, offset.y);
            // Each of nine arrows is dropped to the ground found by a ray from 6 m above down 14
            // m; with no hit it stays at the zone's height. Each gets a random delay up to 0.9 s.
            if (Physics.Raycast(spawn + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 14f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
            {
                spawn = hit.point;
            }
            RainArrow.Spawn(prefab, spawn, UnityEngine.Random.Range(0f, .9f));
        }
    }

    internal static void ClearRain()
    {
        RainFields.Clear();
        // Destroys the outline object if one exists and forgets it.
        if (_rainOutline != null) GameObject.Destroy(_rainOutline);
        _rainOutline = null;
    }

    internal static bool TryRainPoint(Ray aim, float range, out Vector3 point)
    {
        point = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "vehicle", "character", "character_net",
            "character_ghost", "hitbox");
        // Hits are walked nearest first: players, tamed and dead characters are skipped; a
        // non-character surface with normal.y below 0.45 (steeper than about 63 degrees, such as a
        // wall) ends the search with failure.
        foreach (RaycastHit hit in Physics.RaycastAll(aim, range, mask, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance))
        {
            Character c = hit.collider.GetComponentInParent<Character>();
            if (c != null && (c is Player || c.IsTamed() || c.IsDead()))
            {
                continue;
            }
            if (c == null && hit.normal.y < .45f)
            {
                return false;
            }
            // A hostile returns its own position rather than the hit point; ground returns the hit
            // point. No usable hit within range returns false.
            point = c != null ? c.transform.position : hit.point;
            return true;
        }
        return false;
    }

    internal static void CastCapstone(Player player)
    {
        var build = Build;
        if (build == null || player.IsDead() || player.InCutscene())
        {
            return;
        }
        var r = Kit.TryCapstone(build, player.GetEitr(), Now);
        Report(player, r, "capstone");
        if (!r.Ok)
        {
            return;
        }
        Pay(player, r);
        // Killshot only arms the next arrow; the other capstone result can revive the wolf at the
        // given health fraction.
        if (r.Ability == "killshot")
        {
            player.Message(MessageHud.MessageType.TopLeft, "Killshot ready: loose a fully drawn arrow");
        }
        else if (r.WolfRevived)
        {
            WolfManager.Revive(player, r.WolfHealthFraction);
        }
    }

    // ------------------------------------------------------------------
    // Hit pipeline.

    internal static void OnArrowHit(Character victim, HitData hit, float draw)
    {
        // Only hits by the local Ranger player that carry the Bows skill and a collider are
        // adjusted; hits built in code without a collider fall out here.
        if (victim is Player || hit.m_skill != Skills.SkillType.Bows
            || hit.m_hitCollider == null || hit.GetAttacker() != Player.m_localPlayer
            || !ClassGate.IsRanger)
        {
            return;
        }
        var build = Build;
        if (build == null)
        {
            return;
        }

        double now = Now;
        string id = IdOf(victim);
        var r = Kit.ResolveArrow(build, id, victim.IsBoss(), draw, now);
        LastArrow = r;

        // The flat bonus is added before the multiplier, so it is scaled too: pierce 40 plus 5 at
        // 1.5 gives 67.5.
        hit.m_damage.m_pierce += Math.SteadyHandFlat(build);
        hit.m_damage.Modify(r.TotalMultiplier);
        if (r.Killshot)
        {
            var wolf = WolfManager.Current;
            if (wolf != null && !wolf.IsDead())
            {
                // The heal is based on the already scaled damage; the total counts only health
                // actually gained, measured before and after.
                float heal = Math.BloodbondKillshotHeal(build, hit.GetTotalDamage());
                if (heal > 0f)
                {
                    float before = wolf.GetHealth();
                    wolf.Heal(heal, true);
                    WolfManager.KillshotWolfHealed += wolf.GetHealth() - before;
                }
            }
        }
        if (r.Killshot)
        {
            // Recording the id lets OnKill tell whether this target's death was the Killshot kill.
            _killshotTarget = id;
            if (r.Skewer) Skewer(victim, hit, now); else Pierce(victim, hit, r.PierceFraction);
        }
        if (r.Pin) ApplyPin(victim, r.PinSlow, r.PinSeconds, Player.m_localPlayer);
        // The wolf is sent only when the kit accepts an opener and the wolf is not already on this
        // victim.
        bool wolfEngaged = WolfManager.Current != null && WolfManager.TargetOf(WolfManager.Current) == victim;
        if (Kit.TryOpener(id, !victim.IsTamed(), victim.IsTamed(), !victim.IsDead(), wolfEngaged, now))
        {
            WolfManager.Attack(victim);
        }
    }

    // Quick Shot hits carry no skill, so they raise no Bows skill; they can pin,
    // mark, and shorten the wolf's recovery.
    internal static void OnQuickShotHit(Character victim, HitData hit)
    {
        // Quick Shot hits are recognised by their None skill; dead, tamed and player victims, and
        // hits without a collider, are ignored.
        if (victim is Player || victim.IsDead() || victim.IsTamed()
            || hit.m_skill != Skills.SkillType.None || hit.m_hitCollider == null)
        {
            return;
        }

        var build = Build;
        if (build != null)
        {
            // A pin result carries the slow fraction and duration applied by ApplyPin.
            var pinned = Kit.ResolvePin(build, victim.IsBoss(), 0f, Now);
            if (pinned.HasValue)
            {
                ApplyPin(victim, pinned.Value.Item1, pinned.Value.Item2, Player.m_localPlayer);
            }
        }
        if (build != null && Kit.MarkOnHit(build, IdOf(victim), victim.IsBoss(), Now, out _))
        {
            MarkCue.Show(victim);
        }
        // Every accepted Quick Shot hit shortens wolf recovery, even when there is no build.
        Kit.Wolf.ShortenRecovery(Now, Config.QuickShotWolfRecoverySeconds);
        WolfManager.FollowQuickShot(victim);
    }

    // Damages each hostile in a narrow line beyond the struck target once with the
    // full hit, nearest first; SetAttacker keeps kill credit on the player.
    private static void Skewer(Character first, HitData hit, double now)
    {
        Player player = Player.m_localPlayer;
        // Directions shorter than 0.1 fall back to the player's facing.
        Vector3 line = hit.m_dir.sqrMagnitude > .01f ? hit.m_dir.normalized : player.transform.forward;
        Vector3 origin = first.transform.position;
        var candidates = new List<(Character c, float t)>();
        foreach (Character c in Hostiles(origin, Config.SkewerRange))
        {
            if (c == first)
            {
                continue;
            }
            Vector3 rel = c.transform.position - origin;
            // along is the distance ahead of the first target on the line, perp the distance off
            // it: rel (3,0,1) on line (1,0,0) gives along 3 and perp 1.
            float along = Vector3.Dot(rel, line);
            if (along <= 0f || along > Config.SkewerRange) continue;
            float perp = (rel - line * along).magnitude;
            if (perp > Config.SkewerWidth) continue;
            candidates.Add((c, along));
        }
        Kit.AddSkewerMark(IdOf(first), first.IsBoss(), now);
        foreach ((Character c, _) in candidates.OrderBy(x => x.t))
        {
            Kit.AddSkewerMark(IdOf(c), c.IsBoss(), now);
            var extra = new HitData { m_point = c.GetCenterPoint(), m_dir = line, m_skill = Skills.SkillType.Bows };
            // DamageTypes is a struct, so each extra hit copies the full damage of the original.
            extra.m_damage = hit.m_damage;
            extra.SetAttacker(player);
            LastPierced = c;
            // Extra hits set no collider, so OnArrowHit rejects them and cannot chain another
            // Killshot.
            c.Damage(extra);
        }
        RethemePlugin.Logger.LogInfo($"[ranger] skewer: {candidates.Count} enemies in the line");
    }

    // Re-damage the first other hostile inside a tight corridor along the arrow.
    private static void Pierce(Character first, HitData hit, float fraction)
    {
        // Looks for the nearest other hostile within 10 m whose direction from the first target is
        // within 60 degrees of the arrow (cosine at least 0.5); starting best at 10 excludes
        // anything farther.
        Vector3 dir = hit.m_dir.sqrMagnitude > .01f ? hit.m_dir.normalized : Player.m_localPlayer.transform.forward;
        Character target = null;
        float best = 10f;
        foreach (Character c in Hostiles(first.transform.position, 10f))
        {
            if (c == first)
            {
                continue;
            }
            Vector3 rel = c.transform.position - first.transform.position;
            if (Vector3.Dot(rel.normalized, dir) < .5f || rel.magnitude > best)
            {
                continue;
            }
            target = c;
            best = rel.magnitude;
        }
        if (target == null) return;

        var extra = new HitData { m_point = target.GetCenterPoint(), m_dir = dir, m_skill = Skills.SkillType.Bows };
        extra.m_damage = hit.m_damage;
        // The copy is scaled, leaving the original hit unchanged: a fraction of 0.5 on 80 damage
        // deals 40.
        extra.m_damage.Modify(fraction);
        extra.SetAttacker(Player.m_localPlayer);
        LastPierced = target;
        target.Damage(extra);
        RethemePlugin.Logger.LogInfo($"[ranger] killshot pierced {target.m_name} at {fraction:P0}");
    }

    // Pinned characters: their original speeds and when the pin ends.
    private static readonly Dictionary<Character, (float speed, float run, float walk, float until)>
        Slowed = new();

    private static void ApplyPin(Character c, float slow, double seconds, Player caster)
    {
        if (c == null) return;
        // A repeat pin keeps the first-recorded speeds, so pins do not compound on already slowed
        // values.
        if (!Slowed.TryGetValue(c, out var orig))
        {
            orig = (c.m_speed, c.m_runSpeed, c.m_walkSpeed, 0f);
        }
        // slow is clamped to 0 to 1; a slow of 0.4 leaves 60% of each speed.
        float factor = 1f - Mathf.Clamp01(slow);
        c.m_speed = orig.speed * factor;
        c.m_runSpeed = orig.run * factor;
        c.m_walkSpeed = orig.walk * factor;
        float start = Time.time;
        float until = start + (float)seconds;
        // The new end time supersedes any older pin, whose coroutine then sees a different until
        // and exits without restoring speeds.
        Slowed[c] = (orig.speed, orig.run, orig.walk, until);

        // A coroutine bleeds the target once a second, then restores its speed
        // and removes the snare.
        GameObject snare = RootSystem.MakePinSnare(c, (float)seconds);
        RethemePlugin.Instance.StartCoroutine(RunPin(c, start, until, caster, snare));
        RethemePlugin.Logger.LogInfo(
            $"[ranger] pinned {c.m_name}: speed -{slow:P0} for {seconds:0.#}s");
    }

    private static IEnumerator RunPin(Character c, float start, float until,
        Player caster, GameObject snare)
    {
        try
        {
            int tick = 1;
            // Bleed ticks fall at start plus 1, 2, and so on up to until: a 3.5 s pin bleeds three
            // times. The second condition keeps looping past until so a tick missed by a late
            // frame still fires.
            while (Time.time < until || start + tick <= until)
            {
                yield return null;
                // A removed or superseded entry stops this coroutine; the newer pin owns the
                // restore.
                if (!Slowed.TryGetValue(c, out var current) || current.until != until) yield break;
                if (c == null || c.IsDead()) break;

                float at = start + tick;
                if (at <= until && Time.time >= at)
                {
                    tick++;
                    // Bleed continues only while the caster is still the local Ranger and alive.
                    if (caster != null && Owns(caster) && !caster.IsDead()
                        && Config.PinBleedPerSecond > 0f)
                    {
                        var hit = new HitData { m_point = c.GetCenterPoint(), m_skill = Skills.SkillType.None };
                        hit.m_damage.m_pierce = Config.PinBleedPerSecond;
                        hit.SetAttacker(caster);
                        c.Damage(hit);
                    }
                }
            }
            // Speeds are restored only by the coroutine whose end time is still current; the
            // finally block destroys the snare on every exit path.
            if (!Slowed.TryGetValue(c, out var cur) || cur.until != until) yield break;
            Slowed.Remove(c);
            if (c == null) yield break;
            c.m_speed = cur.speed;
            c.m_runSpeed = cur.run;
            c.m_walkSpeed = cur.walk;
        }
        finally
        {
            if (snare != null) UnityEngine.Object.Destroy(snare);
        }
    }

    internal static bool IsSlowed(Character c) => c != null && Slowed.ContainsKey(c);

    // ------------------------------------------------------------------
    // Kills and dodges.

    // Kill rewards: Eitr and stamina refunds, Killshot reset and wolf healing.
    internal static void OnKill(Player player, Character victim)
    {
        var build = Build;
        if (build == null || !Owns(player))
        {
            return;
        }

        string id = IdOf(victim);
        // The kit is told whether this death was the Killshot target.
        KillRewards r = Kit.OnKill(build, id, id == _killshotTarget, Now);
        LastKill = r;
        if (r.CapstoneReset)
        {
            player.Message(MessageHud.MessageType.TopLeft, "Reaper's Mark: Killshot ready");
        }
        if (id == _killshotTarget) _killshotTarget = null;
        if (r.EitrRefund > 0f)
        {
            player.AddEitr(r.EitrRefund);
        }
        if (r.StaminaRefund > 0f)
        {
            // Stamina is added through the field ref and clamped to the maximum.
            StaminaRef(player) = Mathf.Min(player.GetMaxStamina(), StaminaRef(player) + r.StaminaRefund);
        }
        if (r.WolfHealFraction > 0f && WolfManager.Current != null)
        {
            WolfManager.Current.Heal(r.WolfHealFraction * WolfManager.Current.GetMaxHealth(), true);
        }
        // Logged only for marked kills or kills that refund Eitr.
        if (r.MarkedKill || r.EitrRefund > 0f)
        {
            RethemePlugin.Logger.LogInfo(
                $"[ranger] kill: marked {r.MarkedKill}, Eitr +{r.EitrRefund:0.#}, stamina +{r.StaminaRefund:0.#}, wolf heal {r.WolfHealFraction:P0}");
        }
    }

    internal static void OnDodge(Player player, float rollStaminaCost)
    {
        var build = Build;
        // Rolls that cost no stamina give no refund.
        if (build == null || !Owns(player) || rollStaminaCost <= 0f) return;
        float refund = Kit.OnDodgeRoll(build, rollStaminaCost, Now);
        if (refund > 0f) StaminaRef(player) = Mathf.Min(player.GetMaxStamina(), StaminaRef(player) + refund);
    }

    internal static float DrawStaminaFactor()
    {
        var build = Build;
        // A reduction of 0.25 gives a draw stamina factor of 0.75; without a build the factor is
        // 1.
        return build == null ? 1f : 1f - Math.DrawStaminaReduction(build);
    }

    /// <summary>
    /// Whether Ranger was active on the previous Tick, used to detect leaving the class.
    /// </summary>
    private static bool _wasActive;
}
