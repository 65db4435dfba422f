/*
 * An immediate-mode spellbook window that turns clicks into calls on Retheme.Core commands and
 * shows what they return. Draw runs each frame: it ticks SpellbookDialog and, while the panel's
 * open flag is set and a local player exists, draws a draggable window with a header and four
 * tabs. The tabs call CharacterState commands or ClassSwitch.Switch, and every result goes through
 * Report, which sets the status line and writes a log entry. Tab, window position, message and the
 * promotion confirmation are static fields, so they persist from frame to frame.
 */
using Jotunn.Managers;
using UnityEngine;
using Retheme.Core;
using Retheme.Plugin.Ui;

namespace Retheme.Plugin
{
    /// <summary>Thin presentation over Retheme.Core commands; holds no logic.</summary>
    internal static class SpellbookPanel
    {
        /// <summary>
        /// The order is load-bearing: DrawWindow picks tabs by index 0, 1 and ClassTab, and any
        /// other index draws Promotion.
        /// </summary>
        private static readonly string[] Tabs = { "Talents", "Mastery", "Promotion", "Class" };
        private const int ClassTab = 3;

        private static bool _open;
        private static int _tab;
        private static bool _confirmPromotion;
        private static string _message = "";
        /// <summary>
        /// Stores the window position between frames; GUI.Window returns the dragged rect, which is
        /// saved here.
        /// </summary>
        private static Rect _rect = new Rect(60f, 70f, 560f, 430f);

        internal static bool IsOpen { get { return SpellbookDialog.IsOpen; } }

        internal static void Toggle() { SpellbookDialog.Toggle(); }

        /// <summary>
        /// BlockInput is called only when the flag actually changes, so repeated calls with the
        /// same value cost nothing.
        /// </summary>
        private static void SetOpen(bool open)
        {
            if (_open == open) return;
            _open = open;
            GUIManager.BlockInput(open);
        }

        internal static void Draw()
        {
            // Tick runs before the open check, so it runs on every call, even while the panel is
            // closed.
            SpellbookDialog.Tick();
            if (!_open) return;
            var player = Player.m_localPlayer;
            // A missing local player or Escape closes the panel, and the window is not drawn that
            // frame.
            if (player == null || Input.GetKeyDown(KeyCode.Escape)) { SetOpen(false); return; }
            // The constant id gives the window the same identity every frame.
            _rect = GUI.Window(0x5E11B00C, _rect, DrawWindow, "Spellbook");
        }

        private static void DrawWindow(int id)
        {
            var state = RethemePlugin.State;
            var cfg = RethemePlugin.Config;
            var player = Player.m_localPlayer;
            // Resting is evaluated once per frame and passed to each command, so every tab sees
            // the same answer.
            bool resting = RestingCheck.IsResting(player);
            var inventory = new PlayerInventoryAdapter(player.GetInventory());

            GUILayout.BeginVertical();
            GUILayout.Label(state.HasClass
                ? ClassGate.ActiveName + " " + state.ActiveRankName +
                  "  Level " + state.Level + "   " + (resting ? "Resting" : "Not resting (edits locked)")
                : "No class chosen   " + (resting ? "Resting" : "Not resting"));
            _tab = GUILayout.Toolbar(_tab, Tabs);
            // With no class chosen, the Class tab is forced every frame, after the toolbar's
            // click, so tabs that read ActiveDefinition are never drawn.
            if (!state.HasClass) _tab = ClassTab;
            GUILayout.Space(6f);
            // A locked store overrides every tab and cancels any pending promotion confirmation,
            // so no command can be issued.
            if (RethemePlugin.Store.Locked)
            {
                _confirmPromotion = false;
                GUILayout.Label("Saved data is unreadable (" + RethemePlugin.Store.LoadError + "). It is preserved; nothing will be saved, so the spellbook is read-only.");
            }
            else if (_tab == ClassTab) DrawClass(state, resting);
            else if (_tab == 0) DrawTalents(state, resting);
            else if (_tab == 1) DrawMastery(state, cfg, resting, inventory);
            else DrawPromotion(state, cfg, resting, inventory);

            GUILayout.FlexibleSpace();
            // The message stays on screen until the next Report replaces it.
            if (_message.Length > 0) GUILayout.Label(_message);
            if (GUILayout.Button("Close")) SetOpen(false);
            GUILayout.EndVertical();
            // Only the top 20-pixel strip drags the window; the width of 10000 covers any window
            // width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        private static void DrawTalents(CharacterState state, bool resting)
        {
            var classState = state.ActiveState;
            foreach (var tier in state.ActiveDefinition.Tiers)
            {
                // A tier unlocks only when both level and rank are high enough; with tier Level 10
                // and RequiredRank 1, a level 12 player at rank 1 qualifies.
                bool unlocked = state.Level >= tier.Level && classState.Rank >= tier.RequiredRank;
                // When the tier has no choice yet, current stays null and no option shows as
                // selected.
                classState.Choices.TryGetValue(tier.Level, out var current);
                GUILayout.BeginHorizontal();
                // A lost capstone disables the level 20 row and widens its label for the longer
                // text.
                bool lost = state.CapstoneLost && tier.Level == 20;
                GUILayout.Label("Lv " + tier.Level + (lost ? " (Level up to unlock again)" : unlocked ? "" : " (needs level " + tier.Level + ")"),
                    GUILayout.Width(lost ? 300 : 210));
                foreach (var option in tier.Options)
                {
                    bool selected = option == current;
                    GUI.enabled = unlocked && !lost;
                    // The toggle returns true every frame for the selected option, so !selected
                    // limits the command to clicks on a different option.
                    if (GUILayout.Toggle(selected, Pretty(option), GUI.skin.button) && !selected)
                        Report(state.SelectTalent(tier.Level, option, resting), Pretty(option) + " selected.");
                    // Re-enables the GUI so the disabled state does not spread to later controls.
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
        }

        private static void DrawMastery(CharacterState state, MageConfig cfg, bool resting, IInventory inventory)
        {
            GUILayout.Label(state.MasteryComplete ? "Mastery complete."
                : "Mastery XP " + state.ActiveState.MasteryXp + "   points " +
                  state.PointsAvailable + " available / " + state.PointsEarned + " earned");
            foreach (var name in state.ActiveDefinition.Upgrades)
            {
                int spent = state.ActiveState.Spent[name];
                GUILayout.BeginHorizontal();
                // Flow Mastery's effect on mana cost is interactive: only the
                // casting subclass actually sips, and a caster with flow not
                // yet picked may be about to. Say which one the tooltip means.
                var raw = state.ActiveState;
                // True only for the mage whose level 1 choice is "caster" and whose level 15
                // choice is "flow".
                bool flowBranch = state.ActiveClassId == "mage"
                    && raw.Choices.TryGetValue(1, out var sub) && sub == "caster"
                    && raw.Choices.TryGetValue(15, out var flow) && flow == "flow";
                // Only mage upgrades get a tooltip; other classes get an empty string.
                string tip = state.ActiveClassId == "mage"
                    ? MasteryText.Tooltip(name, spent, raw.Rank, state.PointsAvailable, cfg, flowBranch)
                    : "";
                GUILayout.Label(new GUIContent(name.Replace('_', ' ') + ": " + spent + "/" + ProgressionConfig.RanksPerUpgrade, tip),
                    GUILayout.Width(210f));
                if (GUILayout.Button(new GUIContent("Buy", tip)))
                    Report(state.PurchaseMastery(name, resting), name.Replace('_', ' ') + " +1.");
                GUILayout.EndHorizontal();
            }
            // GUI.tooltip holds the tip of the hovered Buy button or label. Reserving a fixed
            // height keeps the reset button from moving when the tip changes.
            GUILayout.Label(GUI.tooltip ?? "", GUILayout.Height(70f));
            GUILayout.Space(8f);
            int reset = state.NextResetPrice;
            // A price of 0 is shown as free; otherwise the price is shown in coins.
            if (GUILayout.Button(reset == 0 ? "Reset mastery (free)" : "Reset mastery (" + reset + " Coins)"))
                Report(state.ResetMastery(resting, inventory), "Mastery reset.");
        }

        private static void DrawClass(CharacterState state, bool resting)
        {
            GUILayout.Label(state.HasClass
                ? "Switching class keeps every class's progress. It needs Resting and is free."
                : "Choose your class. You can switch later without losing progress.");
            foreach (var definition in state.AvailableClasses)
            {
                // A class that is not playable is hidden unless it already has saved state, so
                // classes already started stay listed.
                if (!ClassGate.IsPlayable(definition.Id) && state.GetClass(definition.Id) == null) continue;
                var classState = state.GetClass(definition.Id);
                bool active = definition.Id == state.ActiveClassId;
                GUILayout.BeginHorizontal();
                GUILayout.Label(definition.DisplayName +
                    (classState == null ? " (not started)" : "  level " + state.LevelOf(definition.Id)),
                    GUILayout.Width(260f));
                // The active class's button is disabled, so it cannot be switched to itself.
                GUI.enabled = !active;
                if (GUILayout.Button(active ? "Active" : (state.HasClass ? "Switch" : "Choose")))
                    Report(ClassSwitch.Switch(definition.Id, resting || !state.HasClass),
                        definition.DisplayName + " is now your class.");
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }

        // Prefab trophies (boss relics) are named by the game itself only.
        private static string TrophyName(string prefab)
        {
            // Looks up the prefab's ItemDrop shared name token and localizes it. Any null along
            // that chain, or any exception, falls back to the raw prefab name.
            try
            {
                var drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                var token = drop?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(token)) return Localization.instance.Localize(token);
            }
            catch { }
            return prefab;
        }

        private static void DrawPromotion(CharacterState state, MageConfig cfg, bool resting, IInventory inventory)
        {
            int rank = state.ActiveState.Rank;
            // A class's own rank names take precedence over the config's names.
            var ranks = state.ActiveDefinition.RankNames ?? cfg.RankNames;
            // The current rank indexes the trophy list; rank 0 needs PromotionTrophies[0] and
            // shows ranks[1] as the next name. A rank at or past the list's length has nothing
            // further.
            if (rank >= cfg.PromotionTrophies.Length) { GUILayout.Label("No further promotion in this slice."); return; }
            string trophy = cfg.PromotionTrophies[rank];
            string trophyName = TrophyName(trophy);
            GUILayout.Label("Next rank: " + ranks[rank + 1]);
            GUILayout.Label("Requires level " + state.Ceiling + " (you are level " + state.Level +
                            ") and one " + trophyName + " (you hold " + inventory.Count(trophy) + ").");
            // A null preview counts as unblocked, and the flow goes on to the promote buttons.
            var preview = state.PreviewPromotion(inventory, resting);
            if (preview != null && preview.Blocker != Failure.None)
            {
                _confirmPromotion = false;
                GUILayout.Label(preview.Blocker == Failure.NotResting ? "Rest by a fire or in shelter to promote."
                                : "Cannot promote yet: " + preview.Blocker + "");
                return;
            }
            // Deliberate commit step: the trophy is consumed for real.
            if (!_confirmPromotion)
            {
                // The first click only arms the confirmation; the trophy is not taken until the
                // second click.
                if (GUILayout.Button("Promote...")) _confirmPromotion = true;
            }
            else
            {
                GUILayout.Label("Offering " + trophyName + " here consumes it, and the vanilla " +
                                "altar needs the same trophy for the boss power. This cannot be undone.");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Confirm: offer trophy and promote"))
                {
                    // The flag is cleared before Promote runs, so the panel returns to the
                    // Promote... button whether or not the promotion succeeds.
                    _confirmPromotion = false;
                    // The rank is captured before Promote so feedback receives the rank being
                    // left.
                    int before = state.ActiveState.Rank;
                    var result = state.Promote(inventory, resting);
                    if (result.Ok) MageFeedback.OnPromoted(state, before);
                    // ActiveRankName is read after Promote, so on success it names the new rank.
                    Report(result, "Promoted to " + state.ActiveRankName + ".");
                }
                if (GUILayout.Button("Cancel")) _confirmPromotion = false;
                GUILayout.EndHorizontal();
            }
        }

        private static string Pretty(string option)
        {
            // "pack_ward" becomes "ward"; any other option only has underscores turned into
            // spaces, so "a_b" becomes "a b".
            return option == "pack_ward" ? "ward" : option.Replace('_', ' ');
        }

        private static void Report(SwitchResult result, string success)
        {
            // Converts a switch result into a CommandResult, so class switches and commands share
            // one message path.
            Report(result.Ok ? CommandResult.Success() : CommandResult.Fail(result.Reason), success);
        }

        private static void Report(CommandResult result, string success)
        {
            // On failure the reason replaces the success text, and either text is also written to
            // the log.
            _message = result.Ok ? success : "Failed: " + result.Reason;
            RethemePlugin.Logger.LogInfo("[spellbook] " + _message);
        }
    }
}
