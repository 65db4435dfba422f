/*
 * Hosts the BepInEx plugin that wires the mod into the game. Awake binds the key and tuning
 * entries in the BepInEx config, builds the shared static state, registers console commands and
 * applies the assembly's Harmony patches. Update then runs each frame: it reloads the config file
 * when it changes on disk, rewrites Eitr and stamina values from captured player bases, ticks each
 * class and system, and turns key presses into casts for whichever class ClassGate reports as
 * active. OnGUI draws the spellbook and, until the real HUD is ready, a short text readout. Other
 * code reaches the plugin through the static Instance, Logger, Store and State fields, which are
 * null until Awake runs, and through the shared MageConfig in Config.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// Registers the plugin under the three constants below and makes it load only alongside Jotunn. It
/// also tells Jotunn's network check that every peer needs the mod, with versions that agree up to
/// the minor level.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class RethemePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid also names the Harmony instance in Awake, so every patch applied there is grouped under
    /// it.
    /// </summary>
    public const string Guid = "com.ralvilia.retheme";
    public const string Name = "Retheme";
    public const string Version = "0.4.2";

    /// <summary>
    /// Hides BaseUnityPlugin.Logger with a static copy so static code can log without an instance.
    /// It stays null until Awake assigns base.Logger.
    /// </summary>
    internal static new ManualLogSource Logger = null!;
    /// <summary>
    /// Store and State are built in Awake from the shared Config. Anything that reads them before
    /// Awake sees null, despite the null-forgiving initialisers.
    /// </summary>
    internal static StateStore Store = null!;
    /// <summary>
    /// Set in Awake. The static key-label helpers read the bound shortcuts through it.
    /// </summary>
    internal static RethemePlugin Instance = null!;
    internal static CharacterState State = null!;
    /// <summary>
    /// The mod's own MageConfig, separate from base.Config, which is the BepInEx config file. Tune
    /// setters write into this object, and Awake hands the same object to Store and State.
    /// </summary>
    internal static readonly MageConfig Config = new();
    /// <summary>
    /// Other code sets this to queue one top-left message. Update shows it once the player is alive
    /// and out of a cutscene, then clears it, so a later assignment made before that overwrites an
    /// earlier one.
    /// </summary>
    internal static string? PendingNotice;
    /// <summary>
    /// True when the game was started with the exact argument -retheme-test; Awake then attaches a
    /// TestRunner.
    /// </summary>
    internal static bool TestMode;

    // The Mage, Berserker, Necromancer and Ranger are always in the chooser; the Warrior
    // stays behind this flag.
    internal static bool EnableUnfinishedClasses => _unfinished is { Value: true };
    /// <summary>
    /// Null until Awake binds it. The property pattern in EnableUnfinishedClasses is true only for
    /// a bound entry whose value is true, so it reads false before binding.
    /// </summary>
    private static ConfigEntry<bool>? _unfinished;

    internal static bool StateLoadedOnce;

    /// <summary>
    /// Every Tune key maps to its entry here, matched without regard to case, so a lookup of
    /// "burstradius" finds BurstRadius. Binding the same key again replaces the stored entry.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<float>> TuningEntries =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Instance shortcut entries. They are bound in Awake and tested each frame by Update through
    /// Pressed.
    /// </summary>
    private ConfigEntry<KeyboardShortcut> _spellbookKey = null!;
    private ConfigEntry<KeyboardShortcut> _boltKey = null!;
    private ConfigEntry<KeyboardShortcut> _abilityKey = null!;

    /// <summary>
    /// The dismiss entry defaults to K plus LeftShift, so it shares its main key with the call
    /// entry. That overlap is why every companion branch in Update tests dismiss first.
    /// </summary>
    private ConfigEntry<KeyboardShortcut> _petKey = null!;
    private ConfigEntry<KeyboardShortcut> _petDismissKey = null!;
    private ConfigEntry<KeyboardShortcut> _petAttackKey = null!;

    /// <summary>
    /// Bound under the HuntsEnd name, but each class branch in Update, the Mage's included, uses it
    /// as that class's level 50 ultimate key.
    /// </summary>
    private ConfigEntry<KeyboardShortcut> _huntsEndKey = null!;

    // The level 20 ability, cast by key.
    private ConfigEntry<KeyboardShortcut> _capstoneKey = null!;

    /// <summary>
    /// The player whose m_eiterRegen was captured into _baseEitrRegen. A different local player
    /// triggers a fresh capture, so a base never carries over between characters.
    /// </summary>
    private Player? _regenPlayer;
    private float _baseEitrRegen;
    /// <summary>
    /// The same pattern for stamina: _passivePlayer owns the three base values below.
    /// </summary>
    private Player? _passivePlayer;
    private float _basePassiveRegen;
    private float _basePassiveJump;
    private float _basePassiveRun;
    /// <summary>
    /// Separates Ranger passive keys from Mage ones. A Mage at level 12 uses key 12 and a Ranger at
    /// level 12 uses 1012, so switching class at the same level still counts as a change.
    /// </summary>
    private const int RangerPassiveKey = 1000;

    /// <summary>
    /// Maps a HUD slot to its shortcut text: 0 is the bolt, 1 the level 10 ability, 2 the level 20
    /// ability and 4 the ultimate. Any other slot, 3 included, gets the companion key. Needs Awake
    /// to have run, because it reads through Instance.
    /// </summary>
    internal static string KeyLabel(int slot) => KeyBinds.Describe(slot switch
    {
        0 => Instance._boltKey.Value,
        1 => Instance._abilityKey.Value,
        2 => Instance._capstoneKey.Value,
        4 => Instance._huntsEndKey.Value,
        _ => Instance._petKey.Value,
    });

    internal static string SpellbookKeyLabel => KeyBinds.Describe(Instance._spellbookKey.Value);

    /// <summary>
    /// Builds a six-line hotkey list from the current bindings, so a rebind shows at once. The
    /// lines cover the bolt, both abilities, companion call, companion attack and the spellbook.
    /// </summary>
    internal static string HotkeyHelp()
    {
        string K(ConfigEntry<KeyboardShortcut> e) => KeyBinds.Describe(e.Value);
        return $"{K(Instance._boltKey)}   Bolt\n" +
               $"{K(Instance._abilityKey)}   Level 10 ability\n" +
               $"{K(Instance._capstoneKey)}   Level 20 ability\n" +
               $"{K(Instance._petKey)}   Companion: call or recall\n" +
               $"{K(Instance._petAttackKey)}   Send the companion at your target\n" +
               $"{K(Instance._spellbookKey)}   Spellbook";
    }

    // Reads a default value from a fresh NecromancerConfig.
    private static float NecromancerDefault(System.Func<NecromancerConfig, float> read) =>
        read(new NecromancerConfig());

    // A tunable float in the BepInEx config: always live, survives restart, and reacts
    // the instant it is saved.
    private void BindTuning()
    {
        // Binds one float in the Tuning section. Bind returns the value already in the file when
        // the key exists, so the coded default matters only for a missing key. The setter runs
        // once at startup with the stored value and again on every change.
        void Tune(string key, float def, string desc, System.Action<float> apply)
        {
            var entry = base.Config.Bind("Tuning", key, def, desc);
            // Registering the entry lets other code look it up by its key name.
            TuningEntries[key] = entry;
            apply(entry.Value);
            // Logs only values that differ from the coded default, so the startup log lists just
            // the overrides.
            if (entry.Value != def) Logger.LogInfo($"[tuning] {key} = {entry.Value} (from config)");
            // The handler re-reads entry.Value rather than the event arguments, so it always
            // applies the value now stored.
            entry.SettingChanged += (_, _) =>
            {
                apply(entry.Value);
                PetManager.Reapply();  // companion values re-layer at once
                Logger.LogInfo($"[tuning] {key} = {entry.Value}");
            };
        }

        Tune("CompanionSpeed", 2f, "Multiplier on companion walk and run speed (on top of Elemental Stride).",
            v => Config.PetSpeedMultiplier = v);
        Tune("CompanionRunDistance", 10f, "Metres behind you before the companion switches from walking to running (game default 10).",
            v => Config.PetRunDistance = v);
        Tune("CompanionStopDistance", 3f, "Metres from you inside which the companion stands still (game default 3).",
            v => Config.PetStopDistance = v);
        Tune("CompanionRecallDistance", 60f, "Metres away before the companion is teleported to you.",
            v => Config.PetRecallDistance = v);
        Tune("CompanionAttackInterval", 1f, "Multiplier on the companion minimum time between attacks (spec 2 s fire/frost, 2.5 s earth). Lower is faster.",
            v => Config.PetAttackIntervalMultiplier = v);
        Tune("CompanionDamage", 1f, "Multiplier on companion damage.",
            v => Config.PetDamageMultiplier = v);
        Tune("CompanionHealth", 1f, "Multiplier on companion health.",
            v => Config.PetHealthMultiplier = v);
        Tune("CompanionGolemScale", 0.45f, "Size of the earth companion (1 is the full golem).",
            v => Config.PetGolemScale = v);
        Tune("BurstRadius", 4f, "Radius in metres of Elemental Burst, centered on you.",
            v => Config.BurstRadius = v);
        Tune("BurstStagger", 3f, "Stagger multiplier on Elemental Burst hits (1 is a normal hit; higher staggers enemies more).",
            v => Config.BurstStaggerMultiplier = v);
        Tune("BurstKnockback", 0f, "Extra knockback force on Elemental Burst hits (0 is none).",
            v => Config.BurstKnockback = v);
        // Clamp01 keeps the starting share between 0 and 1: 1.4 becomes 1 and -0.2 becomes 0.
        Tune("BoltStartFactor", 0.7f, "Share of full bolt damage at level 1 (0.7 is 70%); it rises evenly to 100% at BoltFullDamageLevel.",
            v => Config.BoltStartFactor = Mathf.Clamp01(v));
        // The float is truncated and then floored at 1, so 0.5 gives level 1 and 12.9 gives level
        // 12.
        Tune("BoltFullDamageLevel", 10f, "Class level at which the bolt reaches its full damage.",
            v => Config.BoltFullDamageLevel = Mathf.Max(1, (int)v));
        Tune("BoltCooldown", 0.8f, "Seconds between basic bolts (spec seed 2).",
            v => Config.BoltCooldownSeconds = v);
        // The float is truncated toward zero, so 3.9 gives 3 shards.
        Tune("FrostShards", 3f, "Number of ice shards in the frost bolt volley (total damage is split across them).",
            v => Config.FrostShards = (int)v);
        Tune("FrostShardInterval", 0.12f, "Seconds between frost bolt shards.",
            v => Config.FrostShardInterval = v);
        // Treated as a switch at 0.5: 0.5 or more turns the styling on, and 0.4 leaves the stock
        // golem.
        Tune("CompanionGolemStyled", 1f, "1 gives the earth companion an onyx look and a lightning aura; 0 leaves the stock golem.",
            v => Config.PetGolemStyled = v >= 0.5f);
        Tune("CompanionGolemAura", 0.2f, "Strength of the golem lightning aura: 0 none, 1 the full vanilla effect.",
            v => Config.PetGolemAura = v);
        Tune("CompanionGolemAuraBrightness", 0.35f, "Brightness of the golem aura sparks and glow: 0 dark, 1 the full vanilla brightness.",
            v => Config.PetGolemAuraBrightness = v);
        Tune("CompanionGolemAuraVolume", 0.1f, "Volume of the golem aura crackle: 0 silent, 1 as loud as the aura strength alone gives.",
            v => Config.PetGolemAuraVolume = v);
        Tune("EchoHitGain", 2.5f, "Volume multiplier on a Pack Echo impact (1 is the normal hit sound).",
            v => Config.EchoHitGain = v);
        Tune("CompanionGolemTint", 0.06f, "Brightness of the golem base colour: 0 is black, 1 is the stock white golem.",
            v => Config.PetGolemTint = v);
        Tune("FreezeCrackVolume", 1.5f, "Volume of the crack when an enemy freezes (0 is silent; above 1 is louder and carries farther).",
            v => Config.FreezeCrackVolume = v);
        // Play counts are clamped to 1 through 8, so 0 becomes 1 and 10 becomes 8. The value is
        // kept as a float on Spells.
        Tune("ImpactLayers", 3f, "How many times a spell impact effect plays, a moment apart (1 is the stock single play).",
            v => Spells.ImpactLayers = Mathf.Clamp(v, 1, 8));
        Tune("FireLayers", 1f, "Like ImpactLayers but for fire, whose stock hit is smoky (1 is a single play).",
            v => Spells.FireLayers = Mathf.Clamp(v, 1, 8));
        // Ring point counts, here and for BurstRingPoints, are clamped to 0 through 16.
        Tune("FireRingPoints", 2f, "Like BurstRingPoints but for fire Burst.",
            v => Spells.FireRingPoints = Mathf.Clamp(v, 0, 16));
        Tune("LightningCrackle", 1f, "1 adds the chain-lightning hit on lightning impacts; 0 is the stock hit alone.",
            v => Spells.LightningCrackle = v);
        Tune("CastFx", 1f, "1 plays the staff's own cast effects when a bolt fires; 0 is none.",
            v => Spells.CastFx = v);
        Tune("BurstRingPoints", 6f, "Effect points around the Burst ring (0 is the centre only).",
            v => Spells.BurstRingPoints = Mathf.Clamp(v, 0, 16));
        Tune("BoltSpeed", 1f, "Multiplier on bolt and Lance projectile speed.",
            v => Config.BoltSpeedMultiplier = v);
        Tune("CooldownScale", 1f, "Multiplier on every spell cooldown.",
            v => Config.CooldownMultiplier = v);
        Tune("EitrRegen", 1f, "Multiplier on Eitr regeneration.",
            v => Config.EitrRegenMultiplier = v);
        // Scale is clamped to 0.5 through 2 and text scale to 0.75 through 2, so an entry of 3
        // becomes 2 in both cases.
        Tune("UiScale", 1f, "Scale of the Retheme HUD cluster (1 is normal).",
            v => Ui.UiTheme.Scale = Mathf.Clamp(v, 0.5f, 2f));
        Tune("UiTextScale", 1f, "Multiplier on HUD text size (applies to the next HUD rebuild, e.g. after reloading the world).",
            v => Ui.UiTheme.TextScale = Mathf.Clamp(v, 0.75f, 2f));
        Tune("KillXp", 1.3f, "Multiplier on XP per kill (leveling pace).",
            v => Config.KillXpMultiplier = v);
        // From here on, values go to NecromancerGame.Config or to static fields on
        // NecromancerGame. Most are floored with Mathf.Max, so a negative damage entry becomes 0.
        Tune("PestilenceDotMultiplier", 3f, "Necromancer Pestilence: multiplier on the curse's full DoT it detonates (3 after the November 14 feel pass; design seed 1.5).",
            v => NecromancerGame.Config.PestilenceDotMultiplier = Mathf.Max(0f, v));
        Tune("PestilenceCooldown", 12f, "Necromancer Pestilence: seconds between casts (12 after the November 14 feel pass; design seed 18); Reaping Chain and Death's Might trim it further.",
            v => NecromancerGame.Config.PestilenceCooldown = Mathf.Max(0.5f, v));
        Tune("PestilenceEitr", 45f, "Necromancer Pestilence: Eitr cost (45 after the November 14 feel pass so the short cooldown stays a real spend; design seed 22).",
            v => NecromancerGame.Config.PestilenceEitr = Mathf.Max(0f, v));
        Tune("PestilenceInstantShare", 0.4f, "Necromancer Pestilence: share of the blast that lands instantly (lightning); the rest splits into fire and poison, which Valheim burns in over a few seconds.",
            v => NecromancerGame.PestilenceInstantShare = Mathf.Clamp01(v));
        Tune("HarvestDamage", 60f, "Necromancer Harvest: damage to each cursed enemy in range (60 after the November 14 feel pass; design seed 20).",
            v => NecromancerGame.Config.HarvestDamage = Mathf.Max(0f, v));
        Tune("HarvestRadius", 8f, "Necromancer Harvest: radius in metres around you (8 after the feel pass; design seed 6).",
            v => NecromancerGame.Config.HarvestRadius = Mathf.Max(1f, v));
        // The default comes from a fresh NecromancerConfig, so this entry's default follows
        // whatever that class initialises.
        Tune("HarvestEitr", NecromancerDefault(c => c.HarvestEitr), "Necromancer Harvest: Eitr cost (seed 14).",
            v => NecromancerGame.Config.HarvestEitr = Mathf.Max(0f, v));
        Tune("HarvestCooldown", NecromancerDefault(c => (float)c.HarvestCooldown), "Necromancer Harvest: seconds between casts (seed 10).",
            v => NecromancerGame.Config.HarvestCooldown = Mathf.Max(0.5f, v));
        Tune("HarvestInstantShare", 0.6f, "Necromancer Harvest: share of the hit that lands instantly (lightning); the rest is spirit over time.",
            v => NecromancerGame.HarvestInstantShare = Mathf.Clamp01(v));
        Tune("PestilenceFlatDamage", 60f, "Necromancer Pestilence: flat damage added to each detonated enemy (60 after the November 14 feel pass; design seed 12).",
            v => NecromancerGame.Config.PestilenceFlatDamage = Mathf.Max(0f, v));
        Tune("DeathCloudRadius", NecromancerDefault(c => c.DeathCloudRadius), "Necromancer Death Cloud radius in metres (seed 4); applies to the next cast.",
            v => NecromancerGame.Config.DeathCloudRadius = Mathf.Max(0.5f, v));
        Tune("DeathCloudSeconds", NecromancerDefault(c => (float)c.DeathCloudSeconds), "Necromancer Death Cloud lifetime in seconds (seed 4); applies to the next cast.",
            v => NecromancerGame.Config.DeathCloudSeconds = Mathf.Max(0.5f, v));
        // This default is three times the NecromancerConfig value. The Dot entries below use six
        // times their config value, and the two Revenant damage entries use 1.6 times.
        Tune("WitherDamage", 3f * NecromancerDefault(c => c.WitherDamage), "Necromancer Wither: base direct damage per bolt (tripled from the design seed of 8 in the November 14 feel pass), before skill and the flat passive.",
            v => NecromancerGame.Config.WitherDamage = Mathf.Max(0f, v));
        Tune("WitherBallScale", 0.6f, "Necromancer Wither: size of the tar ball (0.6 for the sleek dark bolt; 1 is the stock Plains ball).",
            v => NecromancerGame.Config.WitherBallScale = Mathf.Max(0.1f, v));
        Tune("WitheringDot", 6f * NecromancerDefault(c => c.WitheringDot), "Necromancer Wither: total Withering curse damage over time (six times the design seed of 24 after the November 14 feel pass).",
            v => NecromancerGame.Config.WitheringDot = Mathf.Max(0f, v));
        Tune("FrailtyDot", 6f * NecromancerDefault(c => c.FrailtyDot), "Necromancer Hex of Frailty curse damage over time (tripled from the design seed of 16).",
            v => NecromancerGame.Config.FrailtyDot = Mathf.Max(0f, v));
        Tune("BlightDot", 6f * NecromancerDefault(c => c.BlightDot), "Necromancer Blight curse damage over time (tripled from the design seed of 24).",
            v => NecromancerGame.Config.BlightDot = Mathf.Max(0f, v));
        Tune("SoulBrandDot", 6f * NecromancerDefault(c => c.SoulBrandDot), "Necromancer Soul Brand curse damage over time (tripled from the design seed of 16).",
            v => NecromancerGame.Config.SoulBrandDot = Mathf.Max(0f, v));
        // Passed through without any clamp, so -1 reaches the config unchanged.
        Tune("ThrallLifeFloorPct", -1f, "Share of max health a thrall raise must leave you with (design seed 0.5). -1 removes the floor: you can raise thralls with your own life until you die (Morgan, November 14 feel pass).",
            v => NecromancerGame.Config.ThrallLifeFloorPct = v);
        Tune("WitherSpeed", 2.2f, "Necromancer Wither: bolt speed relative to the stock tar ball (the sleek dark bolt, November 14 feel pass).",
            v => NecromancerGame.Config.WitherSpeedMultiplier = Mathf.Max(0.2f, v));
        Tune("WitherCooldown", 0.5f, "Necromancer Wither: seconds between casts (design seed 1; 0.5 so it chains as a spammable bolt).",
            v => NecromancerGame.Config.WitherCooldown = Mathf.Max(0.05f, v));
        Tune("RevenantAttackInterval", 1.3f, "Necromancer Revenant: seconds between attacks (design seed 2; faster after the November 14 feel pass).",
            v => NecromancerGame.Config.RevenantAttackInterval = Mathf.Max(0.3f, v));
        Tune("RevenantDamageBase", 1.6f * NecromancerDefault(c => c.RevenantDamageBase), "Necromancer Revenant: base hit damage (1.6x the design seed of 14 to match the Ranger wolf, November 14 feel pass).",
            v => NecromancerGame.Config.RevenantDamageBase = Mathf.Max(0f, v));
        Tune("RevenantDamagePerLevel", 1.6f * NecromancerDefault(c => c.RevenantDamagePerLevel), "Necromancer Revenant: damage per level (1.6x the design seed of 1).",
            v => NecromancerGame.Config.RevenantDamagePerLevel = Mathf.Max(0f, v));
        Tune("RevenantUltimateHealthThreshold", 0.35f, "Necromancer Revenant: health fraction below which its mini ultimate fires (seed 0.35). Set 1 to trigger it at once for a look.",
            v => NecromancerGame.Config.RevenantUltimateHealthThreshold = Mathf.Clamp(v, 0f, 1f));
        Tune("RevenantSlamDamageMultiplier", 3f * NecromancerDefault(c => c.RevenantSlamDamageMultiplier), "Necromancer Berserker Revenant slam: damage as a multiple of one Revenant hit (design seed 0.5; tripled in the November 14 feel pass).",
            v => NecromancerGame.Config.RevenantSlamDamageMultiplier = Mathf.Max(0f, v));
        Tune("RevenantLeashRange", 60f, "Necromancer Revenant: metres from you at which it is dismissed.",
            v => NecromancerGame.Config.RevenantLeashRange = Mathf.Max(10f, v));
        Tune("RevenantTripleChance", 0.15f, "Necromancer Revenant: chance per hit that two half-damage echoes follow (the Dire Wolf's triple hit).",
            v => NecromancerGame.Config.RevenantTripleChance = Mathf.Clamp01(v));
        Tune("RevenantBlockChance", 0.35f, "Necromancer Warrior Revenant: chance to block a hit outright (the next attack then staggers).",
            v => NecromancerGame.Config.RevenantBlockChance = Mathf.Clamp01(v));
        Tune("RevenantWarCrySeconds", 8f, "Necromancer Warrior Revenant: seconds its Challenging Shout also empowers allies.",
            v => NecromancerGame.Config.RevenantWarCrySeconds = Mathf.Max(0f, v));
        Tune("RevenantWarCryRadius", 14f, "Necromancer Warrior Revenant: metres from the Revenant within which you and thralls get the shout's buff.",
            v => NecromancerGame.Config.RevenantWarCryRadius = Mathf.Max(0f, v));
        Tune("RevenantWarCryDamageBonus", 0.25f, "Necromancer Warrior Revenant shout: bonus damage dealt by you and your thralls (0.25 = +25%).",
            v => NecromancerGame.Config.RevenantWarCryDamageBonus = Mathf.Max(0f, v));
        Tune("RevenantWarCryDamageReduction", 0.25f, "Necromancer Warrior Revenant shout: damage taken reduction for you and your thralls.",
            v => NecromancerGame.Config.RevenantWarCryDamageReduction = Mathf.Clamp01(v));
        // Each colour channel is clamped to 0 through 1 and written into the tint struct, then
        // WarCryTintChanged is called. The spellbook icon channels follow the same pattern with
        // RetintIcon.
        Tune("WarCryIconR", 0.45f, "War Cry buff icon colour, red 0 to 1.",
            v => { NecromancerGame.WarCryTint.r = Mathf.Clamp01(v); NecromancerGame.WarCryTintChanged(); });
        Tune("WarCryIconG", 0.7f, "War Cry buff icon colour, green 0 to 1.",
            v => { NecromancerGame.WarCryTint.g = Mathf.Clamp01(v); NecromancerGame.WarCryTintChanged(); });
        Tune("WarCryIconB", 1f, "War Cry buff icon colour, blue 0 to 1.",
            v => { NecromancerGame.WarCryTint.b = Mathf.Clamp01(v); NecromancerGame.WarCryTintChanged(); });
        Tune("SpellbookIconR", 1f, "Spellbook button colour in the inventory, red 0 to 1 (default 1 1 1 = white; the button tints it gold at rest like the stock icons).",
            v => { Ui.SpellbookDialog.IconTint.r = Mathf.Clamp01(v); Ui.SpellbookDialog.RetintIcon(); });
        Tune("SpellbookIconG", 1f, "Spellbook button colour in the inventory, green 0 to 1.",
            v => { Ui.SpellbookDialog.IconTint.g = Mathf.Clamp01(v); Ui.SpellbookDialog.RetintIcon(); });
        Tune("SpellbookIconB", 1f, "Spellbook button colour in the inventory, blue 0 to 1.",
            v => { Ui.SpellbookDialog.IconTint.b = Mathf.Clamp01(v); Ui.SpellbookDialog.RetintIcon(); });
        // Both row offsets call LayoutInfoRow after writing, so either nudge lays the row out
        // again.
        Tune("InfoRowShiftX", -14f, "Inventory info row (Texts to Spellbook icons): shift all six icons sideways in px; negative = left, leaves room at the window edge.",
            v => { Ui.SpellbookDialog.RowShiftX = v; Ui.SpellbookDialog.LayoutInfoRow(); });
        Tune("SpellbookIconOffsetX", 8f, "Inventory info row: extra px nudge for the Spellbook icon only (positive = right).",
            v => { Ui.SpellbookDialog.SpellbookOffsetX = v; Ui.SpellbookDialog.LayoutInfoRow(); });
        Tune("ThrallRaiseFxScale", 0.3f, "Necromancer thrall raise effect reach in metres; 0 turns it off. Reach in metres of the small pink motes (0.3 = about a thrall wide).",
            v => NecromancerGame.RaiseFxScale = Mathf.Max(0f, v));
        Tune("LichShieldFillMultiplier", 1.5f, "Multiplier on overhealing converted into Bone Shield.",
            v => NecromancerGame.Config.LichShieldFillMultiplier = Mathf.Max(0f, v));
    }

    // Re-read the config file when it changes on disk, so a text edit needs no restart.
    // Checked every 2 s of unscaled time.
    private System.DateTime _cfgStamp;
    /// <summary>
    /// Unscaled time of the next allowed file check. It starts at 0, so the first Update checks at
    /// once.
    /// </summary>
    private float _cfgNextCheck;

    /// <summary>
    /// Polls the file's last-write time at most once every 2 s. The first check only records the
    /// stamp, so startup never reloads. After that, any differing stamp, earlier or later, triggers
    /// a reload.
    /// </summary>
    private void WatchConfigFile()
    {
        // unscaledTime keeps the poll running while game time is paused or slowed.
        if (Time.unscaledTime < _cfgNextCheck) return;
        _cfgNextCheck = Time.unscaledTime + 2f;
        var stamp = System.IO.File.GetLastWriteTimeUtc(base.Config.ConfigFilePath);
        // The default DateTime marks that no stamp has been recorded yet.
        if (_cfgStamp == default) { _cfgStamp = stamp; return; }
        if (stamp == _cfgStamp) return;
        _cfgStamp = stamp;
        // Reload re-reads the bound entries from disk. Entries whose value changed raise
        // SettingChanged, so Tune's handlers re-apply them.
        base.Config.Reload();
        Logger.LogInfo("[tuning] config file changed; reloaded");
    }

    /// <summary>
    /// The order matters. Instance and Logger are set early. Store and State exist before any patch
    /// or command runs, and all bindings and commands are in place before PatchAll.
    /// </summary>
    private void Awake()
    {
        // Bound before Instance is set; nothing here reads Instance yet.
        _spellbookKey = base.Config.Bind("Input", "Spellbook",
            new KeyboardShortcut(KeyCode.P),
            "Opens or closes the spellbook panel.");
        Instance = this;
        Logger = base.Logger;
        TestMode = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-retheme-test") >= 0;
        // Store and State share one MageConfig object, so tuning applied later in Awake is visible
        // to both.
        Store = new StateStore(Config);
        State = new CharacterState(Config);
        _unfinished = base.Config.Bind("Classes", "EnableUnfinishedClasses", false,
            "The Mage, Berserker, Necromancer and Ranger are always offered. Turns on the class chooser entry for the " +
            "Warrior, which is built but not yet play-tested in depth. A character that already started one keeps seeing it either way.");
        _boltKey = base.Config.Bind("Input", "Bolt",
            new KeyboardShortcut(KeyCode.G),
            "Casts the basic bolt.");
        _abilityKey = base.Config.Bind("Input", "Ability",
            new KeyboardShortcut(KeyCode.BackQuote),
            "Casts your level 10 ability (Elemental Burst, Elemental Ward, Entangle or Pack Ward).");
        _capstoneKey = base.Config.Bind("Input", "Capstone",
            new KeyboardShortcut(KeyCode.Mouse4),
            "Casts your level 20 ability (Prismatic Lance, Prismatic Convergence or Spirit Volley).");
        _petKey = base.Config.Bind("Input", "Companion",
            new KeyboardShortcut(KeyCode.K),
            "Summons your companion, or recalls it to you if it is already out.");
        // Pressed does not check for extra held keys, so Shift+K also satisfies the plain K entry.
        // This is why Update tests this entry before the call key.
        _petDismissKey = base.Config.Bind("Input", "CompanionDismiss",
            new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift),
            "Dismisses your companion (free; health is kept).");
        _petAttackKey = base.Config.Bind("Input", "CompanionAttack",
            new KeyboardShortcut(KeyCode.T),
            "Sends your companion at the enemy you are looking at.");
        // Pairs a display label with each entry. The two companion entries also carry a
        // "companion" tag.
        KeyBinds.Register("Bolt", _boltKey);
        KeyBinds.Register("Level 10 ability", _abilityKey);
        KeyBinds.Register("Level 20 ability", _capstoneKey);
        KeyBinds.Register("Companion: call or recall", _petKey, "companion");
        KeyBinds.Register("Companion: dismiss", _petDismissKey, "companion");
        KeyBinds.Register("Companion: attack target", _petAttackKey);
        _huntsEndKey = base.Config.Bind("Input", "HuntsEnd",
            new KeyboardShortcut(KeyCode.Y),
            "Ranger level 50 ultimate, Hunt's End: marks the enemy under your crosshair, looses a volley and calls a wolf pack.");
        KeyBinds.Register("Spellbook", _spellbookKey);
        KeyBinds.Register("Ultimate (level 50)", _huntsEndKey);
        // Ranger input, the lance beam and the reward cues bind their own entries into the same
        // config file.
        RangerGame.BindInput(base.Config);
        LanceBeam.Bind(base.Config);
        RewardCues.Bind(base.Config);
        // BindTuning fills TuningEntries first. The set passed next names Necromancer values,
        // which largely match the keys Tune has just bound.
        BindTuning();
        NecromancerTuning.Bind(base.Config, new HashSet<string>
        {
            "BlightDot", "DeathCloudRadius", "DeathCloudSeconds", "FrailtyDot",
            "HarvestCooldown", "HarvestDamage", "HarvestEitr", "HarvestRadius", "LichShieldFillMultiplier",
            "PestilenceCooldown", "PestilenceDotMultiplier", "PestilenceEitr", "PestilenceFlatDamage",
            "RevenantAttackInterval", "RevenantBlockChance", "RevenantDamageBase",
            "RevenantDamagePerLevel", "RevenantLeashRange", "RevenantSlamDamageMultiplier",
            "RevenantTripleChance", "RevenantUltimateHealthThreshold",
            "RevenantWarCryDamageBonus", "RevenantWarCryDamageReduction",
            "RevenantWarCryRadius", "RevenantWarCrySeconds",
            "SoulBrandDot", "ThrallLifeFloorPct", "WitherBallScale", "WitherCooldown",
            "WitherDamage", "WitherSpeedMultiplier", "WitheringDot",
        });
        // Console commands are registered before patching.
        SpellbookCommand.Register();
        DieCommand.Register();
        ArenaCommand.Register();
        ResetUltimateCommand.Register();
        FontProbe.Register();
        PrefabProbe.Register();
        LichSwapCommand.Register();
        UiProbe.Register();
        KillPetCommand.Register();
        XpCommand.Register();
        SfxCommand.Register();
        NoteCommand.Register();
        ResetCommand.Register();
        TuneCommand.Register();
        // Applies every Harmony patch class in this assembly, after all state and bindings exist.
        new Harmony(Guid).PatchAll(typeof(RethemePlugin).Assembly);
        Logger.LogInfo($"{Name} {Version} loaded");
        // The TestRunner is added to the plugin's own GameObject, so it lives as long as the
        // plugin does.
        if (TestMode)
        {
            Logger.LogWarning("TEST MODE: automated tester starting; Retheme state will not be saved.");
            gameObject.AddComponent<TestRunner>();
        }
    }

    /// <summary>
    /// Draws the spellbook on every GUI pass. The text readout below appears only while a local
    /// player exists and the HUD view is not ready.
    /// </summary>
    private void OnGUI()
    {
        SpellbookPanel.Draw();
        if (Player.m_localPlayer == null || Ui.HudView.Ready) return;  // the real HUD supersedes this
        var s = State;
        var cs = s.ActiveState;
        if (cs == null)
        {
            GUI.Label(new Rect(12, 12, 520, 24), "No class chosen: open the spellbook (P) to choose one. Kills grant no XP until you do.");
            return;
        }
        // At the level ceiling the line shows mastery XP and points; otherwise it shows progress
        // within the current level. For example, ClassXp 350, Threshold(Level) 300 and
        // CostForLevel(Level) 200 display "XP 50/200".
        string line = s.AtCeiling
            ? $"mastery {cs.MasteryXp} ({s.PointsAvailable} pts)"
            : $"XP {cs.ClassXp - s.Threshold(s.Level)}/{Config.CostForLevel(s.Level)}";
        string elem = ClassGate.IsMage ? $"  [{Spells.Element}]" : "";
        GUI.Label(new Rect(12, 12, 420, 24),
            $"{ClassGate.ActiveName} {s.ActiveRankName}  Lv {s.Level}{elem}  {line}");
        // Remaining ward time is WardExpiresAt minus Time.time, so it follows scaled game time,
        // unlike the config poll.
        if (ClassGate.IsMage && Spells.WardActive)
            GUI.Label(new Rect(12, 34, 420, 24),
                $"Ward {Spells.WardPool:0} ({Spells.WardExpiresAt - Time.time:0.0}s)");
    }

    /// <summary>
    /// True only on the frame the main key goes down while every listed modifier is held. Keys
    /// outside the shortcut are not checked, so K alone and Shift+K both satisfy a plain K
    /// shortcut. A shortcut with no main key never fires.
    /// </summary>
    private static bool Pressed(KeyboardShortcut s)
    {
        if (KeyBinds.SwallowInput) return false;  // the binder is capturing a new key
        if (s.MainKey == KeyCode.None || !Input.GetKeyDown(s.MainKey)) return false;
        foreach (var m in s.Modifiers) if (!Input.GetKey(m)) return false;
        return true;
    }

    // Restores the player's own Eitr regen.
    internal void RestoreBaseEitrRegen()
    {
        // Puts the captured base back only when it belongs to the current local player; otherwise
        // the value is left untouched.
        var p = Player.m_localPlayer;
        if (p != null && ReferenceEquals(_regenPlayer, p))
            p.m_eiterRegen = _baseEitrRegen;
    }

    // Writes Eitr regen as the player's base value times the class multipliers every frame.
    private void ApplyEitrFlow()
    {
        // The value is recomputed from the captured base each frame rather than multiplied in
        // place, so multipliers never stack up across frames. For example, a Mage with base 2, an
        // eitr_flow bonus of 0.25, a passive of 1.2 and tuning 1 gets 2 × 1.25 × 1.2 × 1 = 3.
        var p = Player.m_localPlayer;
        // Dropping the reference when there is no player forces a fresh capture when one appears.
        if (p == null) { _regenPlayer = null; return; }
        // The base is whatever the value holds when a new player is first seen, before this method
        // has written to it.
        if (!ReferenceEquals(_regenPlayer, p)) { _regenPlayer = p; _baseEitrRegen = p.m_eiterRegen; }
        if (ClassGate.IsRanger)
        {
            // Ranger regen skips the Mage's eitr_flow points and passives. It uses the Ranger
            // multiplier and the global EitrRegen tuning.
            p.m_eiterRegen = _baseEitrRegen * RangerGame.RegenMultiplier() * Config.EitrRegenMultiplier;
            return;
        }
        if (!ClassGate.IsMage)
        {
            // Neither Mage nor Ranger: leave vanilla Eitr regen alone.
            p.m_eiterRegen = _baseEitrRegen;
            return;
        }
        // Mage regen multiplies in the spent eitr_flow points, the level passive for the current
        // level, and the tuning multiplier.
        p.m_eiterRegen = _baseEitrRegen
            * (1f + Derived.EitrRegenBonus(State.Mage.Spent["eitr_flow"]))
            * Passives.Multiplier("mage", PassiveStat.EitrRegen, State.Level)
            * Config.EitrRegenMultiplier;
    }

    // The key the stamina passives were last applied for (-1: none). Applied as a
    // multiplier on the player's own values rather than overwriting, so worn gear and
    // other mods still count; level changes recompute from the player's base values.
    private int _passiveKey = -1;

    /// <summary>
    /// Unlike the Eitr flow, this rewrites the three stamina values only when the class-and-level
    /// key changes. Bases are captured only while no passive is in force, so a Mage who becomes a
    /// Ranger is recomputed from the same bases, not from values already multiplied.
    /// </summary>
    internal void ApplyPassives()
    {
        var p = Player.m_localPlayer;
        if (p == null) { _passivePlayer = null; _passiveKey = -1; return; }
        if (!ReferenceEquals(_passivePlayer, p)) { _passivePlayer = p; _passiveKey = -1; }
        // -1 means any class other than Mage or Ranger; that case restores the bases.
        int key = ClassGate.IsMage ? State.Level
                : ClassGate.IsRanger ? RangerPassiveKey + State.Level
                : -1;
        // An unchanged key leaves the player's values alone this frame.
        if (key == _passiveKey) return;
        // With _passiveKey below 0, nothing written here is in the player's values, so they can
        // serve as bases.
        if (_passiveKey < 0)
        {
            _basePassiveRegen = p.m_staminaRegen;
            _basePassiveJump = p.m_jumpStaminaUsage;
            _basePassiveRun = p.m_runStaminaDrain;
        }
        if (key < 0)
        {
            p.m_staminaRegen = _basePassiveRegen;
            p.m_jumpStaminaUsage = _basePassiveJump;
            p.m_runStaminaDrain = _basePassiveRun;
        }
        else if (key >= RangerPassiveKey)
        {
            // Ranger: stamina regen only; jump and sprint stay at the player's own values.
            p.m_staminaRegen = _basePassiveRegen
                * (1f + RangerGame.Math.Passives(key - RangerPassiveKey).StaminaRegen);
            // Jump and run are reset to their bases so a Mage run-cost multiplier does not linger
            // after switching to Ranger.
            p.m_jumpStaminaUsage = _basePassiveJump;
            p.m_runStaminaDrain = _basePassiveRun;
        }
        else
        {
            // For a Mage, stamina regen and run drain are scaled by the level passives, while jump
            // cost stays at its base.
            p.m_staminaRegen = _basePassiveRegen
                * Passives.Multiplier("mage", PassiveStat.StaminaRegen, key);
            p.m_jumpStaminaUsage = _basePassiveJump;
            p.m_runStaminaDrain = _basePassiveRun
                * Passives.Multiplier("mage", PassiveStat.RunCost, key);
        }
        // Recording the key makes the next frame with the same class and level a no-op.
        _passiveKey = key;
    }

    // Base (un-passived) values.
    internal (float Regen, float JumpCost, float RunCost) PassiveBases => (_basePassiveRegen, _basePassiveJump, _basePassiveRun);

    /// <summary>
    /// Runs each frame in a fixed order. The config poll comes first so changed tuning applies this
    /// frame, and Eitr flow runs before the class ticks. Passives come after the class ticks,
    /// followed by the HUD, companion, collision and feedback ticks, and key handling comes last.
    /// </summary>
    private void Update()
    {
        WatchConfigFile();
        ApplyEitrFlow();
        PacingLog.Tick();
        ChillSystem.Tick();
        BoltUpgrades.Tick();
        ElementalZones.Tick();
        RootSystem.Tick();
        BerserkerGame.Tick(Player.m_localPlayer);
        WarriorGame.Tick(Player.m_localPlayer);
        NecromancerGame.Tick(Player.m_localPlayer);
        RangerGame.Tick(Player.m_localPlayer);
        ApplyPassives();
        Ui.HudView.Tick(Player.m_localPlayer);
        PetManager.Tick(Player.m_localPlayer);
        CompanionCollision.Tick();
        MageFeedback.Tick();
        // castable requires a local player, closed chat, console, menu and spellbook, and a key
        // binder that is not capturing.
        bool castable = Player.m_localPlayer != null && !Chat.instance.HasFocus() &&
                        !Console.IsVisible() && !Menu.IsVisible() && !SpellbookPanel.IsOpen &&
                        !KeyBinds.SwallowInput;
        // mageCast confines the Mage's ultimate and companion keys to the Mage.
        bool mageCast = castable && ClassGate.IsMage;

        if (castable && ClassGate.IsBerserker)
        {
            var player = Player.m_localPlayer!;
            // For the Berserker, the bolt key casts Frenzy.
            if (Pressed(_boltKey.Value)) BerserkerGame.CastFrenzy(player);
            if (Pressed(_abilityKey.Value)) BerserkerGame.CastActive10(player, null);
            if (Pressed(_capstoneKey.Value)) BerserkerGame.CastCapstone(player, null);
            if (Pressed(_huntsEndKey.Value)) BerserkerGame.CastUltimate(player);
        }
        // The Warrior branch has no bolt binding; only the ability, capstone and ultimate keys
        // act.
        if (castable && ClassGate.IsWarrior)
        {
            var player = Player.m_localPlayer!;
            if (Pressed(_abilityKey.Value)) WarriorGame.CastManeuver(player, null);
            if (Pressed(_capstoneKey.Value)) WarriorGame.CastCapstone(player);
            if (Pressed(_huntsEndKey.Value)) WarriorGame.CastUltimate(player);
        }
        if (castable && ClassGate.IsNecromancer)
        {
            var player = Player.m_localPlayer!;
            if (Pressed(_boltKey.Value)) NecromancerGame.CastWither(player, null);
            if (Pressed(_abilityKey.Value)) NecromancerGame.CastActive10(player);
            if (Pressed(_capstoneKey.Value)) NecromancerGame.CastCapstone(player);
            if (Pressed(_huntsEndKey.Value)) NecromancerGame.CastUltimate(player);
            // Called on every castable frame with the companion's main key, not only on a press,
            // so the press handling happens inside RaiseKey.
            NecromancerGame.RaiseKey(player, _petKey.Value.MainKey);
        }
        if (castable && ClassGate.IsRanger)
        {
            // The dismiss chord also fires its base key's press, so the plain companion
            // press counts only when the chord did not.
            bool dismiss = Pressed(_petDismissKey.Value);
            // All seven key states go to RangerGame in one call each frame, in the order bolt,
            // ability, capstone, companion, dismiss, attack and ultimate.
            RangerGame.Keys(Player.m_localPlayer!,
                Pressed(_boltKey.Value), Pressed(_abilityKey.Value),
                Pressed(_capstoneKey.Value),
                !dismiss && Pressed(_petKey.Value), dismiss,
                Pressed(_petAttackKey.Value), Pressed(_huntsEndKey.Value));
        }

        // The Mage's level 50 ultimate.
        if (mageCast && Pressed(_huntsEndKey.Value))
            MageUltimate.Cast(Player.m_localPlayer!);

        // Companion: K = call or recall, Shift+K = dismiss, T = attack the target.
        // Dismiss first, because a chord also fires its base key's own press code.
        if (mageCast && Pressed(_petDismissKey.Value)) PetManager.Dismiss();
        else if (mageCast && Pressed(_petKey.Value))
        {
            // With a companion already out the key recalls it; otherwise it summons one.
            if (PetManager.Current != null) PetManager.Recall(Player.m_localPlayer!);
            else PetManager.Summon(Player.m_localPlayer!);
        }
        if (mageCast && Pressed(_petAttackKey.Value)) PetManager.Attack(Player.m_localPlayer!);

        // A queued notice waits until the player is alive and out of a cutscene.
        if (PendingNotice != null && Player.m_localPlayer != null &&
            !Player.m_localPlayer!.IsDead() && !Player.m_localPlayer.InCutscene())
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, PendingNotice);
            // Cleared after showing, so each queued notice appears once.
            PendingNotice = null;
        }

        // Not gated on SpellbookPanel.IsOpen, so the same key also closes the panel. The binder
        // gate comes from Pressed.
        if (Pressed(_spellbookKey.Value) && Player.m_localPlayer != null &&
            !Chat.instance.HasFocus() && !Console.IsVisible() && !Menu.IsVisible())
            SpellbookPanel.Toggle();

        // The Mage casts check their guards inline. These match mageCast, since Pressed already
        // returns false while the binder captures a key.
        if (ClassGate.IsMage && Pressed(_boltKey.Value) && Player.m_localPlayer != null &&
            !Chat.instance.HasFocus() && !Console.IsVisible() &&
            !Menu.IsVisible() && !SpellbookPanel.IsOpen)
            BasicBolt.TryCast(Player.m_localPlayer, Config);

        if (ClassGate.IsMage && Pressed(_abilityKey.Value) && Player.m_localPlayer != null &&
            !Chat.instance.HasFocus() && !Console.IsVisible() &&
            !Menu.IsVisible() && !SpellbookPanel.IsOpen)
            Spells.CastAbility(Player.m_localPlayer);

        if (ClassGate.IsMage && Pressed(_capstoneKey.Value) && Player.m_localPlayer != null &&
            !Chat.instance.HasFocus() && !Console.IsVisible() &&
            !Menu.IsVisible() && !SpellbookPanel.IsOpen)
            Spells.CastCapstone(Player.m_localPlayer);

        // F8 writes adapter diagnostics to the log whatever the chat or menu state. The stored
        // field is the raw "retheme.state" custom data, or empty when the player has none.
        if (Input.GetKeyDown(KeyCode.F8) && Player.m_localPlayer != null)
        {
            var p = Player.m_localPlayer;
            var adapter = new PlayerInventoryAdapter(p.GetInventory());
            Logger.LogInfo($"[adapters] " +
                $"resting={RestingCheck.IsResting(p)} " +
                $"coins={adapter.Count(Config.CoinItem)} " +
                $"TrophyEikthyr={adapter.Count("TrophyEikthyr")} TrophyTheElder={adapter.Count("TrophyTheElder")} " +
                $"stateLocked={Store.Locked} " +
                $"stored='{(p.m_customData.TryGetValue("retheme.state", out var s) ? s : "")}'");
        }
    }
}
