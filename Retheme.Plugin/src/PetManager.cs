/*
 * Manages the Mage's one companion creature and a set of timed elemental avatars, all spawned from
 * game creature prefabs and then tamed, woken, set to follow the player and marked in their ZDO.
 * Tick is the per-frame driver: it expires avatars, reacts to level and class-pick changes,
 * regenerates a stowed companion, purges leftover marked creatures once per player, respawns an
 * active companion, swaps it when the element changes, runs the Bulwark shield and recalls a
 * companion that strays. Life holds the companion's cooldown, active flag and health fraction
 * while no creature exists, and Encode and Restore carry that across saves. Earth golems can be
 * restyled by retinting materials and rebuilding a lightning aura child, with a coroutine that
 * repeats the tint for eight seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// The Mage's companion. One at a time, summoned as a real tamed creature at Eitr
/// cost; it follows the player and is brought back when it strays too far. Timed
/// avatars of every element can be summoned alongside it.
/// </summary>
internal static class PetManager
{
    /// <summary>
    /// The one summoned companion, or null when none is out. Spawn sets it; Dismiss, OnLogout,
    /// OnDeath and the element swap in Tick clear it.
    /// </summary>
    internal static Character Current;
    /// <summary>
    /// The kind Current was spawned as. Tick compares it with WantedKind to decide on a swap, and
    /// KindOf falls back to it for anything that is not an avatar.
    /// </summary>
    private static PetKind _currentKind;

    /// <summary>
    /// Lifecycle state that outlives the creature: cooldown, active flag and stored health
    /// fraction, built from the plugin config.
    /// </summary>
    internal static readonly PetLifecycle Life = new(RethemePlugin.Config);

    /// <summary>The pet's last hit: damage and kind.</summary>
    internal static (float Damage, PetKind Kind)? LastPetHit;

    /// <summary>
    /// Time.time of the last distance check, so Tick measures the companion's distance at most
    /// about once a second.
    /// </summary>
    private static double _lastSafetyCheck;

    /// <summary>The companion's speeds at summon — captured once, reapplied on level.</summary>
    private static float _baseSpeed, _baseRun, _baseWalk;
    /// <summary>
    /// Elemental stride ranks read once at Spawn. Reapply uses this captured value, so ranks spent
    /// later apply from the next spawn on.
    /// </summary>
    private static int _strideRanks;

    /// <summary>
    /// The player PurgeStrays last ran for. A different Player reference triggers exactly one new
    /// purge.
    /// </summary>
    private static Player _purgedFor;
    /// <summary>
    /// Snapshot of the level as LevelAndPickUpkeep last saw it. Zero means no level has been seen
    /// yet, so the first tick is not taken as a level-up.
    /// </summary>
    private static int _lastLevel;
    /// <summary>
    /// Class picks as last seen. Any difference on the next tick makes LevelAndPickUpkeep call
    /// Reapply.
    /// </summary>
    private static bool _lastCaster, _lastConjurer, _lastGreater;

    /// <summary>
    /// Name of the aura child object. It is used to find and replace the aura, and to keep its
    /// renderers out of tinting and the uniformity check.
    /// </summary>
    private const string AuraName = "retheme_lightning_aura";
    /// <summary>
    /// Suffix on material copies made by AsBody, so TintRenderers never picks one of its own copies
    /// as the body source.
    /// </summary>
    private const string PartTag = "(part)";
    internal const string Key = "retheme.pet";
    /// <summary>
    /// Written into m_backstabBonus of every echo hit that PackEchoHit builds.
    /// </summary>
    internal const float EchoMark = 0.1234f;

    internal static int TripleHits;
    /// <summary>
    /// Counts echo hits that reached victim.Damage; a skipped echo is not counted.
    /// </summary>
    internal static int EchoesFired;
    /// <summary>
    /// Random source returning a value from 0 to 1 via UnityEngine.Random.value. As a Func field it
    /// can be replaced.
    /// </summary>
    internal static Func<double> TripleRoll = () => UnityEngine.Random.value;

    /// <summary>
    /// Reflection handle to BaseAI's non-public SetAlerted, looked up once; Alert invokes it with
    /// true.
    /// </summary>
    private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted");

    /// <summary>
    /// ZDO key hash. Spawn and SpawnAvatarPet set this bool to true, and IsMarkedPet reads it to
    /// recognise these creatures after a reload.
    /// </summary>
    private static readonly int PetMarkKey = "retheme_pet".GetStableHashCode();
    /// <summary>
    /// The same three prefab names PrefabFor returns. They identify tamed creatures that carry no
    /// mark.
    /// </summary>
    private static readonly string[] LegacyPetPrefabs = { "Surtling", "BlobFrost", "StoneGolem" };

    /// <summary>Every avatar, with its kind and when it expires.</summary>
    internal static readonly Dictionary<Character, (PetKind kind, double expiresAt)> Avatar =
        new();

    private static MageConfig Cfg => RethemePlugin.Config;

    internal static PetKind CurrentKind => _currentKind;

    /// <summary>
    /// Wall-clock Unix time in seconds with millisecond resolution, e.g. 1500 ms reads as 1.5.
    /// Avatar expiry and lifecycle cooldowns use this clock, while shields and the safety check use
    /// Time.time, so the two must not be mixed.
    /// </summary>
    internal static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

    // -- reading ----------------------------------------------------------------

    internal static bool IsPet(Character c) =>
        c != null && (ReferenceEquals(c, Current) || Avatar.ContainsKey(c));

    internal static bool IsAvatar(Character c) =>
        c != null && Avatar.ContainsKey(c);

    /// <summary>The kind of a spawned avatar, else the current companion's kind.</summary>
    internal static PetKind KindOf(Character c) =>
        Avatar.TryGetValue(c, out var entry) ? entry.kind : _currentKind;

    /// <summary>
    /// The same formula as CurrentDamage, scaled again by the avatar factor. For example, a base of
    /// 20 with a pet multiplier of 1.5 and an avatar factor of 0.5 gives 15.
    /// </summary>
    internal static float AvatarDamage(PetKind kind) =>
        CompanionMath.Damage(
                Cfg,
                kind,
                RethemePlugin.State.Level,
                Conjurer,
                Spells.Potency,
                Caster,
                Spells.GreaterCompanion) *
            Cfg.PetDamageMultiplier *
            Cfg.AvatarDamageFactor;

    /// <summary>
    /// Destroys marked or legacy companions in the world that are neither Current nor an avatar,
    /// and returns how many it removed. A creature whose stored follow target names another player
    /// is left alone.
    /// </summary>
    internal static int PurgeStrays()
    {
        int killed = 0;
        // With no local player, me is null and FollowsSomeoneElse returns false. Every other
        // marked creature is then removed.
        var me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
        // Iterates a copy because destroying characters during the loop could disturb the live
        // list.
        foreach (var c in Character.GetAllCharacters().ToList())
            if (c != null && !ReferenceEquals(c, Current) && !IsAvatar(c) && IsMarkedPet(c) &&
                !FollowsSomeoneElse(c, me))
            {
                // Destroys through ZNetScene rather than Object.Destroy, so the networked object
                // is removed as well.
                ZNetScene.instance.Destroy(c.gameObject);
                killed++;
            }

        if (killed > 0)
            RethemePlugin.Logger.LogInfo($"[pet] removed {killed} stray companion(s)");
        return killed;
    }

    /// <summary>True when the creature's stored follow target is another player.</summary>
    private static bool FollowsSomeoneElse(Character c, string me)
    {
        // Without a valid network view or a player name there is nothing to compare, and the
        // creature counts as not following anyone else.
        var znet = c.GetComponent<ZNetView>();
        if (me == null || znet == null || !znet.IsValid()) return false;
        // s_follow holds the player name that Spawn and SpawnAvatarPet write. An empty value
        // counts as ours.
        var follow = znet.GetZDO().GetString(ZDOVars.s_follow);
        return !string.IsNullOrEmpty(follow) && follow != me;
    }

    /// <summary>
    /// Recognises our creatures by the ZDO mark first. Failing that, it accepts any tamed creature
    /// built from one of the companion prefabs.
    /// </summary>
    private static bool IsMarkedPet(Character c)
    {
        if (c == null) return false;
        var znet = c.GetComponent<ZNetView>();
        if (znet != null && znet.IsValid() && znet.GetZDO().GetBool(PetMarkKey))
            return true; // ours, from this version onward
        // Predates the mark: a tamed creature of one of the companion prefabs.
        return c.IsTamed() &&
               LegacyPetPrefabs.Any(p => Utils.GetPrefabName(c.gameObject) == p);
    }

    // -- summoning --------------------------------------------------------------

    /// <summary>The element the Mage has attuned to picks the companion.</summary>
    internal static PetKind WantedKind => CompanionMath.KindFor(Spells.Element);

    /// <summary>
    /// Both picks read the same tier-1 class choice, so at most one of Conjurer and Caster is true.
    /// </summary>
    private static bool Conjurer => ClassGate.MageChoice(1) == "conjurer";
    private static bool Caster => ClassGate.MageChoice(1) == "caster";

    private static float PetScale(PetKind k) => CompanionMath.Scale(Cfg, k, Caster, Spells.GreaterCompanion);

    /// <summary>
    /// The gates run in order: Mage class, no companion out, cooldown over (with a countdown
    /// message), then Eitr payment unless free. Payment comes after the cooldown check, so a
    /// recovering companion costs nothing. The creature then spawns at the health fraction Life
    /// stored.
    /// </summary>
    internal static void Summon(Player player, bool free = false)
    {
        if (!ClassGate.IsMage || Current != null)
            return;

        if (!Life.CanSummon(Now))
        {
            player.Message(MessageHud.MessageType.Center,
                $"Your companion is recovering ({Life.SecondsUntilReady(Now):0}s)");
            return;
        }

        if (!free && !Spells.Pay(player, Cfg.PetSummonEitrCost))
            return;

        Spawn(player, Life.HealthFraction);
    }

    /// <summary>
    /// Skips the class check, cooldown and cost, and spawns at full health. Spawn still calls
    /// Life.Summoned.
    /// </summary>
    internal static void SummonForFeel(Player player)
    {
        if (Current == null)
            Spawn(player, 1f);
    }

    /// <summary>
    /// Every kind other than Fire and Frost, Earth included, uses the golem prefab.
    /// </summary>
    private static string PrefabFor(PetKind k) => k switch
    {
        PetKind.Fire => "Surtling",
        PetKind.Frost => "BlobFrost",
        _ => "StoneGolem",
    };

    /// <summary>
    /// Companion damage from level, picks, potency and kind, times the configured pet multiplier.
    /// </summary>
    internal static float CurrentDamage() =>
        CompanionMath.Damage(
            Cfg, _currentKind, RethemePlugin.State.Level, Conjurer, Spells.Potency, Caster, Spells.GreaterCompanion) *
        Cfg.PetDamageMultiplier;

    /// <summary>
    /// Tries four spots 2 m ahead or behind and 1 m to the right or left, in this order:
    /// front-right, front-left, back-right, back-left. It takes the first that is not within 2 m of
    /// a burning fireplace.
    /// </summary>
    private static Vector3 SpawnPoint(Player player)
    {
        var fwd = player.transform.forward;
        var right = player.transform.right;
        var candidates = new[] { fwd * 2f + right, fwd * 2f - right, -fwd * 2f + right, -fwd * 2f - right };
        var first = default(Vector3);
        for (int i = 0; i < candidates.Length; i++)
        {
            var p = GroundAt(player, player.transform.position + candidates[i]);
            // Keeps the grounded first candidate as the fallback when every spot is near a fire.
            if (i == 0) first = p;
            if (!NearBurningFire(p)) return p;
        }
        // Every side lit: fall back to the first candidate.
        return first;
    }

    /// <summary>
    /// Casts 5 m straight down from 2 m above the player's height at the target x and z. A hit
    /// gives a point 0.3 m above the surface; a miss gives 0.3 m above the player's feet. With the
    /// player at y 10 and ground at 9 the result is 9.3, and with ground below 7 the ray misses and
    /// the result is 10.3.
    /// </summary>
    private static Vector3 GroundAt(Player player, Vector3 p)
    {
        var from = new Vector3(p.x, player.transform.position.y + 2f, p.z);
        p.y = Physics.Raycast(from, Vector3.down, out var hit, 5f,
                  LayerMask.GetMask("Default", "static_solid", "terrain", "piece"))
            ? hit.point.y + 0.3f
            : player.transform.position.y + 0.3f;
        return p;
    }

    /// <summary>True when a burning fireplace is within 2 m of the point.</summary>
    private static bool NearBurningFire(Vector3 p)
    {
        // Looks up through the parents of each overlapping collider, so a fire whose collider sits
        // on a child object still counts.
        foreach (var col in Physics.OverlapSphere(p, 2f))
        {
            var fire = col.GetComponentInParent<Fireplace>();
            // An unlit fireplace does not block a spot.
            if (fire != null && fire.IsBurning()) return true;
        }
        return false;
    }

    // -- the avatar — every element, alongside the free companion ---------------

    internal static int SummonAvatar(Player player, double seconds)
    {
        // Returns how many of the three avatars actually spawned; a missing prefab lowers the
        // count.
        int spawned = 0;
        var kinds = new[] { PetKind.Fire, PetKind.Frost, PetKind.Earth };
        // The angle (i - 1) * 55 places Fire at -55°, Frost at 0° and Earth at +55° around the
        // player's forward direction.
        for (int i = 0; i < kinds.Length; i++)
            if (SpawnAvatarPet(player, kinds[i], (i - 1) * 55f, seconds))
                spawned++;
        return spawned;
    }

    /// <summary>
    /// Mirrors Spawn with these differences: the position is 3 m along the rotated forward vector,
    /// health starts full, scale is always set, and speed is multiplied onto the prefab values
    /// once, with no rally and no stored base. The creature is recorded in Avatar with its expiry
    /// instead of becoming Current, and Life is not touched.
    /// </summary>
    private static bool SpawnAvatarPet(Player player, PetKind kind, float angle, double seconds)
    {
        var prefab = ZNetScene.instance.GetPrefab(PrefabFor(kind));
        if (prefab == null)
        {
            RethemePlugin.Logger.LogWarning($"[avatar] prefab {PrefabFor(kind)} not found");
            return false;
        }

        var t = player.transform;
        var at = GroundAt(player,
            t.position + Quaternion.Euler(0, angle, 0) * t.forward * 3f);
        var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        var c = go.GetComponent<Character>();
        var ai = go.GetComponent<MonsterAI>();
        var znet = go.GetComponent<ZNetView>();
        znet.SetLocalScale(Vector3.one * PetScale(kind));

        float health = CompanionMath.Health(
                Cfg, kind, RethemePlugin.State.Level, Conjurer, Caster, Spells.GreaterCompanion) *
            Cfg.PetHealthMultiplier;
        c.SetMaxHealth(health);
        c.SetHealth(health);
        var mods = c.m_damageModifiers;
        // Reads the modifier set, marks blunt, slash and pierce Resistant, and writes the whole
        // set back.
        mods.m_blunt = mods.m_slash = mods.m_pierce = HitData.DamageModifier.Resistant;
        c.m_damageModifiers = mods;
        // Uses the elemental stride ranks spent right now, unlike the companion, which keeps the
        // ranks read at its spawn.
        var strideMul = CompanionMath.SpeedMultiplier(Cfg, RethemePlugin.State.Mage.Spent["elemental_stride"]) * Cfg.PetSpeedMultiplier;
        c.m_speed *= strideMul;
        c.m_runSpeed *= strideMul;
        c.m_walkSpeed *= strideMul;
        ai.m_minAttackInterval = CompanionMath.AttackInterval(kind) * Cfg.PetAttackIntervalMultiplier;
        if (kind == PetKind.Earth && Cfg.PetGolemStyled)
            StyleGolem(go);
        // Removing the drop component means the avatar leaves no loot when it dies.
        UnityEngine.Object.Destroy(go.GetComponent<CharacterDrop>());
        CompanionGroup.Detach(c); // see Spawn
        c.SetTamed(true);
        c.m_tolerateWater = true;
        ai.SetDespawnInDay(false);
        ai.SetEventCreature(false);
        // See Spawn.
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        ai.m_sleeping = false;
        ai.m_wakeupRange = 0f;
        ai.m_fallAsleepDistance = 0f;
        // Clears the sleeping flag both in the ZDO and on every animator, as Spawn does.
        znet.GetZDO().Set(ZDOVars.s_sleeping, false);
        foreach (var anim in go.GetComponentsInChildren<Animator>())
            anim.SetBool("sleeping", false);
        ai.SetFollowTarget(player.gameObject);
        // FollowsSomeoneElse later reads this name, so PurgeStrays spares a creature following
        // this player's name only when it is also marked.
        znet.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
        znet.GetZDO().Set(PetMarkKey, true);
        // Expiry is on the Now clock. AvatarUpkeep compares against that same clock.
        Avatar[c] = (kind, Now + seconds);
        Spells.PlayNamed("fx_summon_spirit_spawn", at, 1f);
        RethemePlugin.Logger.LogInfo(
            $"[avatar] {kind} ({PrefabFor(kind)}): " +
            $"{health:0.#} HP for {seconds:0.#}s");
        return true;
    }

    /// <summary>Removes avatars that died, expired, or outlived the Mage class.</summary>
    private static void AvatarUpkeep()
    {
        // Returns early when there are no avatars, which keeps the per-tick cost at nothing.
        if (Avatar.Count == 0)
            return;
        double now = Now;
        bool mageHere = ClassGate.IsMage;
        // Works on a copy because entries are removed inside the loop.
        foreach (var kv in Avatar.ToList())
        {
            var pet = kv.Key;
            // An avatar stays only while it is alive, the player is still a Mage and its expiry
            // has not passed. Losing the class removes every avatar on the next tick.
            if (pet != null && !pet.IsDead() && mageHere && now < kv.Value.expiresAt)
                continue;

            // A destroyed creature compares equal to null under Unity's rules. Its entry is still
            // removed by reference, just without the effect.
            Avatar.Remove(pet);
            if (pet != null)
            {
                Spells.PlayNamed("fx_summon_spirit_spawn", pet.transform.position, 1f);
                ZNetScene.instance.Destroy(pet.gameObject);
            }
        }
    }

    /// <summary>
    /// Spawns the companion for the current element at the given share of its computed maximum
    /// health. It records the stride ranks and base speeds, and hands the final fitting to Reapply.
    /// </summary>
    private static void Spawn(Player player, float healthFraction)
    {
        var kind = WantedKind;
        var prefab = ZNetScene.instance.GetPrefab(PrefabFor(kind));
        if (prefab == null)
        {
            RethemePlugin.Logger.LogWarning($"[pet] prefab {PrefabFor(kind)} not found");
            return;
        }

        var go = UnityEngine.Object.Instantiate(prefab, SpawnPoint(player), Quaternion.identity);
        var c = go.GetComponent<Character>();
        var ai = go.GetComponent<MonsterAI>();
        var znet = go.GetComponent<ZNetView>();

        // Scale is only set here when it differs from 1. Reapply sets it again regardless.
        if (PetScale(kind) != 1f)
            znet.SetLocalScale(Vector3.one * PetScale(kind));

        int level = RethemePlugin.State.Level;
        float health = CompanionMath.Health(
                Cfg, kind, level, Conjurer, Caster, Spells.GreaterCompanion) *
            Cfg.PetHealthMultiplier;
        c.SetMaxHealth(health);
        // Health starts at the stored fraction, e.g. a maximum of 200 at 0.4 starts at 80.
        c.SetHealth(health * healthFraction);
        var mods = c.m_damageModifiers;
        mods.m_blunt = mods.m_slash = mods.m_pierce = HitData.DamageModifier.Resistant;
        c.m_damageModifiers = mods;

        // The prefab's unmodified speeds, captured before any multiplier, so Reapply always scales
        // from them and never compounds.
        _baseSpeed = c.m_speed;
        _baseRun = c.m_runSpeed;
        _baseWalk = c.m_walkSpeed;
        _strideRanks = RethemePlugin.State.Mage.Spent["elemental_stride"];

        if (kind == PetKind.Earth && Cfg.PetGolemStyled)
            StyleGolem(go);

        UnityEngine.Object.Destroy(go.GetComponent<CharacterDrop>());
        CompanionGroup.Detach(c);
        c.SetTamed(true);
        c.m_tolerateWater = true;
        ai.SetDespawnInDay(false);
        ai.SetEventCreature(false);
        // Humanoid pathing lets it route through the player's base.
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        ai.m_sleeping = false;
        ai.m_wakeupRange = 0f;
        ai.m_fallAsleepDistance = 0f;
        // Some creatures spawn asleep and a sleeping one won't follow: wake it both
        // in the ZDO and on its animators.
        znet.GetZDO().Set(ZDOVars.s_sleeping, false);
        foreach (var anim in go.GetComponentsInChildren<Animator>())
            anim.SetBool("sleeping", false);
        ai.SetFollowTarget(player.gameObject);
        znet.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
        znet.GetZDO().Set(PetMarkKey, true);

        // Current and its kind must be set before Reapply, which works only on Current.
        Current = c;
        _currentKind = kind;
        Reapply();

        // Tells the lifecycle a companion is out. Dismiss, OnLogout and OnDeath later hand it the
        // outcome.
        Life.Summoned();
        RethemePlugin.Logger.LogInfo(
            $"[pet] summoned {kind} ({PrefabFor(kind)}): {health:0.#} HP at {healthFraction:P0}");
    }

    /// <summary>
    /// Re-fit the companion to everything that changes over the summon's life:
    /// speed and attack rate (with the rally factor), scale, styling and maximum
    /// health, keeping its health fraction.
    /// </summary>
    internal static void Reapply()
    {
        var c = Current;
        if (c == null) return;
        float rally = BoltUpgrades.RallyFactor;
        // For example, a stride multiplier of 1.2 with a pet multiplier of 1 and a rally of 1.5
        // gives 1.8, so a base run speed of 6 becomes 10.8.
        float speed = CompanionMath.SpeedMultiplier(Cfg, _strideRanks) * Cfg.PetSpeedMultiplier * rally;
        c.m_speed = _baseSpeed * speed;
        c.m_runSpeed = _baseRun * speed;
        c.m_walkSpeed = _baseWalk * speed;
        c.GetComponent<MonsterAI>().m_minAttackInterval =
            CompanionMath.AttackInterval(_currentKind) * Cfg.PetAttackIntervalMultiplier / rally;
        c.GetComponent<ZNetView>().SetLocalScale(Vector3.one * PetScale(_currentKind));
        RestyleCurrentGolem();
        // The divisor is at least 1, so a maximum below 1 cannot inflate the fraction or divide by
        // zero.
        float fraction = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
        float health = CompanionMath.Health(
                Cfg, _currentKind, RethemePlugin.State.Level, Conjurer, Caster, Spells.GreaterCompanion) *
            Cfg.PetHealthMultiplier;
        // Health is only rewritten when the computed maximum moves by more than 0.01, so repeated
        // calls leave current health alone. For example, 150 of 200 (0.75) becomes 180 of 240.
        if (Mathf.Abs(health - c.GetMaxHealth()) > 0.01f) { c.SetMaxHealth(health); c.SetHealth(health * fraction); }
    }

    // Swap the hue and dim the aura.
    internal static void StyleGolem(GameObject go)
    {
        // Tints first and then rebuilds the aura. The aura is created after tinting, so this pass
        // does not touch it, and later passes skip it by name.
        TintRenderers(go);
        RebuildAura(go);

        // And again for a while, in case the game resets some materials afterwards.
        RethemePlugin.Instance.StartCoroutine(TintAgain(go));
    }

    /// <summary>
    /// Re-tints every 0.25 s for 8 s, 32 passes in all, and stops early once the object is
    /// destroyed. Each StyleGolem call starts its own run.
    /// </summary>
    private static IEnumerator TintAgain(GameObject go)
    {
        float t = 0f;
        while (t < 8f)
        {
            yield return new WaitForSeconds(0.25f);
            if (go == null) yield break;
            TintRenderers(go);
            t += 0.25f;
        }
    }

    /// <summary>A copy of the body material carrying the part material's textures
    /// (`_MainTex`, `_BumpMap`).</summary>
    private static Material AsBody(Material body, Material part)
    {
        // Keeps the body material's shader and settings, renamed with PartTag. A texture is
        // carried over only when both materials have that property and the part actually has one.
        var m = new Material(body) { name = body.name + PartTag };
        foreach (var p in new[] { "_MainTex", "_BumpMap" })
            if (part.HasProperty(p) && m.HasProperty(p) && part.GetTexture(p) != null)
                m.SetTexture(p, part.GetTexture(p));
        return m;
    }

    /// <summary>
    /// How uniform a golem's body materials are: lists renderers whose material is
    /// not on the creature shader, or whose colour, value or saturation differs from
    /// the first one, out of the number of materials counted.
    /// </summary>
    internal static string GolemUniformity(Character c)
    {
        // The first Custom/Creature material is the reference, and later ones differ when _Color
        // is unequal or _Value or _Saturation differ by more than 0.001. Particle renderers and
        // anything under the aura are skipped. The result names up to four distinct offenders
        // followed by "of N", or "ok (N parts)"; N counts every non-null material, offenders
        // included.
        Material first = null;
        int materials = 0;
        var blockers = new List<string>();
        var aura = c.transform.Find(AuraName);
        foreach (var r in c.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            if (aura != null && r.transform.IsChildOf(aura)) continue;

            foreach (var m in r.sharedMaterials)
            {
                if (m == null || m.shader == null) continue;
                materials++;
                if (m.shader.name != "Custom/Creature")
                {
                    blockers.Add($"{r.name}:{m.shader.name}");
                    continue;
                }
                if (first == null) first = m;
                else if (m.GetColor("_Color") != first.GetColor("_Color")
                    || Mathf.Abs(m.GetFloat("_Value") - first.GetFloat("_Value")) > 0.001f
                    || Mathf.Abs(m.GetFloat("_Saturation") - first.GetFloat("_Saturation")) > 0.001f)
                    blockers.Add($"{r.name}:colour");
            }
        }
        if (blockers.Count > 0)
            return $"{string.Join(", ", blockers.Distinct().Take(4))} of {materials}";
        return $"ok ({materials} parts)";
    }

    private static void TintRenderers(GameObject go)
    {
        // The blue channel is raised by 15%, e.g. a tint setting of 0.4 gives (0.4, 0.4, 0.46).
        float v = Cfg.PetGolemTint;
        var tint = new Color(v, v, v * 1.15f, 1f); // a touch of cool
        var aura = go.transform.Find(AuraName);

        // The first creature material, kept out of the parts so a re-pass doesn't
        // copy the body onto itself.
        Material body = null;
        // The first pass only finds the body source, scanning shared materials so no instances are
        // created. It skips particle renderers and earlier part copies.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            foreach (var m in r.sharedMaterials)
                if (body == null && m != null && m.shader != null && m.shader.name == "Custom/Creature"
                    && !m.name.Contains(PartTag))
                    body = m;
        }

        // The second pass edits per-renderer material instances and skips the aura's renderers.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (aura != null && r.transform.IsChildOf(aura)) continue;
            var mats = r.materials; // instances, so no other creature changes
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null || m.shader == null) continue;
                var shader = m.shader.name;

                // Particle-shader materials take the cool grey tint with their own alpha kept, and
                // lose any emission colour.
                if (shader.StartsWith("Particles/"))
                {
                    if (m.HasProperty("_Color"))
                        m.SetColor("_Color", new Color(v, v, v * 1.15f, m.GetColor("_Color").a));
                    if (m.HasProperty("_EmissionColor"))
                        m.SetColor("_EmissionColor", Color.black);
                }
                else if (shader == "Standard")
                    // Give it the creature body when there is one in hand; fall back
                    // to a plain tint where there is not.
                    if (body != null)
                    {
                        // Swapping an array element only takes effect once the array is assigned
                        // back to the renderer, which is why the changed flag exists.
                        mats[i] = AsBody(body, m);
                        changed = true;
                    }
                    else
                    {
                        m.SetColor("_Color", tint);
                        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.25f);
                        m.DisableKeyword("_EMISSION");
                    }
                else if (shader == "Custom/Creature")
                {
                    // _Value becomes twice the tint clamped to 1, e.g. 0.4 gives 0.8 and 0.7 gives
                    // 1. IsGolemStyled's _Value below 0.3 test therefore holds only for tints
                    // under 0.15.
                    m.SetColor("_Color", tint);
                    if (m.HasProperty("_SnowCover")) m.SetFloat("_SnowCover", 0f);
                    if (m.HasProperty("_Value"))
                        m.SetFloat("_Value", Mathf.Clamp01(v * 2f));
                    if (m.HasProperty("_Saturation")) m.SetFloat("_Saturation", 0.3f);
                    if (m.HasProperty("_UseGlossmap")) m.SetFloat("_UseGlossmap", 0f);
                    if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
                    if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
                    if (m.HasProperty("_MetalColor")) m.SetColor("_MetalColor", Color.black);
                    if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", 0f);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.25f);
                    if (m.HasProperty("_UseStyles")) m.SetFloat("_UseStyles", 0f);
                    if (m.HasProperty("_NoiseGlowTex")) m.SetTexture("_NoiseGlowTex", null);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    m.DisableKeyword("_EMISSION");
                    if (m.HasProperty("_NoiseGlowEnabled")) m.SetFloat("_NoiseGlowEnabled", 0f);
                    if (m.HasProperty("_NoiseGlowColor")) m.SetColor("_NoiseGlowColor", Color.black);
                }
            }
            // Materials edited in place are already live on their instances. Only swapped-in
            // copies need this write-back.
            if (changed) r.materials = mats;
        }

        // Whatever emits from the creature itself takes the tint too.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (aura != null && ps.transform.IsChildOf(aura)) continue;
            var main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(tint);

            var col = ps.colorOverLifetime;
            col.enabled = false;
            var speedCol = ps.colorBySpeed;
            speedCol.enabled = false;

            SetParticleStrength(ps, Cfg.PetGolemAura);
        }
    }

    /// <summary>Per-system base numbers, read once at first styling, so repeated
    /// styling doesn't compound.</summary>
    private static readonly Dictionary<ParticleSystem, (float rate, float[] bursts, int cap)> BaseParticles = new();

    /// <summary>
    /// The first time a system is seen, it records the rate multiplier, the constant count of each
    /// burst and the particle cap; every call then scales from those records. With a rate of 10, a
    /// burst of 4, a cap of 50 and strength 0.5, the result is 5, 2 and 25. A strength at or below
    /// 0.001 turns emission off, leaves a cap of 1 and clears live particles.
    /// </summary>
    private static void SetParticleStrength(ParticleSystem ps, float strength)
    {
        var emission = ps.emission;
        if (!BaseParticles.TryGetValue(ps, out var b))
        {
            var initial = new ParticleSystem.Burst[emission.burstCount];
            emission.GetBursts(initial);
            BaseParticles[ps] = b = (
                emission.rateOverTimeMultiplier,
                initial.Select(x => x.count.constant).ToArray(),
                ps.main.maxParticles);
        }
        // Housekeeping for systems long gone.
        if (BaseParticles.Count > 256)
            foreach (var k in BaseParticles.Keys.Where(k => k == null).ToList())
                BaseParticles.Remove(k);

        emission.enabled = strength > 0.001f;
        emission.rateOverTimeMultiplier = b.rate * strength;
        var bursts = new ParticleSystem.Burst[emission.burstCount];
        emission.GetBursts(bursts);
        // Only bursts that existed when the system was first recorded are rescaled; later ones are
        // left as they are.
        for (int i = 0; i < bursts.Length && i < b.bursts.Length; i++)
            bursts[i].count = new ParticleSystem.MinMaxCurve(b.bursts[i] * strength);
        emission.SetBursts(bursts);
        var main = ps.main;
        // The cap rounds up and never falls below 1, e.g. 50 × 0.33 = 16.5 gives 17.
        main.maxParticles = Mathf.Max(1, Mathf.CeilToInt(b.cap * strength));
        if (strength <= 0.001f)
            ps.Clear();
    }

    /// <summary>
    /// Removes any existing aura and, unless strength is near zero, instantiates the game's
    /// lightning effect as a child. Its lights, sounds and particles are then scaled to the golem
    /// settings.
    /// </summary>
    private static void RebuildAura(GameObject go)
    {
        var old = go.transform.Find(AuraName);
        if (old != null) UnityEngine.Object.Destroy(old.gameObject);

        float s = Cfg.PetGolemAura;
        if (s <= 0.001f)
            return; // zero removes it

        var prefab = ZNetScene.instance.GetPrefab("fx_Lightning");
        if (prefab == null)
        {
            RethemePlugin.Logger.LogWarning("[pet] fx_Lightning not found");
            return;
        }

        // The aura is local decoration: keep its ZNetView from initialising.
        ZNetView.m_forceDisableInit = true;
        GameObject aura;
        // The disable flag is static and shared, so finally resets it even if instantiation
        // throws.
        try
        {
            aura = UnityEngine.Object.Instantiate(
                prefab, go.transform.position + Vector3.up * 0.8f, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        // This name is how later calls find the aura to replace it, and how tint passes and checks
        // skip it.
        aura.name = AuraName;
        // Keeps the world position, so the aura sits 0.8 m above the creature's origin.
        aura.transform.SetParent(go.transform, worldPositionStays: true);
        foreach (var light in aura.GetComponentsInChildren<Light>(true))
        {
            // With strength 1 and brightness 0.8, light intensity becomes 0.4 of the effect's own,
            // and the range shrinks to 60%.
            light.intensity *= s * 0.5f * Cfg.PetGolemAuraBrightness;
            light.range *= 0.6f;
        }
        // ZSFX rescales its AudioSource, so both are turned down.
        foreach (var sfx in aura.GetComponentsInChildren<ZSFX>(true))
        {
            sfx.m_maxVol *= s * Cfg.PetGolemAuraVolume;
            sfx.m_minVol *= s * Cfg.PetGolemAuraVolume;
        }
        foreach (var sfx in aura.GetComponentsInChildren<AudioSource>(true))
        {
            sfx.volume *= s * Cfg.PetGolemAuraVolume;
            // Mutes outright when either the strength or the volume setting is near zero.
            if (s <= 0.001f || Cfg.PetGolemAuraVolume <= 0.001f)
                sfx.mute = true;
        }
        // One-shot systems are silenced and hidden; only the looping ones remain.
        foreach (var ps in aura.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (!ps.main.loop)
            {
                var em = ps.emission;
                em.enabled = false;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var rend = ps.GetComponent<ParticleSystemRenderer>();
                if (rend != null) rend.enabled = false;
            }
        }
        // The looping systems are scaled to the strength and brightness settings.
        foreach (var ps in aura.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Looping systems get strength and brightness. Their size is scaled by Lerp(0.4, 1, s)
            // divided by the golem's scale, with the divisor at least 0.2: s = 0.5 and a scale of
            // 1.4 give 0.7 / 1.4 = 0.5.
            if (ps.main.loop)
            {
                SetParticleStrength(ps, s);
                DimParticles(ps, Cfg.PetGolemAuraBrightness);
                var pm = ps.main;
                pm.startSizeMultiplier *= Mathf.Lerp(0.4f, 1f, s) / Mathf.Max(0.2f, PetScale(PetKind.Earth));
                var em = ps.emission;
                // Doubling comes after SetParticleStrength, so the final rate is twice the
                // recorded base times the strength.
                em.rateOverTimeMultiplier *= 2f;
            }
        }
    }

    /// <summary>
    /// Multiplies the RGB of a single-colour start colour by b and keeps alpha. It does the same to
    /// _Color, _TintColor and _EmissionColor on the renderer's material instances; gradient start
    /// colours are left unchanged.
    /// </summary>
    private static void DimParticles(ParticleSystem ps, float b)
    {
        var main = ps.main;
        if (main.startColor.mode == ParticleSystemGradientMode.Color)
        {
            var c = main.startColor.color;
            main.startColor = new Color(c.r * b, c.g * b, c.b * b, c.a);
        }

        var r = ps.GetComponent<ParticleSystemRenderer>();
        if (r == null) return;
        foreach (var mat in r.materials)
            foreach (var prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                if (mat.HasProperty(prop))
                {
                    var ec = mat.GetColor(prop);
                    mat.SetColor(prop, new Color(ec.r * b, ec.g * b, ec.b * b, ec.a));
                }
    }

    /// <summary>
    /// Logs each particle system's main, emission and renderer settings, then the type of every
    /// other component except transforms and particle components, tagged so several dumps can be
    /// told apart.
    /// </summary>
    internal static void DumpFx(GameObject inst, string tag)
    {
        foreach (var ps in inst.GetComponentsInChildren<ParticleSystem>(true))
        {
            var mainM = ps.main;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            RethemePlugin.Logger.LogInfo(
                $"[fxdump {tag}] {ps.transform.name} loop={mainM.loop} " +
                $"dur={mainM.duration:0.##} life={mainM.startLifetime.constantMax:0.##} size={mainM.startSize.constantMin:0.##}-{mainM.startSize.constantMax:0.##} " +
                $"sizeMul={mainM.startSizeMultiplier:0.##} space={mainM.simulationSpace} scaleMode={mainM.scalingMode} rate={ps.emission.rateOverTimeMultiplier:0.#} " +
                $"bursts={ps.emission.burstCount} sizeOL={ps.sizeOverLifetime.enabled} colOL={ps.colorOverLifetime.enabled} play={ps.main.playOnAwake} stop={mainM.stopAction} " +
                $"render={(r != null ? r.renderMode.ToString() : "-")} shader={(r != null && r.sharedMaterial != null ? r.sharedMaterial.shader.name : "-")} " +
                $"maxSize={(r != null ? r.maxParticleSize : 0f):0.##} lossy={ps.transform.lossyScale}");
        }
        foreach (var comp in inst.GetComponentsInChildren<Component>(true))
            if (comp is not Transform and not ParticleSystem and not ParticleSystemRenderer)
                RethemePlugin.Logger.LogInfo($"[fxdump {tag}] comp {comp.GetType().Name} on {comp.transform.name}");
    }

    /// <summary>
    /// Restyles only a companion that is a golem, and only while styling is enabled.
    /// </summary>
    private static void RestyleCurrentGolem()
    {
        if (Current != null && _currentKind == PetKind.Earth && Cfg.PetGolemStyled)
            StyleGolem(Current.gameObject);
    }

    /// <summary>
    /// Whether a companion carries this mod's styling: the aura child exists and
    /// the first creature material is at the styled _Value and _SnowCover targets.
    /// </summary>
    internal static bool IsGolemStyled(Character c)
    {
        // Decides on the first Custom/Creature material that has _Value. It is styled when the
        // aura exists, _Value is under 0.3 and _SnowCover is absent or under 0.01; no such
        // material means false.
        if (c == null) return false;
        bool aura = c.transform.Find(AuraName) != null;
        foreach (var r in c.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.sharedMaterials)
                if (m != null && m.shader != null && m.shader.name == "Custom/Creature" && m.HasProperty("_Value"))
                    return aura && m.GetFloat("_Value") < 0.3f
                        && (!m.HasProperty("_SnowCover") || m.GetFloat("_SnowCover") < 0.01f);
        return false;
    }

    /// <summary>
    /// Teleports the companion to a fresh spawn spot and renews its follow target. SyncTransforms
    /// makes physics see the new position at once.
    /// </summary>
    internal static void Recall(Player player)
    {
        if (Current == null)
            return;
        var at = SpawnPoint(player);
        Current.transform.position = at;
        Physics.SyncTransforms();
        Current.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
    }

    /// <summary>
    /// Measures the health fraction and captures the shield before destroying the creature, because
    /// both read Current. Life keeps the fraction for the next summon.
    /// </summary>
    internal static void Dismiss()
    {
        if (Current == null)
            return;

        float hp = Current.GetHealth() / Mathf.Max(1f, Current.GetMaxHealth());
        CaptureShield();
        ZNetScene.instance.Destroy(Current.gameObject);
        Current = null;
        Life.Dismissed(hp);
        RethemePlugin.Logger.LogInfo($"[pet] dismissed at {hp:P0}");
    }

    /// <summary>
    /// Needs the Mage class, the Conjurer pick at tier 1 and the bulwark pick at tier 15.
    /// </summary>
    internal static bool Bulwark =>
        ClassGate.IsMage && Conjurer && ClassGate.MageChoice(15) == "bulwark";

    /// <summary>
    /// Saves the barrier as a fraction, e.g. 30 of 120 is 0.25, but only when it was sized for this
    /// very creature.
    /// </summary>
    private static void CaptureShield()
    {
        if (Bulwark && Current != null && ShieldMax > 0f && ReferenceEquals(_shieldFor, Current))
            _shieldFrac = Mathf.Clamp01(ShieldPool / ShieldMax);
    }

    // -- the companion's shields: the Bulwark barrier and a granted pack ward ------

    internal static float ShieldPool, ShieldMax;
    /// <summary>
    /// The pack ward's remaining and starting amounts. It is separate from the Bulwark barrier.
    /// </summary>
    internal static float PackWardPool, PackWardMax;
    /// <summary>
    /// Active only with a pool left, a companion out and Time.time before expiry.
    /// </summary>
    internal static bool PackWardActive => PackWardPool > 0f && Current != null && Time.time < _packWardExpiresAt;

    /// <summary>Grant a fresh pack ward, replacing any earlier one. False if there is
    /// no companion or the pool is zero.</summary>
    internal static bool GrantPackWard(float pool, float seconds)
    {
        // Refuses without a companion or with a pool of zero or less.
        if (Current == null || pool <= 0f) return false;
        // Replaces any earlier ward completely rather than adding to it.
        PackWardPool = PackWardMax = pool;
        _packWardExpiresAt = Time.time + seconds;
        RethemePlugin.Logger.LogInfo($"[packward] companion shield {pool:0.#} for {seconds:0.#}s");
        return true;
    }

    // The readout shows whichever shield is larger, never both summed.
    internal static float ShownShield => Mathf.Max(Bulwark ? ShieldPool : 0f, PackWardActive ? PackWardPool : 0f);
    internal static float ShownShieldMax => Mathf.Max(Bulwark ? ShieldMax : 0f, PackWardActive ? PackWardMax : 0f);

    /// <summary>
    /// -1 means no saved barrier. A value from 0 to 1 carries the barrier across a dismiss, logout
    /// or element swap.
    /// </summary>
    private static float _shieldFrac = -1f;
    /// <summary>
    /// Time.time after which a broken barrier may refill.
    /// </summary>
    private static double _shieldNextAt;
    /// <summary>
    /// The creature the barrier was last sized for. A different Current means resizing.
    /// </summary>
    private static Character _shieldFor;
    private static float _packWardExpiresAt;

    /// <summary>
    /// Runs each tick from Tick. It first expires the pack ward; without Bulwark it clears all
    /// barrier state. It then resizes the barrier for a new companion, restoring a saved fraction,
    /// and otherwise refills an empty barrier once its refresh time has passed.
    /// </summary>
    internal static void BulwarkTick(Player player)
    {
        // The pack ward ends when it expires or the companion is gone.
        if (PackWardPool > 0f && (Current == null || Time.time >= _packWardExpiresAt))
            PackWardPool = 0f;

        if (!Bulwark)
        {
            ShieldPool = 0f;
            // ShieldMax is left as it was; ShownShield and AbsorbShield ignore the barrier while
            // Bulwark is off.
            _shieldNextAt = 0;
            _shieldFrac = -1f;
            _shieldFor = null;
            return;
        }

        // Companion not out — the pool waits for its return.
        if (Current == null) return;

        // The barrier grows with the companion's maximum health and the player's Elemental Magic
        // skill factor.
        float ele = player.GetSkillFactor(Skills.SkillType.ElementalMagic);
        float shield = BulwarkMath.Shield(Cfg, Current.GetMaxHealth(), ele);
        // A new creature gets a barrier sized to it. A saved fraction such as 0.25 of 160 restores
        // 40 and ends the tick; without one the pool starts at 0, and the checks below refill it
        // if the refresh time has passed.
        if (!ReferenceEquals(_shieldFor, Current))
        {
            _shieldFor = Current;
            ShieldMax = shield;
            ShieldPool = 0f;
            if (_shieldFrac >= 0f) // the last companion's, kept through dismiss/logout
            {
                ShieldPool = _shieldFrac * shield;
                RethemePlugin.Logger.LogInfo(
                    $"[bulwark] shield kept: {_shieldFrac:P0} of {shield:0.#}");
                return;
            }
        }

        // While the pool holds anything, or the refresh wait is running, only the saved fraction
        // is kept current.
        if (ShieldPool > 0f || Time.time < _shieldNextAt) { if (ShieldMax > 0f) _shieldFrac = Mathf.Clamp01(ShieldPool / ShieldMax); return; }
        // Refills completely and records a full fraction.
        ShieldMax = ShieldPool = shield; _shieldFrac = 1f;
        RethemePlugin.Logger.LogInfo(
            $"[bulwark] shield {ShieldPool:0.#} (Elemental Magic {ele * 100:0})");
    }

    /// <summary>
    /// Drains the Bulwark pool and the pack ward for one hit, writes back whichever were in play,
    /// and scales every damage type of the hit by what got through. If 50 of 100 gets through,
    /// every type is multiplied by 0.5.
    /// </summary>
    internal static void AbsorbShield(HitData hit)
    {
        // Two pools, one hit: absorb from both, then scale the hit once.
        float bulwark = Bulwark ? ShieldPool : 0f, ward = PackWardActive ? PackWardPool : 0f;
        if (bulwark <= 0f && ward <= 0f) return;
        var before = hit.GetTotalDamage();
        // A hit with no damage is skipped, which also keeps the ratio below from dividing by zero.
        if (before <= 0f) return;
        float left = ShieldStack.Absorb(ref bulwark, ref ward, before);
        if (Bulwark)
        {
            ShieldPool = bulwark;
            // A barrier drained to zero starts its refresh wait.
            if (bulwark <= 0f) _shieldNextAt = Time.time + Cfg.BulwarkRefreshSeconds;
        }
        if (PackWardActive) PackWardPool = ward;
        hit.m_damage.Modify(left / before);
    }

    // -- echoes and commands ----------------------------------------------------

    /// <summary>Follows a hit with delayed echo hits from the companion, in its
    /// element.</summary>
    internal static void PackEchoHit(Character victim, HitData original, int count = 1)
    {
        // Echo damage is taken from the original hit once, at call time. Echo i fires after the
        // delay times i, so a delay of 0.3 with a count of 3 fires at 0.3, 0.6 and 0.9 s.
        float damage = EchoMath.Damage(Cfg, original.GetTotalDamage());
        for (int i = 1; i <= count; i++)
            RethemePlugin.Instance.StartCoroutine(Spells.EchoRoutine(() =>
            {
                // Checked when each echo fires: a victim or companion that died or vanished in the
                // meantime cancels it.
                if (victim == null || victim.IsDead() || Current == null || Current.IsDead())
                    return;
                var echo = new HitData
                {
                    m_point = victim.GetCenterPoint(),
                    m_dir = original.m_dir,
                    m_backstabBonus = EchoMark,
                    m_skill = Skills.SkillType.ElementalMagic,
                };
                // The element follows CurrentKind at firing time, not at call time. Frost deals
                // frost and, if configured, carries the chill marker; Earth deals blunt with the
                // shock marker; every other kind deals fire.
                switch (CurrentKind)
                {
                    case PetKind.Frost:
                        echo.m_damage.m_frost = damage;
                        if (Cfg.EchoRollsChill)
                            echo.m_variant = ChillSystem.Marker;
                        break;
                    case PetKind.Earth:
                        echo.m_damage.m_blunt = damage;
                        echo.m_variant = ShockSystem.Marker;
                        break;
                    default:
                        echo.m_damage.m_fire = damage;
                        break;
                }
                // The companion is the attacker, so the hit counts as coming from it.
                echo.SetAttacker(Current);
                victim.Damage(echo);
                Spells.PlayEffect(echo.m_point,
                    CurrentKind == PetKind.Frost ? "frost" : CurrentKind == PetKind.Earth ? "lightning" : "fire",
                    Cfg.EchoHitGain);
                Spells.LastEcho = ("pet", damage);
                EchoesFired++;
            }, Cfg.EchoDelaySeconds * i));
    }

    /// <summary>Sends the companion at whatever creature the camera is looking at.</summary>
    internal static void Attack(Player player)
    {
        // Casts 40 m from the camera against any collider. It gives up on a miss, a player, a
        // tamed creature or a hit with no character.
        if (Current == null)
            return;
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null || !Physics.Raycast(cam.position, cam.forward, out var hit, 40f))
            return;
        // Searches the parents, so hitting a character's child collider still finds the character.
        var target = hit.collider.GetComponentInParent<Character>();
        if (target == null || target is Player || target.IsTamed())
            return;
        AttackTarget(target);
    }

    internal static void Alert(MonsterAI ai) =>
        SetAlertedMethod.Invoke(ai, new object[] { true });

    /// <summary>
    /// Writes MonsterAI's non-public target field through reflection, looked up on every call, then
    /// alerts the AI so it acts on the target.
    /// </summary>
    internal static void AttackTarget(Character target)
    {
        if (Current == null)
            return;
        var ai = Current.GetComponent<MonsterAI>();
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(ai, target);
        Alert(ai);
    }

    // -- lifecycle --------------------------------------------------------------

    internal static void OnLogout()
    {
        // Like Dismiss, but Life is put back to active with the current ready time. After the next
        // login, Tick sees Active with no creature and respawns it at this fraction.
        if (Current == null)
            return;

        float hp = Current.GetHealth() / Mathf.Max(1f, Current.GetMaxHealth());
        CaptureShield();
        ZNetScene.instance.Destroy(Current.gameObject);
        Current = null;
        Life.Restore(true, hp, Life.ReadyAt);
    }

    /// <summary>
    /// Avatars are only removed from the set. The companion's death clears Current and every
    /// barrier value, so nothing carries over, starts the death cooldown in Life and queues a
    /// notice.
    /// </summary>
    internal static void OnDeath(Character c)
    {
        if (IsAvatar(c))
        {
            Avatar.Remove(c);
            return;
        }
        // Avatars are already handled above, so this passes only for Current itself.
        if (!IsPet(c))
            return;

        Current = null;
        ShieldPool = 0f;
        _shieldFrac = -1f;
        _shieldFor = null;
        _shieldNextAt = 0;
        Life.Died(Now);
        RethemePlugin.PendingNotice =
            $"Your companion fell ({Cfg.PetDeathCooldownSeconds:0}s until you can summon again).";
        RethemePlugin.Logger.LogInfo("[pet] fell");
    }

    /// <summary>
    /// Compares level and picks with the last tick's snapshot. A pick change or level-up refits the
    /// companion, and a level-up also fully heals it both in Life and on the live creature. A first
    /// reading with _lastLevel 0 is never a level-up.
    /// </summary>
    private static void LevelAndPickUpkeep()
    {
        int level = RethemePlugin.State.Level;
        bool caster = Caster;
        bool conjurer = Conjurer;
        bool greater = Spells.GreaterCompanion;
        bool pickChanged = caster != _lastCaster || conjurer != _lastConjurer || greater != _lastGreater;
        bool levelledUp = _lastLevel > 0 && level > _lastLevel;
        _lastLevel = level;
        _lastCaster = caster;
        _lastConjurer = conjurer;
        _lastGreater = greater;
        if (Current != null && (pickChanged || levelledUp))
            Reapply();
        if (!levelledUp)
            return;

        Life.FullHeal();
        if (Current != null)
            Current.SetHealth(Current.GetMaxHealth());
        RethemePlugin.Logger.LogInfo($"[pet] level {level}: full heal");
    }

    /// <summary>
    /// Avatar upkeep runs before the class check, so avatars are still removed after the class is
    /// lost. Each later step depends on the state the earlier ones leave, and a respawn or swap
    /// ends the tick early.
    /// </summary>
    internal static void Tick(Player player)
    {
        if (player == null || ZNetScene.instance == null)
            return;
        AvatarUpkeep();
        if (!ClassGate.IsMage)
            return;
        LevelAndPickUpkeep();

        // A stowed, inactive companion regenerates its stored health fraction by the frame time.
        if (Current == null && !Life.Active)
            Life.RegenStowed(Cfg.PetStowedRegenPerSecond, Time.deltaTime);

        // Purges once per Player reference, e.g. once after each login.
        if (_purgedFor != player)
        {
            _purgedFor = player;
            PurgeStrays();
        }

        // Active with no creature, e.g. after a logout or a restored save, respawns at the stored
        // fraction.
        if (Life.Active && Current == null)
        {
            Spawn(player, Life.HealthFraction);
            return;
        }

        // The element changed: swap the companion for the new kind, keeping its health.
        if (Current != null && _currentKind != WantedKind)
        {
            // Keeps the health fraction across the swap, e.g. 0.6 of the old kind's maximum
            // becomes 0.6 of the new one's. The captured barrier fraction is restored by
            // BulwarkTick for the new creature.
            float hp = Current.GetHealth() / Mathf.Max(1f, Current.GetMaxHealth());
            CaptureShield();
            ZNetScene.instance.Destroy(Current.gameObject);
            Current = null;
            Spawn(player, hp);
            return;
        }

        BulwarkTick(player);

        // Measured about once a second with Time.time; beyond the configured recall distance the
        // companion is teleported back.
        if (Current != null && Time.time - _lastSafetyCheck > 1d)
        {
            _lastSafetyCheck = Time.time;
            if (Vector3.Distance(Current.transform.position, player.transform.position) > Cfg.PetRecallDistance)
                Recall(player);
        }
    }

    // -- saving -----------------------------------------------------------------

    internal static string Encode() =>
        PetSaveCodec.Encode(
            Life.Active,
            Current != null ? Current.GetHealth() / Mathf.Max(1f, Current.GetMaxHealth()) : Life.HealthFraction,
            Life.ReadyAt);

    /// <summary>
    /// The counterpart of Encode, which saves the live health fraction when a companion is out.
    /// Restore hands the decoded values straight to Life and spawns nothing; Tick respawns if the
    /// restored state is active.
    /// </summary>
    internal static void Restore(string text)
    {
        var (active, fraction, readyAt) = PetSaveCodec.Decode(text);
        Life.Restore(active, fraction, readyAt);
    }
}
