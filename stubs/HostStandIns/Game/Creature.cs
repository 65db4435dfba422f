// Stands in for the game's creature parts: status effects (SEMan, StatusEffect, SE_Burning, SE_Stats), Skills,
// the AI components (BaseAI, MonsterAI, AnimalAI; they keep targets and settings, no pathing; a monster without a
// target takes the nearest enemy in view when its target timer runs out, heads straight for its target and swings its weapon at it),
// Tameable, CharacterDrop, Ragdoll, VisEquipment (a blank instance of each held item under its hand bone, and the blank
// skinned body a host gives its models) and ZSyncAnimation.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();

    public Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character) => m_character = character;

    /// <summary>Adds the effect, or restarts the one with its name already running.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, int worldLevel)
    {
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        var se = statusEffect.Clone();
        se.m_character = m_character;
        m_statusEffects.Add(se);
        se.m_startEffects.Create(m_character.transform.position, Quaternion.identity);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel, 0);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        if (!quiet) se.m_stopEffects.Create(m_character.transform.position, Quaternion.identity);
        return true;
    }

    /// <summary>Advances every effect; one past its time-to-live ends.</summary>
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash());
        }
    }

    // The modifiers take the stored value as it is; plug-ins patch them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAdrenaline(float baseValue, ref float use) { }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new();
    public EffectList m_stopEffects = new();
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public void ResetTime() => m_time = 0f;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public StatusEffect Clone() => Instantiate(this, (Transform)null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
}

public class SE_Stats : StatusEffect { }

public class SE_Burning : StatusEffect
{
    public float m_spiritDamageLeft;
    public float m_damageInterval = 1f;
    private float m_timer;

    /// <summary>Each interval the spirit damage left burns off, in even parts over the time the effect has left; the rest when it ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (((m_timer += dt) < m_damageInterval && !IsDone()) || m_spiritDamageLeft <= 0f) return;
        m_timer -= m_damageInterval;
        var hit = new HitData { m_hitType = HitData.HitType.Burning, m_point = m_character.GetCenterPoint() };
        hit.m_damage.m_spirit = IsDone() ? m_spiritDamageLeft : m_spiritDamageLeft / Mathf.Max(1, Mathf.RoundToInt((m_ttl - m_time) / m_damageInterval) + 1);
        m_spiritDamageLeft -= hit.m_damage.m_spirit;
        m_character.ApplyDamage(hit, true, false);
    }
}

public class Skills
{
    public enum SkillType { None, Unarmed, Bows, ElementalMagic, BloodMagic }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        var skill = GetSkill(ParseType(name));
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
        if (showMessage) m_player?.Message(MessageHud.MessageType.TopLeft, $"Skill increased {name}: {(int)skill.m_level}");
    }

    public void CheatResetSkill(string name)
    {
        var skill = GetSkill(ParseType(name));
        skill.m_level = 0f;
        skill.m_accumulator = 0f;
    }

    /// <summary>The stand-in's own curve: a 0.2 wide band that rises from 0.3-0.5 at level 0 to 0.8-1.0 at level 100.</summary>
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float factor = GetSkill(skillType).m_level / 100f;
        min = Mathf.Lerp(0.3f, 0.8f, factor);
        max = min + 0.2f;
    }

    private static SkillType ParseType(string name) => (SkillType)System.Enum.Parse(typeof(SkillType), name, true);
}

public class Pathfinding
{
    public enum AgentType { Humanoid }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_randomMoveRange = 20f;
    public float m_jumpInterval;
    public bool m_avoidFire, m_afraidOfFire, m_avoidWater = true;
    public Pathfinding.AgentType m_pathAgentType;
    public EffectList m_alertedEffects = new();
    public EffectList m_idleSound = new();

    public Character m_character;
    public GameObject m_followTarget;
    public bool m_alerted;

    public virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Called each frame by the host.</summary>
    public void Update() => UpdateAI(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (m_followTarget != null) Follow(m_followTarget, dt);
        return true;
    }

    /// <summary>Creatures of different factions are enemies; a tamed creature sides with the players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        var fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        var fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }

    public virtual bool IsSleeping() => false;
    public void SetFollowTarget(GameObject go) => m_followTarget = go;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    /// <summary>Sets the heading towards the point (no pathing); true once within dist.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var delta = point - transform.position;
        if (delta.magnitude <= Mathf.Max(dist, 0.5f)) { StopMoving(); return true; }
        m_character?.SetMoveDir(delta.normalized);
        m_character?.SetRun(run);
        return false;
    }

    public void StopMoving() => m_character?.SetMoveDir(Vector3.zero);

    public virtual void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects.Create(transform.position, Quaternion.identity);
        m_alerted = alert;
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_circleTargetDistance = 10f;
    public float m_circleTargetInterval;
    public bool m_circulateWhileCharging;
    public float m_fallAsleepDistance = 50f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public float m_minAttackInterval;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_updateTargetTimer, m_attackTimer;
    public bool m_despawnInDay, m_eventCreature;

    public override bool IsSleeping() => m_sleeping;
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public void SetEventCreature(bool enabled) => m_eventCreature = enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_character is Humanoid h) UpdateTarget(h, dt, out _, out _);
        // Goes for its target and, once in the weapon's reach, attacks it, at most once a second.
        var weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        m_attackTimer -= dt;
        if (m_targetCreature == null || weapon == null) return true;
        m_character.SetLookDir((m_targetCreature.GetCenterPoint() - m_character.GetEyePoint()).normalized);
        if (!MoveTo(dt, m_targetCreature.transform.position, weapon.m_shared.m_attack.m_attackRange, true) || m_attackTimer > 0f) return true;
        m_attackTimer = Mathf.Max(m_minAttackInterval, 1f);
        ((Humanoid)m_character).StartAttack(m_targetCreature, false);
        return true;
    }

    /// <summary>Keeps the target while it lives; without one, each time its target timer runs out (every 2 s), it takes
    /// the nearest living enemy in its view range, and swings at it no sooner than its weapon's AI attack interval later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_targetCreature == null && m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => !c.IsDead() && IsEnemy(humanoid, c) && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
            m_attackTimer = humanoid.GetCurrentWeapon()?.m_shared.m_aiAttackInterval ?? 0f;
        }
        canSeeTarget = canHearTarget = m_targetCreature != null;
        return m_targetCreature != null;
    }
}

public class AnimalAI : BaseAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => GetComponent<Character>()?.GetHoverName() ?? "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();

    /// <summary>Interacting with a commandable tame makes it follow the user, or stop following.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var ai = GetComponent<BaseAI>();
        if (hold || !m_commandable || ai == null) return false;
        ai.SetFollowTarget(ai.m_followTarget == null ? user.gameObject : null);
        return true;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new();
}

public class Ragdoll : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() { }
}

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public Transform m_leftHand, m_rightHand;

    public int m_modelIndex;
    public int m_rightItem, m_leftItem;
    public GameObject m_rightItemInstance, m_leftItemInstance;

    public void SetRightItem(int hash) => SetHandItem(ref m_rightItem, ref m_rightItemInstance, m_rightHand, hash);
    public void SetLeftItem(int hash, int variant, int quality) => SetHandItem(ref m_leftItem, ref m_leftItemInstance, m_leftHand, hash);

    /// <summary>A new item in a hand replaces the instance held there with a blank one named after the item, under the hand bone.</summary>
    private static void SetHandItem(ref int item, ref GameObject instance, Transform hand, int hash)
    {
        if (item == hash) return;
        item = hash;
        if (instance != null) Destroy(instance);
        instance = null;
        var prefab = ObjectDB.instance?.m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
        if (hand == null || prefab == null) return;
        instance = new GameObject(prefab.name);
        instance.transform.SetParent(hand, false);
    }

    /// <summary>Blank placeholder art for a host: a skinned body named after the model, with an empty mesh of that name,
    /// one material of the shader with a blank texture, and a small rig of bones (Hips, Spine, Head) under the parent.</summary>
    public static SkinnedMeshRenderer MakeBody(Transform parent, string model, string shader = "Standard")
    {
        var hips = new GameObject("Hips").transform;
        hips.SetParent(parent, false);
        var spine = new GameObject("Spine").transform;
        spine.SetParent(hips, false);
        var head = new GameObject("Head").transform;
        head.SetParent(spine, false);
        var body = new GameObject(model + "_body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(parent, false);
        body.sharedMesh = new Mesh { name = model };
        body.sharedMaterials = new[] { new Material(Shader.Find(shader)) { name = model, mainTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false) } };
        body.bones = new[] { hips, spine, head };
        body.rootBone = hips;
        return body;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger;

    public void SetTrigger(string name) => m_lastTrigger = name;
}
