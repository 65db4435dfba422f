/*
 * Runs the Scout checks for the Ranger class as one coroutine, recording each check through AddRow
 * with its expected text, observed text and pass flag. A single level-9 Ranger is made the
 * plugin's shared State and kept throughout, so its level, chosen talents and mastery carry from
 * row to row. It is stepped through level 10, mastery buying, the Spellbook, Rain of Arrows, bow
 * draw stamina, Pinning Shot, dodging, the wolf companion, kill credit and wolf save/load. The
 * yields give the game frames to apply changes before values are read. It ends by removing the bow
 * and any leftover arrows it added.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Retheme.Core;
using Retheme.Plugin.Ui;

namespace Retheme.Plugin;

internal sealed partial class TestRunner
{
    /// <summary>
    /// baseEitr and baseRegen are the baselines: the pool row checks the difference from baseEitr,
    /// and the regeneration rows check ratios against baseRegen.
    /// </summary>
    private System.Collections.IEnumerator RangerScoutRows(Player player, MageConfig cfg, float baseEitr, float baseRegen)
    {
        // The character starts at level 9 with no progress, so the tier-10 lock can be seen before
        // the level is raised.
        var active = NewRanger(cfg, 0);
        active.SetProgressForTesting(9, 0);
        RethemePlugin.State = active;
        FreshRanger();
        // Forced off, then on, and set back to null before any later check.
        ClassGate.UnfinishedOverride = false;
        var offered = ClassGate.IsOffered(CharacterState.CreateNew(cfg), "ranger");
        // The active character is already a Ranger, so this checks that an existing Scout stays
        // offered and is not only offered to new characters.
        var scoutKept = ClassGate.IsOffered(active, "ranger");
        var warriorHidden = !ClassGate.IsOffered(CharacterState.CreateNew(cfg), "warrior");
        ClassGate.UnfinishedOverride = true;
        var warriorVisible = ClassGate.IsOffered(CharacterState.CreateNew(cfg), "warrior");
        ClassGate.UnfinishedOverride = null;
        AddRow("Ranger is offered by default and an existing Scout is kept; the Warrior stays behind the flag", "(automatic)",
            "Ranger offered to a fresh character, existing Scout retained, Warrior hidden with the flag off and visible with it on",
            $"{offered}, {scoutKept}, {warriorHidden}, {warriorVisible}",
            offered && scoutKept && warriorHidden && warriorVisible);

        // This must run while still at level 9. Tier 10 is refused with LockedOption until the next
        // line raises the level.
        var lockedAtNine = active.SelectTalent(10, "pinning_shot", true).Reason == Failure.LockedOption;
        // At level 9 the HUD ability label should read "Lv 10", and once the next line raises the
        // level it should read "Choose".
        HudView.Tick(player);
        var locked = HudView.AbilityLabel;
        active.SetProgressForTesting(10, 0);
        HudView.Tick(player);
        var unlocked = HudView.AbilityLabel;
        // Both tier-10 shots must open while ActiveState.Rank is still 0, which the row checks
        // after both selections.
        var openedPin = active.SelectTalent(10, "pinning_shot", true).Ok;
        var openedRain = active.SelectTalent(10, "rain_of_arrows", true).Ok;
        AddRow("Scout can choose both tier-10 shots before Eikthyr", "(automatic)",
            "HUD Lv 10 at 9; HUD Choose at 10, rank 0 opens both",
            $"HUD {locked} -> {unlocked}; locked at 9 {lockedAtNine}; chose Pin {openedPin}, Rain {openedRain}",
            lockedAtNine && locked == "Lv 10" && unlocked == "Choose" && openedPin && openedRain
            && active.ActiveState.Rank == 0);

        // Waits so the pool and regeneration read below include the Scout's level bonuses.
        yield return new WaitForSeconds(1.5f);
        var scoutMaxEitr = player.GetMaxEitr();
        var baseRegenValue = player.m_eiterRegen;
        // Grants three times PointCost(0) in XP, then tries every upgrade; purchases that are
        // refused are ignored here.
        active.GrantCombatXp(active.PointCost(0) * 3);
        foreach (var upgrade in RangerCatalog.Upgrades) active.PurchaseMastery(upgrade, true);
        yield return new WaitForSeconds(0.5f);
        var midRegen = player.m_eiterRegen;
        // The second round tries again, but rank 2 needs level 20, so regeneration should not
        // change: expected x1.025 then x1.1125 both times (1.025 + 0.0875 = 1.1125).
        active.GrantCombatXp(active.PointCost(0) * 3);
        foreach (var upgrade in RangerCatalog.Upgrades) active.PurchaseMastery(upgrade, true);
        yield return new WaitForSeconds(0.5f);
        var endRegen = player.m_eiterRegen;
        AddRow("Scout pool and Eitr regeneration use level and allocation", "(automatic)",
            "39 additional Eitr, regen x1.025 / x1.1125 / x1.1125 (rank 2 needs level 20, so the second round buys nothing)",
            $"pool +{scoutMaxEitr - baseEitr:0.##}, regen x{baseRegenValue / baseRegen:0.####} / x{midRegen / baseRegen:0.####} / x{endRegen / baseRegen:0.####}",
            Near(scoutMaxEitr - baseEitr, 39f, 0.6f) && Near(baseRegenValue, baseRegen * 1.025f, 0.004f)
            && Near(midRegen, baseRegen * 1.1125f, 0.004f) && Near(endRegen, baseRegen * 1.1125f, 0.004f));
        // The build is taken after both mastery rounds, so wolf speed reflects maxed mastery.
        var build = RangerBuild.From(active);
        AddRow("Scout draw stamina and wolf speed include maxed mastery", "(automatic)", "draw x0.94875, wolf speed x2.0875",
            $"draw {RangerGame.DrawStaminaFactor():0.#####}, wolf speed {RangerGame.Math.WolfSpeed(build):0.####}",
            Near(RangerGame.DrawStaminaFactor(), 0.94875f, 0.0001f) && Near(RangerGame.Math.WolfSpeed(build), 2.0875f, 0.0001f));

        // Tab 0 should show the tier names, tab 3 the passive lines and their level steps, and tab
        // 1 the one bought Eitr Flow rank and the level-20 requirement of the next.
        SpellbookDialog.Open(InventoryGui.instance);
        SpellbookDialog.SelectTab(0);
        var general = SpellbookDialog.Has("Hunting Style") && SpellbookDialog.Has("Fieldcraft");
        SpellbookDialog.SelectTab(3);
        var passive = SpellbookDialog.Has("Lv 2") && SpellbookDialog.Has("Lv 4") && SpellbookDialog.Has("Lv 7")
                      && SpellbookDialog.Has("Lv 8") && SpellbookDialog.Has("Steady Breath")
                      && SpellbookDialog.Has("Dire Wolf Fang") && SpellbookDialog.Has("+1.25% stamina and Eitr regeneration");
        SpellbookDialog.SelectTab(1);
        var allocation = SpellbookDialog.Has("+8.75% Eitr regeneration") && SpellbookDialog.Has("Requires level 20");
        SpellbookDialog.Close();
        // Hides the inventory the Spellbook was opened from, so later steps run with no UI open.
        InventoryGui.instance.Hide();
        AddRow("Scout Spellbook shows Ranger tier names, current mastery and passive values", "(automatic)",
            "Hunting Style and Fieldcraft, the four passive lines and their steps, +8.75% Eitr Flow at one rank, next rank at level 20",
            $"tier names {general}, stats {passive}, mastery {allocation}", general && passive && allocation);

        // Pinning Shot must be the chosen tier-10 talent while the Quick Shot rows run; Unity runs
        // the yielded enumerator to its end before this method continues.
        active.SelectTalent(10, "pinning_shot", true);
        yield return ScoutQuickShotRows(player);
        yield return null;

        active.SelectTalent(10, "rain_of_arrows", true);
        FreshRanger();
        var rainInv = player.GetInventory();
        // Aims 8 m ahead of the player at the solid ground height there, so the cast lands on
        // empty ground.
        var rainAim = player.transform.position + player.transform.forward * 8f;
        rainAim.y = ZoneSystem.instance.GetSolidHeight(rainAim);
        // A lone boar kept still with its AI off; its health must stay unchanged, showing the Rain
        // does not reach it.
        var rainWorld = SpawnCluster(player, 1, out _, "Boar", 20f);
        var rainRival = rainWorld[0].GetComponent<Character>();
        var rainAi = rainRival.GetComponent<BaseAI>();
        if (rainAi) rainAi.enabled = false;
        var rainHealth = rainRival.GetHealth();
        var rainBounds = rainRival.GetCollider().bounds;
        // The ray starts 0.25 m above the top of the boar's collider and points straight down;
        // TryRainPoint must return a point within 0.1 m of the boar's transform (squared distance
        // 0.01).
        var downRay = new Ray(new Vector3(rainBounds.center.x, rainBounds.max.y + 0.25f, rainBounds.center.z), Vector3.down);
        var aimedFeet = RangerGame.TryRainPoint(downRay, 10f, out var feetPoint)
                        && (feetPoint - rainRival.transform.position).sqrMagnitude < 0.01f;
        // With 38 Eitr, one wood and one flint arrow and no bow, the cast must fail with NoBow and
        // leave both Eitr and the arrow count unchanged.
        SetEitr(player, 38f);
        var rainWood = rainInv.AddItem("ArrowWood", 1, 1, 0, 0L, "", false, false);
        var rainFlint = rainInv.AddItem("ArrowFlint", 1, 1, 0, 0L, "", false, false);
        var rainArrowsBefore = RangerGame.ArrowCount(player, out _);
        RangerGame.CastActive10(player, rainAim);
        var rainRefused = RangerGame.LastAbility is { Reason: Failure.NoBow }
                          && Near(player.GetEitr(), 38f, 0.3f)
                          && RangerGame.ArrowCount(player, out _) == rainArrowsBefore;
        var rainBow = rainInv.AddItem("Bow", 1, 1, 0, 0L, "", false, false);
        player.EquipItem(rainBow, false);
        // With the bow equipped the cast succeeds: the row expects two arrows used and Eitr going
        // from 38 to about 24.
        AtTestBowSkill(player, () => RangerGame.CastActive10(player, rainAim));
        var rainEitr = player.GetEitr();
        var rainArrowsAfter = RangerGame.ArrowCount(player, out _);
        // These eight boars appear only after the Rain is placed, so any damage shows that enemies
        // entering the area are hit.
        var rainCluster = SpawnCluster(player, 8, out _, "Boar", 8f);
        var rainTargets = rainCluster.Select(g => g.GetComponent<Character>()).ToArray();
        foreach (var c in rainTargets)
        {
            var rainAi2 = c.GetComponent<BaseAI>();
            if (rainAi2) rainAi2.enabled = false;
            c.SetMaxHealth(100f);
            c.SetHealth(100f);
        }
        // 6.6 s covers the five ticks the row expects; with six targets per tick, between six and
        // eight of the boars should end below 100 HP.
        yield return new WaitForSeconds(6.6f);
        var rainDamaged = rainTargets.Count(c => c.GetHealth() < 100f);
        AddRow("Scout Rain can be cast on empty ground and damages enemies that enter", "(automatic)",
            "aiming at an enemy places Rain at its feet; no spend without a bow; empty-ground cast ticks five times, six targets per tick (the nearest six can change between ticks)",
            $"aim at feet {aimedFeet}, refusal {rainRefused}, arrows {rainArrowsBefore} -> {rainArrowsAfter}, Eitr 38 -> {rainEitr:0.#}, ticks {RangerGame.RainTicks}, damaged {rainDamaged}, outside HP {rainRival.GetHealth():0.#}",
            aimedFeet && rainRefused && rainArrowsAfter == rainArrowsBefore - 2
            && Near(rainEitr, 24f, 0.6f)
            && RangerGame.RainTicks == 5 && rainDamaged >= 6 && rainDamaged <= 8
            && Near(rainRival.GetHealth(), rainHealth, 0.05f));
        Destroy(rainCluster);
        Destroy(rainWorld);
        yield return null;

        // The bow draw update and the hold and draw-time fields are private members of Player, so
        // they are reached by reflection.
        var drawMethod = AccessTools.Method(typeof(Player), "UpdateAttackBowDraw");
        var holding = AccessTools.FieldRefAccess<Player, bool>("m_attackHold");
        var drawTime = AccessTools.FieldRefAccess<Player, float>("m_attackDrawTime");
        var beforeDraw = player.GetStamina();
        // Kept so the row can check that the shared bow drain value is the same after the draws.
        var drainValue = rainBow.m_shared.m_attack.m_drawStaminaDrain;
        // One draw step with the bow held, from the same starting stamina; returns the stamina it
        // used. The bow goes to the item parameter and a 0.5 s step to the float one.
        float WithDraw()
        {
            StaminaRef(player) = beforeDraw;
            holding(player) = true;
            drawTime(player) = 0f;
            // Arguments are built from the parameter types: float parameters get 0.5 and the
            // others get the bow. If the method is not found nothing runs, the stamina used is 0,
            // and the row fails on stock > 0.
            drawMethod?.Invoke(player, drawMethod.GetParameters().Select(p => p.ParameterType == typeof(float) ? (object)0.5f : rainBow).ToArray());
            return beforeDraw - player.GetStamina();
        }
        float stock, reduced;
        try
        {
            // The stock drain comes from a new character with no Scout bonuses, and the reduced
            // drain from the Scout, both from the same starting stamina.
            RethemePlugin.State = CharacterState.CreateNew(cfg);
            stock = WithDraw();
            RethemePlugin.State = active;
            reduced = WithDraw();
        }
        finally
        {
            RethemePlugin.State = active;
            holding(player) = false;
            drawTime(player) = 0f;
            AccessTools.FieldRefAccess<Player, float>("m_stamina")(player) = beforeDraw;
        }
        AddRow("Scout draw saving applies in the native bow stamina update", "(automatic)",
            "Scout spends 94.875% of the stock drain and shared bow stats are restored",
            $"stamina {stock:0.####} -> {reduced:0.####}; raw drain {rainBow.m_shared.m_attack.m_drawStaminaDrain:0.####}",
            stock > 0f && Near(reduced, stock * 0.94875f, 0.01f) && Near(rainBow.m_shared.m_attack.m_drawStaminaDrain, drainValue, 0.0001f));

        // Passing null as the aim point arms Pinning Shot on the next arrow instead of placing
        // anything.
        FreshRanger();
        active.SelectTalent(10, "pinning_shot", true);
        SetEitr(player, 38f);
        RangerGame.CastActive10(player, null);
        var pinArmed = RangerGame.Kit.PinningArmed(RangerGame.Now);
        var pinWorld = SpawnCluster(player, 2, out _, "Boar", 8f);
        var pinFull = pinWorld[0].GetComponent<Character>();
        var pinPartial = pinWorld[1].GetComponent<Character>();
        var pinFullBefore = pinFull.m_speed;
        var pinPartialBefore = pinPartial.m_speed;
        // Uses the wood arrow's projectile, or the bow's if the arrow has none.
        GameObject projectilePrefab = rainWood.m_shared.m_attack.m_attackProjectile;
        if (projectilePrefab == null) projectilePrefab = rainBow.m_shared.m_attack.m_attackProjectile;
        // A bow arrow aimed at the target and set up as the local Ranger's shot at this draw, so
        // the shot it records carries the draw; it is left to OnHit by hand.
        Projectile LoadArrow(Character target, float drawFraction)
        {
            var aim = (target.GetCenterPoint() - player.GetEyePoint()).normalized;
            var arrow = Instantiate(projectilePrefab, player.GetEyePoint(), Quaternion.LookRotation(aim)).GetComponent<Projectile>();
            // The draw value is set only for Setup and the old one is restored afterwards, so each
            // arrow keeps its own draw while later code sees the outer value.
            var outer = RangerDrawPatch.Draw;
            RangerDrawPatch.Draw = drawFraction;
            try { arrow.Setup(player, aim, -1f, new HitData { m_skill = Skills.SkillType.Bows }, null, null); }
            finally { RangerDrawPatch.Draw = outer; }
            return arrow;
        }
        // Both arrows are set up before either hits. The full-draw arrow then hits while the
        // shared draw value no longer holds 1, so a correct slow shows the draw was read from the
        // projectile.
        var fullProjectile = LoadArrow(pinFull, 1f);
        var partialProjectile = LoadArrow(pinPartial, 0.5f);
        fullProjectile.OnHit(pinFull.GetComponentInChildren<Collider>(), pinFull.GetCenterPoint(), false, Vector3.up);
        var fullSlow = RangerGame.IsSlowed(pinFull) && Near(pinFull.m_speed, pinFullBefore * 0.5f, 0.02f);
        // The first hit must use up the armed Pinning.
        var armConsumed = !RangerGame.Kit.PinningArmed(RangerGame.Now);
        // A new kit clears the state, and the second cast re-arms Pinning for the half-draw arrow.
        // The expected slows are 50% at full draw (speed x0.5) and 37.5% at half draw (speed
        // x0.625).
        RangerGame.Kit = new RangerKit(RangerGame.Config, null);
        RangerGame.CastActive10(player, null);
        partialProjectile.OnHit(pinPartial.GetComponentInChildren<Collider>(), pinPartial.GetCenterPoint(), false, Vector3.up);
        var partialSlow = RangerGame.IsSlowed(pinPartial) && Near(pinPartial.m_speed, pinPartialBefore * 0.625f, 0.02f);
        var pinGraphic = pinFull.transform.Find("retheme_pin_snare");
        // When Spells.CastFx is below 0.5 the snare graphic is not required; otherwise it must
        // exist and have no collider.
        var pinVisual = Spells.CastFx < 0.5f || (pinGraphic != null && pinGraphic.GetComponentInChildren<Collider>() == null);
        AddRow("Scout Pinning Shot reads draw from the projectile that hit", "(automatic)",
            "full shot slows 50% despite later release; the re-armed partial shot slows 37.5%",
            $"armed {pinArmed}, full {fullSlow}, arm consumed {armConsumed}, partial {partialSlow}",
            pinArmed && fullSlow && armConsumed && partialSlow);

        var pinBaseSpeed = pinFull.m_speed;
        // The bleed is measured from 0.25 s to 3.3 s after the hits and is expected to be about 3.
        // By then both slows should be over, the speeds back to normal, and the roots removed; a
        // destroyed Unity object compares equal to null.
        yield return new WaitForSeconds(0.25f);
        var pinHealth = pinFull.GetHealth();
        yield return new WaitForSeconds(3.05f);
        var pinBleed = pinHealth - pinFull.GetHealth();
        AddRow("Scout Pinning shows a root snare during its slow and bleed", "(automatic)",
            "collider-free roots, three pierce damage, then normal speed and the roots disappear",
            $"visual {pinVisual}, {pinBleed:0.##} bleed damage, speed {pinBaseSpeed:0.##} -> {pinFull.m_speed:0.##}, roots gone {pinGraphic == null}",
            fullSlow && !RangerGame.IsSlowed(pinFull) && Near(pinFull.m_speed, pinFullBefore, 0.02f)
            && !RangerGame.IsSlowed(pinPartial) && Near(pinPartial.m_speed, pinPartialBefore, 0.02f)
            && Near(pinBleed, 3f, 0.2f) && pinVisual && pinGraphic == null && !RootSystem.IsRooted(pinFull));
        Destroy(pinWorld);

        var troll = SpawnCluster(player, 1, out _, "Troll", 14f);
        var pinnedTroll = troll[0].GetComponent<Character>();
        // Made directly on a Troll with a 3 s duration. It must have no LineRenderer ring and no
        // collider, and sit 0.2 m above the bottom of the Troll's collider.
        var pinSnare = RootSystem.MakePinSnare(pinnedTroll, 3f);
        var pinRing = pinSnare != null ? pinSnare.GetComponent<LineRenderer>() : null;
        var trollBounds = pinnedTroll.GetCollider().bounds;
        var snareAtTrollFeet = pinSnare != null && pinRing == null
                               && Near(pinSnare.transform.position.y, trollBounds.min.y + 0.2f, 0.02f)
                               && pinSnare.GetComponentInChildren<Collider>() == null;
        AddRow("Pinning's Troll snare sits above ground, with no ground ring", "(automatic)",
            "roots follow the Troll's feet; no outline ring; no collider",
            $"ring {pinRing != null}, snare {pinSnare != null}, ok {snareAtTrollFeet}", Spells.CastFx < 0.5f || snareAtTrollFeet);
        Destroy(troll);
        yield return null;

        active.SelectTalent(5, "skirmisher", true);
        // Waits up to 3 s, in 0.1 s steps, until the player is not attacking, dodging or
        // staggering and is on the ground, so the dodge below can start.
        for (var waited = 0f; waited < 3f && (player.InAttack() || player.InDodge() || player.IsStaggering() || !player.IsOnGround()); waited += 0.1f)
            yield return new WaitForSeconds(0.1f);
        FillStamina(player);
        var beforeDodge = player.GetStamina();
        // The private Dodge call only queues the roll. Stamina must be unchanged and the next
        // arrow not armed until UpdateDodge runs the roll.
        var dodgeCost = (float)AccessTools.Method(typeof(Player), "GetDodgeStaminaUse").Invoke(player, null);
        AccessTools.Method(typeof(Player), "Dodge").Invoke(player, new object[] { player.transform.forward });
        var queuedOnly = Near(player.GetStamina(), beforeDodge, 0.01f)
                         && !RangerGame.Kit.ResolveArrow(RangerBuild.From(active), "queued-dodge", false, 0.5f, RangerGame.Now).DodgeArmed;
        // Running the roll should spend 70% of the dodge cost (a 30% refund) and arm the next
        // arrow.
        AccessTools.Method(typeof(Player), "UpdateDodge").Invoke(player, new object[] { 0.02f });
        var dodgeSpent = beforeDodge - player.GetStamina();
        var dodgeArmed = RangerGame.Kit.ResolveArrow(RangerBuild.From(active), "dodge-test", false, 0.5f, RangerGame.Now).DodgeArmed;
        AddRow("A real Scout dodge spends stamina, refunds 30%, and arms the next arrow", "(automatic)",
            $"queued roll spends nothing and does not arm; execution spends {dodgeCost * 0.7f:0.##} and arms",
            $"queued only {queuedOnly}, stamina spent {dodgeSpent:0.##}, arrow armed {dodgeArmed}", queuedOnly && dodgeArmed
            && Near(dodgeSpent, dodgeCost * 0.7f, 0.3f));

        FreshRanger();
        // Packmate and Packhunter are chosen so the summoned wolf has the 205.875 health the
        // kill-credit row expects.
        active.SelectTalent(1, "packmate", true);
        active.SelectTalent(5, "packhunter", true);
        SetEitr(player, 38f);
        WolfManager.Summon(player);
        var scoutWolf = WolfManager.Current;
        var wolfTargets = SpawnCluster(player, 2, out _, "Boar", 12f);
        var wolfAttacker = wolfTargets[0].GetComponent<Character>();
        var scoutBuild = RangerBuild.From(active);
        var wolfHealthLive = scoutWolf != null && Near(scoutWolf.GetMaxHealth(), 205.875f, 0.6f);
        if (scoutWolf != null)
        {
            // At half health the companion bar fill should be 0.5, and its health text should be
            // the current health rounded up.
            scoutWolf.SetHealth(scoutWolf.GetMaxHealth() * 0.5f);
            HudView.Tick(player);
            (bool Visible, Sprite Icon, float Fill, string Health, string Timer, bool Shield) bar = HudView.CompanionBar;
            AddRow("Wolf shows its own icon and current health in the companion HUD",
                "(automatic)", "wolf icon, half-full bar, current HP, no shield",
                $"visible {bar.Visible}, own icon {bar.Icon != null && bar.Icon != UiTheme.PetIcon}, fill {bar.Fill:0.##}, HP {bar.Health}, shield {bar.Shield}",
                bar.Visible && bar.Icon != null && bar.Icon != UiTheme.PetIcon
                && Near(bar.Fill, 0.5f, 0.02f) && bar.Health == Mathf.CeilToInt(scoutWolf.GetHealth()).ToString() && !bar.Shield);
            // Restored to full health before the wolf is used in the next checks.
            scoutWolf.SetHealth(scoutWolf.GetMaxHealth());

            var wolfVictim = wolfTargets[1].GetComponent<Character>();
            // The wolf is first sent at the second boar, so the Quick Shot hit on the first must
            // switch its target.
            WolfManager.Attack(wolfVictim);
            var switchedWolfTarget = WolfManager.TargetOf(scoutWolf) == wolfVictim;
            var quickHit = ArrowHit(player, wolfAttacker, 1f);
            quickHit.m_skill = Skills.SkillType.None;
            RangerGame.OnQuickShotHit(wolfAttacker, quickHit);
            AddRow("Quick Shot redirects the assisting wolf to the struck enemy", "(automatic)",
                "wolf was attacking the other enemy and switches to the struck one",
                $"old target set {switchedWolfTarget}, switched {WolfManager.TargetOf(scoutWolf) == wolfAttacker}",
                switchedWolfTarget && WolfManager.TargetOf(scoutWolf) == wolfAttacker);
        }

        var huntsEitr = player.GetEitr();
        var hunts = active.ActiveState;
        hunts.Spent["eitr_flow"] = 1;
        active.SetProgressForTesting(10, hunts.MasteryXp - active.PointCost(0));
        var huntsBefore = hunts.MasteryXp;
        // Cleared so that only an award made by the wolf's kill below can fill it.
        KillCredit.LastAward = null;
        if (scoutWolf != null)
        {
            // At 1 health, one point of slash damage credited to the wolf kills the boar.
            wolfAttacker.SetHealth(1f);
            var killHit = new HitData();
            killHit.m_damage.m_slash = 1f;
            killHit.SetAttacker(scoutWolf);
            wolfAttacker.Damage(killHit);
        }

        yield return new WaitForSeconds(0.4f);
        var huntsXp = hunts.MasteryXp - huntsBefore;
        var huntsGain = player.GetEitr() - huntsEitr;
        // OnDeath is called again by hand. The row passes only if the XP gained equals the single
        // award, so the second call must add nothing.
        if (wolfAttacker != null) KillCredit.OnDeath(wolfAttacker);
        AddRow("Scout wolf kills credit its Ranger once",
            "(automatic)",
            "Packmate/Alpha health 205.875 (Dire Wolf Hide 2.5% at level 10), one pet XP award",
            $"wolf health {scoutWolf?.GetMaxHealth():0.##}, XP {huntsXp}, pet {KillCredit.LastAward?.Item1}, Eitr +{huntsGain:0.##}",
            wolfHealthLive && KillCredit.LastAward is { Item1: true } && huntsXp == (KillCredit.LastAward?.Item2 ?? -1) && hunts.MasteryXp == huntsBefore + huntsXp
            && Near(huntsGain, RangerGame.Config.HuntsRewardEitr, 0.8f));

        // The mode is set to Guard before the lethal hit, so the save/load row below can check
        // that it returns.
        Destroy(wolfTargets);
        // The mode is set to Guard before the lethal hit, so the save/load row below can check
        // that it returns.
        RangerGame.Kit.Mode = WolfMode.Guard;
        // The hit is far above the wolf's health so it falls; the HUD should then show zero fill
        // and a positive whole-second countdown.
        if (scoutWolf != null) scoutWolf.Damage(new HitData { m_damage = { m_damage = 100000f } });
        yield return new WaitForSeconds(0.5f);
        HudView.Tick(player);
        (bool Visible, Sprite Icon, float Fill, string Health, string Timer, bool Shield) fallBar = HudView.CompanionBar;
        AddRow("Fallen wolf shows its recovery timer", "(automatic)", "zero HP and a positive countdown",
            $"visible {fallBar.Visible}, HP fill {fallBar.Fill:0.##}, countdown {fallBar.Timer}",
            fallBar.Visible && fallBar.Fill == 0f && int.TryParse(fallBar.Timer, out var remaining) && remaining > 0);

        // The recovery deadline is taken before encoding, so it can be compared after the kit is
        // replaced and the wolf restored.
        var readyAt = RangerGame.Kit.Wolf.ReadyAt;
        var savedWolf = WolfManager.Encode();
        RangerGame.Kit = new RangerKit(RangerGame.Config, null);
        WolfManager.Restore(savedWolf);
        // After the restore there is no live wolf, Guard is back, the wolf counts as fallen, and
        // the deadline matches within 0.002. A summon 0.01 before the deadline is refused with
        // OnCooldown, and one 0.01 after succeeds.
        var recoveryKept = WolfManager.Current == null && RangerGame.Kit.Mode == WolfMode.Guard
                           && RangerGame.Kit.Wolf.Fallen(RangerGame.Now)
                           && Math.Abs(readyAt - RangerGame.Kit.Wolf.ReadyAt) < 0.002
                           && RangerGame.Kit.TrySummon(scoutBuild, 38f, readyAt - 0.01).Reason == Failure.OnCooldown
                           && RangerGame.Kit.TrySummon(scoutBuild, 38f, readyAt + 0.01).Ok;
        AddRow("Scout wolf fall and recovery deadline survive save/load", "(automatic)",
            "wolf falls, Guard returns, summon refuses before the saved deadline and succeeds after",
            $"saved {savedWolf}, valid recovery {recoveryKept}", recoveryKept);

        player.UnequipItem(rainBow, false);
        rainInv.RemoveItem(rainBow);
        // The arrows are removed only if they are still in the inventory, since the Rain cast used
        // two arrows.
        if (rainWood is not null && rainInv.GetAllItems().Contains(rainWood)) rainInv.RemoveItem(rainWood);
        if (rainFlint is not null && rainInv.GetAllItems().Contains(rainFlint)) rainInv.RemoveItem(rainFlint);
        FreshRanger();
    }
}
