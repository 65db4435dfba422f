using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

// The Basic Bolt: a reskinned staff projectile. Each cast launches a real projectile cloned from the
// staff's own attack, so ownership and hit detection stay the vanilla ones.
internal static class BasicBolt
{
    internal const string LightningStaff = "StaffLightning";   // the lightning element's seed

    /// <summary>
    /// Game time in seconds when the next cast is allowed; zero means a cast is allowed at once.
    /// </summary>
    private static float _readyAt;

    // Aim override for the feel test — the projectile fires along this instead of the hand ray.
    internal static System.Nullable<Vector3> AimOverride;

    // For the feel test: the most recently launched bolt + its launch time and muzzle point.
    internal static GameObject LastLaunched;
    internal static float LastLaunchTime;
    internal static Vector3 LastLaunchOrigin;

    // The prefab actually launched for the last cast.
    internal static string LastCarrier { get; private set; }

    // What the last cast resolved to (damage, element, shards).
    internal static (float Damage, string Element, int Shards)? Last { get; private set; }

    internal static float ReadyAt => _readyAt;

    internal static void ResetCooldown() => _readyAt = 0f;

    internal static void TryCast(Player player, MageConfig cfg)
    {
        // Every free check runs before Pay, so a refused cast spends no Eitr.
        if (!ClassGate.IsMage || Time.time < _readyAt)
            return;
        if (player.IsDead() || player.InCutscene())
            return;
        if (!Spells.Pay(player, cfg.BoltEitrCost))
            return;                       // no Eitr, no cast — cooldown untouched

        // The cooldown starts only after payment succeeds; e.g. 2 s × multiplier 0.5 allows the
        // next cast 1 s later.
        _readyAt = Time.time + (cfg.BoltCooldownSeconds * cfg.CooldownMultiplier);

        BoltUpgrades.OnBoltCast(cfg);

        // Character power + the unlocked spell level scale damage.
        float damage = Spells.Dmg(cfg, cfg.BoltDamage * SpellMath.BoltLevelFactor(cfg, RethemePlugin.State.Level));
        string element = Spells.Element;
        // Only frost splits into shards; a setting of zero or below is clamped to one shot.
        int shards = element == "frost" ? Mathf.Max(1, cfg.FrostShards) : 1;
        Last = (damage, element, shards);
        RethemePlugin.Logger.LogInfo($"[bolt] {element} {damage:0.#} in {shards} shot(s)");

        // A volley runs as a coroutine so shards can be spaced in time; damage is split evenly,
        // e.g. 30 over 3 shards is 10 each.
        if (shards == 1)
            Launch(player, NewHit(damage), staff: element == "lightning" ? LightningStaff : "StaffFireball",
                dirOverride: AimOverride, fromHand: AimOverride == null);
        else
            RethemePlugin.Instance.StartCoroutine(Volley(player, cfg, shards, damage / shards));

        // Echo: a delayed extra cast along the aim captured now — the hand ray, or the override's
        // direction from the eye when one is set.
        Vector3 dir, origin;
        // Aim is captured now, so the delayed echo flies where the player aimed at cast time, not
        // where they look later.
        if (AimOverride == null) (origin, dir) = HandAim(player);
        else
        {
            origin = player.GetEyePoint() + (AimOverride.Value * 0.6f);
            dir = AimOverride.Value;
        }
        float echoDmg = EchoMath.Damage(cfg, damage);
        Spells.Echo(() =>
        {
            // The echo fires later, and by then the player may have died or been destroyed.
            if (player == null || player.IsDead())
                return;
            HitData hit = new HitData();
            Spells.SetElement(hit, echoDmg, echo: true);
            Launch(player, hit, staff: element == "lightning" ? LightningStaff
                                : element == "frost" ? "StaffIceShards" : "StaffFireball",
                dirOverride: dir, originOverride: origin);
            Spells.LastEcho = ("bolt", echoDmg);   // ledger: the echo counts as bolt damage
        });
    }

    // Fire direction + muzzle origin from the player's hand: the camera ray clamped to its nearest hit,
    // fired from just ahead of the right hand. Without a hand, the eye point and look direction.
    internal static (Vector3 Origin, Vector3 Dir) HandAim(Player player)
    {
        Vector3 look = player.GetLookDir();
        Vector3 eye = player.GetEyePoint();
        VisEquipment vis = player.GetComponent<VisEquipment>();
        Transform hand = vis != null ? vis.m_rightHand : null;
        if (hand == null)
            return (eye + (look * 0.6f), look);
        // With nothing hit, the aim point stays 60 units out along the look ray.
        Vector3 aimP = eye + (look * 60f);
        float nearestAll = 60f;
        // Character and hitbox layers count too, so aiming at other players lines up; the caster is skipped.
        foreach (RaycastHit hit in Physics.RaycastAll(eye, look, 60f, AimMask, QueryTriggerInteraction.Ignore))
        {
            // The caster's own colliders are skipped, or the ray would stop inside the caster.
            if (hit.collider == null || hit.collider.GetComponentInParent<Player>() == player)
                continue;
            if (hit.distance < nearestAll) { nearestAll = hit.distance; aimP = hit.point; }
        }
        Vector3 origin = hand.position + (look * 0.35f);
        Vector3 d = aimP - origin;
        // A hit within 0.1 units of the muzzle gives no usable direction, so the plain look
        // direction is used.
        return d.sqrMagnitude < 0.01f ? (origin, look) : (origin, d.normalized);
    }

    // Collider layers a hand-fired bolt ray should be blocked by.
    private static readonly int AimMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle",
        "character", "character_net", "character_ghost", "hitbox");

    private static HitData NewHit(float damage)
    {
        HitData hit = new HitData();
        Spells.SetElement(hit, damage, echo: false); // type decided by the chosen element
        return hit;
    }

    private static IEnumerator Volley(Player player, MageConfig cfg, int shards, float each)
    {
        for (int i = 0; i < shards; i++)
        {
            // The player may die or be destroyed between shards; the rest of the volley is
            // dropped.
            if (player == null || player.IsDead())
                yield break;
            Launch(player, NewHit(each), staff: "StaffIceShards", spreadDegrees: 2.5f,
                dirOverride: AimOverride, fromHand: AimOverride == null);
            // There is no wait after the last shard, so the coroutine ends right away.
            if (i < shards - 1)
                yield return new WaitForSeconds(cfg.FrostShardInterval);
        }
    }

    // dirOverride replaces the look direction and originOverride the eye-based muzzle point; fromHand,
    // when neither is given, takes both from HandAim. Returns whether a projectile was actually launched.
    internal static bool Launch(Player player, HitData hit, string staff = "StaffFireball",
        float spreadDegrees = 0f, System.Nullable<Vector3> dirOverride = null,
        System.Nullable<Vector3> originOverride = null, bool fromHand = false, float speedScale = 1f)
    {
        // Hand aim applies only when neither override is given; a single override keeps the
        // eye-based default for the other.
        if (fromHand && dirOverride == null && originOverride == null)
        {
            (Vector3 o, Vector3 d) = HandAim(player);
            originOverride = o;
            dirOverride = d;
        }
        ItemDrop.ItemData proxy = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(staff)?.GetComponent<ItemDrop>()?.m_itemData
            : null;
        Attack attack = proxy?.m_shared.m_attack;
        // Without ObjectDB, the item or its projectile, nothing is spawned and false is returned.
        if (attack == null || attack.m_attackProjectile == null)
        {
            RethemePlugin.Logger.LogWarning($"[bolt] projectile for {staff} not found");
            return false;
        }
        hit.m_skill = Skills.SkillType.ElementalMagic;   // counts toward Elemental Magic
        LastCarrier = attack.m_attackProjectile.name;

        Vector3 dir = dirOverride ?? player.GetLookDir();
        if (spreadDegrees > 0f)
            dir = Quaternion.Euler(Random.Range(-spreadDegrees, spreadDegrees),
                                   Random.Range(-spreadDegrees, spreadDegrees), 0f) * dir;
        // The eye-based muzzle is offset along the final direction, after spread.
        Vector3 origin = originOverride ?? (player.GetEyePoint() + (dir * 0.6f));

        // Cast FX: the staff's own start and trigger effects.
        if (Spells.CastFx >= 0.5f)
        {
            // Effect failures are logged and swallowed so the projectile still launches.
            try
            {
                attack.m_startEffect?.Create(origin, Quaternion.LookRotation(dir));
                attack.m_triggerEffect?.Create(origin, Quaternion.LookRotation(dir));
            }
            catch (System.Exception e) { RethemePlugin.Logger.LogWarning($"[bolt] cast fx: {e.Message}"); }
        }

        GameObject go = Object.Instantiate(attack.m_attackProjectile, origin, Quaternion.LookRotation(dir));
        (float speedFactor, float rangeFactor) = BoltUpgrades.LaunchFactors(RethemePlugin.Config);
        BoltUpgrades.LastLaunchSpeedFactor = speedFactor;
        go.GetComponent<IProjectile>()?.Setup(player,
            dir * attack.m_projectileVel * RethemePlugin.Config.BoltSpeedMultiplier * speedFactor * speedScale,
            -1f, hit, proxy, null);
        // Range upgrades stretch the flight time.
        Projectile projectile = go.GetComponent<Projectile>();
        // Range upgrades scale lifetime, not speed; e.g. ttl 4 s × 1.5 gives 6 s of flight.
        if (projectile != null && rangeFactor != 1f)
            projectile.m_ttl *= rangeFactor;
        BoltUpgrades.Track(go, hit.GetTotalDamage());
        LastLaunched = go;
        LastLaunchTime = Time.time;
        LastLaunchOrigin = origin;
        return true;
    }
}
