/*
 * Manages one main wolf companion and any number of extra pack wolves, each built from the game's
 * "Wolf" prefab. Each wolf is tamed, kept awake, set to follow the local player and flagged in its
 * ZDO. Player actions such as Summon, Send, Whistle, JoinHunt and FollowQuickShot first ask the
 * RangerGame kit for permission and cost. They then steer the wolf by writing MonsterAI's
 * non-public target field through reflection. Tick does the per-frame upkeep, and OnBite and
 * OnWolfHurt rewrite the damage of hits passed to them. All state lives in static fields, and
 * Encode and Restore carry the saved part as pipe-separated text.
 */
using HarmonyLib;
using Retheme.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// Summons, steers, and rescues the player's Dire Wolf.
/// </summary>
internal static class WolfManager
{
  /// <summary>
  /// Hash of a fixed string, used as a ZDO key; every wolf spawned here stores true under it, and
  /// PurgeStrays looks for that flag.
  /// </summary>
  internal static readonly int WolfMarkKey = "retheme_wolf".GetStableHashCode();
  internal const string Key = "retheme.wolf";
  /// <summary>
  /// The main wolf, or null when none exists; most members return early on null, and pack wolves
  /// are tracked separately in Pack.
  /// </summary>
  internal static Character? Current;
  /// <summary>
  /// Speeds read from the freshly spawned main wolf before anything changes them. ApplyStats always
  /// multiplies from these, so repeated ticks do not compound: base run 8 with factor 1.5 gives 12
  /// on every tick.
  /// </summary>
  private static float _baseSpeed, _baseRun, _baseWalk;
  /// <summary>
  /// The player PurgeStrays last ran for; Tick runs the purge again whenever the local player
  /// object differs from this one.
  /// </summary>
  private static Player? _purgedFor;

  /// <summary>
  /// MonsterAI's target field is not public, so TargetOf, SetTarget, Command, SyncPack and the
  /// rescue taunt all read or write it through this reflected handle.
  /// </summary>
  private static readonly FieldInfo TargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

  private static RangerKit Kit => RangerGame.Kit!;
  private static RangerMath Math => RangerGame.Math!;

  /// <summary>
  /// True for the main wolf or any pack wolf; IsMain below excludes the pack.
  /// </summary>
  internal static bool IsWolf(Character? c) => c != null && (c == Current || Pack.Contains(c));

  internal static bool IsMain(Character? c) => c != null && c == Current;

  internal const string HuntsEndOwner = "hunts_end";
  /// <summary>
  /// Only a wolf registered in PackOwner under the "hunts_end" owner counts; such wolves are
  /// skipped by SyncPack and survive ClearPack(HuntsEndOwner).
  /// </summary>
  internal static bool IsHuntsEndWolf(Character? c) =>
      PackOwner.TryGetValue(c!, out var owner) && owner == HuntsEndOwner;

  /// <summary>
  /// Null when the character has no MonsterAI or its target is not a Character.
  /// </summary>
  internal static Character? TargetOf(Character wolf) =>
      wolf.GetComponent<MonsterAI>() is { } ai ? TargetField.GetValue(ai) as Character : null;

  // --- summon ------------------------------------------------------------------------------------

  private static void SetTarget(Character? t)
  {
    if (Current == null) return;
    var ai = Current.GetComponent<MonsterAI>();
    // A non-null target also alerts the AI; a null one points the wolf back at the local player so
    // it follows instead of standing still.
    TargetField.SetValue(ai, t);
    if (t != null) PetManager.Alert(ai);
    if (t == null) ai.SetFollowTarget(Player.m_localPlayer.gameObject);
  }

  /// <summary>
  /// Armed when the main wolf dies so Tick brings it back by itself once the kit's ReadyAt passes;
  /// a manual summon or a dismiss cancels it, and Encode saves it.
  /// </summary>
  private static bool _respawnWhenReady;
  private static double _nextPoll;
  private static Vector3 _lastPlayerPos;
  private static Character? _lastTarget;
  private static Character? _ordered;
  private static Character? _opener;
  /// <summary>
  /// The pounce Engage granted and the victim id it belongs to; the main wolf's next bite on that
  /// id consumes both, and a respawn or rescue clears the pounce.
  /// </summary>
  private static PounceResult? _pounce;
  private static string? _pounceTarget;
  /// <summary>
  /// Rescue cushion for the main wolf: OnWolfHurt applies _reduction until RangerGame.Now reaches
  /// _reduceUntil.
  /// </summary>
  private static double _reduceUntil;
  private static float _reduction;
  private static double _nextRescue;
  /// <summary>
  /// End time of the sprint after a pounce or rescue; ApplyStats uses the burst multiplier only
  /// while a pounce is also stored.
  /// </summary>
  private static double _burstUntil;
  /// <summary>
  /// Time the player last moved more than 0.5 m; Tick compares it with now to get how long the
  /// player has stood still.
  /// </summary>
  private static double _idleSince;
  /// <summary>
  /// Scale last written to the wolf; resetting it to 0 at spawn makes the next ApplyStats write the
  /// scale.
  /// </summary>
  private static float _appliedScale;

  /// <summary>
  /// Readable results of the latest bite, pounce and rescue, plus running totals; the counters only
  /// ever grow here.
  /// </summary>
  internal static (float Damage, bool Pounce, bool Player)? LastBite;
  internal static int RoutStaggers;
  internal static float KillshotWolfHealed;
  internal static float BloodbondHealed;
  internal static PounceResult? LastPounce;
  internal static Character? TestAggressor;
  internal static RescueResult? LastRescue;

  private static bool TargetsPlayer(Character enemy)
  {
    // TestAggressor counts as targeting the player without looking at its AI.
    if (enemy == TestAggressor) return true;
    var ai = enemy.GetComponent<MonsterAI>();
    return ai != null && TargetField.GetValue(ai) as Character == Player.m_localPlayer;
  }

  private static Vector3 SpawnPoint(Player player)
  {
    var t = player.transform;
    // Two metres ahead of the player and one to the right.
    var p = t.position + t.forward * 2f + t.right;
    var probe = new Vector3(p.x, t.position.y + 2f, p.z);
    // Casts down from 2 m above the player's height for up to 5 m, landing 0.3 m above whatever
    // ground or building piece it hits. Player at y 10 with ground at 8.5 below the point gives
    // 8.8; if nothing is hit, y becomes 10.3.
    float y = Physics.Raycast(probe, Vector3.down, out var hit, 5f,
        LayerMask.GetMask("Default", "static_solid", "terrain", "piece"))
        ? hit.point.y + 0.3f : t.position.y + 0.3f;
    return new Vector3(p.x, y, p.z);
  }

  internal static void Summon(Player player)
  {
    var b = RangerGame.Build;
    if (b == null || Current != null) return; // one companion; whistle instead
    var now = RangerGame.Now;
    // The kit decides cost and cooldown from the build, current Eitr and time; Eitr is taken only
    // after it reports success.
    var r = Kit!.TrySummon(b, player.GetEitr(), now);
    // A manual summon replaces the pending automatic return.
    if (r.Ok) _respawnWhenReady = false;
    if (!r.Ok)
    {
      // A cooldown failure shows the seconds left; every other failure reason is reported as
      // lacking Eitr.
      player.Message(MessageHud.MessageType.Center,
          r.Reason == Failure.OnCooldown
              ? $"Your Dire Wolf is recovering ({Kit.Wolf.SecondsUntilReady(now):0}s)"
              : "Not enough Eitr");
      return;
    }
    player.UseEitr(r.EitrCost);
    if (!Spawn(player, r.WolfHealthFraction))
    {
      // The prefab is gone. Never turn the charge into a cooldown.
      Kit.Wolf.Dismissed(r.WolfHealthFraction);
    }
  }

  /// <summary>Returns false when the wolf could not be made - the caller decides what that costs.</summary>
  internal static bool Spawn(Player player, float healthFraction)
  {
    var b = RangerGame.Build;
    var prefab = ZNetScene.instance.GetPrefab("Wolf");
    // Callers react to false: Summon and Revive hand the charge back through Dismissed.
    if (b == null || prefab == null) { RethemePlugin.Logger.LogWarning("[wolf] prefab Wolf not found"); return false; }
    var go = UnityEngine.Object.Instantiate(prefab, SpawnPoint(player), Quaternion.identity);
    DireWolfAppearance.Apply(go, b.Rank);
    var c = go.GetComponent<Character>();
    var ai = go.GetComponent<MonsterAI>();
    var zn = go.GetComponent<ZNetView>();
    // Maximum health comes from the build and current health is that times the fraction: 400 max
    // at 0.5 gives 200 HP.
    float max = Math.WolfHealth(b);
    c.SetMaxHealth(max);
    c.SetHealth(max * healthFraction);
    // Any positive resistance value sets blunt, slash and pierce to the game's Resistant modifier;
    // the size of the value is not used here.
    if (Math.WolfPhysicalResistance(b) > 0f)
    {
      var dm = c.m_damageModifiers;
      dm.m_blunt = dm.m_slash = dm.m_pierce = HitData.DamageModifier.Resistant;
      c.m_damageModifiers = dm;
    }
    var tameable = go.GetComponent<Tameable>();
    // Disabling Tameable leaves steering to this class alone.
    if (tameable != null) { tameable.m_commandable = false; tameable.enabled = false; }
    UnityEngine.Object.Destroy(go.GetComponent<CharacterDrop>()); // no pelts when it dies on a hunt
    c.m_name = "Dire Wolf";
    CompanionGroup.Detach(c);
    c.SetTamed(true);
    ai.SetDespawnInDay(false);
    ai.SetEventCreature(false);
    // Sleep is cleared in the AI, the ZDO and every animator, and both wake and fall-asleep
    // distances are zeroed, so the wolf does not fall back into the prefab's sleeping state.
    ai.m_sleeping = false;
    ai.m_wakeupRange = 0f;
    ai.m_fallAsleepDistance = 0f;
    StayOnTarget(ai);
    zn.GetZDO().Set(ZDOVars.s_sleeping, false);
    foreach (var anim in go.GetComponentsInChildren<Animator>())
      anim.SetBool("sleeping", false);
    ai.SetFollowTarget(player.gameObject);
    // The follow name and the mark together are what PurgeStrays matches against the local
    // player's name.
    zn.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
    zn.GetZDO().Set(WolfMarkKey, true);
    // Base speeds are captured before ApplyStats scales them.
    _baseSpeed = c.m_speed; _baseRun = c.m_runSpeed; _baseWalk = c.m_walkSpeed;
    Current = c;
    // Per-wolf state is reset so a new wolf inherits no order, target, pounce or burst from the
    // previous one.
    _appliedScale = 0f;
    _opener = null;
    _ordered = null;
    _lastTarget = null;
    _pounce = null;
    _burstUntil = 0;
    ApplyStats(b, RangerGame.Now);
    RethemePlugin.Logger.LogInfo($"[wolf] summoned: {max:0.#} HP at {healthFraction:P0}, scale {Math.WolfScale(b, false):0.##}");
    return true;
  }

  /// <summary>Stops the wolf circling its target unless the config asks for circling.</summary>
  private static void StayOnTarget(MonsterAI ai)
  {
    if (Config.WolfCirclesTarget) return;
    ai.m_circleTargetInterval = 0f;
    ai.m_circulateWhileCharging = false;
  }

  /// <summary>
  /// Runs after a spawn and on every Tick. The speed factor is build speed times pounce burst times
  /// whistle speed: 1.1 × 1.5 × 2 gives 3.3 times the base speeds.
  /// </summary>
  internal static void ApplyStats(RangerBuild b, double now)
  {
    var c = Current;
    if (c == null) return;
    var cfg = RangerGame.Config!;
    bool pack = Kit!.PackHuntActive(now);
    float burst = (now < _burstUntil && _pounce != null) ? _pounce.BurstSpeed : 1f;
    float recall = Kit.WolfIgnoringTargets(now) ? cfg.WhistleSpeed : 1f;
    float f = Math.WolfSpeed(b) * burst * recall;
    c.m_speed = _baseSpeed * f;
    c.m_runSpeed = _baseRun * f;
    c.m_walkSpeed = _baseWalk * f;
    c.GetComponent<MonsterAI>().m_minAttackInterval = cfg.WolfAttackInterval;
    float s = Math.WolfScale(b, pack);
    // SetLocalScale runs only when the wanted scale moves by more than 0.001, for example when a
    // pack hunt starts or ends.
    if (Mathf.Abs(s - _appliedScale) > 0.001f)
    {
      c.GetComponent<ZNetView>().SetLocalScale(Vector3.one * s);
      _appliedScale = s;
    }
    DireWolfAppearance.SyncGreater(c.gameObject, b.Tier40 == "greater_dire_wolf");

    // The health fraction is read before the maximum changes so it is kept: 150 of 300 is 0.5, and
    // a new maximum of 400 gives 200. Max(1) avoids dividing by zero.
    float hb = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
    float max = Math.WolfHealth(b);
    if (Mathf.Abs(max - c.GetMaxHealth()) > 0.01f)
    {
      c.SetMaxHealth(max);
      c.SetHealth(max * hb);
    }
  }

  // --- orders ------------------------------------------------------------------------------------

  private static RangerConfig Config => RangerGame.Config!;

  /// <summary>Send: order the wolf onto the crosshair target.</summary>
  internal static void Send(Player player)
  {
    if (Current == null) return;
    // The kit is asked before the crosshair is read, within 40 m.
    if (!Kit!.Send(RangerGame.Now)) return;
    var target = RangerGame.Crosshair(40f);
    if (target == null) return;
    // Marks the target as an explicit order, which Engage passes to the kit as a reason to attack.
    _ordered = target;
    Attack(target);
  }

  /// <summary>
  /// Summary of the latest Engage decision: the mode, permission, distance and pounce outcome.
  /// </summary>
  internal static string LastEngageNote = "";

  internal static void JoinHunt(Character target)
  {
    if (Current == null || target == null) return;
    if (!Kit!.Send(RangerGame.Now)) return;
    _ordered = target;
    Attack(target);
  }

  /// <summary>Order the main wolf onto the enemy a quick shot landed on, when the kit says it should follow.</summary>
  internal static void FollowQuickShot(Character target)
  {
    var wolf = Current;
    if (wolf == null) return;
    // The kit is told whether the wolf already has this target; its answer gates the order, and
    // the result of the following Send is not checked.
    if (!Kit!.ShouldFollowQuickShot(TargetOf(wolf) == target, RangerGame.Now)) return;
    Kit.Send(RangerGame.Now);
    _ordered = target;
    Attack(target);
  }

  internal static void Attack(Character target)
  {
    if (Current == null || target == null) return;
    SetTarget(target);
    var b = RangerGame.Build;
    var player = Player.m_localPlayer;
    // Engage runs only for a target that differs from the last engaged one, and the target is
    // remembered only if Engage agrees, so Tick does not judge it twice.
    if (b != null && player != null && target != _lastTarget && Engage(player, b, target, RangerGame.Now))
      _lastTarget = target;
  }

  internal static void Whistle(Player player)
  {
    if (Current == null) return;
    var now = RangerGame.Now;
    float d = Vector3.Distance(Current.transform.position, player.transform.position);
    // Line of sight runs from the player's eye to 1 m above the wolf over solid layers; the kit
    // uses it with the distance to choose between a teleport and a sprint.
    bool sight = !Physics.Linecast(player.GetEyePoint(), Current.transform.position + Vector3.up,
        LayerMask.GetMask("Default", "static_solid", "terrain"));
    var r = Kit!.Whistle(d, sight, now);
    if (r == null) return;
    if (!r.Ok)
    {
      player.Message(MessageHud.MessageType.TopLeft,
          $"Dire Wolf recall: {System.Math.Ceiling(r.CooldownRemaining):0}s");
      return;
    }
    // Dropping the order and target sends the wolf back to following; SyncTransforms makes physics
    // see a teleported position at once.
    _ordered = null;
    SetTarget(null);
    if (r.Teleport)
    {
      Current.transform.position = SpawnPoint(player);
      Physics.SyncTransforms();
    }
    // Checked immediately, so a wolf already next to an enemy ends its recall at once.
    EndRecallOnContact(player, now);
    RethemePlugin.Logger.LogInfo($"[wolf] whistle: dropped its target, {(r.Teleport ? "teleported" : "sprinting")} (distance {d:0.#})");
  }

  /// <summary>End the recall the moment the wolf has a target, touches an enemy, or a nearby enemy turns on
  /// the player or the wolf.</summary>
  private static void EndRecallOnContact(Player player, double now)
  {
    // Does nothing unless the kit reports the wolf is ignoring targets. A live target counts
    // first; then Kit.Send is called and the end is logged.
    if (Current == null || !Kit!.WolfIgnoringTargets(now)) return;
    var wp = Current.transform.position;
    float range = Config.WhistleContactMeters;
    var t = TargetOf(Current);
    if (t != null && !t.IsDead()) { Kit.Send(now); RethemePlugin.Logger.LogInfo($"[wolf] recall ended: wolf alerted to {t.m_name}"); return; }
    foreach (var e in Character.GetAllCharacters())
    {
      // Skips the wolf itself, dead or tamed characters, players, pack wolves and anything that is
      // not an enemy of the wolf.
      if (e == null || e == Current || e.IsDead() || e.IsTamed() || e is Player || Pack.Contains(e)
          || !BaseAI.IsEnemy(Current, e)) continue;
      // Distances are compared squared. With a contact range of 3, an enemy 2.5 m away gives 6.25
      // ≤ 9, so it counts as contact. Aggro means within 30 m with its AI targeting any player or
      // the main wolf. The first match in list order wins, which need not be the nearest enemy.
      float d = (e.transform.position - wp).sqrMagnitude;
      bool contact = d <= range * range;
      MonsterAI? ai;
      Character? cur;
      bool aggro = d <= 30f * 30f
          && (ai = e.GetComponent<MonsterAI>()) != null
          && (cur = TargetField.GetValue(ai) as Character) is not null
          && (cur is Player || cur == Current);
      if (contact || aggro)
      {
        Kit.Send(now);
        _ordered = e;
        Attack(e);
        RethemePlugin.Logger.LogInfo($"[wolf] recall ended ({(contact ? "contact" : "enemy alerted")}): {e.m_name}");
        return;
      }
    }
  }

  internal static void Revive(Player player, float healthFraction)
  {
    // On a living wolf this only ever raises health: 90 of 300 at fraction 0.5 becomes 150, while
    // 200 stays 200.
    if (Current != null) { Current.SetHealth(Mathf.Max(Current.GetHealth(), Current.GetMaxHealth() * healthFraction)); return; }
    if (!Spawn(player, healthFraction)) Kit.Wolf.Dismissed(healthFraction);
  }

  internal static void Dismiss()
  {
    // The Hunt's End pack is kept while the other owners' wolves go, even when no main wolf
    // exists.
    ClearPack(HuntsEndOwner);
    if (Current == null) return;
    float hb = Current.GetHealth() / Mathf.Max(1f, Current.GetMaxHealth());
    ZNetScene.instance.Destroy(Current.gameObject);
    Current = null;
    _respawnWhenReady = false;
    // The kit receives the health fraction so the next summon starts there.
    Kit.DismissWolf(hb);
    RethemePlugin.Logger.LogInfo($"[wolf] dismissed at {hb:P0}");
  }

  /// <summary>Clear the wolf and its pack on logout, keeping the main wolf active with its health so it
  /// returns on the next load.</summary>
  internal static void OnLogout()
  {
    HuntsEnd.Clear();
    ClearPack();
    if (Current == null) return;
    // Only this run's object is cleared; a restore on the next character creates a new one.
    float hb = Current.GetHealth() / Mathf.Max(1f, Current.GetMaxHealth());
    ZNetScene.instance.Destroy(Current.gameObject);
    Current = null;
    // The wolf is saved as active with its health and existing ReadyAt, so Tick's first check
    // spawns it again at that fraction once a player ticks.
    Kit!.Wolf.Restore(true, hb, Kit.Wolf.ReadyAt);
  }

  internal static void OnDeath(Character c)
  {
    // A pack wolf's death only removes it from the Pack list; only the main wolf starts the kit's
    // death cooldown and arms the automatic return.
    if (c != null && Pack.Remove(c)) { RethemePlugin.Logger.LogInfo("[wolf] a pack wolf fell"); return; }
    if (!IsMain(c)) return;
    Current = null;
    Kit!.OnWolfDied(RangerGame.Now);
    _respawnWhenReady = true;
    RethemePlugin.PendingNotice = $"Your Dire Wolf fell (it returns in {RangerGame.Config!.WolfDeathCooldownSeconds:0}s).";
    RethemePlugin.Logger.LogInfo("[wolf] fell");
  }

  private static void TripleBite(Character victim, Character wolf, float biteDamage, Vector3 dir)
  {
    // Two echoes are scheduled at one and two times the configured delay, for example 0.3 s and
    // 0.6 s. Each one checks that both creatures are still alive before striking.
    float echo = Math.EchoBiteDamage(biteDamage);
    for (int i = 1; i <= 2; i++)
      RethemePlugin.Instance.StartCoroutine(Spells.EchoRoutine(() =>
      {
        if (victim == null || victim.IsDead() || wolf == null || wolf.IsDead()) return;
        // The tag in m_backstabBonus makes OnBite return at once, so an echo keeps its own slash
        // damage and gets no mark bonus, triple roll or Bloodbond heal.
        var hit = new HitData { m_point = victim.GetCenterPoint(), m_dir = dir, m_backstabBonus = BiteEchoMark };
        hit.m_damage.m_slash = echo;
        hit.SetAttacker(wolf);
        victim.Damage(hit);
        BiteEchoes++;
      }, Config.GreaterWolfEchoDelaySeconds * i));
  }

  internal static int TripleHits;
  internal static int BiteEchoes;
  /// <summary>
  /// OnBite compares it exactly against the hit's backstab bonus to recognise echo hits.
  /// </summary>
  internal const float BiteEchoMark = 0.2345f;

  /// <summary>The wolf's bite on a creature. Main wolf and pack each set their own damage; the first bite
  /// after a pounce uses the pounce's first-bite damage and stagger. Bloodbond heals off this.</summary>
  internal static void OnBite(Character victim, HitData hit)
  {
    if (hit.m_backstabBonus == BiteEchoMark) return;
    var b = RangerGame.Build;
    if (b == null) return;
    double now = RangerGame.Now;
    string id = RangerGame.IdOf(victim);
    bool player = TargetsPlayer(victim);
    bool isMain = IsMain(hit.GetAttacker());
    // The pounce bite applies only to the main wolf's next bite on the same victim id; a pack bite
    // leaves the pounce in place.
    bool firstAfterPounce = isMain && _pounce != null && _pounceTarget == id;
    float dmg; float stagger = 1f;
    if (firstAfterPounce)
    {
      dmg = _pounce!.FirstBiteDamage;
      stagger = _pounce.Stagger;
      _pounce = null;
      _pounceTarget = null;
    }
    else
    {
      // Pack wolves scale the kit's bite: 40 × 0.5 = 20.
      dmg = Kit!.BiteDamage(b, false, player, now) * (isMain ? 1f : Config.SecondFangBite);
    }
    // Bonus vs Marked.
    if (Kit!.IsMarked(id, now)) dmg *= 1f + Math.MarkBonus(b, victim.IsBoss());

    if (Kit.TryRout(b, id, victim.IsBoss(), now)
        && hit.GetAttacker() is { } attacker)
    { RoutStaggers++; victim.Stagger((victim.transform.position - attacker.transform.position).normalized); }

    // Every original damage type is discarded; the bite lands as pure slash of the computed
    // amount.
    hit.m_damage = new HitData.DamageTypes();
    hit.m_damage.m_slash = dmg;
    hit.m_staggerMultiplier *= stagger;
    Kit.OnWolfBite(id, now);
    LastBite = (dmg, firstAfterPounce, player);

    // The roll comes from TripleRoll, so the chance stays in the math object.
    if (Math.TripleHit(b, TripleRoll()) && hit.GetAttacker() is { } wolf)
    {
      TripleHits++;
      TripleBite(victim, wolf, dmg, hit.m_dir);
    }

    // Bloodbond heals the local player from this bite's final damage, and only while that player
    // is alive.
    float heal = Kit.BloodbondHeal(b, dmg, now);
    if (heal > 0f && Player.m_localPlayer is { } owner && !owner.IsDead())
    {
      owner.Heal(heal, true);
      BloodbondHealed += heal;
    }
  }

  /// <summary>
  /// Defaults to Unity's random value in 0 to 1; being an assignable delegate, the roll can be
  /// replaced.
  /// </summary>
  internal static Func<double> TripleRoll = () => UnityEngine.Random.value;

  internal static void OnWolfHurt(HitData hit, Character? victim = null)
  {
    var b = RangerGame.Build;
    // Every wolf takes the build's cut: 0.2 leaves 80% of the damage. An active rescue cuts the
    // main wolf again, so 0.3 more leaves 0.8 × 0.7 = 56%.
    if (b != null) hit.m_damage.Modify(1f - Math.WolfDamageTaken(b));
    // Rescue reduction is the main wolf's cushion; pack wolves take the base rate.
    if (victim == null || IsMain(victim))
    {
      // A null victim is treated as the main wolf.
      if (RangerGame.Now < _reduceUntil) hit.m_damage.Modify(1f - _reduction);
    }
  }

  // --- the wolf ----------------------------------------------------------------------------------

  /// <summary>Per-tick upkeep: respawn, stats, recall, pack, targeting, rescue and catching up with the player.</summary>
  internal static void Tick(Player player, RangerBuild b, double now)
  {
    // Stray wolves are purged once for each new player object.
    if (_purgedFor != player) { _purgedFor = player; PurgeStrays(); }

    // The kit says a wolf should exist but none does, as after a restore or logout, so one is
    // spawned at the saved fraction. A failure here is simply tried again next tick.
    if (Kit!.Wolf.Active && Current == null)
    {
      Spawn(player, Kit.Wolf.HealthFraction);
      return;
    }
    // Automatic return after death: the charge is taken back as the cooldown ends and the wolf
    // returns at full health.
    if (_respawnWhenReady && Current == null && !Kit.Wolf.Active && now >= Kit.Wolf.ReadyAt)
    {
      _respawnWhenReady = false;
      Kit.Wolf.Summoned(); // charge back as the cooldown ends
      if (!Spawn(player, 1f))
      {
        Kit.Wolf.Dismissed(1f); // still ready; try again later
        return;
      }
      player.Message(MessageHud.MessageType.TopLeft, "Your Dire Wolf returns");
      return;
    }
    // Without a main wolf, every pack except Hunt's End is removed.
    if (Current == null) { ClearPack(HuntsEndOwner); return; }

    ApplyStats(b, now);
    EndRecallOnContact(player, now);
    if (Kit.PackHuntActive(now)) WolfAura.Ensure(Current);

    // Pack hunt, one owner per purchase.
    const string SecondFangOwner = "second_fang";
    // One Second Fang wolf is wanted while that tier is bought and a pack hunt runs; ReconcilePack
    // acts only when this changes.
    ReconcilePack(SecondFangOwner, b.Tier30 == "second_fang" && Kit.PackHuntActive(now) ? 1 : 0, player, b);
    // Pack wolves copy the main wolf's live target every tick; Hunt's End wolves are left to their
    // own.
    SyncPack(TargetOf(Current));

    // The rest runs at most every 0.2 units of RangerGame.Now.
    if (now < _nextPoll) return;
    _nextPoll = now + 0.2;

    var target = TargetOf(Current);
    // Dead, tamed or player targets are dropped, which sends the wolf back to following.
    if (target != null && (target.IsDead() || target.IsTamed() || target is Player)) { SetTarget(null); target = null; }

    // A new target passes through Engage once. A refusal nulls it here, so the same enemy is
    // judged again if it is picked up later.
    if (target != null && target != _lastTarget && !Engage(player, b, target, now)) target = null;
    _lastTarget = target;

    if (now >= _nextRescue)
    {
      // Rescue is checked at most every 0.5 units.
      _nextRescue = now + 0.5;
      TryRescue(player, b, now);
    }

    // Track how long the player has stood still; bring a wolf left behind back to the player.
    if ((player.transform.position - _lastPlayerPos).sqrMagnitude > 0.25f)
    {
      _lastPlayerPos = player.transform.position;
      _idleSince = now;
    }
    // The math decides from idle time and wolf distance; the teleport also restarts the idle
    // timer, so it does not fire again on the next poll.
    if (Math.PackmateShouldRecall(b, now - _idleSince, Vector3.Distance(Current.transform.position, player.transform.position)))
    {
      Current.transform.position = SpawnPoint(player);
      Physics.SyncTransforms();
      _idleSince = now;
    }
  }

  /// <returns>True when the wolf engaged; false means it held off and was called back.</returns>
  private static bool Engage(Player player, RangerBuild b, Character target, double now)
  {
    string id = RangerGame.IdOf(target);
    float playerDist = Vector3.Distance(target.transform.position, player.transform.position);
    // The kit judges whether this was an ordered target, is marked, is attacking the player, its
    // distance to the player, and whether it is the opener.
    var state = new WolfEngage(target == _ordered, Kit!.IsMarked(id, now), TargetsPlayer(target),
        true, playerDist, target == _opener);
    bool authorized = Kit.WolfMayEngage(state, now);
    LastEngageNote = $"mode {Kit.Mode}, may engage {authorized}";
    // A refusal clears the target, which returns the wolf to following.
    if (!authorized) { SetTarget(null); return false; }

    float wolfDist = Vector3.Distance(Current!.transform.position, target.transform.position);
    // A pounce is attempted only after permission, using the wolf's own distance to the target.
    // Engage still returns true when the pounce is refused.
    var pounce = Kit.TryPounce(b, id, target.IsBoss(), wolfDist, TargetsPlayer(target), now);
    LastEngageNote += $", wolf-to-target {wolfDist:0.#} m, pounce {(pounce.Ok ? "ok" : pounce.Reason.ToString())}";
    if (pounce.Ok)
    {
      _pounce = pounce;
      _pounceTarget = id;
      _burstUntil = now + pounce.BurstSeconds;
      LastPounce = pounce;
      RethemePlugin.Logger.LogInfo($"[wolf] pounce at {target.m_name} from {wolfDist:0.#} m: first bite {pounce.FirstBiteDamage:0.#}, stagger x{pounce.Stagger:0.#}{(pounce.CooldownWaived ? ", cooldown waived (Marked)" : "")}{(pounce.MarkApplied ? ", applied a Mark" : "")}");
    }
    return true;
  }

  /// <summary>The player is low and an enemy is crowding them: the wolf closes, staggers, and asks the
  /// enemy to take it instead. The taunt is best-effort, so the stagger and the short damage reduction
  /// are the guaranteed part.</summary>
  private static void TryRescue(Player player, RangerBuild b, double now)
  {
    // Rescue starts only below the configured health fraction. Hostiles in range are tried nearest
    // first, and the first one the kit accepts is handled, so there is at most one rescue per
    // call.
    if (player.GetHealthPercentage() >= Config.RescueHealthFraction) return;
    float wolfToPlayer = Vector3.Distance(Current!.transform.position, player.transform.position);
    foreach (var e in RangerGame.Hostiles(player.transform.position, Config.RescueEnemyRange).OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude))
    {
      var r = Kit!.TryRescue(b, player.GetHealthPercentage(),
          Vector3.Distance(e.transform.position, player.transform.position),
          TargetsPlayer(e), e.IsBoss(), wolfToPlayer, now);
      if (!r.Ok) continue;
      ApplyRescue(e, r, now);
      return;
    }
  }

  internal static void ApplyRescue(Character enemy, RescueResult r, double now)
  {
    // The enemy becomes an order, and any stored pounce is dropped; its speed burst applies only
    // while a pounce is stored.
    _ordered = enemy;
    _burstUntil = now + Config.PounceBurstSeconds;
    _pounce = null;
    LastRescue = r;
    Attack(enemy); // sets the target
    // The enemy is staggered directly away from the wolf.
    enemy.Stagger((enemy.transform.position - Current!.transform.position).normalized);
    _reduction = r.WolfDamageReduction;
    _reduceUntil = now + r.WolfReductionSeconds;
    var ai = enemy.GetComponent<MonsterAI>();
    // Writing the wolf into the enemy's target field is the taunt; nothing here keeps it there for
    // TauntSeconds.
    if (ai != null) TargetField.SetValue(ai, Current); // best effort
    RethemePlugin.Logger.LogInfo($"[wolf] rescue: pounced {enemy.m_name}, staggered, taunt attempted for {r.TauntSeconds:0.#}s (best effort), -{r.WolfDamageReduction:P0} damage for {r.WolfReductionSeconds:0.#}s");
  }

  // --- pack hunt ---------------------------------------------------------------------------------

  /// Pack wolves, each tagged with the owner that spawned it. Removal is per owner, not per pack.
  internal static readonly List<Character> Pack = new();
  /// <summary>
  /// Whether each owner's pack is spawned. ReconcilePack acts only when this flag and the wanted
  /// count disagree, so raising wanted from 1 to 2 while active spawns nothing.
  /// </summary>
  private static readonly Dictionary<string, bool> PackActive = new();

  /// <summary>The one add-or-remove shape for an owner's count. Additive when the count rises, a per-owner
  /// die when it falls; nothing here kills another owner's pack.</summary>
  internal static void ReconcilePack(string owner, int wanted, Player player, RangerBuild b)
  {
    PackActive.TryGetValue(owner, out bool have);
    if (wanted > 0 && !have)
    {
      PackActive[owner] = true;
      for (int i = 0; i < wanted; i++) SpawnPackWolf(player, b, Config.SecondFangScale, owner);
    }
    else if (wanted == 0 && have)
    {
      PackActive[owner] = false;
      DestroyPack(owner);
    }
  }

  /// <summary>
  /// The owner that spawned each pack wolf; DestroyPack, SyncPack and IsHuntsEndWolf read it.
  /// </summary>
  private static readonly Dictionary<Character, string> PackOwner = new();

  /// <summary>Destroy only the pack wolves <paramref name="owner"/> spawned (or all of them).</summary>
  internal static void DestroyPack(string? owner = null, string? except = null)
  {
    // Iterates a copy because matches are removed. A null owner matches every wolf, and except
    // keeps the wolves registered under that owner: DestroyPack(except: "hunts_end") removes
    // Second Fang wolves and keeps Hunt's End ones.
    foreach (var p in Pack.ToList())
      if ((owner == null || (PackOwner.TryGetValue(p, out var o) && o == owner))
          && (except == null || !PackOwner.TryGetValue(p, out var keep) || keep != except))
      {
        Pack.Remove(p);
        PackOwner.Remove(p);
        if (p != null) ZNetScene.instance.Destroy(p.gameObject);
      }
  }

  /// <summary>Reset: destroy every pack wolf except the ones <paramref name="keepOwner"/> still owns (a
  /// Hunt's End pack survives a dismiss), and forget the other owners.</summary>
  internal static void ClearPack(string? keepOwner = null)
  {
    DestroyPack(except: keepOwner);
    // Removing the other owners' flags lets ReconcilePack spawn their packs again once they are
    // wanted.
    if (keepOwner == null) PackActive.Clear();
    else foreach (var k in PackActive.Keys.Where(k => k != keepOwner).ToList())
      PackActive.Remove(k);
  }

  /// <summary>Order a pack wolf: sets its target directly, no UI.</summary>
  internal static void Command(Character? wolf, Character? target)
  {
    // Dead targets are ignored; unlike SetTarget, a command never changes who the wolf follows.
    if (wolf == null || target == null || target.IsDead()) return;
    var ai = wolf.GetComponent<MonsterAI>();
    if (ai == null) return;
    TargetField.SetValue(ai, target);
    PetManager.Alert(ai);
  }

  private static void SyncPack(Character? target)
  {
    foreach (var p in Pack.ToList())
    {
      // Destroyed wolves compare equal to null in Unity and are dropped from the list.
      if (p == null) { Pack.Remove(p!); continue; }
      // A Hunt's End wolf hunts its witch's target, not the main wolf's.
      if (PackOwner.TryGetValue(p, out var o) && o == HuntsEndOwner) continue;
      var ai = p.GetComponent<MonsterAI>();
      // A missing or dead main target leaves pack wolves on their current targets.
      if (target != null && !target.IsDead()) { TargetField.SetValue(ai, target); PetManager.Alert(ai); }
    }
  }

  /// <summary>
  /// Shares Spawn's setup, with three differences: it sits 1.2 m off the spawn point on both x and
  /// z, it starts at full health scaled by scaleFactor (400 × 0.6 = 240), and it gets no
  /// resistances.
  /// </summary>
  internal static Character? SpawnPackWolf(Player player, RangerBuild b, float scaleFactor, string owner)
  {
    var prefab = ZNetScene.instance.GetPrefab("Wolf");
    if (prefab == null) return null;
    var go = UnityEngine.Object.Instantiate(prefab, SpawnPoint(player) + new Vector3(1.2f, 0, 1.2f), Quaternion.identity);
    DireWolfAppearance.Apply(go, b.Rank);
    DireWolfAppearance.SyncGreater(go, b.Tier40 == "greater_dire_wolf");
    var c = go.GetComponent<Character>();
    var ai = go.GetComponent<MonsterAI>();
    var zn = go.GetComponent<ZNetView>();
    float max = Math.WolfHealth(b) * scaleFactor;
    c.SetMaxHealth(max);
    c.SetHealth(max);
    var tameable = go.GetComponent<Tameable>();
    if (tameable != null) { tameable.m_commandable = false; tameable.enabled = false; }
    UnityEngine.Object.Destroy(go.GetComponent<CharacterDrop>());
    c.m_name = "Dire Wolf";
    CompanionGroup.Detach(c);
    c.SetTamed(true);
    ai.SetDespawnInDay(false);
    ai.SetEventCreature(false);
    ai.m_sleeping = false;
    ai.m_wakeupRange = 0f;
    ai.m_fallAsleepDistance = 0f;
    StayOnTarget(ai);
    zn.GetZDO().Set(ZDOVars.s_sleeping, false);
    foreach (var anim in go.GetComponentsInChildren<Animator>()) anim.SetBool("sleeping", false);
    ai.SetFollowTarget(player.gameObject);
    zn.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
    zn.GetZDO().Set(WolfMarkKey, true);
    float f = Math.WolfSpeed(b);
    // Speeds are multiplied once from the prefab's values, and ApplyStats does not update pack
    // wolves later.
    c.m_speed *= f; c.m_runSpeed *= f; c.m_walkSpeed *= f;
    ai.m_minAttackInterval = Config.WolfAttackInterval;
    zn.SetLocalScale(Vector3.one * Math.WolfScale(b, false) * scaleFactor);
    Pack.Add(c);
    PackOwner[c] = owner;
    RethemePlugin.Logger.LogInfo($"[wolf] pack wolf for {owner}: {max:0.#} HP, scale {Math.WolfScale(b, false) * scaleFactor:0.##}");
    return c;
  }

  // --- strays from a crashed session --------------------------------------------------------------

  /// <summary>Destroy any wolf this plugin marked that is no longer ours, such as a stray left behind by a
  /// crash. The mark is applied at summon, so a vanilla wild wolf and the native companion are never
  /// touched.</summary>
  internal static int PurgeStrays()
  {
    // Iterates a copy because matching wolves are destroyed. Only valid network objects carrying
    // the mark and following the local player's name count, and the main wolf and pack are
    // skipped.
    int n = 0;
    foreach (var c in Character.GetAllCharacters().ToList())
    {
      if (c == null || c == Current || Pack.Contains(c)) continue;
      var zn = c.GetComponent<ZNetView>();
      if (zn == null || !zn.IsValid() || !zn.GetZDO().GetBool(WolfMarkKey, false)) continue;
      // Only wolves that follow the local player are ours; another player's marked wolf is left alone.
      if (Player.m_localPlayer == null || zn.GetZDO().GetString(ZDOVars.s_follow) != Player.m_localPlayer.GetPlayerName()) continue;
      ZNetScene.instance.Destroy(c.gameObject);
      n++;
    }
    if (n > 0) RethemePlugin.Logger.LogInfo($"[wolf] removed {n} stray wolf(s)");
    return n;
  }

  internal static string Encode()
  {
    // Health comes from the living wolf, or from the kit's stored fraction when none exists.
    float hb = Current != null ? Current.GetHealth() / Mathf.Max(1f, Current.GetMaxHealth())
                               : Kit!.Wolf.HealthFraction;
    // Gives text like "wolf1|1|0.5|120|mode|0": version, active, health, ready time, mode id and
    // the automatic-return flag, with numbers to three decimals.
    return $"wolf1|{(Kit!.Wolf.Active ? 1 : 0)}|{hb:0.###}|{Kit.Wolf.ReadyAt:0.###}|{WolfModes.ToId(Kit.Mode)}|{(_respawnWhenReady ? 1 : 0)}";
  }

  internal static void Restore(string? text)
  {
    var p = text?.Split('|');
    // Fewer than four fields or an unparsable health or time resets to active, full health, ready
    // at 0 and Assist.
    if (p == null || p.Length < 4 || p[0] != "wolf1"
        || !float.TryParse(p[2], out float hb) || !double.TryParse(p[3], out double ready))
    {
      Kit!.Wolf.Restore(true, 1f, 0);
      Kit.Mode = WolfMode.Assist;
      _respawnWhenReady = false;
      return;
    }
    // Mode and the automatic-return flag are optional: "wolf1|0|0.75|300" restores an inactive
    // wolf at 0.75, ready at 300, with the mode WolfModes.Parse gives for null and no automatic
    // return.
    Kit!.Wolf.Restore(p[1] == "1", hb, ready);
    Kit.Mode = WolfModes.Parse(p.Length > 4 ? p[4] : null);
    _respawnWhenReady = p.Length > 5 && p[5] == "1";
  }
}
