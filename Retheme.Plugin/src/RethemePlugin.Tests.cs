/*
 * Runs the Warrior checks as one Unity coroutine inside the test runner. It swaps
 * RethemePlugin.State between a Mage state and built Warrior states, sets talents slot by slot
 * with Pick, spawns boars and drives WarriorGame entry points directly rather than through input.
 * Each check goes into one AddRow of title, steps, expected text, observed text and a pass flag.
 * Many steps share static WarriorGame fields (InMelee, LastHit, LastManeuver) and the shared
 * Warrior config, so later checks depend on earlier ones putting picks, flags and shortened
 * durations back. The coroutine ends by restoring the Mage state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        // ---------------- Warrior -----------------

        /// <summary>
        /// Warrior feature tests: class list, stamina, openings, stance bonuses,
        /// shield block, Maneuvers, class switch and the level 50 ultimates.
        /// Spawned enemies exist only on the local client.
        /// </summary>
        private System.Collections.IEnumerator WarriorScenarios(Player player, CharacterState mage)
        {
            // Both configs are shared objects, so any value changed through them later in this
            // method is changed for everything else until it is restored.
            var cfg = RethemePlugin.Config;
            var warrior = WarriorGame.Config;
            // A lambda rather than a local, so each use reads WarriorGame.Kit again instead of
            // holding the kit that existed at this point.
            Func<WarriorKit> kit = () => WarriorGame.Kit;
            // The Mage state goes first so its maximum stamina can serve as the baseline for the
            // stamina row and for the class-switch row near the end.
            RethemePlugin.State = mage;
            yield return new WaitForSeconds(1.5f);
            float maxMage = player.GetMaxStamina();
            var war = NewWarrior(cfg, 2);
            // Picks are keyed by level slot. Passing null leaves a slot without a choice, and
            // later checks use the same call to put a slot back after trying another pick.
            Pick(war, 1, "duelist"); Pick(war, 5, "bastion"); Pick(war, 10, null);
            Pick(war, 15, null); Pick(war, 20, null);
            war.ActiveState.Spent["endurance"] = 2;
            RethemePlugin.State = war;
            FreshWarrior();
            // The wait comes before the stamina bar is read, so the reading reflects the Warrior
            // state just assigned.
            yield return new WaitForSeconds(1.6f);

            // The class list holds warrior.
            float maxWar = player.GetMaxStamina();
            // The row passes only if all three classes report playable. Warrior alone is not
            // enough.
            AddRow("Warrior is offered in the class chooser",
                "Open the spellbook Class tab", "Warrior, Berserker and Mage playable",
                $"warrior {ClassGate.IsPlayable("warrior")}, berserker {ClassGate.IsPlayable("berserker")}, mage {ClassGate.IsPlayable("mage")}",
                ClassGate.IsPlayable("warrior") && ClassGate.IsPlayable("berserker")
                && ClassGate.IsPlayable("mage"));
            // Stamina over the Mage's bar.
            AddRow("Warrior stamina: +1 per level above 1, +2 per Endurance ramp unit (2 ranks = 0.875 units, rounded)",
                "Switch to Warrior at level 20 with 2 Endurance ranks; read the stamina bar",
                $"+21 over the Mage's {maxMage:0}", $"{maxWar:0} ({maxWar - maxMage:+0.#;-0.#})",
                Near(maxWar - maxMage, 21f, 0.6f));

            // One boar is spawned here, and its Character is the enemy used by every block and
            // melee check until these hostiles are cleared.
            var boars = SpawnCluster(player, 1, out _, "Boar", 8f);
            Character enemy = boars[0].GetComponent<Character>();
            yield return new WaitForSeconds(0.3f);

            // Parry open and refund; then Duelist melee scaling.
            WarriorBuild b = CurrentWarriorBuild();
            // StaminaRef returns a reference, so this sets stamina directly to 60, which is enough
            // to pay the 20 block cost used in the next call.
            StaminaRef(player) = 60f;
            // The parry flag is true and nothing is absorbed. With a block cost of 20, the Duelist
            // refund should be half of it: 20 / 2 = 10.
            var parry = WarriorGame.ResolveBlock(player, b, enemy, true, 0f, 20f);
            // Openings are looked up by the key 1L plus the target's id and are measured against
            // WarriorGame.Now. Remaining gives seconds left as a double.
            float openSec = (float)kit().Openings.Remaining(1L, WarriorGame.TargetId(enemy), WarriorGame.Now);
            AddRow("A parry opens the enemy for 4 s and returns half the block cost (Duelist)",
                "Parry a hit from a creature; watch the log",
                "Opening about 4 s on that creature, 10 stamina back from a 20 cost",
                $"Opening {openSec:0.0} s, refund {parry.Refund:0.#}",
                parry.Parry && Near(openSec, 4f, 0.2f) && Near(parry.Refund, 10f, 0.01f));

            // Sentinel: a GUARDED block, the thing the stance is named after.
            FreshWarrior();
            // Slot 1 moves to Sentinel for the two guarded-block checks. Duelist goes back into
            // that slot right after them.
            Pick(war, 1, "sentinel");
            // This is a block, not a parry, and it absorbs 12 damage, so Sentinel should apply its
            // 2.5 s Opening.
            var guarded = WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), enemy, false, 12f, 20f);
            float openSen = (float)kit().Openings.Remaining(1L, WarriorGame.TargetId(enemy), WarriorGame.Now);
            // A block that absorbed nothing earns nothing.
            FreshWarrior();
            // Same block with 0 absorbed. The row reads OpeningApplied from the result rather than
            // from the Openings table, so an Opening left over from the guarded block cannot hide
            // a failure.
            var zero = WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), enemy, false, 0f, 20f);
            AddRow("A guarded block opens the enemy only if it absorbed damage (Sentinel 2.5 s)",
                "Block (not parry) a hit; then block something that does no damage",
                "2.5 s Opening for the real block, nothing for the zero-damage block",
                $"{openSen:0.0} s ({guarded.OpeningApplied}); zero-damage block applied {zero.OpeningApplied}",
                guarded.OpeningApplied && Near(openSen, 2.5f, 0.2f) && !zero.OpeningApplied);
            // Duelist is restored before the melee checks, whose expected multipliers assume this
            // build.
            Pick(war, 1, "duelist");

            // Melee hits, first plain, then after a parry.
            FreshWarrior();
            // No real swing happens, so the melee flag and weapon class the hit hook reads are set
            // by hand.
            WarriorGame.InMelee = true; WarriorGame.MeleeWeapon = WeaponClass.OneHanded;
            HitData isolated = new HitData();
            isolated.m_damage.m_slash = 100f;
            isolated.m_dir = player.transform.forward;
            isolated.SetAttacker(player);
            // LastHit is cleared before each hit so that a missing record shows as null rather
            // than as a stale outcome from an earlier hit.
            WarriorGame.LastHit = null;
            enemy.Damage(isolated);
            HitOutcome weak = WarriorGame.LastHit;
            // A parry on the same enemy opens it, so the second identical 100 slash hit should see
            // the Opening and reach 1.10 × 1.30 = 1.43.
            WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), enemy, true, 0f, 20f);
            HitData scaled = new HitData();
            scaled.m_damage.m_slash = 100f;
            scaled.m_dir = player.transform.forward;
            scaled.SetAttacker(player);
            enemy.Damage(scaled);
            HitOutcome strong = WarriorGame.LastHit;
            // InMelee is turned off before the next hit, which is how the stray hit is made to
            // look like damage dealt without a swing.
            WarriorGame.InMelee = false;
            AddRow("Bastion with a one-handed weapon: +10%; an Opening adds +30% at level 20, multiplied once",
                "Hit a creature, then parry it and hit again",
                "multiplier 1.10, then 1.43 (1.10 x 1.30)",
                $"{weak?.DamageMultiplier:0.###}, then {strong?.DamageMultiplier:0.###}; hit objects {isolated.m_damage.m_slash:0.#} and {scaled.m_damage.m_slash:0.#}",
                weak != null && strong != null && Near(weak.DamageMultiplier, 1.10f, 0.002f)
                && Near(strong.DamageMultiplier, 1.10f * 1.30f, 0.002f) && strong.OpeningActive);
            WarriorGame.LastHit = null;
            HitData stray = new HitData();
            stray.m_damage.m_slash = 100f;
            stray.m_dir = player.transform.forward;
            stray.SetAttacker(player);
            // With InMelee false, the hook should record nothing and leave the 100 slash
            // untouched. Both conditions are asserted.
            enemy.Damage(stray);
            AddRow("Only melee weapon hits take the bucket",
                "Damage a creature without swinging", "no Warrior hit recorded, damage unchanged",
                $"{(WarriorGame.LastHit == null ? "none" : "recorded")}, {stray.m_damage.m_slash:0.#}",
                WarriorGame.LastHit == null && Near(stray.m_damage.m_slash, 100f, 0.01f));

            // The keystone caps vanilla stagger so the two bonuses do not compound.
            float capped = kit().Maths.HitMultiplier(CurrentWarriorBuild(), WeaponClass.OneHanded, true, false, true, 2f);
            // The last argument, 2, is the game's own stagger factor. Because 2 is larger than the
            // Opening's 1.30, the Opening adds nothing, and the result is 1.10 × 2 / 2, which is
            // Bastion alone.
            AddRow("Opening does not stack with vanilla stagger",
                "Hit a staggered creature that is also opened",
                "1.10 x max(1.30, 2) / 2 = 1.10 (the game supplies the x2)", $"{capped:0.###}",
                Near(capped, 1.10f, 0.002f));

            // A temporary build used for the Heavy Arms check. The picks in slots 15, 5 and 1 are
            // all put back right after it.
            Pick(war, 1, "sentinel"); Pick(war, 5, "heavy_arms"); Pick(war, 15, "unyielding");
            // These calls take no build argument, so they depend on the picks just made through
            // the shared Warrior state.
            float twoHand = WarriorGame.AttackStaminaMultiplier(WeaponClass.TwoHanded);
            float oneHand = WarriorGame.AttackStaminaMultiplier(WeaponClass.OneHanded);
            AddRow("Heavy Arms: two-handed attacks cost 10% less stamina",
                "Swing a two-hander, then a one-hander", "x0.9, x1",
                $"x{twoHand:0.##}, x{oneHand:0.##}", Near(twoHand, 0.9f, 0.001f) && Near(oneHand, 1f, 0.001f));
            // Restored in reverse order, back to the build the following checks expect.
            Pick(war, 15, null); Pick(war, 5, "bastion"); Pick(war, 1, "duelist");
            ClearHostiles(boars);

            // Shield block checks on a fresh creature.
            var back = SpawnCluster(player, 1, out _, "Boar", 8f);
            // A new boar is spawned because the first one has been cleared, and the short wait
            // lets it appear before its Character is used.
            yield return new WaitForSeconds(0.3f);
            // Yielding the nested routine makes Unity run it to completion before this coroutine
            // continues.
            yield return ShieldBlockScenarios(player, war, back[0].GetComponent<Character>());
            ClearHostiles(back);

            // The maneuver and its wake, on a choice that has them.
            Pick(war, 10, "challenging_shout");
            // Reset after choosing Challenging Shout, so the maneuver starts with no cooldown or
            // Braced left over from earlier steps.
            FreshWarrior();
            // Full stamina, so the roughly 30 stamina cost can be paid and then measured as the
            // drop across the cast.
            StaminaRef(player) = player.GetMaxStamina();
            // Nine enemies are spawned, more than the cap of six, so the check can show that the
            // cap holds.
            var crowd = SpawnCluster(player, 9, out _, "Boar", 0f);
            yield return new WaitForSeconds(0.2f);
            float stamBefore = player.GetStamina();
            WarriorGame.LastManeuver = null;
            WarriorGame.CastManeuver(player);
            ManeuverResult shoutResult = WarriorGame.LastManeuver;
            // The measured cost is accepted anywhere between 25 and 35, which leaves room for
            // stamina changing around the cast.
            float stamSpent = stamBefore - player.GetStamina();
            // The wait means the forced count is taken after a short delay, which shows the
            // forcing persists instead of being undone straight away.
            yield return new WaitForSeconds(0.4f);
            // Count what still holds rather than what the shout last set.
            int stillHeld = crowd.Select(g => g.GetComponent<MonsterAI>()).Count(a => a != null && WarriorGame.IsForced(a));
            // One timestamp is captured so that the cooldown and Braced are both read at the same
            // instant.
            double shoutAt = WarriorGame.Now;
            AddRow("Challenging Shout: forces up to 6 enemies, 30 stamina, 25 s cooldown, Braced",
                "Stand among 9 enemies, press backtick",
                "6 enemies forced to target you for 5 s, about 30 stamina, cooldown about 25 s, Braced on",
                $"forced {WarriorGame.LastForced} (still held {stillHeld}), stamina {stamSpent:0.#}, cooldown {kit().ManeuverCooldownRemaining(shoutAt):0.#} s, Braced {kit().Braced(shoutAt)}",
                shoutResult != null && shoutResult.Ok && WarriorGame.LastForced == 6 && stillHeld == 6
                && stamSpent > 25f && stamSpent < 35f && Near((float)kit().ManeuverCooldownRemaining(shoutAt), 25f, 1f)
                && kit().Braced(shoutAt));

            // This second cast comes immediately, while the cooldown set by the first cast is
            // still running, so it must come back with Failure.OnCooldown.
            WarriorGame.CastManeuver(player);
            AddRow("A second Maneuver is refused while cooling", "Press backtick again straight away",
                "refused: on cooldown", $"{WarriorGame.LastManeuver?.Reason}",
                WarriorGame.LastManeuver != null && !WarriorGame.LastManeuver.Ok
                && WarriorGame.LastManeuver.Reason == Failure.OnCooldown);
            // Slot 10 switches to Counterstance, whose maneuver arms a one-hit parry instead of a
            // shout.
            ClearHostiles(crowd); Pick(war, 10, "counterstance");

            FreshWarrior();
            StaminaRef(player) = player.GetMaxStamina();
            var single = SpawnCluster(player, 1, out _, "Boar", 3f)[0];
            Character attacker = single.GetComponent<Character>();
            yield return new WaitForSeconds(0.2f);
            // This first hit lands before Counterstance is armed. It shows what an unmodified hit
            // does, so the later zero-damage hit can be compared against it.
            HitData slap = IncomingHit(player, attacker, 6f);
            float before = player.GetHealth();
            Incoming(player, slap);
            float lostUnarmed = before - player.GetHealth();
            float slapAmount = slap.m_damage.GetTotalDamage();
            // Health and stamina are refilled so the arming cast is paid from full and later hits
            // start from the same health.
            player.SetHealth(player.GetMaxHealth());
            StaminaRef(player) = player.GetMaxStamina();
            WarriorGame.CastManeuver(player);
            bool armed = kit().CounterstanceArmed(WarriorGame.Now);
            // A projectile must not eat it.
            HitData arrow = IncomingHit(player, attacker, 6f);
            // The same kind of hit, marked as ranged. Counterstance must still be armed after it.
            arrow.m_ranged = true;
            Incoming(player, arrow);
            bool keptAfterArrow = kit().CounterstanceArmed(WarriorGame.Now);
            // This first melee hit after arming should be zeroed in place. The row checks that it
            // opened the attacker and that Counterstance is used up.
            HitData neutralised = IncomingHit(player, attacker, 6f);
            Incoming(player, neutralised);
            float neutralisedFor = neutralised.m_damage.GetTotalDamage();
            bool opened = kit().Openings.IsActive(1L, WarriorGame.TargetId(attacker), WarriorGame.Now);
            bool usedUp = !kit().CounterstanceArmed(WarriorGame.Now);
            // A third identical hit shows that Counterstance covers exactly one hit: this one must
            // deal more than 1 damage.
            HitData falls = IncomingHit(player, attacker, 6f);
            Incoming(player, falls);
            float fallsAmount = falls.m_damage.GetTotalDamage();
            AddRow("Counterstance parries exactly one melee hit and ignores projectiles",
                "Press backtick, then get hit by a melee attack twice (and once by an arrow)",
                "armed; an arrow does not use it; the first melee hit is absorbed (0 damage) and opens the attacker; the second goes through as normal",
                $"plain hit {slapAmount:0.#} dmg (hp -{lostUnarmed:0.#}); armed {armed}, kept after arrow {keptAfterArrow}, first {neutralisedFor:0.#} dmg, Opening {opened}, used up {usedUp}, second {fallsAmount:0.#} dmg",
                slapAmount > 1f && armed && keptAfterArrow && neutralisedFor < 0.01f && opened
                && usedUp && fallsAmount > 1f);
            ClearHostiles(new List<GameObject> { single });
            // Another nested routine that runs to completion. It is handed the same Warrior state
            // whose picks were just changed.
            yield return RefinementAndCapstones(player, war);

            // Switching class mid-fight.
            Pick(war, 10, "challenging_shout");
            // After Challenging Shout is picked again, the state is reset so every effect tested
            // below comes from the casts that follow.
            FreshWarrior();
            StaminaRef(player) = player.GetMaxStamina();
            var nearby = SpawnCluster(player, 3, out _, "Boar", 0f);
            yield return new WaitForSeconds(0.2f);
            // The shout forces the nearby boars. The parry that follows opens one of them, so an
            // Opening, Braced and forcing are all active at once before the switch.
            WarriorGame.CastManeuver(player);
            MonsterAI pulled = nearby.Select(g => g.GetComponent<MonsterAI>()).First(a => a != null);
            Character pulledChar = nearby[0].GetComponent<Character>();
            WarriorGame.ResolveBlock(player, CurrentWarriorBuild(), pulledChar, true, 0f, 10f);
            // The window flag shows that all three effects existed. Without it, the later cleared
            // check could pass simply because nothing was set.
            bool window = kit().Openings.IsActive(1L, WarriorGame.TargetId(pulledChar), WarriorGame.Now)
                          && kit().Braced(WarriorGame.Now) && WarriorGame.IsForced(pulled);
            // The state is swapped and then ClassSwitch is notified with a successful
            // warrior-to-mage result. The wait gives the switch handling time before anything is
            // checked.
            RethemePlugin.State = mage;
            ClassSwitch.OnSwitched(new SwitchResult(true, Failure.None, "warrior", "mage"));
            yield return new WaitForSeconds(1.6f);
            bool cleared = !kit().Openings.IsActive(1L, WarriorGame.TargetId(pulledChar), WarriorGame.Now)
                           && !kit().Braced(WarriorGame.Now) && !WarriorGame.IsForced(pulled);
            // The hook is inert now: a hit on the boar must record nothing.
            WarriorGame.LastHit = null;
            // InMelee is forced on, so if the hit hook were still active it would record this hit
            // and change its damage.
            WarriorGame.InMelee = true;
            HitData inertHit = new HitData();
            inertHit.m_damage.m_slash = 100f;
            inertHit.m_dir = player.transform.forward;
            inertHit.SetAttacker(player);
            pulledChar.Damage(inertHit);
            WarriorGame.InMelee = false;
            // After the switch, maximum stamina should return to the Mage baseline measured at the
            // start, within 0.6.
            float maxAfter = player.GetMaxStamina();
            AddRow("Switching away clears Openings, Braced and forced targets, and the hooks go inert",
                "Switch from Warrior to Mage mid-fight, then hit something",
                $"all cleared, no Warrior hit recorded, damage untouched, max stamina back to {maxMage:0}",
                $"set before {window}, cleared {cleared}, Warrior hit {(WarriorGame.LastHit == null ? "none" : "recorded")}, damage {inertHit.m_damage.m_slash:0.#}, max stamina {maxAfter:0}",
                window && cleared && WarriorGame.LastHit == null
                && Near(inertHit.m_damage.m_slash, 100f, 0.01f) && Near(maxAfter, maxMage, 0.6f));
            ClearHostiles(nearby);

            // Shield-Wall immunity, forcing, cooldown, swap block.
            FreshWarrior();
            // The argument 5 gives a level 50 state, which the row below asserts. No pick has been
            // made yet in its ultimate slot.
            CharacterState shieldWall = NewWarrior(cfg, 5);
            RethemePlugin.State = shieldWall;
            FreshWarrior();
            yield return new WaitForSeconds(0.3f);
            FillStamina(player);
            player.Heal(player.GetMaxHealth(), false);
            // The two counters are summed, so a cast of either ultimate would show up as a change.
            int castsBefore = WarriorGame.ShieldWallCasts + WarriorGame.WarlordCasts;
            // This press happens before the level 50 pick. It must leave the cast counters, the
            // cooldown (still 0) and the pending flag unchanged.
            WarriorGame.CastUltimate(player);
            AddRow("Warrior level 50 ultimate: an unpicked slot casts nothing",
                "Reach level 50 and press the ultimate key before picking",
                "no cast, no cooldown, pick pending",
                $"level {shieldWall.Level}, casts {WarriorGame.ShieldWallCasts + WarriorGame.WarlordCasts - castsBefore}, cooldown {shieldWall.UltimateCooldownEndUnix}, pending {shieldWall.UltimatePickPending}",
                shieldWall.Level == 50 && WarriorGame.ShieldWallCasts + WarriorGame.WarlordCasts == castsBefore
                && shieldWall.UltimateCooldownEndUnix == 0L && shieldWall.UltimatePickPending);
            Pick(shieldWall, 50, "shield_wall");
            // Shield-Wall's duration is shortened to 1.5 s so the test can wait it out. The old
            // value is saved and restored after the row.
            double wallSeconds = warrior.ShieldWallSeconds;
            warrior.ShieldWallSeconds = 1.5;
            var wallCrowd = SpawnCluster(player, 4, out _, "Boar", 4f);
            yield return new WaitForSeconds(0.2f);
            FreshWarrior();
            player.Heal(player.GetMaxHealth(), false);
            // An immune hit should raise this counter by exactly one and leave health where it
            // was.
            int blockedBefore = UltimateImmunity.Blocked;
            WarriorGame.CastUltimate(player);
            yield return new WaitForSeconds(0.2f);
            float hpBefore = player.GetHealth();
            // Destroyed boars compare equal to null in Unity, so each one is checked before
            // GetComponent is called.
            MonsterAI rouse = wallCrowd.Select(g => g == null ? null : g.GetComponent<MonsterAI>()).FirstOrDefault(a => a != null);
            Character hitter = wallCrowd[0].GetComponent<Character>();
            Incoming(player, IncomingHit(player, hitter, 30f));
            bool nulled = Near(player.GetHealth(), hpBefore, 0.01f)
                          && UltimateImmunity.Blocked == blockedBefore + 1;
            bool forced = WarriorGame.LastForced > 0 && rouse != null && WarriorGame.IsForced(rouse);
            // The cooldown must be positive and no longer than the configured Shield-Wall
            // cooldown.
            long cd = shieldWall.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow);
            // A pick swap during the cooldown must fail with UltimateOnCooldown.
            bool swapBlocked = shieldWall.SelectTalent(50, "warlord", true, DateTimeOffset.UtcNow).Reason
                               == Failure.UltimateOnCooldown;
            // 1.8 s is longer than the shortened 1.5 s duration, so by now Shield-Wall should have
            // ended and the next hit should cost more than 1 health.
            yield return new WaitForSeconds(1.8f);
            Incoming(player, IncomingHit(player, hitter, 30f));
            bool returned = !WarriorGame.ShieldWallActive && player.GetHealth() < hpBefore - 1f;
            AddRow($"Shield-Wall: immune to all damage, monsters forced onto you, then it ends",
                "Pick Shield-Wall, press the ultimate key among enemies",
                $"hits deal nothing, nearby monsters forced, {warrior.ShieldWallCooldownSeconds} s cooldown, swap blocked, damage returns after",
                $"nulled {nulled}, forced {WarriorGame.LastForced}, cooldown {cd}s, swap blocked {swapBlocked}, damage returns {returned}",
                nulled && forced && cd > 0 && cd <= warrior.ShieldWallCooldownSeconds && swapBlocked && returned);
            // The duration is restored here because later code shares this config object.
            warrior.ShieldWallSeconds = wallSeconds;
            ClearHostiles(wallCrowd);

            // Warlord damage and block discount, then expiry.
            shieldWall.ResetUltimateCooldown();
            // Warlord can be picked in the same slot only because the cooldown was reset just
            // before, since a swap during the cooldown fails.
            Pick(shieldWall, 50, "warlord");
            // The same shorten-and-restore pattern as Shield-Wall, so the test can see the effect
            // end within 1.8 s.
            double warlordSeconds = warrior.WarlordSeconds;
            warrior.WarlordSeconds = 1.5;
            var warMark = SpawnCluster(player, 1, out _, "Boar", 3f);
            yield return new WaitForSeconds(0.2f);
            FreshWarrior();
            player.Heal(player.GetMaxHealth(), false);
            var strikeMark = warMark[0].GetComponent<Character>();
            WarriorGame.InMelee = true;
            HitData plain = new HitData();
            plain.m_damage.m_slash = 100f;
            plain.m_dir = player.transform.forward;
            plain.SetAttacker(player);
            // The hook is called directly before the cast, which gives the baseline damage for one
            // 100 slash hit under the current build.
            WarriorGame.OnMeleeHit(player, strikeMark, plain);
            WarriorGame.InMelee = false;
            // After the cast, the same hit goes through the normal damage path. It must come out
            // at baseline × (1 + WarlordDamage), within 2% of the baseline; for example, with a
            // baseline of 110 and a bonus of 0.25 the hit must be about 137.5, give or take 2.2.
            WarriorGame.CastUltimate(player);
            yield return new WaitForSeconds(0.2f);
            bool braced = kit().Braced(WarriorGame.Now);
            HitData buffed = new HitData();
            buffed.m_damage.m_slash = 100f;
            buffed.m_dir = player.transform.forward;
            buffed.SetAttacker(player);
            WarriorGame.InMelee = true;
            strikeMark.Damage(buffed);
            WarriorGame.InMelee = false;
            long wcd = shieldWall.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow);
            // The wait outlasts the 1.5 s Warlord duration, so both Warlord and Braced should be
            // off.
            yield return new WaitForSeconds(1.8f);
            bool over = !WarriorGame.WarlordActive && !kit().Braced(WarriorGame.Now);
            AddRow($"Warlord: bigger damage and cheaper blocks for a while, then it ends",
                "Pick Warlord, press the ultimate key and hit something",
                $"+{warrior.WarlordDamage:P0} damage on melee hits, Braced, {warrior.WarlordCooldownSeconds} s cooldown, ends",
                $"plain hit {plain.m_damage.m_slash:0.#}, shouted hit {buffed.m_damage.m_slash:0.#}, braced {braced}, cooldown {wcd}s, allies {WarriorGame.LastAlliesBuffed}, ended {over}",
                Near(buffed.m_damage.m_slash, plain.m_damage.m_slash * (1f + warrior.WarlordDamage), plain.m_damage.m_slash * 0.02f)
                && braced && wcd > 0 && wcd <= warrior.WarlordCooldownSeconds && over);
            // The Warlord duration is put back before the hostiles are cleared and the Mage state
            // returns.
            warrior.WarlordSeconds = warlordSeconds;
            ClearHostiles(warMark);
            // Close the ultimate effects before the real character comes back.
            WarriorGame.EndUltimateEffects();
            // The Mage state, a reset and a full heal return the character to its pre-test
            // condition once ultimate effects are closed.
            RethemePlugin.State = mage;
            FreshWarrior();
            player.Heal(player.GetMaxHealth(), false);
        }
    }
}
