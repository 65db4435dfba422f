// Stands in for the game's items and attacks: ItemDrop and its item data, Inventory, ObjectDB (item prefabs and
// status effects, made on demand by name, with a table of the item data the plug-in reads), Attack, Projectile, Aoe, EffectList, TimedDestruction and ZSFX.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Ammo, Trinket }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public string m_ammoType = "";
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackRange = 2f;
            public bool m_aiWhenFlying = true;
            public float m_timedBlockBonus = 1.5f;
            public float m_maxAdrenaline;
            public StatusEffect m_equipStatusEffect, m_attackStatusEffect, m_fullAdrenalineSE;
            public EffectList m_hitEffect = new(), m_triggerEffect = new(), m_holdStartEffect = new();
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        /// <summary>A copy holding the same shared data.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
    }

    public ItemData m_itemData = new();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds a stack of the named item prefab; null when ObjectDB has no such item.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevel = false)
    {
        // The quality, variant and crafter arguments are ignored and the item always gets a new
        // entry, unlike the game's Inventory, which records quality, variant and crafter on the
        // new item.
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_equipped = false;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    /// <summary>Counts by the items' shared name.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>
    /// The quality and world-level arguments are ignored, so stacks of every quality with that name
    /// are taken, unlike the game, which only takes items of the given quality when one is given.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) return;
            int take = Mathf.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveAll() => m_inventory.Clear();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();
    public List<StatusEffect> m_StatusEffects = new();

    public void Awake()
    {
        instance = this;
        // The effects the game's own status hashes (SEMan) name.
        m_StatusEffects.Add(MakeEffect<SE_Burning>("Burning", 3f));
        m_StatusEffects.Add(MakeEffect<SE_Burning>("Spirit", 3f));
        m_StatusEffects.Add(MakeEffect<SE_Stats>("Resting"));
        // No Skill Drain lasts a few minutes after a respawn.
        m_StatusEffects.Add(MakeEffect<SE_Stats>("SoftDeath", 300f));
        // The game's items are in its list from the start.
        foreach (var row in Content) GetItemPrefab(row.Name);
    }

    // The game's content for the items the plug-in names or looks for by type: what each is, its skill, the kind
    // of damage it deals (a plain 10 each: no caller or harness row needs a figure of its own) and the projectile
    // its attack launches (null for none).
    private static readonly (string Name, ItemDrop.ItemData.ItemType Type, Skills.SkillType Skill, HitData.DamageTypes Damage, string Projectile)[] Content =
    {
        ("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, new() { m_pierce = 10f }, null),
        ("BowFineWood", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, new() { m_pierce = 10f }, null),
        ("BowHuntsman", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, new() { m_pierce = 10f }, null),
        ("BowDraugrFang", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, new() { m_pierce = 10f }, null),
        ("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, new() { m_pierce = 10f }, "arrow_wood_projectile"),
        ("ArrowFlint", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, new() { m_pierce = 10f }, "arrow_flint_projectile"),
        ("ArrowBronze", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, new() { m_pierce = 10f }, "arrow_bronze_projectile"),
        ("ArrowIron", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, new() { m_pierce = 10f }, "arrow_iron_projectile"),
        ("ArrowSilver", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, new() { m_pierce = 10f }, "arrow_silver_projectile"),
        ("ArrowNeedle", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, new() { m_pierce = 10f }, "arrow_needle_projectile"),
        ("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, new() { m_fire = 10f }, "staff_fireball_projectile"),
        ("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, new() { m_frost = 10f }, "staff_iceshards_projectile"),
        ("StaffLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, new() { m_lightning = 10f }, "staff_lightning_projectile"),
        ("skeleton_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, new() { m_pierce = 10f }, null),
        ("skeleton_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None, new() { m_slash = 10f }, null),
        ("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None, new() { m_blunt = 10f }, null),
        ("AxeEarly", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None, new() { m_slash = 10f }, null),
        ("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None, new() { m_slash = 10f }, null),
        ("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None, new() { m_slash = 10f }, null),
        ("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None, new() { m_slash = 10f }, null),
        ("KnifeSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None, new() { m_pierce = 10f }, null),
        ("Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.None, new() { m_slash = 10f }, null),
        ("AtgeirIron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.None, new() { m_pierce = 10f }, null),
        ("ShieldWood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None, default, null),
        ("ShieldBronzeBuckler", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None, default, null),
        ("ShieldIronBuckler", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None, default, null),
        ("ShieldSilver", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None, default, null),
        ("TrinketPlain", ItemDrop.ItemData.ItemType.Trinket, Skills.SkillType.None, default, null),
    };

    /// <summary>Writes the item's row of the content table into its shared data.</summary>
    private static void Fill(ItemDrop.ItemData.SharedData shared, string name)
    {
        var row = Content.FirstOrDefault(r => r.Name == name);
        if (row.Name == null) return;
        shared.m_itemType = row.Type;
        shared.m_skillType = row.Skill;
        shared.m_damages = row.Damage;
        if (row.Type is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Ammo) shared.m_ammoType = "$ammo_arrows";
        if (row.Type == ItemDrop.ItemData.ItemType.Bow) shared.m_attack.m_drawStaminaDrain = 10f;
        if (row.Type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon) shared.m_attack.m_attackAdrenaline = 2f;
        if (row.Type == ItemDrop.ItemData.ItemType.Trinket)
        {
            shared.m_maxAdrenaline = 30f;
            shared.m_fullAdrenalineSE = MakeEffect<SE_Stats>(name + "_full");
            shared.m_fullAdrenalineSE.m_ttl = 10f;
        }
        if (row.Projectile == null) return;
        var projectile = ZNetScene.MadePrefab(row.Projectile) ?? ZNetScene.MakePrefab(row.Projectile);
        var launched = projectile.GetComponent<Projectile>() ?? projectile.AddComponent<Projectile>();
        launched.m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.MadePrefab(row.Projectile + "_hit") ?? ZNetScene.MakePrefab(row.Projectile + "_hit") } };
        shared.m_attack.m_attackProjectile = projectile;
    }

    private static StatusEffect MakeEffect<T>(string name, float ttl = 0f) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = name;
        se.m_ttl = ttl;
        return se;
    }

    /// <summary>The item prefab of that name (a host may have made it); else one is made, an ItemDrop whose shared name is the prefab name.</summary>
    public GameObject GetItemPrefab(string name)
    {
        var found = m_items.FirstOrDefault(i => i != null && i.name == name);
        if (found != null) return found;
        var go = ZNetScene.MadePrefab(name);
        if (go == null || go.GetComponent<ItemDrop>() == null)
        {
            go = ZNetScene.MakePrefab(name);
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        }
        Fill(go.GetComponent<ItemDrop>().m_itemData.m_shared, name);
        m_items.Add(go);
        return go;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Area }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackRange = 1.5f;
    public float m_drawStaminaDrain;
    public float m_attackAdrenaline;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public GameObject m_spawnOnTrigger;
    public EffectList m_startEffect = new();
    public EffectList m_triggerEffect = new();

    public Character m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackDrawPercentage;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the attack's stamina and Eitr and carries it out at once: projectiles when it has one, else a melee swing.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina) || (character is Player p && !p.HaveEitr(m_attackEitr))) return false;
        character.UseStamina(stamina);
        (character as Player)?.UseEitr(m_attackEitr);
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        // The game starts the attack animation here and fires or swings only when the animation's
        // trigger arrives; this stub does it within the same Start call.
        if (m_attackProjectile != null) FireProjectileBurst();
        else DoMeleeAttack();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData) { }

    /// <summary>Hits every enemy within the attack range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        var from = m_character.transform.position;
        foreach (var target in Character.GetAllCharacters().ToList())
        {
            if (!BaseAI.IsEnemy(m_character, target) || Vector3.Distance(target.transform.position, from) > m_attackRange + target.GetRadius()) continue;
            var hit = NewHit(target.GetCenterPoint(), (target.transform.position - from).normalized);
            ModifyDamage(hit);
            target.Damage(hit);
            (m_character as Player)?.AddAdrenaline(m_attackAdrenaline);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
        }
        m_triggerEffect.Create(from, m_character.transform.rotation);
    }

    /// <summary>Launches the projectiles along the attacker's look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        var dir = m_character.GetLookDir();
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            var go = Object.Instantiate(m_attackProjectile, m_character.GetEyePoint(), Quaternion.LookRotation(dir));
            var hit = NewHit(m_character.GetEyePoint(), dir);
            hit.m_ranged = true;
            ModifyDamage(hit);
            go.GetComponent<Projectile>()?.Setup(m_character, dir * m_projectileVel, -1f, hit, m_weapon, (m_character as Humanoid)?.GetAmmoItem());
        }
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
    }

    private HitData NewHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = point, m_dir = dir, m_skill = m_weapon.m_shared.m_skillType, m_blockable = true, m_dodgeable = true };
        hit.SetAttacker(m_character);
        return hit;
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>A projectile keeps its launch and flies; OnHit damages the character it struck.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_aoe;
    public bool m_hitOwner, m_noDamageFriendly, m_onlySpawnedProjectilesDealDamage, m_onlyStopOnTerrain, m_respawnItemOnHit = true;
    public GameObject m_spawnOnHit;
    public EffectList m_hitEffects = new();

    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_originalHitData;
    public bool m_didHit;
    private float m_time;

    /// <summary>Called each frame by the host: flies along its velocity, pulled down by its gravity, strikes the first
    /// collider in its way (its owner's only when it may hit the owner; a player's passes through tamed creatures), and is
    /// gone once its time is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 step = m_vel * dt;
        var hit = Physics.RaycastAll(transform.position, step, step.magnitude, -1, QueryTriggerInteraction.Ignore)
            .Where(h => m_hitOwner || m_owner == null || !h.collider.transform.IsChildOf(m_owner.transform))
            .Where(h => m_owner is not Player || h.collider.GetComponentInParent<Character>() is not { } c || !c.IsTamed())
            .OrderBy(h => h.distance).FirstOrDefault();
        if (hit.collider != null) { OnHit(hit.collider, hit.point, false, hit.normal); return; }
        transform.position += step;
        if (step != Vector3.zero) transform.rotation = Quaternion.LookRotation(step);
        m_time += dt;
        if (m_time > m_ttl) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        var struck = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (struck != null && m_originalHitData != null && (struck != m_owner || m_hitOwner))
        {
            var hit = new HitData
            {
                m_damage = m_originalHitData.m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_skill = m_originalHitData.m_skill,
                m_ranged = true, m_blockable = true, m_dodgeable = true, m_attacker = m_owner != null ? m_owner.GetZDOID() : m_originalHitData.m_attacker, m_hitCollider = collider,
                m_variant = m_originalHitData.m_variant, m_hitType = m_originalHitData.m_hitType, m_pushForce = m_originalHitData.m_pushForce,
            };
            struck.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each enabled effect at the position, under the parent when one is given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            var go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner) =>
        Create(basePos, baseRot, baseParent, scale, variant);
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_timer;

    /// <summary>Called each frame by the host; the object goes once its time is up.</summary>
    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout) ZNetScene.instance.Destroy(gameObject);
    }
}

public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    private float m_vol = 1f;

    public void Awake() => m_vol = Random.Range(m_minVol, m_maxVol);
}
