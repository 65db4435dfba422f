// Stands in for the game's Player: stamina, Eitr and adrenaline with their maxima as stored values, the
// custom data and items the profile saves, messages printed to standard output, god mode and a queued dodge. Each frame the
// maxima are set from the base values (there is no food here: base Eitr is 0) and stamina and Eitr regenerate, each after a delay since it was last used;
// the block timer counts while the player blocks, and the use key (E, Shift+E for the alternative) uses the hovered creature.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new();
    public float m_staminaRegen = 5f;
    public float m_eiterRegen = 5f;
    public float m_staminaRegenDelay = 1f, m_eitrRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_dodgeStaminaUsage = 10f;
    // Neutral curves: no delay before adrenaline drains, gains taken as they come.
    public AnimationCurve m_adrenalineDegenDelay = new(new Keyframe(0f, 0f));
    public AnimationCurve m_adrenalineGainMultiplier = new(new Keyframe(0f, 1f));
    public EffectList m_adrenalinePopEffects = new();
    public EffectList m_skillLevelupEffects = new();

    public float m_baseStamina = 50f;
    public float m_stamina = 50f, m_maxStamina = 50f;
    public float m_eitr, m_maxEitr;
    public float m_adrenaline, m_adrenalineDegenTimer;
    public float m_attackDrawTime;
    public bool m_attackHold;
    public float m_timeSinceDeath = 999999f;
    public bool m_godMode;
    public string m_playerName = "";

    private readonly Skills m_skills = new();
    private bool m_queuedDodge;
    private float m_staminaRegenTimer, m_eitrRegenTimer;

    public override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        m_skills.m_player = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        m_timeSinceDeath += Time.deltaTime;
        SetMaxStamina(m_baseStamina, true);
        SetMaxEitr(0f, true);
        if ((m_staminaRegenTimer += Time.deltaTime) > m_staminaRegenDelay) AddStamina(m_staminaRegen * Time.deltaTime);
        if ((m_eitrRegenTimer += Time.deltaTime) > m_eitrRegenDelay) AddEitr(m_eiterRegen * Time.deltaTime);
        UpdateDodge(Time.deltaTime);
        if (m_blocking) m_blockTimer += Time.deltaTime;
        if (this == m_localPlayer && Input.GetKeyDown(KeyCode.E)) Interact(GetHoverCreature()?.gameObject, false, Input.GetKey(KeyCode.LeftShift));
    }

    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkill(skill).m_level / 100f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.GetSkill(skill).m_accumulator += value;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.Biome.Meadows;

    /// <summary>The creature the crosshair rests on: the first thing a 50 m ray from the camera meets, when it is a character.</summary>
    public Character GetHoverCreature()
    {
        var cam = GameCamera.instance?.transform;
        if (cam == null) return null;
        var first = Physics.RaycastAll(cam.position, cam.forward, 50f, -1, QueryTriggerInteraction.Ignore)
            .Where(h => !h.collider.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
        return first.collider?.GetComponentInParent<Character>();
    }

    /// <summary>Uses an object: its Tameable takes the interaction; false when nothing takes it.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var tameable = go != null ? go.GetComponent<Tameable>() : null;
        return tameable != null && tameable.Interact(this, hold, alt);
    }

    public void StartEmote(string emote, bool oneshot = true) => m_zanim?.SetTrigger("emote_" + emote);

    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public void UseEitr(float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }

    public float GetAdrenaline() => m_adrenaline;

    /// <summary>The sum of the equipped items' adrenaline maxima.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxAdrenaline() => EquippedItems().Sum(i => i.m_shared.m_maxAdrenaline);

    /// <summary>Fills adrenaline up to the maximum; reaching it starts each equipped item's full-adrenaline effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdrenaline(float v)
    {
        float max = GetMaxAdrenaline();
        if (m_adrenaline >= max) return;
        m_adrenaline = Mathf.Clamp(m_adrenaline + v * Game.m_adrenalineRate, 0f, max);
        if (m_adrenaline < max) return;
        m_adrenalinePopEffects.Create(transform.position, Quaternion.identity);
        foreach (var item in EquippedItems().Where(i => i.m_shared.m_fullAdrenalineSE != null))
            m_seman.AddStatusEffect(item.m_shared.m_fullAdrenalineSE, true, 0, 0f, 0);
    }

    private IEnumerable<ItemDrop.ItemData> EquippedItems() => m_inventory.GetAllItems().Where(i => i.m_equipped);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDodgeStaminaUse() => m_dodgeStaminaUsage;

    /// <summary>Queues a roll; UpdateDodge carries it out.</summary>
    public void Dodge(Vector3 dodgeDir) => m_queuedDodge = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        if (!m_queuedDodge) return;
        m_queuedDodge = false;
        float cost = GetDodgeStaminaUse();
        if (HaveStamina(cost)) UseStamina(cost);
    }

    /// <summary>While the attack is held, the bow's draw time grows and its draw drains stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (!m_attackHold) return;
        m_attackDrawTime += dt;
        UseStamina(weapon.m_shared.m_attack.m_drawStaminaDrain * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!inventory.GetAllItems().Contains(item)) return false;
        inventory.RemoveItem(item, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) => base.TeleportTo(pos, rot, distantTeleport);

    /// <summary>The local player's messages go to standard output through MessageHud.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else if (this == m_localPlayer) System.Console.WriteLine($"[{type}] {msg}");
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool flag) => Message(type, msg, amount, icon);

    /// <summary>The player's death: the death clock restarts and the body leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_timeSinceDeath = 0f;
        Message(MessageHud.MessageType.Center, "You died");
        // The items stay behind with the body, so the respawned player starts with none; it continues from the rest.
        UnequipAllItems();
        m_inventory.RemoveAll();
        if (this == m_localPlayer) Game.instance?.GetPlayerProfile()?.SavePlayerData(this);
        RemoveDead();
    }

    /// <summary>Writes the custom data, then the inventory's items: prefab name, stack and whether it is equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_inventory.GetAllItems().Count);
        foreach (var item in m_inventory.GetAllItems()) { pkg.Write(item.m_dropPrefab.name); pkg.Write(item.m_stack); pkg.Write(item.m_equipped ? 1 : 0); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var item = m_inventory.AddItem(pkg.ReadString(), pkg.ReadInt(), 1, 0, 0L, "");
            if (pkg.ReadInt() == 1) EquipItem(item);
        }
    }
}
