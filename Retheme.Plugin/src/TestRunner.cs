/*
 * Sets up and checks the Berserker class's feel tests inside a loaded Valheim world.
 * ApplyBerserkerSetup builds a hand-playable character: it clears the area, promotes a new
 * character state through the real promotion path, applies default and requested talents, buys
 * every reachable upgrade, installs the state, rebuilds the kit, equips a rank-based weapon set,
 * and records FeelArenaRank. SpawnFeelArena then reads FeelArenaRank to place enemies at three
 * distances. BerserkerScenarios is a coroutine that runs scripted checks in a fixed order and logs
 * each one with AddRow. The BerserkerGame meter, kit and flags are shared across those checks, so
 * most checks first call meter.Clear and FreshKit.
 */
namespace Retheme.Plugin;

using System.Collections;
using System.Linq;
using global::Retheme.Core;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The feel-test harnesses.
/// </summary>
internal sealed partial class TestRunner : MonoBehaviour
{
    internal const string Character = "tosser";

    internal const string WorldName = "tosashdf";

    private const float TimeLimitSeconds = 420f;

    /// <summary>
    /// Static, so it is shared by every TestRunner instance. ApplyBerserkerSetup switches it on
    /// before it clears the area.
    /// </summary>
    internal static bool NoNaturalSpawns;

    private void ApplyBerserkerSetup(string step, string picks)
    {
        Player player = Player.m_localPlayer;
        MageConfig cfg = RethemePlugin.Config;
        // The rank is read from the last character of step, so step must not be empty. For
        // example, "b3" gives '3' - '0' = 3. Any character above '5' clamps to 5, and any
        // character below '0' gives a negative number that clamps to 0.
        int rank = Mathf.Clamp(step[step.Length - 1] - '0', 0, 5);
        // Rank 5 reuses the rank 4 entries, because arenaRank indexes both BerserkerArenas and
        // BerserkerExtraWeapons.
        int arenaRank = Mathf.Min(rank, 4);

        // Quiet, clean state first, then build it up.
        TestRunner.NoNaturalSpawns = true;
        ClearPet();
        ClearClutter(200f);
        ClearHostiles(80f);
        // Each listed name is passed in turn to the retheme_prefabs console command, with both
        // flags false.
        foreach (string leftover in new[] { "stomp", "slam", "shockwave", "nova", "groundhit" })
        {
            Console.instance.TryRunCommand("retheme_prefabs " + leftover, false, false);
        }

        // Promote to Berserker along the real path, then pick talents by option name.
        CharacterState state = CharacterState.CreateNew(cfg, null);
        state.SwitchClass("berserker", true);
        FakeInventory inv = new FakeInventory(cfg.PromotionTrophies);
        // Each pass grants a large fixed amount of combat XP and then promotes, paying from a
        // FakeInventory built from the configured promotion trophies. The grant after the loop
        // fills progress for the rank that was reached.
        for (int i = 0; i < rank; i++)
        {
            state.GrantCombatXp(268435455);
            state.Promote(inv);
        }
        state.GrantCombatXp(268435455);

        // Defaults are applied first, so a requested pick for the same tier can replace the
        // default through the same selection call.
        foreach ((int tier, string option) in BerserkerDefaults)
        {
            TryPick(state, tier, option);
        }
        // A null picks string counts as empty. Commas and spaces both separate names, and empty
        // pieces are dropped, so "hardened, ravager" gives two options.
        var opts = (picks ?? "").Split(new[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < opts.Length; i++)
        {
            string option = opts[i];
            // The tier is the first catalog tier whose option list contains the name. A name that
            // matches no tier is logged and skipped rather than failing the setup.
            var tier = BerserkerCatalog.Tiers.FirstOrDefault(t => t.Options.Contains(option));
            if (tier is null)
            {
                RethemePlugin.Logger.LogWarning("[test] berserker pick '" + option + "' is not an option; ignored");
                continue;
            }
            TryPick(state, tier.Level, option);
        }

        // Grant every upgrade the character has reached.
        state.SetProgressForTesting(state.Level, long.MaxValue);
        bool tierBought;
        // Whole passes over the upgrade list repeat until a pass buys nothing. This way an upgrade
        // that only opens after another one in the list is still bought, whatever the list order.
        do
        {
            tierBought = false;
            foreach (string id in state.ActiveDefinition.Upgrades)
            {
                if (state.PurchaseMastery(id, true).Ok)
                {
                    tierBought = true;
                }
            }
        } while (tierBought);

        // The state must be installed before FreshKit and BerserkerBuild.From, so the new kit and
        // the build both reflect the final picks and upgrades.
        RethemePlugin.State = state;
        FreshKit();
        BerserkerBuild build = BerserkerBuild.From(state);
        BerserkerGame.Kit.Sync(build, BerserkerGame.Now);
        BerserkerGame.Meter.Clear();
        BerserkerGame.Meter.AddRaw(BerserkerGame.Meter.Cap); // so the cast step works first try

        // The same weapons every Berserker of this rank starts with, not inventory noise.
        FeelKit.Give(player, arenaRank);
        FeelKit.GiveExtras(player, BerserkerExtraWeapons[arenaRank]);
        // An empty string means no trinket was given, and the message below reports that case as
        // "none found".
        string trinket = FeelKit.GiveTrinket(player);
        FillStamina(player);
        player.Heal(player.GetMaxHealth(), false);
        // Turns on the game's dev commands, which the god toggle named in the message needs.
        Console.instance.TryRunCommand("devcommands", false, false);
        // God mode below rank 5.
        bool godMode = rank < 5;
        player.SetGodMode(godMode);
        // SpawnFeelArena reads this rank later, so the arena always matches the last setup that
        // ran.
        FeelArenaRank = arenaRank;

        var arena = BerserkerArenas[arenaRank];
        // Choices are ordered by tier key and underscores become spaces, so a titan_slam pick is
        // shown as "titan slam".
        string picked = string.Join(", ", state.ActiveState.Choices
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value.Replace('_', ' ')));
        string msg = $"Setup ready ({step}, {arena.Item5}): level {state.Level}, {state.ActiveRankName}, picks: {picked}. " +
            $"{RethemePlugin.KeyLabel(0)} Frenzy, {RethemePlugin.KeyLabel(1)} ability, {RethemePlugin.KeyLabel(2)} capstone. " +
            $"Trinket: {(trinket == "" ? "none found" : Localization.instance.Localize(trinket))}. " +
            $"No enemies yet: stage up, then press F5 and type retheme_arena. God mode {(godMode ? "on (type god to toggle)" : "off")}.";
        player.Message(MessageHud.MessageType.Center, msg);
        RethemePlugin.Logger.LogInfo("[test] " + msg);
    }

    /// <summary>The feel-test arena: close, mid, and long-range populations.</summary>
    internal static string SpawnFeelArena()
    {
        // Problems are returned as the console reply text instead of being thrown.
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null)
        {
            return "retheme_arena: not in a world";
        }
        // A negative rank means no feel step has stored an arena rank yet.
        if (FeelArenaRank < 0)
        {
            return "retheme_arena: start a Berserker or Ranger feel step first";
        }
        var arena = BerserkerArenas[FeelArenaRank];
        // Hostiles within 80 m are cleared first, so repeated calls replace the arena instead of
        // stacking it.
        ClearHostiles(80f);
        // Item2 copies of Item1 spawn at 10 m, then one Item3 at 18 m and one Item4 at 45 m. Item5
        // is only the label.
        SpawnCluster(player, arena.Item2, out _, arena.Item1, 10f);
        SpawnCluster(player, 1, out _, arena.Item3, 18f);
        SpawnCluster(player, 1, out _, arena.Item4, 45f);
        return $"retheme_arena ({arena.Item5}): {arena.Item2} {arena.Item1} at 10 m, {arena.Item3} at 18 m, {arena.Item4} at 45 m";
    }


    /// <summary>
    /// Unlike Pick, a selection that fails is only logged, so a low-rank setup keeps going when a
    /// tier is not open.
    /// </summary>
    private static void TryPick(CharacterState state, int tier, string option)
    {
        if (!state.SelectTalent(tier, option, true).Ok)
        {
            RethemePlugin.Logger.LogInfo($"[test] berserker pick {option} (tier {tier}) not open at this rank; skipped");
        }
    }

    private static void FillStamina(Player p)
    {
        // StaminaRef writes the player's stamina value directly instead of going through a gain
        // call.
        StaminaRef(p) = p.GetMaxStamina();
    }

    /// <summary>
    /// A fresh Berserker character advanced `promotions` times along the real path.
    /// </summary>
    private static CharacterState NewBerserker(MageConfig cfg, int promotions)
    {
        CharacterState s = CharacterState.CreateNew(cfg, null);
        s.SwitchClass("berserker", true);
        FakeInventory inv = new FakeInventory(cfg.PromotionTrophies);
        for (int i = 0; i < promotions; i++)
        {
            s.GrantCombatXp(268435455);
            s.Promote(inv);
        }
        s.GrantCombatXp(268435455); // lifetime progress can exceed what a level needs
        if (s.ActiveState.Rank == 2)
        {
            s.SetProgressForTesting(20, long.MaxValue);
        }
        if (s.ActiveState.Rank == 4)
        {
            s.SetProgressForTesting(40, long.MaxValue);
        }
        return s;
    }

    /// <summary>Picks (or replaces) one talent tier's option via the real selection path.</summary>
    private static void Pick(CharacterState s, int tier, string option)
    {
        // Passing null clears the tier. Any other option must be selectable; otherwise the
        // exception stops the whole scenario coroutine.
        if (option == null)
        {
            s.ActiveState.Choices.Remove(tier); // re-select semantics can't deselect
            return;
        }
        if (!s.SelectTalent(tier, option, true).Ok)
        {
            throw new System.Exception($"SelectTalent({tier}, {option}) failed");
        }
    }

    /// <summary>A fresh kit over the live meter, with no trinket charge.</summary>
    private static void FreshKit()
    {
        // The new kit wraps the same meter object, so the stored Fury survives. Scenarios call
        // meter.Clear separately when they need an empty meter.
        BerserkerGame.Kit = new BerserkerKit(BerserkerGame.Config, BerserkerGame.Meter, null);
    }

    /// <summary>Removes a status effect by instance so the scenario starts from a clean slate.</summary>
    private static void ClearStatus(Player p, StatusEffect se)
    {
        // A null effect is ignored, so this can be called whether or not the effect is present.
        if (se != null)
        {
            p.GetSEMan().RemoveStatusEffect(se.NameHash());
        }
    }

    private IEnumerator BerserkerScenarios(Player player, CharacterState mage)
    {
        MageConfig cfg = RethemePlugin.Config;
        BerserkerConfig bc = BerserkerGame.Config;
        NativeFury meter = BerserkerGame.Meter;
        // The Mage state is installed first so that stockMax below captures the unmodified
        // maximum.
        RethemePlugin.State = mage;

        yield return new WaitForSeconds(0.5f);
        // The stock maximum, read while the character is still the Mage.
        float stockMax = player.GetMaxAdrenaline();

        // ---- Gate -----------------------------------------------------------------------
        CharacterState b = NewBerserker(cfg, 2);
        RethemePlugin.State = b;
        FreshKit();
        // Waits before reading the bar, so the maximum reflects the newly installed Berserker
        // state.
        yield return new WaitForSeconds(0.5f);
        float barMax = player.GetMaxAdrenaline();
        // The unknown id checks that the gate rejects classes, not just that it accepts them.
        AddRow(
            "Berserker is offered in the class chooser",
            "Open the spellbook Class tab",
            "Berserker playable, Mage still playable",
            $"berserker {ClassGate.IsPlayable("berserker")}, mage {ClassGate.IsPlayable("mage")}, other {ClassGate.IsPlayable("no_such_class")}",
            ClassGate.IsPlayable("berserker") && ClassGate.IsPlayable("mage") && !ClassGate.IsPlayable("no_such_class"));

        AddRow(
            "Fury cap replaces the trinket cap (level 20 = 50)",
            "Switch to Berserker; read the Fury bar's maximum",
            "50 (the Mage's stock maximum was " + $"{stockMax:0})",
            $"{barMax:0}",
            Near(barMax, 50f, 0.01f));

        // ---- Melee hit gain -------------------------------------------------------------
        Pick(b, 1, null);
        Pick(b, 5, null);
        meter.Clear();
        BerserkerGame.InMelee = true;
        BerserkerGame.MeleeWeapon = WeaponClass.OneHanded;
        // Native +2 at x4 gives 8. The immediate repeat falls inside the 0.3 s swing window and
        // adds nothing. The 0.4 s wait ends that window, so the third call adds another 8, for 16.
        player.AddAdrenaline(2f);
        int first = meter.Value;
        player.AddAdrenaline(2f);           // the same swing
        int second = meter.Value;
        yield return new WaitForSeconds(0.4f);
        player.AddAdrenaline(2f);           // a second creature hit
        int second2 = meter.Value;
        BerserkerGame.InMelee = false;
        AddRow(
            "Melee hit gains x4 native, one gain per swing",
            "Hit an enemy twice quickly, then once more after a beat",
            "native +2 gives 8; a second gain inside 0.3 s gives nothing; then 16",
            $"{first}, {second}, {second2}",
            first == 8 && second == 8 && second2 == 16);

        Pick(b, 5, "giantbreaker");
        meter.Clear();
        FreshKit();
        BerserkerGame.InMelee = true;
        BerserkerGame.MeleeWeapon = WeaponClass.TwoHanded;
        player.AddAdrenaline(2f);
        int gb = meter.Value;
        BerserkerGame.MeleeWeapon = WeaponClass.OneHanded;
        yield return new WaitForSeconds(0.4f);
        player.AddAdrenaline(2f);
        // The meter is not cleared between these two hits, so the one-handed gain is read as a
        // difference: an expected 20 total minus 12 gives 8.
        int gb2 = meter.Value - gb;
        Pick(b, 5, "ravager");
        meter.Clear();
        FreshKit();
        BerserkerGame.MeleeWeapon = WeaponClass.OneHanded;
        player.AddAdrenaline(2f);
        int rv = meter.Value;
        BerserkerGame.InMelee = false;
        AddRow(
            "Weapon specialization changes the gain",
            "Pick Giantbreaker, hit with a two-hander and a sword; then Ravager with a sword",
            "Giantbreaker two-handed 12, one-handed 8; Ravager one-handed 10",
            $"{gb}, {gb2}, {rv}",
            gb == 12 && gb2 == 8 && rv == 10);

        Pick(b, 5, null);
        meter.Clear();
        FreshKit();
        // InMelee is false here, so the x4 melee multiplier must not apply.
        player.AddAdrenaline(5f);            // outside a melee hit: read the native amount directly
        float parry = meter.Value;
        AddRow(
            "Parry / dodge style gain stays native (not x4)",
            "Parry an attack and read the Fury bar",
            "between 1 and 5 (the native +5 through the game's own scaling)",
            $"{parry}",
            parry >= 1f && parry <= 5f);

        // ---- Trinkets --------------------------------------------------------------------
        yield return TrinketScenarios(player, b, bc);

        // ---- Frenzy ----------------------------------------------------------------------
        FreshKit();
        meter.Clear();
        // The first cast with 30 Fury puts the old kit into Frenzy. FreshKit then discards that
        // kit, so the later refusal is caused by the 10 Fury alone and not by AlreadyActive.
        meter.Cap = 50;
        meter.AddRaw(30f);
        BerserkerGame.Kit.TryFrenzy(BerserkerBuild.From(b), BerserkerGame.Now);
        meter.Clear();
        meter.AddRaw(10f);
        FreshKit();
        AbilityResult refused = BerserkerGame.Kit.TryFrenzy(BerserkerBuild.From(b), BerserkerGame.Now);
        AddRow(
            "Frenzy needs 20 Fury and spends nothing when it fails",
            "Press G with little Fury",
            "fails (not enough Fury), Fury unchanged at 10",
            $"{(refused.Ok ? "cast" : refused.Reason.ToString())}, Fury {meter.Value}",
            refused.Ok == false && refused.Reason == Failure.NotEnoughFury && meter.Value == 10);

        FreshKit();
        meter.Clear();
        meter.AddRaw(30f);
        BerserkerGame.CastFrenzy(player);
        AbilityResult frenzy = BerserkerGame.LastAbility;
        // Now is captured right after the cast, so the modifiers are read at a time when Frenzy is
        // known to be active.
        double Now = BerserkerGame.Now;
        player.AddAdrenaline(5f);           // native gains while Frenzied: discarded
        int afterGain = meter.Value;
        (float dmg, float save) = BerserkerGame.Kit.AttackModifiers(BerserkerBuild.From(b), Now);
        BerserkerGame.CastFrenzy(player);   // the refusal case
        AbilityResult refused2 = BerserkerGame.LastAbility;
        AddRow(
            "Frenzy: spends all Fury, freezes the meter, +2% damage per point, half stamina",
            "Build 30 Fury, press G, hit things",
            "Fury 30 -> 0, gains discarded, damage +60%, stamina saving 50%, second cast refused",
            $"spent {frenzy?.FurySpent}, Fury now {afterGain}, damage +{dmg:P0}, saving {save:P0}, second {refused2?.Reason}",
            frenzy != null && frenzy.Ok && frenzy.FurySpent == 30 && afterGain == 0
                && Near(dmg, 0.6f, 0.001f) && Near(save, 0.5f, 0.001f)
                && refused2 != null && refused2.Reason == Failure.AlreadyActive);

        // ---- Whirlwind -------------------------------------------------------------------
        Pick(b, 10, "whirlwind");
        Pick(b, 20, "titan_slam");
        FreshKit();
        meter.Clear();
        meter.AddRaw(40f);
        FillStamina(player);
        float n0 = player.GetStamina();
        var ring = SpawnCluster(player, 3, out Vector3 cluster, "Boar", 0.5f);
        // These sentinels are reset so that a stale result from an earlier cast cannot pass this
        // check.
        BerserkerGame.LastAbility = null;
        BerserkerGame.LastTargets = -1;
        BerserkerGame.CastActive10(player);
        float stamUsed = n0 - player.GetStamina();
        yield return new WaitForSeconds(0.3f); // Aoe is a coroutine
        AbilityResult w = BerserkerGame.LastAbility;
        // Three targets give one +5 gain (5 per 2 targets, rounded down), so 40 - 15 + 5 = 30. The
        // +16% comes from the 40 Fury held at cast time, at 0.4% per point, the same rate that
        // gives +20% at 50 in the Hardened check.
        AddRow(
            "Whirlwind: point-blank, spends 15 Fury (no stamina), +5 per 2 targets",
            "Stand among 3 enemies, press backtick",
            "hits 3, spends 15 and gains 5 (Fury 30, plus any native stagger gains), x1.3 weapon damage with +16% from Fury, no stamina used",
            $"hits {BerserkerGame.LastTargets}, Fury {meter.Value}, x{w?.WeaponDamage:0.##} bonus {w?.DamageBonus:P0}, stamina {stamUsed:0.#}",
            w != null && w.Ok && BerserkerGame.LastTargets == 3 && w.FurySpent == 15
                && w.FuryGained == 5 && meter.Value >= 30 && Near(w.WeaponDamage, 1.3f, 0.05f)
                && Near(w.DamageBonus, 0.16f, 0.001f) && stamUsed < 1f);
        foreach (var z in ring) // leave the arena how it was found
        {
            if (z != null)
            {
                ZNetScene.instance.Destroy(z);
            }
        }

        // ---- Titan Slam ------------------------------------------------------------------
        FreshKit();
        meter.Clear();
        meter.AddRaw(40f);
        FillStamina(player);
        var pack = SpawnCluster(player, 10, out _, "Boar", 0.5f);
        BerserkerGame.LastAbility = null;
        BerserkerGame.LastTargets = -1;
        BerserkerGame.CastCapstone(player);
        yield return new WaitForSeconds(0.3f);
        AbilityResult t = BerserkerGame.LastAbility;
        // Ten boars are spawned so that the 8-target cap is what limits the hits. Fury goes 40 -
        // 20 = 20.
        AddRow(
            "Titan Slam: radius 5, up to 8 targets, spends 20 Fury",
            "Stand among 10 enemies, press J",
            "hits 8 (cap), spends 20 (Fury 20 plus any native stagger gains), x2.5 weapon damage",
            $"hits {BerserkerGame.LastTargets}, Fury {meter.Value}, x{t?.WeaponDamage:0.##}",
            t != null && t.Ok && BerserkerGame.LastTargets == 8 && t.FurySpent == 20
                && meter.Value >= 20 && Near(t.WeaponDamage, 2.5f, 0.05f));
        foreach (var z in pack)
        {
            if (z != null)
            {
                ZNetScene.instance.Destroy(z);
            }
        }

        // ---- Melee visuals ---------------------------------------------------------------
        AddRow(
            "Whirlwind and Titan Slam use melee visuals and the weapon's swing animation",
            "Cast Whirlwind and Titan Slam and watch",
            "the stock club-hit ring and ground slam play instead of the Mage fire impact, and the weapon's swing animation is triggered",
            $"effect plays {BerserkerGame.FxPlayed}, swing animation '{BerserkerGame.LastSwing}'",
            BerserkerGame.FxPlayed >= 2 && BerserkerGame.LastSwing != "");

        // ---- Crushing Blow ---------------------------------------------------------------
        Pick(b, 10, "crushing_blow");
        FreshKit();
        meter.Clear();
        meter.AddRaw(40f);
        FillStamina(player);
        BerserkerGame.CastActive10(player);
        bool armed = BerserkerGame.Kit.CrushingBlowArmed(BerserkerGame.Now);
        BerserkerGame.OnSecondaryStarted();
        var hit = new HitData();
        hit.m_damage.m_slash = 10f;
        // 10 slash x 2.2 x 1.16 (the 40 Fury held when cast) = 25.52. This landed hit is also what
        // uses up the armed blow.
        BerserkerGame.ModifyOutgoing(hit);
        AddRow(
            "Crushing Blow: spends 30 Fury, next secondary does x2.2 and x2 stagger",
            "Press backtick, then secondary attack",
            "Fury 40 -> 10, armed, 10 damage becomes 25.52 (x2.2 with the +16% Fury bonus), stagger x2",
            $"Fury {meter.Value}, armed {armed}, damage {hit.m_damage.GetTotalDamage():0.##}, stagger x{hit.m_staggerMultiplier:0.#}",
            armed && meter.Value == 10 && Near(hit.m_damage.GetTotalDamage(), 25.52f, 0.05f)
                && Near(hit.m_staggerMultiplier, 2f, 0.05f));
        // A landed hit uses it up.
        bool spentOnHit = !BerserkerGame.Kit.CrushingBlowArmed(BerserkerGame.Now);
        // Clears the blow that was consumed, so the miss case below starts unarmed.
        BerserkerGame.ActiveBlow = null;
        FreshKit();
        meter.Clear();
        meter.AddRaw(40f);
        FillStamina(player);
        BerserkerGame.CastActive10(player);
        // The secondary starts but no hit is modified, which simulates a miss.
        BerserkerGame.OnSecondaryStarted();
        bool armedAfterMiss = BerserkerGame.Kit.CrushingBlowArmed(BerserkerGame.Now);
        AddRow(
            "Crushing Blow is used up by a landed hit, not by a miss",
            "Arm it, swing the secondary at nothing; then at an enemy",
            "spent after the hit, still armed after the miss",
            $"spent on hit {spentOnHit}, armed after a miss {armedAfterMiss}",
            spentOnHit && armedAfterMiss);
        BerserkerGame.ActiveBlow = null;

        // ---- Mead ------------------------------------------------------------------------
        FreshKit();
        meter.Clear();
        // The item data is cloned so that consuming it leaves the prefab's data untouched. A
        // missing prefab gives -1, which fails the check.
        ItemDrop.ItemData mead = ObjectDB.instance.GetItemPrefab("MeadHealthMinor")?.GetComponent<ItemDrop>()?.m_itemData?.Clone();
        ItemDrop.ItemData meat = ObjectDB.instance.GetItemPrefab("CookedMeat")?.GetComponent<ItemDrop>()?.m_itemData?.Clone();
        int meadGain = mead != null ? BerserkerGame.OnConsumed(player, mead) : -1;
        int meatGain = meat != null ? BerserkerGame.OnConsumed(player, meat) : -1;
        AddRow(
            "Any mead grants Fury (20); food does not",
            "Drink a mead, then eat cooked meat",
            "+20 Fury from the mead, nothing from the meat",
            $"mead +{meadGain}, meat +{meatGain}, Fury {meter.Value}",
            meadGain == BerserkerGame.Config.MeadFury && meatGain == 0
                && meter.Value == BerserkerGame.Config.MeadFury);

        // ---- Stamina refund --------------------------------------------------------------
        meter.Clear();
        // Stamina starts at zero so the refund cannot be clipped by the maximum.
        StaminaRef(player) = 0f;
        float refunded = BerserkerGame.RefundStamina(player);
        // The passive total is read as per-mille of max stamina. For example, a total of 50 with
        // 100 max stamina gives 5 back.
        float want = Passives.Total("berserker", PassiveStat.AbilityRefund,
            BerserkerGame.Build.Level, 0) / 1000f * player.GetMaxStamina();
        AddRow(
            "Fury abilities refund a share of max stamina (passive)",
            "Use an ability with low stamina",
            $"{want:0.#} stamina back at this level",
            $"{refunded:0.#} back, stamina now {player.GetStamina():0.#}",
            Near(refunded, want, 0.05f) && Near(player.GetStamina(), want, 0.2f));
        // Restores full stamina so later checks do not start drained.
        FillStamina(player);

        // ---- Fury sources ----------------------------------------------------------------
        FreshKit();
        meter.Clear();
        var hurt = new HitData();
        // A hit worth 5% of max health is expected to yield 5 Fury. The meter is cleared again
        // straight after, so the block reading starts from 0.
        hurt.m_damage.m_slash = player.GetMaxHealth() * 0.05f;
        int taken = BerserkerGame.OnDamageTaken(player, hurt);
        meter.Clear();

        BerserkerGame.InBlock = true;
        player.AddAdrenaline(5f);
        int blocked = meter.Value;
        BerserkerGame.InBlock = false;
        AddRow(
            "Taking damage builds Fury; plain blocking does not",
            "Take a hit for 5% of your health; then a block or parry's native Adrenaline",
            "5 Fury from the hit, 0 from the block",
            $"{taken} from the hit, {blocked} from the block",
            taken == 5 && blocked == 0);

        // ---- Tree / rock hits ------------------------------------------------------------
        meter.Clear();
        Pick(b, 5, "ravager");
        FreshKit();
        meter.Clear();
        BerserkerGame.InMelee = true;
        BerserkerGame.MeleeWeapon = WeaponClass.OneHanded;
        var tree = new HitData();
        tree.SetAttacker(player);
        // Ravager's one-handed creature gain is 10, so a structure hit inside a swing should give
        // 5. The same hit outside a swing gives 0.
        int structure = BerserkerGame.OnStructureHit(tree);
        BerserkerGame.InMelee = false;
        int structureIdle = BerserkerGame.OnStructureHit(tree);
        AddRow(
            "Hitting a tree or rock gives half the Fury of a creature hit",
            "Chop a tree or mine a rock with a melee weapon (simulated here)",
            "Ravager one-handed: 5 inside a swing (10 from a creature), 0 outside one",
            $"{structure} inside a swing, {structureIdle} outside",
            structure == 5 && structureIdle == 0);
        meter.Clear();

        // ---- Unchained and Hardened ------------------------------------------------------
        Pick(b, 5, null);
        Pick(b, 20, "unchained");
        FreshKit();
        meter.Clear();
        FillStamina(player);
        BerserkerGame.CastCapstone(player);
        yield return new WaitForSeconds(0.3f);
        // The cap is read after the cast coroutine has had 0.3 s to run. 50 + 30 gives the
        // expected 80.
        float cap = player.GetMaxAdrenaline();
        bool frozen = BerserkerGame.Kit.DrainSuspended(BerserkerGame.Now);
        AddRow(
            "Unchained: Fury cap +30 and no drain for 10 s",
            "Press J",
            "cap 80, drain suspended",
            $"cap {cap:0}, drain suspended {frozen}",
            Near(cap, 80f, 0.01f) && frozen);
        // Replacing the kit discards the Unchained state before the Hardened check.
        FreshKit();
        yield return new WaitForSeconds(0.3f);

        Pick(b, 1, "hardened");
        meter.Clear();
        meter.AddRaw(50f);
        var incoming = new HitData();
        incoming.m_damage.m_blunt = 100f;
        incoming.m_damage.m_fire = 100f;
        BerserkerGame.ModifyIncoming(incoming);
        var outgoing = new HitData();
        outgoing.m_damage.m_slash = 100f;
        // At 50 Fury, 0.4% per point gives +20%, so 100 slash becomes 120. Hardened removes 15% of
        // physical damage, so 100 blunt becomes 85, while fire is left unchanged.
        BerserkerGame.ModifyOutgoing(outgoing);
        AddRow(
            "Fury bonuses at 50: +20% damage out, Hardened -15% physical in",
            "Fill Fury, compare damage dealt and taken",
            "100 slash becomes 120; 100 blunt becomes 85; fire untouched",
            $"{outgoing.m_damage.m_slash:0.#}, {incoming.m_damage.m_blunt:0.#}, fire {incoming.m_damage.m_fire:0.#}",
            Near(outgoing.m_damage.m_slash, 120f, 0.1f) && Near(incoming.m_damage.m_blunt, 85f, 0.1f)
                && Near(incoming.m_damage.m_fire, 100f, 0.01f));
        Pick(b, 1, null);

        // ---- Bloodfury -------------------------------------------------------------------
        Pick(b, 5, "bloodfury");
        meter.Clear();
        FreshKit();
        // Health starts at half so the 3% heal has room and is not capped. For example, 100 max
        // health should gain 3.
        player.SetHealth(player.GetMaxHealth() * 0.5f);
        float before = player.GetHealth();
        BerserkerGame.OnKill(player); // the kill the patch would fire
        yield return new WaitForSeconds(0.2f);
        AddRow(
            "Bloodfury kill: +20 Fury and 3% max health",
            "Kill something with Bloodfury picked",
            "Fury 20, health +" + $"{player.GetMaxHealth() * 0.03f:0.#}",
            $"Fury {meter.Value}, health +{player.GetHealth() - before:0.#}",
            meter.Value == 20 && Near(player.GetHealth() - before, player.GetMaxHealth() * 0.03f, 0.5f));
        Pick(b, 5, null);

        // ---- Switching away --------------------------------------------------------------
        FreshKit();
        meter.Clear();
        meter.AddRaw(40f);
        FillStamina(player);
        BerserkerGame.CastFrenzy(player);
        // The regeneration under Frenzy is only shown next to the Mage value. It is not part of
        // the pass condition.
        float regenBerserker = player.m_staminaRegen;
        RethemePlugin.State = mage; // mid-Frenzy
        // The switch notice is sent while Frenzy is still active, to check that switching tears it
        // down along with the Fury.
        ClassSwitch.OnSwitched(new SwitchResult(true, Failure.None, "berserker", "mage"));
        yield return new WaitForSeconds(0.5f);
        AddRow(
            "Switching away clears Fury and restores stock behaviour",
            "Switch from Berserker to Mage mid-fight",
            "Fury 0, no Frenzy, maximum back to " + $"{stockMax:0}" + ", no stamina regen change",
            $"Fury {meter.Value}, Frenzy {BerserkerGame.Kit.FrenzyActive(BerserkerGame.Now)}, max {player.GetMaxAdrenaline():0}, regen {player.m_staminaRegen:0.##} (class {regenBerserker:0.##})",
            meter.Value == 0 && !BerserkerGame.Kit.FrenzyActive(BerserkerGame.Now)
                && Near(player.GetMaxAdrenaline(), stockMax, 0.01f));
        // Gives the rank 4 scenarios a fresh kit, because the previous one still holds the Frenzy
        // cast just before the switch.
        FreshKit();

        // ---- Rank 4 scenarios ------------------------------------------------------------
        yield return BerserkerRank4Scenarios(player, mage);
    }
}
