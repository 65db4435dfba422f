// Stands in for the game's creatures (Character, Humanoid) and their hits (HitData): health as a stored value, a
// stagger and an attack that each last a short while, Damage lowering health by the hit's total, death at zero health,
// held items shown on the body's VisEquipment.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.Monsters;
    public bool m_boss;
    public bool m_flying;
    public float m_health = 10f;
    public float m_speed = 10f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 10f;
    public float m_swimSpeed = 2f;
    public float m_jumpStaminaUsage = 10f;
    public bool m_staggerWhenBlocked = true;
    public bool m_tolerateFire;
    public bool m_tolerateWater = true;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new();
    public EffectList m_deathEffects = new();

    public bool m_blocking;
    public HitData m_lastHit;
    public Vector3 m_pushForce;
    public ZSyncAnimation m_zanim;
    public ZNetView m_nview;
    public SEMan m_seman;

    /// <summary>Seconds a stagger lasts.</summary>
    private const float StaggerTime = 1f;

    private float? _health, _maxHealth;
    private float _staggeredAt = -StaggerTime;
    private bool _dead, _tamed, _run;
    private Vector3 _lookDir = Vector3.forward, _moveDir;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        // A prefab (a view left uninitialised) is not a live character.
        if (m_nview != null && m_nview.IsValid()) s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Called each frame by the host: moves along its move direction, ticks status effects and lets a character
    /// at zero health die.</summary>
    public virtual void Update()
    {
        transform.position += GetVelocity() * Time.deltaTime;
        m_seman.Update(Time.deltaTime);
        if (!_dead && GetHealth() <= 0f) OnDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public float GetHealth() => _health ?? GetMaxHealth();
    public float GetMaxHealth() => _maxHealth ?? m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void SetHealth(float health) => _health = Mathf.Clamp(health, 0f, GetMaxHealth());

    public void SetMaxHealth(float health)
    {
        _maxHealth = health;
        if (GetHealth() > health) _health = health;
    }

    public void Heal(float hp, bool showText = true) => RPC_Heal(0L, hp, showText);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!_dead) SetHealth(GetHealth() + hp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (_dead) return;
        m_lastHit = hit;
        if (this is Humanoid h && hit.m_blockable && h.BlockAttack(hit, hit.GetAttacker())) return;
        // The character's resistances scale each damage type before it lands.
        var mods = m_damageModifiers;
        hit.m_damage.m_blunt *= Taken(mods.m_blunt); hit.m_damage.m_slash *= Taken(mods.m_slash); hit.m_damage.m_pierce *= Taken(mods.m_pierce);
        hit.m_damage.m_fire *= Taken(mods.m_fire); hit.m_damage.m_frost *= Taken(mods.m_frost);
        hit.m_damage.m_poison *= Taken(mods.m_poison); hit.m_damage.m_spirit *= Taken(mods.m_spirit);
        // Fire sets the character burning; spirit damage burns off over time instead of at once.
        if (hit.m_damage.m_fire > 0f) m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true);
        float spirit = hit.m_damage.m_spirit;
        hit.m_damage.m_spirit = 0f;
        ApplyDamage(hit, true, true);
        hit.m_damage.m_spirit = spirit;
        AddSpiritDamage(spirit);
    }

    /// <summary>The share of a damage type that lands: Resistant halves it, SlightlyResistant takes a quarter off, Immune stops it.</summary>
    private static float Taken(HitData.DamageModifier mod) =>
        mod switch { HitData.DamageModifier.Resistant => 0.5f, HitData.DamageModifier.SlightlyResistant => 0.75f, HitData.DamageModifier.Immune => 0f, _ => 1f };

    /// <summary>Lowers health by the hit's total damage; a character brought to zero dies in its next Update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (_dead) return;
        // God mode only stops a death: the damage lands, but the player's health stays above zero.
        SetHealth(this is Player { m_godMode: true } ? Mathf.Max(1f, GetHealth() - hit.GetTotalDamage()) : GetHealth() - hit.GetTotalDamage());
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity);
    }

    /// <summary>Keeps the spirit damage left to burn on the character's spirit status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSpiritDamage(float damage, short variant = 0)
    {
        if (damage <= 0f) return;
        if (m_seman.GetStatusEffect(SEMan.s_statusEffectSpirit) is not SE_Burning burn)
            burn = m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit, true) as SE_Burning;
        if (burn != null) burn.m_spiritDamageLeft += damage;
    }

    /// <summary>The death path: marks the character dead, plays its death effects and removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath() => RemoveDead();

    protected void RemoveDead()
    {
        _dead = true;
        foreach (var effect in m_deathEffects.Create(transform.position, transform.rotation))
            effect.GetComponent<Ragdoll>()?.Setup();
        s_characters.Remove(this);
        ZNetScene.instance?.Destroy(gameObject);
    }

    public virtual bool IsDead() => _dead;
    public virtual bool IsTamed() => _tamed;
    public void SetTamed(bool tamed) => _tamed = tamed;
    public bool IsBoss() => m_boss;
    public virtual bool IsBlocking() => m_blocking;
    public virtual bool InAttack() => false;
    public bool InDodge() => false;
    public bool IsOnGround() => true;
    /// <summary>A stagger shows from the frame after it, for StaggerTime.</summary>
    public bool IsStaggering() => Time.time > _staggeredAt && Time.time < _staggeredAt + StaggerTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection) => RPC_Stagger(0L, forceDirection);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        m_pushForce = forceDirection;
        _staggeredAt = Time.time;
    }

    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual bool StartAttack(Character target, bool charge) => false;

    /// <summary>Only the local player shows messages.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public float GetRadius() => GetCollider() != null ? GetCollider().radius : 0.5f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public Vector3 GetVelocity() => _run ? _moveDir * m_runSpeed : _moveDir * m_walkSpeed;
    public Vector3 GetLookDir() => _lookDir;
    public Vector3 GetMoveDir() => _moveDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => _lookDir = dir;
    public void SetMoveDir(Vector3 dir) => _moveDir = dir;
    public void SetRun(bool run) => _run = run;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public EffectList m_perfectBlockEffect = new();

    public Inventory m_inventory = new();
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_ammoItem, m_trinketItem;
    public float m_blockTimer = 9999f;
    public Attack m_currentAttack;

    /// <summary>Seconds an attack lasts once started.</summary>
    private const float AttackTime = 0.5f;
    private float m_attackTimer;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: Swap(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Ammo: Swap(ref m_ammoItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Swap(ref m_trinketItem, item); break;
            // An item of no kind here (armour, food, material) is not held in a hand.
            case ItemDrop.ItemData.ItemType.None: return false;
            default: Swap(ref m_rightItem, item); break;
        }
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect, true, 0, 0f, 0);
        SetupEquipment();
        return true;
    }

    private void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) UnequipItem(slot);
        slot = item;
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash(), true);
        SetupEquipment();
    }

    /// <summary>The body shows what the hands now hold.</summary>
    private void SetupEquipment()
    {
        var vis = GetComponent<VisEquipment>();
        if (vis != null) SetupVisEquipment(vis, false);
    }

    /// <summary>Called once by the host: a creature comes with its default items and one of its random weapons, equipped.</summary>
    public void Start()
    {
        if (this is Player) return;
        var prefabs = m_randomWeapon.Length > 0 ? m_defaultItems.Append(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]) : m_defaultItems;
        foreach (var prefab in prefabs)
        {
            var item = m_inventory.AddItem(prefab.name, 1, 1, 0, 0L, "");
            if (item != null) EquipItem(item);
        }
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_ammoItem, m_trinketItem }) UnequipItem(item);
    }

    /// <summary>A block while blocking with something in hand stops the whole hit, for the stamina its blockable damage costs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking() || GetCurrentBlocker() == null) return false;
        float staminaUse = hit.GetTotalBlockableDamage();
        m_seman.ModifyBlockStaminaUsage(staminaUse, ref staminaUse);
        if (!HaveStamina(staminaUse)) return false;
        UseStamina(staminaUse);
        if (m_blockTimer < 0.25f) m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity);
        return true;
    }

    /// <summary>Runs the weapon's attack at once (a projectile burst when it has a projectile, else a melee swing); the
    /// character stays in the attack for AttackTime.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        var attack = secondaryAttack ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
        if (attack == null) return false;
        m_currentAttack = attack.Clone();
        bool started = m_currentAttack.Start(this, weapon);
        if (!started) m_currentAttack = null;
        m_attackTimer = AttackTime;
        return started;
    }

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Called each frame by the host: as a character, then the attack ends once its time is up.</summary>
    public override void Update()
    {
        base.Update();
        if (m_currentAttack != null && (m_attackTimer -= Time.deltaTime) <= 0f) m_currentAttack = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(m_rightItem == null ? 0 : m_rightItem.m_shared.m_name.GetStableHashCode());
        visEq.SetLeftItem(m_leftItem == null ? 0 : m_leftItem.m_shared.m_name.GetStableHashCode(), 0, 1);
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Immune, SlightlyResistant }

    public enum HitType { Undefined, Burning, Self }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_variant;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker() =>
        m_attacker == ZDOID.None ? null : Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker);
}
