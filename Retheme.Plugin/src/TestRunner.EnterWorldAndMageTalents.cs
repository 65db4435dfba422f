/*
 * Runs the in-game Mage talent tests: one coroutine moves from the main menu into a named world as
 * a named character, and the others set talent picks, trigger casts, summons, a death and damage,
 * then record each outcome as a row with expected and observed text and a pass flag. The scenarios
 * share the CharacterState passed in, the plugin's global State and Config, and static recorders
 * on BasicBolt, Spells and PetManager, which they clear or reset before each measurement. Setup
 * failures in EnterWorld set _abort and end that coroutine, while Select throws when a talent pick
 * is rejected. EnterWorld has to finish first, because the scenarios need a live local player and
 * ZNetScene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

internal sealed partial class TestRunner : MonoBehaviour
{
    /// <summary>
    /// Ends either with the local player standing in the chosen world, or with _abort set and an
    /// early yield break. The deadline is an absolute Time.realtimeSinceStartup value, and only the
    /// two polling loops check it; the fixed waits between steps run in full.
    /// </summary>
    private IEnumerator EnterWorld(float deadline)
    {
        // Polls once per frame. Real time keeps advancing even if game time is paused, so the
        // deadline still trips while the menu never appears.
        while (FejdStartup.instance == null || !FejdStartup.instance.m_mainMenu.activeInHierarchy)
        {
            if (Time.realtimeSinceStartup > deadline)
            {
                _abort = "timed out waiting for the main menu";
                yield break;
            }
            yield return null;
        }
        yield return new WaitForSeconds(2f);
        var menu = FejdStartup.instance;
        menu.OnStartGame();
        yield return new WaitForSeconds(1.5f);
        // The profile list comes from the private m_profiles field through reflection, and is read
        // 1.5 s after OnStartGame.
        var profiles = (List<PlayerProfile>)AccessTools.Field(typeof(FejdStartup), "m_profiles").GetValue(menu);
        // The name match ignores case, and the first matching profile wins if two share a name.
        var profile = profiles.FirstOrDefault(p => string.Equals(p.GetName(), Character, StringComparison.OrdinalIgnoreCase));
        if (profile == null)
        {
            _abort = $"character '{Character}' not found (have: {string.Join(", ", profiles.Select(p => p.GetName()))})";
            yield break;
        }
        // The profile is chosen by filename through the private SetSelectedProfile method, and
        // only then is the character started.
        AccessTools.Method(typeof(FejdStartup), "SetSelectedProfile").Invoke(menu, new object[] { profile.GetFilename() });
        menu.OnCharacterStart();
        yield return new WaitForSeconds(2f);
        var worlds = (List<World>)AccessTools.Field(typeof(FejdStartup), "m_worlds").GetValue(menu);
        // Exactly one world has to match, ignoring case. No match or a duplicate name aborts, and
        // the message lists every world name so the cause can be seen.
        var chosen = worlds.Where(w => string.Equals(w.m_name, WorldName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (chosen.Count != 1)
        {
            _abort = $"expected exactly one world named '{WorldName}', found {chosen.Count} (have: {string.Join(", ", worlds.Select(w => w.m_name))})";
            yield break;
        }
        // The match is written into the private m_world field before OnWorldStart is called.
        AccessTools.Field(typeof(FejdStartup), "m_world").SetValue(menu, chosen[0]);
        RethemePlugin.Logger.LogInfo($"[test] entering world '{chosen[0].m_name}' as '{Character}'");
        menu.OnWorldStart();
        // Loading counts as finished only once a local player exists and is not teleporting, and
        // the scene is up.
        while (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || ZNetScene.instance == null)
        {
            if (Time.realtimeSinceStartup > deadline)
            {
                _abort = "timed out waiting for the world to load";
                yield break;
            }
            yield return null;
        }
        // Extra settle time before the first scenario starts.
        yield return new WaitForSeconds(5f);
    }

    /// <summary>The -retheme-only= argument as the set of groups to run, or null for all.</summary>
    private static HashSet<string>? OnlyGroups()
    {
        // For example, "-retheme-only=Smoke, bolt" expands "smoke" to every SmokeGroups entry and
        // adds "bolt" if AllGroups contains it. Each entry is trimmed and lowercased, but the
        // "all" test compares the raw value, so "ALL" is parsed as a group name.
        var v = ArgValue("-retheme-only=");
        if (string.IsNullOrEmpty(v) || v == "all")
        {
            return null;
        }
        var groups = new HashSet<string>();
        foreach (var raw in v.Split(','))
        {
            var g = raw.Trim().ToLowerInvariant();
            if (g == "smoke")
            {
                foreach (var s in SmokeGroups)
                {
                    groups.Add(s);
                }
            }
            else
            {
                // Every unknown name collapses to the single marker "?", so three unknown names
                // leave one "?" entry rather than three.
                groups.Add(AllGroups.Contains(g) ? g : "?");
            }
        }
        return groups;
    }

    /// <summary>Whether a test group runs: every group when there is no -retheme-only= set.</summary>
    private static bool Wants(HashSet<string>? only, string group) => only == null || only.Contains(group);

    /// <summary>
    /// Compares the player as a Mage with the player under a fresh class-less state: the companion,
    /// the Eitr pool and the Mage actions. The Mage state object is put back at the end.
    /// </summary>
    private IEnumerator ClassGatingScenario(Player player, CharacterState mage)
    {
        // Passing null removes a pick, so only the tier-5 "fire" pick stays active for this
        // scenario.
        Select(mage, 1, null); Select(mage, 15, null); Select(mage, 20, null);
        Select(mage, 5, "fire");
        ClearPet();
        // Fills Eitr so that no later step can fail for lack of Eitr.
        player.AddEitr(10000f);
        yield return new WaitForSeconds(0.4f);
        var magePool = player.GetMaxEitr();
        PetManager.Summon(player);
        yield return new WaitForSeconds(1f);
        // Recorded so the dismissal row can tell a dismissed companion from one that was never
        // summoned. The row passes only if it was out.
        var petOut = PetManager.Current != null;

        // Back to class-less: switching is a full restart, so the companion goes, the
        // Eitr bar returns to stock, and bolt/spells/pet commands go inert.
        RethemePlugin.State = CharacterState.CreateNew(RethemePlugin.Config, registry: null);
        // Announces a switch from "mage" to "none" after the global state has been replaced with a
        // class-less one built without a registry.
        ClassSwitch.OnSwitched(new SwitchResult(true, Failure.None, "mage", "none"));
        yield return new WaitForSeconds(1.5f);
        var noClassPool = player.GetMaxEitr();
        AddRow("Leaving the Mage dismisses the companion",
            "Switch class in the spellbook with the companion out", "companion gone",
            "companion " + (PetManager.Current == null ? "gone" : "still out") + $" (was {(petOut ? "out" : "never summoned")})",
            petOut && PetManager.Current == null);
        // The expected text shows Derived.MaxEitr with zero deep_reserve ranks. The pass check
        // uses the Mage's spent deep_reserve ranks, with a 0.6 tolerance on the measured drop.
        AddRow("Mage Eitr pool only for the Mage",
            "Compare max Eitr as Mage and with no class",
            $"drops by {Derived.MaxEitr(mage.Level, 0):0}", $"{magePool:0} -> {noClassPool:0}",
            Near(magePool - noClassPool, Derived.MaxEitr(mage.Level, mage.Mage.Spent["deep_reserve"]), 0.6f));
        // Snapshots Eitr and the last bolt so the four Mage actions below can be checked for any
        // effect: Eitr within 1, an equal BasicBolt.Last, and no companion.
        var before = player.GetEitr();
        var lastBolt = BasicBolt.Last;
        // With the cooldown cleared, a bolt that does not fire is due to the class gate rather
        // than to a pending cooldown.
        BasicBolt.ResetCooldown();
        BasicBolt.TryCast(player, RethemePlugin.Config);
        Spells.CastAbility(player);
        Spells.CastCapstone(player);
        PetManager.Summon(player);
        yield return new WaitForSeconds(0.5f);
        AddRow("Mage actions are inert for other classes",
            "Press G, backtick, J, K as another class", "no Eitr spent, no bolt, no companion",
            $"eitr {before:0.#} -> {player.GetEitr():0.#}, bolt changed={!Equals(lastBolt, BasicBolt.Last)}, companion {(PetManager.Current == null ? "none" : "present")}",
            Near(before, player.GetEitr(), 1f) && Equals(lastBolt, BasicBolt.Last) && PetManager.Current == null);

        // Back to the Mage: the pool returns.
        RethemePlugin.State = mage;
        // State is restored without an OnSwitched call. Max Eitr is read 1.5 s later and has to
        // match magePool within 0.6.
        yield return new WaitForSeconds(1.5f);
        var back = player.GetMaxEitr();
        AddRow("Switching back restores the Mage", "Switch back to Mage in the spellbook",
            $"max Eitr {magePool:0}", $"max Eitr {back:0}", Near(back, magePool, 0.6f));
    }

    /// <summary>
    /// Checks two things: the soft-death buff makes a death merciful, and a lethal hit leads to a
    /// new living local player. On success it hands the captured penalty baseline to
    /// DeathPenaltyRows.
    /// </summary>
    private IEnumerator RespawnScenario(Player player, CharacterState state)
    {
        // Defaults to "lightning". The value "none" skips the summon and uses "fire" for the
        // tier-5 pick.
        var petArg = ArgValue("-retheme-pet=") ?? "lightning";
        Select(state, 5, petArg == "none" ? "fire" : petArg);
        ClearPet();
        // God mode goes off so the lethal hit below can actually kill.
        player.SetGodMode(false);
        player.AddEitr(10000f);
        yield return new WaitForSeconds(0.4f);
        if (petArg != "none")
        {
            PetManager.Summon(player);
            yield return new WaitForSeconds(2f);
        }

        // One death with the buff (must be spared), then a far-future death without it.
        var before = DeathPenaltyBefore(state);
        var sem = player.GetSEMan();
        // The buff is added and one frame passes before Merciful is read.
        sem.AddStatusEffect(SEMan.s_statusEffectSoftDeath, true);
        yield return null;
        var spared = DeathPenaltyPatch.Merciful(player);
        // Pushing m_timeSinceDeath far out and removing the buff imitates a death long after the
        // last one. The row passes only if the first check is merciful and the second is not.
        Traverse.Create(player).Field("m_timeSinceDeath").SetValue(999999f);
        sem.RemoveStatusEffect(SEMan.s_statusEffectSoftDeath, true);
        yield return new WaitForSeconds(0.5f);
        var notSpared = !DeathPenaltyPatch.Merciful(player);
        AddRow("No Skill Drain spares the death's XP", "Die twice within a few minutes: the second death costs no XP",
            "with the buff: no XP lost; without it: the normal loss",
            $"merciful with buff {spared}, without {!notSpared}", spared && notSpared);

        // The death itself, then up to 90 s for a new living player.
        var oldPlayer = player;
        var hit = new HitData();
        // Damage well beyond any health pool, so the old player dies.
        hit.m_damage.m_damage = 100000f;
        oldPlayer.Damage(hit);
        var deathAt = Time.realtimeSinceStartup;
        var waited = 0f;
        // Checks every 0.5 s for up to 90 s of real time. It stops once the local player is a
        // different object from the dead one, alive, and the scene exists.
        while (waited < 90f)
        {
            yield return new WaitForSeconds(0.5f);
            waited = Time.realtimeSinceStartup - deathAt;
            var p = Player.m_localPlayer;
            if (p != null && p != oldPlayer && !p.IsDead() && ZNetScene.instance != null)
            {
                break;
            }
        }
        // Re-evaluated after the loop, so a timeout still reports the final state.
        bool ok = Player.m_localPlayer != null && Player.m_localPlayer != oldPlayer
            && !Player.m_localPlayer.IsDead();
        _rows.Add(new Row
        {
            Scenario = $"Respawn after dying with pet={petArg ?? "lightning"}",
            Manual = "Die with the golem out and wait for the respawn",
            Expected = "a new living player within 90 s",
            Observed = ok ? $"respawned after {waited:0.#} s" : $"no new player after {waited:0.#} s",
            Pass = ok,
        });
        if (ok)
        {
            // godmode for the scenarios that follow.
            Player.m_localPlayer.SetGodMode(true);
            yield return new WaitForSeconds(1f);
            ClearClutter(200f);
        }
        if (ok)
        {
            // DeathPenaltyRows needs a live player, so it runs only after a successful respawn.
            yield return DeathPenaltyRows(state, RethemePlugin.Config, before);
        }
    }
    /// <summary>Aim the player and the bolt at <paramref name="point"/>: facing first, so the camera-ray aim follows, then the override pins the exact direction the player step samples.</summary>
    private static void FaceTowards(Player player, Vector3 point)
    {
        // The aim starts 0.6 along the current look direction. Only the horizontal part sets the
        // rotation, so the player turns but never pitches.
        var aim = (point - (player.GetEyePoint() + player.GetLookDir() * 0.6f)).normalized;
        player.transform.rotation = Quaternion.LookRotation(new Vector3(aim.x, 0f, aim.z));
        // The override is recomputed from the new aim, so the pinned direction comes from the
        // just-rotated facing.
        BasicBolt.AimOverride = (point - (player.GetEyePoint() + aim * 0.6f)).normalized;
    }

    /// <summary>
    /// Covers which tier-15 options each tier-1 choice offers, then Free Cast, Spell Echo, Pack
    /// Echo and Bulwark in order. Each part sets its own picks and clears its recorders, and the
    /// final line clears tiers 1, 15 and 5.
    /// </summary>
    private IEnumerator TierFifteenScenario(Player player, CharacterState state, MageConfig cfg)
    {
        // Fresh tree: remove the tier-1 and tier-15 picks.
        state.Mage.Choices.Remove(1);
        state.Mage.Choices.Remove(15);
        Select(state, 1, "caster");
        // The options are joined with "/", so order matters. The check needs exactly
        // "potency/flow".
        var offeredCaster = string.Join("/", MageCatalog.Definition.OfferedOptions(state.Mage.Choices, 15));
        Select(state, 15, "flow");
        Select(state, 1, "conjurer");
        // Changing tier 1 through SelectTalent must remove the tier-15 pick made under the old
        // choice.
        var clearedOnSwitch = !state.Mage.Choices.ContainsKey(15);
        var offeredConj = string.Join("/", MageCatalog.Definition.OfferedOptions(state.Mage.Choices, 15));
        _rows.Add(new Row { Scenario = "Tier 15 follows Caster/Conjurer",
            Manual = "Open the Talents tab, switch Caster/Conjurer at a fire, read the level 15 row",
            Expected = "Caster: potency/flow; Conjurer: pack_echo/bulwark; switching clears the old pick",
            Observed = $"caster {offeredCaster}; conjurer {offeredConj}; cleared={clearedOnSwitch}",
            Pass = offeredCaster == "potency/flow"
                   && offeredConj == "pack_echo/bulwark" && clearedOnSwitch });

        // --- Free Cast: Caster + Free Cast, spend to 0, press J once. Forced odds both
        // ways: 0% never arms, 100% always arms.
        Select(state, 1, "caster");
        Select(state, 15, "flow");
        Select(state, 5, "fire");
        // Zeroing both the base chance and the per-rank bonus makes every roll in the next two
        // casts fail. Arm() alone makes the first cast free.
        var savedChance = cfg.FreeCastChance;
        cfg.FreeCastChance = 0;
        cfg.EitrFlowFreeCastChancePerRank = 0;
        player.AddEitr(10000f);
        BasicBolt.ResetCooldown();
        Spells.FreeCast.Reset();
        Spells.FreeCast.Arm();
        yield return new WaitForSeconds(0.4f);
        var eitrBefore = player.GetEitr();
        BasicBolt.TryCast(player, cfg);
        // A missing bolt records 0 damage, which fails the damage check instead of throwing.
        var freeDmg = BasicBolt.Last?.Damage ?? 0f;
        var freeSpent = eitrBefore - player.GetEitr();
        var wasFree = Spells.LastCastFree;
        // Must be false: the free cast uses up the arming, and at 0% nothing can re-arm it.
        var armedAfterFree = Spells.FreeCast.Armed;
        BasicBolt.ResetCooldown();
        yield return new WaitForSeconds(0.3f);
        var eitrPaid = player.GetEitr();
        BasicBolt.TryCast(player, cfg);
        var paidDmg = BasicBolt.Last?.Damage ?? 0f;
        var paidSpent = eitrPaid - player.GetEitr();
        // At 0%, the paid cast must not arm. Taking BoltDamage as 10, the row expects 15.6 damage
        // on the free cast and 12 on the paid cast.
        var armedAtZero = Spells.FreeCast.Armed;
        // 100% always arms.
        cfg.FreeCastChance = 1;
        BasicBolt.ResetCooldown();
        yield return new WaitForSeconds(0.3f);
        // One cast at 100% must leave Free Cast armed.
        BasicBolt.TryCast(player, cfg);
        var armedTot = Spells.FreeCast.Armed;
        cfg.FreeCastChance = savedChance;
        // The per-rank bonus is restored from a fresh MageConfig default, not from a saved value.
        cfg.EitrFlowFreeCastChancePerRank = new MageConfig().EitrFlowFreeCastChancePerRank;
        // Keeps a leftover arming from making the Spell Echo bolt below free.
        Spells.FreeCast.Reset();
        _rows.Add(new Row { Scenario = "Free Cast proc",
            Manual = "Caster + Free Cast: cast until the cloud lights around the tray, then cast once more (free, harder)",
            Expected = $"armed cast 0 Eitr and {cfg.BoltDamage * 1.2f * 1.3f:0.##} dmg and no re-roll; paid cast {cfg.BoltDamage * 1.2f:0.##} dmg for {cfg.BoltEitrCost:0.#} Eitr; 0% never arms, 100% always arms",
            Observed = $"free {freeDmg:0.##} dmg {freeSpent:0.##} Eitr (flag {wasFree}, armed after {armedAfterFree}); paid {paidDmg:0.##} dmg {paidSpent:0.##} Eitr (armed at 0%: {armedAtZero}); armed at 100%: {armedTot}",
            Pass = wasFree && !armedAfterFree
                && Near(freeDmg, cfg.BoltDamage * 1.2f * 1.3f)
                && freeSpent < 0.5f
                && Near(paidDmg, cfg.BoltDamage * 1.2f)
                && paidSpent > cfg.BoltEitrCost - 0.5f && !armedAtZero && armedTot });

        // --- Spell Echo on the plain bolt: press G once, expect one weaker echo after the delay.
        Select(state, 15, "potency");
        // Clearing LastEcho means only an echo from this cast can be recorded. The wait covers
        // EchoDelaySeconds plus 0.4 s.
        Spells.LastEcho = default;
        player.AddEitr(10000f);
        BasicBolt.ResetCooldown();
        yield return new WaitForSeconds(0.4f);
        var eitrForBolt = player.GetEitr();
        BasicBolt.TryCast(player, cfg);
        var mainDmg = BasicBolt.Last?.Damage ?? 0f;
        // The Eitr check allows at most one bolt's cost plus 1, so an echo that also charged Eitr
        // would fail.
        yield return new WaitForSeconds(cfg.EchoDelaySeconds + 0.4f);
        var echo = Spells.LastEcho;
        _rows.Add(new Row { Scenario = "Spell Echo",
            Manual = "Caster + Spell Echo, press G, watch for a second, weaker bolt shortly after",
            Expected = $"echo of {mainDmg * cfg.EchoDamageFactor:0.##} (half) after {cfg.EchoDelaySeconds:0.#} s, no extra Eitr",
            Observed = echo == null ? "no echo recorded"
                : $"{echo.Value.Kind} echo {echo.Value.Damage:0.##}, Eitr spent {eitrForBolt - player.GetEitr():0.##}",
            Pass = echo != null && echo.Value.Kind == "bolt"
                && Near(echo.Value.Damage, mainDmg * cfg.EchoDamageFactor)
                && eitrForBolt - player.GetEitr() < cfg.BoltEitrCost + 1f });

        // --- Pack Echo on the pet's own swings.
        Select(state, 1, "conjurer");
        Select(state, 15, "pack_echo");
        ClearPet();
        player.AddEitr(10000f);
        yield return new WaitForSeconds(0.4f);
        PetManager.Summon(player);
        yield return new WaitForSeconds(1f);
        Spells.LastEcho = default;
        PetManager.LastPetHit = default;
        // One sturdy foe for the pet to attack.
        var foes = SpawnCluster(player, 1, out var packCenter, "Skeleton", 4f);
        var packFoe = foes[0].GetComponent<Character>();
        packFoe.SetMaxHealth(2000f);
        packFoe.SetHealth(2000f);
        PetManager.AttackTarget(packFoe);
        // Steps of 0.25 s, up to 30 s counted by summing those steps. Stops as soon as both a pet
        // hit and an echo are recorded.
        for (var w = 0f; w < 30f && (Spells.LastEcho == null || PetManager.LastPetHit == null); w += 0.25f)
        {
            yield return new WaitForSeconds(0.25f);
        }
        var packEcho = Spells.LastEcho;
        var packHit = PetManager.LastPetHit;
        _rows.Add(new Row { Scenario = "Pack Echo",
            Manual = "Conjurer + Pack Echo: send the pet at an enemy, watch each pet hit repeat once, weaker",
            Expected = "pet hit then one echo at half its damage",
            Observed = packEcho == null || packHit == null
                ? $"no pet hit or echo recorded (pet kind {PetManager.CurrentKind}, pet {(PetManager.Current != null ? "alive" : "gone")}, foe dead {packFoe == null || packFoe.IsDead()}, hit {packHit != null}, echo {packEcho != null})"
                : $"pet hit {packHit.Value.Damage:0.##}, echo {packEcho.Value.Kind} {packEcho.Value.Damage:0.##}",
            Pass = packEcho != null && packHit != null && packEcho.Value.Kind == "pet"
                && Near(packEcho.Value.Damage, packHit.Value.Damage * cfg.EchoDamageFactor, 0.2f) });
        // Destroyed through ZNetScene; entries that are already gone are skipped.
        foreach (var foe in foes)
        {
            if (foe != null)
            {
                ZNetScene.instance.Destroy(foe);
            }
        }

        // --- Bulwark: forced shield grant, then a hit that leaves pool, not health.
        Select(state, 15, "bulwark");
        // Waits 1.5 s after the Bulwark pick before reading ShieldPool.
        yield return new WaitForSeconds(1.5f);
        // With no companion the expected shield is 0, and the pass check requires it to be above
        // 0.
        var expectShield = PetManager.Current == null ? 0f
            : BulwarkMath.Shield(cfg, PetManager.Current.GetMaxHealth(), player.GetSkillFactor(Skills.SkillType.ElementalMagic));
        var rolled = PetManager.ShieldPool;
        var hpBefore = PetManager.Current != null ? PetManager.Current.GetHealth() : 0f;
        // Half the shield, taken as a hit: the pool soaks it before health does.
        if (PetManager.Current != null)
        {
            // A hit of half the rolled pool. The pass needs pet health unchanged within 0.5 and
            // the pool reduced.
            var soak = new HitData();
            soak.m_damage.m_damage = rolled * 0.5f;
            PetManager.Current.Damage(soak);
        }
        yield return new WaitForSeconds(0.3f);
        var hpAfter = PetManager.Current != null ? PetManager.Current.GetHealth() : 0f;
        _rows.Add(new Row { Scenario = "Bulwark",
            Manual = "Conjurer + Bulwark: look at the second (blue) bar beside the companion HP bar, let it take a hit",
            Expected = $"shield {expectShield:0.#} (15-30% of pet max HP by Elemental Magic); a half-pool hit leaves health untouched",
            Observed = $"shield {rolled:0.#}, pool after hit {PetManager.ShieldPool:0.#}, pet health {hpBefore:0.#} -> {hpAfter:0.#}",
            Pass = PetManager.Current != null && expectShield > 0f && Near(rolled, expectShield, 0.5f)
                   && Near(hpBefore, hpAfter, 0.5f) && PetManager.ShieldPool < rolled });
        ClearPet();
        Select(state, 1, null); Select(state, 15, null); Select(state, 5, null);
    }

    /// <summary>
    /// Null removes the tier's pick. Any other pick goes through SelectTalent unless it is tier 10
    /// or 20 while tier 1 is empty.
    /// </summary>
    private void Select(CharacterState state, int tier, string? option)
    {
        if (option == null)
        {
            state.Mage.Choices.Remove(tier);
            return;
        }
        // Tier 10/20 picks are set directly while tier 1 has no pick; everything
        // else goes through SelectTalent.
        if (tier is 10 or 20 && !state.Mage.Choices.ContainsKey(1))
        {
            state.Mage.Choices[tier] = option;
            return;
        }
        if (!state.SelectTalent(tier, option, true).Ok)
        {
            // Throwing ends the calling coroutine, so no row is recorded under picks other than
            // the ones the scenario intended.
            throw new Exception($"SelectTalent({tier}, {option}) failed");
        }
    }

    /// <summary>
    /// Strict less-than with a default tolerance of 0.05: Near(12f, 12.04f) is true, and Near(12f,
    /// 12.1f) is false.
    /// </summary>
    private static bool Near(float a, float b, float tol = 0.05f) => Mathf.Abs(a - b) < tol;

    private IEnumerator PrismaticAndArea(Player player, CharacterState state, MageConfig cfg)
    {
        // --- Prismatic Lance, in two forms.
        foreach (var (label, caster, spellEcho, lanceFree) in new[]
        {
            ("Prismatic Lance", false, false, false),
            ("Prismatic Lance + Caster + Spell Echo", true, true, false),
        })
        {
            // When caster is false, tier 1 is emptied, so the tier-20 pick below is written
            // straight into Choices. When it is true, every pick goes through SelectTalent.
            Select(state, 1, caster ? "caster" : null);
            Select(state, 15, spellEcho ? "potency" : lanceFree ? "flow" : null);
            Select(state, 20, "prismatic_lance");
            // 108 without Caster, and 108 × 1.2 = 129.6 with it.
            var expect = 108f * (1f + (caster ? 0.2f : 0f));
            Spells.FreeCast.Reset();
            yield return LanceCase(player, label, expect, 30f,
                "Pick Prismatic Lance, press J, read the [lance] line and Eitr bar");
        }

        // --- Lance + Free Cast: an armed cast, expected to spend no Eitr.
        Select(state, 1, "caster");
        Select(state, 15, "flow");
        Spells.FreeCast.Reset();
        Spells.FreeCast.Arm();
        // 168.48 is 108 × 1.2 × 1.3.
        yield return LanceCase(player, "Prismatic Lance + Caster + Free Cast", 168.48f, 0f,
            "Pick Caster, Free Cast and Lance, press J once, read the [lance] line and Eitr bar");

        // --- Piercing through enemies: five boars in a line, three at full damage, then 75% and 56.25%.
        Select(state, 15, null);
        Select(state, 1, null);
        Select(state, 20, "prismatic_lance");
        player.AddEitr(10000f);
        Spells.ResetCooldowns();
        yield return new WaitForSeconds(0.5f);
        // Tries four directions 90° apart and keeps the one with the longest clear raycast, up to
        // 30 m. A miss counts as 30, ties keep the earlier direction, and room starts at -1 so the
        // first direction is always taken.
        var eye0 = player.GetEyePoint();
        var mask0 = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        var lineDir = player.transform.forward; lineDir.y = 0f; lineDir.Normalize();
        var room = -1f;
        foreach (var test in new[] { lineDir, Quaternion.Euler(0, 90, 0) * lineDir, Quaternion.Euler(0, 180, 0) * lineDir, Quaternion.Euler(0, 270, 0) * lineDir })
        {
            var dist = Physics.Raycast(eye0, test, out var h, 30f, mask0) ? h.distance : 30f;
            if (dist > room) { room = dist; lineDir = test; }
        }
        var boar = ZNetScene.instance.GetPrefab("Boar");
        var line = new List<GameObject>();
        for (var i = 0; i < 5; i++)
        {
            // Boars at 6, 9, 12, 15 and 18 m along the line, 0.9 below eye height.
            line.Add(UnityEngine.Object.Instantiate(boar, eye0 + lineDir * (6f + 3f * i) - Vector3.up * 0.9f, Quaternion.identity));
        }
        // Makes the newly placed boars visible to physics queries in this same frame, before the
        // cast runs.
        Physics.SyncTransforms();
        // A fresh list just before the cast. It is read straight after, with no yield between.
        Spells.LastLanceHits = new List<(Character Character, float Damage)>();
        Spells.CastLance(player, eye0, lineDir);
        var hits = Spells.LastLanceHits;
        var rear = line[4] != null ? line[4].GetComponent<Character>() : null;
        // Also true when the rear boar is destroyed or dead.
        var rearDamaged = rear == null || rear.IsDead() || rear.GetHealth() < rear.GetMaxHealth();
        // Three full hits of 108, then 108 × 0.75 = 81, then 81 × 0.75 = 60.75. The order and a
        // count of exactly 5 both matter.
        var exp = new[] { 108f, 108f, 108f, 81f, 60.75f };
        var piercePass = hits.Count == 5 && Enumerable.Range(0, 5).All(i => Near(hits[i].Damage, exp[i], 0.1f));
        _rows.Add(new Row { Scenario = "Prismatic Lance pierces a line of 5 boars",
            Manual = "Line up several enemies, press J, check the ones behind the first also take damage",
            Expected = "5 targets hit: 108, 108, 108, 81, 60.75; rear boar damaged",
            Observed = $"{hits.Count} targets: {string.Join(", ", hits.Select(h => h.Damage.ToString("0.##")))}; rear damaged: {rearDamaged}",
            Pass = piercePass && rearDamaged });
        foreach (var b in line)
        {
            if (b != null)
            {
                ZNetScene.instance.Destroy(b);
            }
        }

        yield return new WaitForSeconds(0.3f);

        // --- Area casts: 8 boars together, both casts aimed at their center hit the cap of 6.
        Select(state, 20, "prismatic_convergence");
        // Tier 1 has been empty since the pierce case, so Select writes these tier-20 and tier-10
        // picks straight into Choices.
        Select(state, 10, "elemental_burst");
        // Each pass spawns 8 boars, aims at their center and expects exactly 6 targets.
        // Convergence expects 36 per target and 24 Eitr, Burst expects 35 and 18, with Eitr
        // allowed 0.3 either way.
        foreach (var (name, burst) in new[] { ("Prismatic Convergence (8 boars, cap 6)", false), ("Elemental Burst (8 boars, cap 6)", true) })
        {
            player.AddEitr(10000f);
            Spells.ResetCooldowns();
            yield return new WaitForSeconds(0.5f);
            var eitrBefore = player.GetEitr();
            var cluster = SpawnCluster(player, 8, out var center, "Boar", 8f);
            Spells.LastArea = default;
            if (burst) Spells.CastBurst(player, center);
            else Spells.CastConvergence(player, center);
            yield return new WaitForSeconds(0.4f);
            var eitrSpent = eitrBefore - player.GetEitr();
            var last = Spells.LastArea;
            var wantDmg = burst ? 35f : 36f;
            var wantEitr = burst ? 18f : 24f;
            _rows.Add(new Row { Scenario = name,
                Manual = "Spawn 8 boars together, cast " + (burst ? "Burst (H)" : "Convergence (J)") + " on them, count who got hit, read the log line",
                Expected = $"6 targets, {wantDmg:0.#} per target, Eitr spent {wantEitr:0.#}",
                Observed = last == null ? "no cast recorded" : $"{last.Value.Targets} targets, {last.Value.Damage:0.#} per target, Eitr spent {eitrSpent:0.#}",
                Pass = last != null && last.Value.Targets == 6 && Near(last.Value.Damage, wantDmg)
                       && Near(eitrSpent, wantEitr, 0.3f) });
            foreach (var b in cluster)
            {
                if (b != null)
                {
                    ZNetScene.instance.Destroy(b);
                }
            }
            yield return new WaitForSeconds(0.3f);
        }

        // --- Burst centered on the caster, with no aim point.
        Select(state, 10, "elemental_burst");
        Select(state, 5, "fire");
        player.AddEitr(10000f);
        Spells.ResetCooldowns();
        yield return new WaitForSeconds(0.5f);
        var ring = SpawnCluster(player, 6, out _, "Boar", 0f);
        Spells.LastArea = default;
        // A null center makes the burst use the caster's position.
        Spells.CastBurst(player, null);
        yield return new WaitForSeconds(0.4f);
        var burstArea = Spells.LastArea;
        _rows.Add(new Row { Scenario = "Elemental Burst is centered on you",
            Manual = "Stand among enemies, press H, see that everyone around you is hit with no aiming",
            Expected = "6 targets around the caster, 35 each",
            Observed = burstArea == null ? "no cast recorded" : $"{burstArea.Value.Targets} targets, {burstArea.Value.Damage:0.#} each",
            Pass = burstArea != null && burstArea.Value.Targets == 6 && Near(burstArea.Value.Damage, 35f) });
        foreach (var b in ring)
        {
            if (b != null)
            {
                ZNetScene.instance.Destroy(b);
            }
        }
        // Only tier 20 is cleared. The tier-10 and tier-5 picks remain.
        Select(state, 20, null);
    }

    /// <summary>
    /// Each call builds its own counter. The returned function alternates 0.50, 0.9999, 0.50 and so
    /// on, starting with 0.50.
    /// </summary>
    private static Func<double> Fixed40()
    {
        var seq = new[] { 0.50, 0.9999 };
        var i = 0;
        return () => seq[i++ % 2];
    }
}
