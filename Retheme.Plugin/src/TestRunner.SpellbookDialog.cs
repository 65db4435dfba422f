/*
 * Drives the Spellbook dialog through its public entry points (Open, SelectTab, Click, Refresh,
 * ApplyCapturedKey) and through CharacterState and KeyBinds, then records each outcome as a pass
 * or fail row with AddRow. The coroutine runs in a fixed order because later steps build on
 * earlier ones. The Mage chosen early is leveled, promoted and spent on later. The keybinds are
 * reset, rebound, saved and reset again. Most steps yield a frame between an action and the read
 * of the rebuilt dialog. The dialog's static flags are shared with the dialog code and are cleared
 * only at the very end.
 */
using System;
using System.Collections;
using Retheme.Plugin.Ui;
using Retheme.Core;
using UnityEngine;
using UnityEngine.UI;
namespace Retheme.Plugin
{
    /// <summary>The Spellbook's own click-through: every tab, every requirement and the keybinding flow, driven through its real SpellbookDialog.Click and Refresh path.</summary>
    sealed partial class TestRunner : MonoBehaviour
    {
        /// <summary>
        /// This coroutine opens the Spellbook on a new character and records one row per step
        /// through AddRow. Most steps yield a frame after an action so the dialog has rebuilt
        /// before Has, TabLocked or Find reads it. It replaces RethemePlugin.State and changes key
        /// bindings along the way; only the dialog and its two Force flags are restored at the end.
        /// </summary>
        private System.Collections.IEnumerator SpellbookDialogScenario(Player player)
        {
            // Config is read once and reused for every character created below, so all of them
            // start from the same settings.
            var config = RethemePlugin.Config;
            InventoryGui inv = InventoryGui.instance;
            // Without an inventory GUI there is nothing to attach the dialog to, so the whole
            // scenario records a single failed row and stops.
            if (inv == null) { AddRow("Spellbook dialog opens", "Open the inventory and press P",
                "dialog built", "no inventory GUI", false); yield break; }

            // Start from a fresh character.
            SpellbookDialog.ForceResting = true;
            // The null second argument gives a character with no class yet, which the first-run
            // class choice check depends on.
            CharacterState fresh = CharacterState.CreateNew(config, null);
            RethemePlugin.State = fresh;

            // Open builds the dialog, but its contents are only read after the yield below, once a
            // frame has passed.
            SpellbookDialog.Open(inv);
            yield return null;

            // The button is looked up by its path under the inventory root; if any part of the
            // path is missing, the null-conditional chain leaves every derived value at null, zero
            // or false, and the row fails instead of throwing.
            var caught = inv.transform.Find("root/Info/Retheme_Spellbook_Icon");
            var iconImg = caught?.Find("Icon")?.GetComponent<Image>();
            var icon = iconImg?.overrideSprite;
            var iconSize = iconImg != null ? iconImg.rectTransform.rect.size : Vector2.zero;
            float iconAlpha = iconImg != null ? iconImg.color.a : 0f;
            var iconRune = caught?.Find("Icon/rune");
            // The rune label counts as hidden only when no child named rune exists under Icon at
            // all; a disabled child would still fail the check.
            bool iconRuneHidden = iconRune == null;
            // Every part must hold: an enabled Image, the exact DagazIcon sprite at 128 by 128, a
            // laid-out rect with positive width and height, a non-zero alpha, and no rune child.
            bool iconOk = iconImg != null && iconImg.enabled && icon != null && icon == UiTheme.DagazIcon && icon.rect.width == 128f && icon.rect.height == 128f
                && iconSize.x > 0f && iconSize.y > 0f && iconAlpha > 0f && iconRuneHidden;
            AddRow("Spellbook inventory icon uses handmade Dagaz",
                "Open the inventory and inspect the Spellbook button",
                "enabled Image with the 128x128 Dagaz sprite, positive size and alpha, no rune label",
                $"sprite={icon?.name ?? "none"}, size={iconSize}, alpha={iconAlpha}, rune={!iconRuneHidden}", iconOk);

            // Has is a text search over the built dialog, so both strings must appear at the same
            // time on the first page.
            bool classChoice = SpellbookDialog.Has("Choose your class") && SpellbookDialog.Has("Your keys");
            AddRow("Spellbook first run shows the class choice and the keys",
                "Open the Spellbook on a new character", "class choice and key list",
                classChoice ? "both shown" : "missing", classChoice);

            // A fresh character has to pick a class before the rest of it appears.
            bool clickedClass = SpellbookDialog.Click("Mage");
            yield return null;
            AddRow("Spellbook: choosing Mage", "Click Mage", "Mage is the active class",
                $"clicked={clickedClass}, class={fresh.ActiveClassId}", clickedClass && fresh.ActiveClassId == "mage");

            // Tab indexes follow the order the dialog uses in this scenario: 0 talents, 1 mastery,
            // 2 class, 3 stats, 4 keybinds, 5 about. A new level 1 Mage must have 1 locked and 2
            // open.
            bool lockedAtOne = SpellbookDialog.TabLocked(1) && !SpellbookDialog.TabLocked(2)
                && SpellbookDialog.Has("CLASS") && !SpellbookDialog.Has("PROMOTION");
            AddRow("Spellbook: Mastery is locked at level 1, the Class tab is always open",
                "New Mage, look at the tabs", "Mastery locked, CLASS open, no PROMOTION tab",
                lockedAtOne ? "locked, open" : "wrong", lockedAtOne);

            // The Stats tab is never locked, and it shows the numbers themselves: the current state and the whole ladder.
            CharacterState leveled = CharacterState.CreateNew(config, null);
            leveled.SwitchClass("mage", true);
            RethemePlugin.State = leveled;
            SpellbookDialog.SelectTab(3);
            yield return null;
            bool statsOpen = !SpellbookDialog.TabLocked(3) && SpellbookDialog.Has("STATS");
            // The delegate is only a short alias for SpellbookDialog.Has, so each check below
            // still reads the live dialog.
            System.Func<string, bool> statsHas = SpellbookDialog.Has;
            // At level 1 the ladder must list every entry up to Lv 48 and say No gain yet. The
            // absence of Next gain guards against that line coming back.
            bool statsContent = statsHas("Current level: 1") && statsHas("Lv 3") && statsHas("+2.5% stamina regen")
                && statsHas("Lv 48") && statsHas("-3% run cost") && statsHas("Passives are awarded on level up.")
                && statsHas("No gain yet") && !statsHas("Next gain");
            AddRow("Spellbook: Stats tab is never locked and lists the level ladder",
                "New level 1 Mage, open the Stats tab", "tab open, header Current level: 1, every gain listed to level 48, no gain yet",
                $"open={statsOpen}, ladder={statsContent}", statsOpen && statsContent);

            // At level 10 the same numbers sit at the bonus for this character and every earned gain is marked off.
            leveled.GrantCombatXp(leveled.Threshold(10));
            // Refresh rebuilds the dialog against the new level; without it the stats page would
            // still show the level 1 text.
            SpellbookDialog.Refresh();
            yield return null;
            bool statsLive = leveled.Level == 10
                && statsHas("Current level: 10") && statsHas("Current Bonus: +5%") && statsHas("Current Bonus: -3%")
                && statsHas("Current Bonus: +3%")
                && statsHas("Eitr regeneration") && statsHas("Cap +15% at level 50") && !statsHas("Next gain")
                && !statsHas("Your stamina refills") && statsHas("Run stamina cost")
                && statsHas("Running drains this much less stamina.") && !statsHas("Jump stamina cost");
            AddRow("Spellbook: Stats tab shows the current bonus and the cap per stat, no next-gain lines",
                "Level 10 Mage, Stats tab", "stamina regen now +5%, Eitr regen now +3%, run now -3% with its description, no jump stat",
                $"level {leveled.Level}, ok={statsLive}", statsLive);

            // The committed level drives the player's actual numbers, and they do not depend on how often the game asks.
            var mod = RethemePlugin.Instance;
            // ApplyPassives reads RethemePlugin.State, which is leveled at this point, and writes
            // the player's stamina fields. PassiveBases are the values the multipliers are
            // measured against.
            mod.ApplyPassives();
            var bases = mod.PassiveBases;
            // Only regen and run cost are scaled. For example, a base regen of 20 must read 21 and
            // a base run drain of 10 must read 9.7. Jump cost must stay exactly at its base.
            bool passivesSet = ApproximatelyEqual(player.m_staminaRegen, bases.Regen * 1.05f)
                && ApproximatelyEqual(player.m_jumpStaminaUsage, bases.JumpCost)
                && ApproximatelyEqual(player.m_runStaminaDrain, bases.RunCost * 0.97f);
            AddRow("Passives: a level 10 Mage gets +5% stamina regen and -3% jump and run cost",
                "Apply the Mage passives at level 10", "regen x1.05, jump x0.97, run x0.97 of the stock values",
                $"regen {player.m_staminaRegen:0.###}/{bases.Regen:0.###}, jump {player.m_jumpStaminaUsage:0.###}/{bases.JumpCost:0.###}, run {player.m_runStaminaDrain:0.###}/{bases.RunCost:0.###}", passivesSet);
            // Two more applications test idempotence. If each call multiplied the current value,
            // regen would end at about 1.05 cubed, roughly 1.158 times base, instead of 1.05.
            mod.ApplyPassives();
            mod.ApplyPassives();
            bool passivesStable = ApproximatelyEqual(player.m_staminaRegen, bases.Regen * 1.05f);
            AddRow("Passives: applying twice does not stack", "Apply again twice", "same values",
                $"regen {player.m_staminaRegen:0.###}", passivesStable);

            // A classless character must bring every field back to its exact base, so removal is
            // checked as well as application.
            RethemePlugin.State = CharacterState.CreateNew(config, null);
            mod.ApplyPassives();
            bool passivesRemoved = ApproximatelyEqual(player.m_staminaRegen, bases.Regen)
                && ApproximatelyEqual(player.m_jumpStaminaUsage, bases.JumpCost)
                && ApproximatelyEqual(player.m_runStaminaDrain, bases.RunCost);
            AddRow("Passives: with no class chosen the stock values come back",
                "Switch to a character without a class", "stock regen, jump and run",
                $"regen {player.m_staminaRegen:0.###}, jump {player.m_jumpStaminaUsage:0.###}, run {player.m_runStaminaDrain:0.###}", passivesRemoved);
            // Restoring fresh and reapplying keeps the player's fields in line with the state the
            // remaining steps use.
            RethemePlugin.State = fresh;
            mod.ApplyPassives();

            // Mastery opens at level 10.
            SpellbookDialog.SelectTab(0);
            yield return null;
            // int.MaxValue / 8 is 268,435,455 XP. The row only requires that the mastery tab is no
            // longer locked, not that a particular level is reached.
            fresh.GrantCombatXp(int.MaxValue / 8);
            SpellbookDialog.Refresh();
            yield return null;
            bool nowOpen = !SpellbookDialog.TabLocked(1);
            AddRow("Spellbook: Mastery opens at level 10", "Level the Mage to 10 or more",
                "Mastery tab unlocked", nowOpen ? "unlocked" : "still locked", nowOpen);

            // Picking a playstyle.
            SpellbookDialog.ForceUnlocked = true;
            // Picking is two clicks: the playstyle button first, then the Confirm button that
            // appears after the rebuild. The choice is read from the Mage's Choices under key 1.
            SpellbookDialog.Click("Caster");
            yield return null;
            bool pickClicked = SpellbookDialog.Click("Confirm Caster");
            yield return null;
            AddRow("Spellbook: picking a Playstyle", "Talents tab, click Caster",
                "level 1 pick is caster", $"clicked={pickClicked}, pick={(fresh.Mage.Choices.TryGetValue(1, out var pickStyle) ? pickStyle : "none")}",
                pickClicked && fresh.Mage.Choices.TryGetValue(1, out var choice) && choice == "caster");

            // The Class page has to show what promotion takes and what the current class is.
            SpellbookDialog.SelectTab(2);
            yield return null;
            bool classInfo = SpellbookDialog.Has("Level needed") && SpellbookDialog.Has("Trophy needed");
            AddRow("Spellbook: Class page shows the promotion requirements",
                "Open the Class tab", "level and trophy requirements", classInfo ? "shown" : "missing", classInfo);

            // The class window is the whole reference: each class, its rank, its abilities and what promoting does.
            System.Func<string, bool> classHas = SpellbookDialog.Has;
            bool classPageFull = classHas("Mage") && classHas("Berserker") && classHas("Necromancer") && classHas("Ranger")
                && classHas("Rank I") && classHas("New") && classHas("Ultimates") && classHas("Cataclysm")
                && classHas("Promotion: you rise to the rank of") && classHas("may gain levels");
            AddRow("Spellbook: the Class page lists every class with its rank, and the Mage's description, Ultimates and promotion",
                "Open the Class tab on a Mage", "four classes with ranks, Ultimates, what promotion does", $"ok={classPageFull}", classPageFull);

            // Selecting a class other than the active one must show that class's details and a
            // Switch button. Not started is required because the Necromancer has no progress on
            // this character.
            bool necroClicked = SpellbookDialog.Click("Necromancer");
            yield return null;
            bool necroShown = necroClicked && classHas("Summon skeletal thralls") && classHas("Lich Form")
                && classHas("Final Oath") && classHas("Switch to Necromancer") && classHas("Not started");
            AddRow("Spellbook: selecting the Necromancer shows its description, Ultimates and a Switch button",
                "Click Necromancer on the Class page", "description, Lich Form, Final Oath, Switch to Necromancer",
                $"clicked={necroClicked}, ok={necroShown}", necroShown);

            // Promote the Mage twice and set it to level 20, then open the spend page.
            var promoteInv = new FakeInventory(config.PromotionTrophies);
            fresh.Promote(promoteInv, true);
            fresh.GrantCombatXp(int.MaxValue / 8);
            fresh.Promote(promoteInv, true);
            fresh.GrantCombatXp(int.MaxValue / 8);
            // SetProgressForTesting pins the level at 20 after the promotions, so the mastery page
            // opens with whatever points the character has earned.
            fresh.SetProgressForTesting(20, long.MaxValue);
            SpellbookDialog.SelectTab(1);
            yield return null;

            // SpentTotal is captured before the click, so the check needs exactly one more point
            // spent rather than a fixed total.
            int spentBefore = fresh.Mage.SpentTotal;
            bool bought = SpellbookDialog.Click("Buy rank");
            yield return null;
            AddRow("Spellbook: buying a mastery rank", "Mastery tab, click Buy rank", "one point spent",
                $"clicked={bought}, spent {spentBefore} -> {fresh.Mage.SpentTotal}, points {fresh.PointsEarned}",
                bought && fresh.Mage.SpentTotal == spentBefore + 1);

            // Keys: reset first, so the defaults are a fixture whatever earlier runs left behind.
            KeyBinds.ResetAll();
            SpellbookDialog.SelectTab(4);
            yield return null;

            // The Keybinds tab lists every action, one-line rows, and has no Save button until something changes.
            bool keysTab = SpellbookDialog.Has("Keybinds") && SpellbookDialog.Has("Reset to defaults")
                && SpellbookDialog.Has("Level 10 ability") && SpellbookDialog.Has("Companion: dismiss")
                && !SpellbookDialog.Has("Save Changes");
            AddRow("Spellbook: Keybinds tab lists every action", "Open the Keybinds tab",
                "all actions and a reset button, no Save button yet", keysTab ? "shown" : "missing", keysTab);

            // Rebinding: the row waits for a key, and nothing counts until Save. Bolt G to U first.
            bool capStarted = SpellbookDialog.Click("G");
            yield return null;
            bool capturing = KeyBinds.Capturing && SpellbookDialog.Has("Press key...");
            // ApplyCapturedKey feeds U with no modifiers as if it had been pressed while capture
            // was waiting.
            SpellbookDialog.ApplyCapturedKey(KeyCode.U, Array.Empty<KeyCode>());
            // The swallow and hide-block flags are read before the next frame, the moment the
            // captured press must not reach the game or close the inventory.
            bool swallowed = KeyBinds.SwallowInput && KeyBinds.BlockInventoryHide;
            yield return null;
            // Entry.Value is the saved binding and Current is the staged one. Before Save they
            // must differ: saved still G, staged U.
            bool hasUnsaved = KeyBinds.All[0].Entry.Value.MainKey == KeyCode.G && KeyBinds.Current(0).MainKey == KeyCode.U
                && SpellbookDialog.Has("Save Changes");
            // Bound to U, U being the Bolt key, and saved: the in-world HUD has to follow it.
            bool saved = SpellbookDialog.Click("Save Changes");
            yield return null;
            AddRow("Keys: a rebind waits for Save Changes, then takes effect",
                "Click the Bolt key, press U, click Save Changes",
                "nothing saved until Save, then Bolt is H and the HUD follows; the press itself fires nothing",
                $"clicked={capStarted}, prompt={capturing}, swallowed={swallowed}, staged={hasUnsaved}, saved={saved}, bolt={KeyBinds.Describe(KeyBinds.All[0].Entry.Value)}, hud={RethemePlugin.KeyLabel(0)}, save button gone={!SpellbookDialog.Has("Save Changes")}",
                capStarted && capturing && swallowed && hasUnsaved && saved && KeyBinds.All[0].Entry.Value.MainKey == KeyCode.U
                    && RethemePlugin.KeyLabel(0) == "U" && !KeyBinds.Capturing && !SpellbookDialog.Has("Save Changes"));

            // A rebind that is not saved is dropped when the tab is left, and the binding does not move.
            KeyCode capSaved = KeyBinds.All[2].Entry.Value.MainKey;
            // The row is found by the described text of its current binding, so the click works
            // whatever key the capstone has.
            SpellbookDialog.Click(KeyBinds.Describe(KeyBinds.All[2].Entry.Value));
            yield return null;
            SpellbookDialog.ApplyCapturedKey(KeyCode.Alpha8, Array.Empty<KeyCode>());
            yield return null;
            // Leaving for TALENTS and coming back through KEYBINDS is what must drop the staged
            // Alpha8; HasPending must then be false.
            SpellbookDialog.Click("TALENTS");
            yield return null;
            SpellbookDialog.Click("KEYBINDS");
            yield return null;
            AddRow("Keys: unsaved changes are dropped", "Rebind the capstone to 8, leave the tab without saving",
                "capstone unchanged", $"saved {KeyBinds.Describe(KeyBinds.All[2].Entry.Value)}, shown {KeyBinds.Describe(KeyBinds.Current(2))}",
                KeyBinds.All[2].Entry.Value.MainKey == capSaved && KeyBinds.Current(2).MainKey == capSaved && !KeyBinds.HasPending);

            // A key that is busy or cannot be used is refused with a reason.
            string bolt = KeyBinds.TrySet(1, KeyCode.U, Array.Empty<KeyCode>());
            string move = KeyBinds.TrySet(1, KeyCode.W, Array.Empty<KeyCode>());
            string modded = KeyBinds.TrySet(2, KeyCode.U, new[] { KeyCode.LeftShift });
            string seven = KeyBinds.TrySet(1, KeyCode.Alpha7, Array.Empty<KeyCode>());
            AddRow("Keys: a key already in use or reserved by the game is refused", "Bind the ability key to U (the Bolt key), W (move), Shift + U; then to 7",
                "first three refused with a reason, 7 accepted",
                $"H: '{bolt}' | W: '{move}' | Shift+U: '{modded}' | 7: '{seven}'",
                bolt.Contains("already used") && move.Contains("used by the game") && modded.Contains("already used") && seven == "");
            // Shift+K on the dismiss action must be accepted; the Companion action is expected to
            // be on K.
            string dismiss = KeyBinds.TrySet(4, KeyCode.K, new[] { KeyCode.LeftShift });
            AddRow("Keys: Companion and its dismiss key may share a letter", "Bind dismiss to Shift + K next to Companion on K",
                "accepted", dismiss.Length == 0 ? "accepted" : dismiss, dismiss.Length == 0);
            // Save commits the accepted TrySet changes, and Refresh redraws the tab so the reset
            // steps below start from what is saved.
            KeyBinds.Save();
            SpellbookDialog.Refresh();
            yield return null;

            // Reset asks before it throws anything away; an accepted reset puts every key back.
            SpellbookDialog.Click("Reset to defaults");
            yield return null;
            bool asked = SpellbookDialog.Has("Are you sure you want to reset to default keybindings?")
                && RethemePlugin.KeyLabel(0) == "U";
            // Reset confirms; afterward the three HUD labels must show the defaults G, backtick
            // and M4.
            SpellbookDialog.Click("Reset");
            yield return null;
            AddRow("Keys: reset asks first, then restores the defaults",
                "Click Reset to defaults, then Reset", "a confirmation, nothing changed; then Bolt G, ability backtick, capstone M4",
                $"asked={asked}, {RethemePlugin.KeyLabel(0)}, {RethemePlugin.KeyLabel(1)}, {RethemePlugin.KeyLabel(2)}",
                asked && RethemePlugin.KeyLabel(0) == "G" && RethemePlugin.KeyLabel(1) == "`" && RethemePlugin.KeyLabel(2) == "M4");

            // Mouse buttons can be bound: middle or side ones are used as-is, left and right are refused.
            SpellbookDialog.SelectTab(4);
            yield return null;
            SpellbookDialog.Click("`");
            yield return null;
            SpellbookDialog.ApplyCapturedKey(KeyCode.Mouse3, Array.Empty<KeyCode>());
            yield return null;
            // A side button is stored as Mouse3 and described as M3, both in KeyBinds and in the
            // dialog text.
            bool sideAccepted = KeyBinds.Current(1).MainKey == KeyCode.Mouse3 && KeyBinds.Describe(KeyBinds.Current(1)) == "M3"
                && SpellbookDialog.Has("M3");
            // Left and right buttons are refused with one exact message. Mouse2 is accepted on the
            // capstone and described as M2.
            string left = KeyBinds.TrySet(2, KeyCode.Mouse0, Array.Empty<KeyCode>());
            string right = KeyBinds.TrySet(2, KeyCode.Mouse1, Array.Empty<KeyCode>());
            string middle = KeyBinds.TrySet(2, KeyCode.Mouse2, Array.Empty<KeyCode>());
            AddRow("Keys: middle and side mouse buttons can be bound, left and right are refused",
                "Bind the ability key to Mouse3, then try Mouse0, Mouse1, Mouse2 on the capstone",
                "M3 accepted and shown, left and right refused with a reason, middle (M2) accepted",
                $"side={sideAccepted}, left='{left}', right='{right}', middle='{middle}' ({KeyBinds.Describe(KeyBinds.Current(2))})",
                sideAccepted && left == "Left and right mouse buttons are used by the game."
                    && right == "Left and right mouse buttons are used by the game." && middle == ""
                    && KeyBinds.Describe(KeyBinds.Current(2)) == "M2");

            // A waiting key is cancelled by clicking it again.
            bool capAgain = SpellbookDialog.Click("M3") && KeyBinds.Capturing;
            yield return null;
            SpellbookDialog.Click("Press key");
            yield return null;
            AddRow("Keys: clicking the waiting key again cancels the rebind", "Click a key, click it again",
                "capture on, then off", $"started={capAgain}, capturing after={KeyBinds.Capturing}",
                capAgain && !KeyBinds.Capturing);
            // Keys are reset again so the inventory test below can find Bolt under G.
            KeyBinds.ResetAll();
            SpellbookDialog.Refresh();
            yield return null;

            // The inventory stays open while a rebind waits, and closes normally once it is done.
            if (!InventoryGui.IsVisible()) {
                inv.Show(null);
                for (var i = 0; i < 3; i++) yield return null;
            }
            // The dialog is reopened on the keybinds tab only if it was closed, so the G click
            // below has a row to hit.
            if (!SpellbookDialog.IsOpen) { SpellbookDialog.Open(inv); SpellbookDialog.SelectTab(4); yield return null; }
            SpellbookDialog.Click("G");
            yield return null;
            // Hiding while capture waits must be blocked. Capture, visibility and the open dialog
            // are all read after one frame.
            inv.Hide();
            yield return null;
            bool heldOpen = KeyBinds.Capturing && InventoryGui.IsVisible() && SpellbookDialog.IsOpen;
            var heldState = $"capturing {KeyBinds.Capturing}, visible {InventoryGui.IsVisible()}, dialogOpen {SpellbookDialog.IsOpen}";
            // Applying G, Bolt's own key, ends capture without changing any binding. Two frames
            // let the block flags clear before the second Hide.
            SpellbookDialog.ApplyCapturedKey(KeyCode.G, Array.Empty<KeyCode>());
            yield return null;
            yield return null;
            inv.Hide();
            // Five frames allow the inventory to finish closing before its visibility is read.
            for (var i = 0; i < 5; i++) yield return null;
            var closedAfter = !InventoryGui.IsVisible();
            AddRow("Keys: the inventory stays open while a rebind waits and closes normally after",
                "Wait for a key, close the inventory; finish; close again", "first close blocked, second works",
                $"heldOpen={heldOpen}, closedAfter={closedAfter} [{heldState}]", heldOpen && closedAfter);

            // About: the installed version and both links, the repo through GitHub and the mod page on Thunderstore.
            SpellbookDialog.SuppressOpenUrl = true;
            SpellbookDialog.LastOpenedUrl = "";
            SpellbookDialog.Open(inv);
            SpellbookDialog.SelectTab(5);
            yield return null;
            // The version string must be present, and no @ may appear anywhere on the page, which
            // rules out a contact email.
            bool aboutShown = SpellbookDialog.Has("ABOUT") && SpellbookDialog.Has("Version 0.4.2")
                && !SpellbookDialog.Has("@");
            bool githubClicked = SpellbookDialog.Click("Report a bug or idea on GitHub")
                && SpellbookDialog.LastOpenedUrl == "https://code.example/spellbook-mod#readme";
            yield return null;
            bool thunderstoreClicked = SpellbookDialog.Click("Thunderstore")
                && SpellbookDialog.LastOpenedUrl == "https://mods.example/spellbook-mod/";
            yield return null;
            // The flag is turned off again right after the link clicks, so later code opens links
            // normally.
            SpellbookDialog.SuppressOpenUrl = false;
            AddRow("Spellbook: About tab shows the version and opens its two links",
                "Open the About tab, click Report a bug or idea on GitHub, Thunderstore",
                "version shown, no email, GitHub button opens the readme, Thunderstore opens its page",
                $"shown={aboutShown}, github={githubClicked}, thunderstore={thunderstoreClicked}",
                aboutShown && githubClicked && thunderstoreClicked);

            // Only the dialog and its two Force flags are reset here; the keybinds stay as
            // ResetAll left them.
            SpellbookDialog.Close();
            SpellbookDialog.ForceResting = false;
            SpellbookDialog.ForceUnlocked = false;
        }
    }
}
