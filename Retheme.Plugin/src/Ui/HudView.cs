/*
 * Builds and updates a custom HUD inside the game's own HUD. It has a tray of up to four ability
 * slots, a 20-segment experience strip and a companion chip beside the health panel. Glows and a
 * mist cloud sit behind the tray, and ward fills are laid over the stock health bar. Tick is the
 * single entry point: it builds every object on first use, sets visibility, refreshes the
 * companion chip, calls Refresh to fill the slots and strip for the class ClassGate reports, then
 * positions the chip. All state lives in static fields shared by these methods, so Build has to
 * run before any refresh touches them. An exception inside a tick sets Failed, destroys the built
 * roots and stops every later tick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Retheme.Core;

namespace Retheme.Plugin.Ui;

// The 4-slot bar under the player: the class's first ability, the level-10 option,
// the level-20 capstone and the tier-4 ultimate, each with its key under it.
// A slot shows one of four states:
//   ready        gold frame, name inside, the cost in the corner
//   on cooldown  a radial wipe with the seconds left
//   no resource  hatched over the frame
//   locked       dim frame with the level it opens at
static class HudView
{
    /// <summary>
    /// Set by the catch in Tick, and nothing in this class clears it. While it is true, every Tick
    /// returns at once, so the HUD stays torn down.
    /// </summary>
    internal static bool Failed;
    /// <summary>
    /// _root is the slot tray, _xpRoot the experience block and _minionRoot the companion chip;
    /// Build parents all three under _hudRoot. _xpStrip is the bar inside _xpRoot that the segments
    /// hang from and that SnapXpSegments measures.
    /// </summary>
    private static RectTransform _root, _xpRoot, _minionRoot, _hudRoot, _xpStrip;
    /// <summary>
    /// Slots in tray order. Indexes 0 to 2 are keyed with KeyLabel(0..2), and index 3, the tier-4
    /// slot, with KeyLabel(4). BuildSlot fills each Slot with its UI parts.
    /// </summary>
    private static readonly Slot[] Slots = { new(), new(), new(), new() };
    /// <summary>
    /// _wardText sits along the bottom of the tray. _level and _xpText are the left and right
    /// labels above the XP strip.
    /// </summary>
    static Text _wardText, _level, _xpText;
    /// <summary>
    /// Tiled overlay across the whole XP strip, built disabled.
    /// </summary>
    static Image _xpHatch;

    // The companion chip is as wide as one of the game's food squares.
    const float MinionWidth = 54f;
    /// <summary>
    /// Full chip height in UI units. LayoutMinion and SetValueMarker place the HP bar between y 55
    /// and 167 inside it.
    /// </summary>
    const float MinionHeight = 171f;
    /// <summary>
    /// PlaceMinion subtracts this from the measured food-square width and adds it to the chip's x.
    /// At 0 the chip matches the square exactly.
    /// </summary>
    const float MinionTrim = 0f;

    // The XP strip is cut into 20 segments; their edges are snapped to whole screen
    // pixels and inset by 2px on each side so neighbouring segments read apart.
    static readonly RectTransform[] SegRect = new RectTransform[20];
    /// <summary>
    /// Screen size the segment edges were last snapped for. -1 forces SnapXpSegments to measure on
    /// the next strip refresh, which is why BuildXp resets it.
    /// </summary>
    static int _snapW = -1, _snapH = -1;
    /// <summary>
    /// One RawImage per segment for the progress fill, drawn over the matching rested band.
    /// </summary>
    static readonly RawImage[] SegFill = new RawImage[20];
    static readonly RawImage[] SegRested = new RawImage[20];
    /// <summary>
    /// Written by HudModel.XpSegments on every strip refresh. SetFill reads each entry as the right
    /// edge of the fill within its own segment, from 0.
    /// </summary>
    static readonly float[] SegFillValue = new float[20];
    /// <summary>
    /// Width of the rested band in each segment. RefreshStrip draws it from SegFillValue[i] to
    /// SegFillValue[i] + SegRestedValue[i], so it always starts where the fill stops.
    /// </summary>
    static readonly float[] SegRestedValue = new float[20];
    /// <summary>
    /// Thrall roster icon with a radial shade laid over it. The shade's fillAmount shows the
    /// soonest thrall timer, and the count text sits above the icon.
    /// </summary>
    static Image _thrallIcon, _thrallShade;
    static Text _thrallCount;
    /// <summary>
    /// _chipCount shows the whole seconds until a fallen companion returns, and _chipHpText the
    /// live HP number. _reminder is a gold talent hint near the HUD's top-left, shown only for a
    /// living Mage.
    /// </summary>
    static Text _chipCount, _chipHpText, _reminder;
    /// <summary>
    /// Dark backing under the pet ward, and the thin red line at the edge of the HP fill. Both are
    /// children of the HP background.
    /// </summary>
    static Image _chipShieldBase, _chipLine;
    /// <summary>
    /// _chipHp grows upward inside _chipHpBg. _chipPlate is fully transparent and spans the chip.
    /// _chipShield is the pet ward laid over the HP track.
    /// </summary>
    static Image _chipHp, _chipSymbol, _chipShield, _chipPlate, _chipHpBg, _chipHpFrame;
    /// <summary>
    /// Two mist layers behind the tray, tinted and scaled in opposite phase by RefreshCloud.
    /// </summary>
    static Image _cloudA, _cloudB;
    /// <summary>
    /// Generated once per layer with different noise seeds and cached, so a later Build reuses
    /// them.
    /// </summary>
    static Sprite? _cloudSpriteA, _cloudSpriteB;

    // While Blood Frenzy is up, an orange glow sits behind the first slot and
    // shrinks as the frenzy runs out instead of vanishing.
    static Image _frenzyGlow, _armedGlow, _comboGlow;
    /// <summary>
    /// Shared orange of the frenzy, armed and combo glows. The glows copy its RGB and pulse only
    /// the alpha.
    /// </summary>
    static readonly Color FrenzyColor = new Color(1f, 0.42f, 0.1f, 1f);
    /// <summary>
    /// Largest frenzy time seen since the glow was last hidden. RefreshFrenzy divides by it so the
    /// glow shrinks from full spread as time runs out. HideFrenzy resets it to 0 so the next frenzy
    /// starts a fresh peak.
    /// </summary>
    static double _frenzyPeak;
    /// <summary>
    /// Built lazily by GlowSprite and shared by all three glows.
    /// </summary>
    static Sprite? _glowSprite;
    /// <summary>
    /// Width in pixels of the glow's soft rim. It is also the 9-slice border, so the rim keeps this
    /// width however far the glow stretches.
    /// </summary>
    const int GlowEdge = 6;

    /// <summary>
    /// Tray widths the cloud is sized against. Slots sit every 62 units and are 54 wide, so three
    /// slots span 2×62+54 = 178 and four span 3×62+54 = 240.
    /// </summary>
    const int CloudTrayWide = 240;
    const float CloudTrayNarrow = 178f;
    /// <summary>
    /// Cloud intensity from 0 to 1. RefreshCloud ramps it each frame and resets it to 0 when
    /// nothing calls for the cloud.
    /// </summary>
    static float _cloudLevel;
    /// <summary>
    /// Limits the centre-screen "New abilities" message to once per stretch of an ultimate that is
    /// unlocked but not picked. Every class's ultimate refresh shares it. It is cleared whenever a
    /// pick exists, so the message can come back if the pick disappears.
    /// </summary>
    static bool _pickPrompted;

    // The companion chip is placed from the game's own health panel and food bar,
    // so a layout change in the game carries it along.
    static readonly List<RectTransform> FoodRects = new List<RectTransform>();
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills it in Unity's fixed order: bottom-left,
    /// top-left, top-right, bottom-right.
    /// </summary>
    static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Food-square width that LayoutMinion last ran with. The initial -1 makes the first plausible
    /// measurement trigger a layout.
    /// </summary>
    static float _laidOutWidth = -1f;

    // The stock health bar's colour, borrowed along with its sprite.
    static Color _stockHpColor = new Color(1f, 0.333f, 0.333f, 1f);

    // The ward as the player itself has it, its own fill laid over the player's
    // stock health bar rather than a bar of ours copying it.
    static readonly Color WardBlue = new Color(0.20f, 0.58f, 1f, 0.72f);
    /// <summary>
    /// Tint of the Necromancer's bone shield, passed to RefreshPlayerShield in place of WardBlue.
    /// </summary>
    static readonly Color BoneWhite = new Color(0.93f, 0.90f, 0.76f, 0.85f);

    /// <summary>
    /// Id of the mastery metal RefreshStrip last applied at the level ceiling. Empty until the
    /// ceiling is first shown, and not reset after leaving it.
    /// </summary>
    internal static string AppliedMetalId = "";

    /// <summary>
    /// True from the first successful Build until a failed tick clears _root.
    /// </summary>
    internal static bool Ready => _root != null;

    /// <summary>
    /// Current text of slot 1, the level-10 option. It is empty before Build creates the label.
    /// </summary>
    internal static string AbilityLabel => Slots[1].Label == null ? "" : Slots[1].Label.text;

    // Everything the companion bar shows right now.
    internal static (bool Shown, Sprite Symbol, float HpFraction, string Text, string Marker, bool Shield) CompanionBar =>
        !Ready ? (false, (Sprite)null!, 0f, "", "", false)
               : (_minionRoot.gameObject.activeSelf, _chipSymbol.sprite,
                  _chipHp.rectTransform.anchorMax.y, _chipHpText.text, _chipCount.text,
                  _chipShield.enabled);

    /// <summary>
    /// One HUD update for the given player. Until both the player and the game's Hud exist it
    /// returns without doing anything. The chip content is refreshed before Refresh fills the
    /// slots, and PlaceMinion runs last so it sees any width change in this same tick.
    /// </summary>
    internal static void Tick(Player player)
    {
        // A tick that threw once is never retried; the HUD stays off.
        if (Failed) return;
        if (player == null || Hud.instance == null) return;

        try
        {
            // Build attaches under the Hud's m_rootObject when it is set, else under the Hud
            // itself. That transform also becomes _hudRoot, the space PlaceMinion measures in.
            if (_root == null)
                Build(Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : Hud.instance.transform);

            // Every root takes the theme scale on every tick, so a changed UiTheme.Scale applies
            // without a rebuild. All three hide while the player is dead.
            var alive = !player.IsDead();
            foreach (var rt in new[] { _root, _xpRoot, _minionRoot })
            {
                rt.localScale = Vector3.one * UiTheme.Scale;
                rt.gameObject.SetActive(alive);
            }

            var mage = ClassGate.IsMage;
            var ranger = ClassGate.IsRanger;
            // revenant covers a Necromancer whose capstone is "revenant". thrallsOnly covers every
            // other Necromancer with a build. With a null build both are false. For example,
            // capstone "pestilence" gives revenant false and thrallsOnly true, so the chip shows
            // only the thrall roster.
            var revenant = ClassGate.IsNecromancer && NecromancerGame.Build?.Capstone == "revenant";
            var thrallsOnly = ClassGate.IsNecromancer && !revenant && NecromancerGame.Build != null;
            // The chip appears for a Mage, a Ranger and any Necromancer with a build. Berserkers
            // and Warriors never get it.
            var showMinion = alive && (mage || ranger || revenant || thrallsOnly);
            _minionRoot.gameObject.SetActive(showMinion);

            if (showMinion)
            {
                // Without a Revenant the Necromancer's chip is only the Thrall roster.
                foreach (Component part in new Component[] { _chipPlate, _chipHpFrame, _chipHpBg, _chipSymbol, _chipCount, _chipHpText })
                    part.gameObject.SetActive(!thrallsOnly);

                // The Ranger flag becomes RefreshChip's wolf flag. SetShield draws the pet ward
                // only for a Mage and clears it for the others.
                if (!thrallsOnly)
                {
                    RefreshChip(ranger, revenant);
                    SetShield(mage);
                }

                // The thrall count and icon belong to both Necromancer cases. For every other
                // class the count is blanked and the icon and shade turned off.
                Set(_thrallCount, revenant || thrallsOnly ? NecromancerGame.ThrallCountText() : "");
                _thrallIcon.enabled = revenant || thrallsOnly;
                _thrallShade.enabled = _thrallIcon.enabled;
                // When the icon is hidden the shade fill is forced to 0, so no stale sweep remains
                // for the next time it shows.
                _thrallShade.fillAmount = _thrallIcon.enabled ? NecromancerGame.SoonestThrallShade() : 0f;

                // When a thrall timer is running, its seconds are appended with no decimals. With
                // 12.4 s left the text reads the count followed by "  12s".
                if (_thrallIcon.enabled && NecromancerGame.SoonestThrallSeconds() is { } seconds)
                    Set(_thrallCount, NecromancerGame.ThrallCountText() + $"  {seconds:0}s");

                // With a Revenant, the icon sits at y 197, above the 171-tall chip. With thralls
                // only, it sits at y 27, where the hidden chip parts would be. Either way it is
                // centred horizontally at half the chip width. Anchoring at the bottom-left here
                // overrides LayoutMinion's right-edge anchor on every tick.
                var y = revenant ? 197f : 27f;
                var x = _minionRoot.sizeDelta.x * 0.5f;
                var iconRt = _thrallIcon.rectTransform;
                iconRt.anchorMin = iconRt.anchorMax = Vector2.zero;
                iconRt.anchoredPosition = new Vector2(x, y);
                var countRt = _thrallCount.rectTransform;
                countRt.anchorMin = countRt.anchorMax = Vector2.zero;
                // The count text sits 29 units above the icon's centre.
                countRt.anchoredPosition = new Vector2(x, y + 29f);
            }

            // Refresh fills the slots and strip. PlaceMinion then moves the chip beside the game's
            // panels and may lay it out again for a new width.
            Refresh(player);
            PlaceMinion();

            // Only a living Mage gets a reminder. An empty string hides the line.
            var reminder = alive && ClassGate.IsMage
                ? FeedbackModel.Reminder(RethemePlugin.State, RethemePlugin.SpellbookKeyLabel)
                : "";
            Set(_reminder, reminder);
            _reminder.gameObject.SetActive(reminder.Length > 0);
            // _reminder hangs directly under the game's HUD, not under one of the three roots, so
            // it needs the theme scale of its own.
            _reminder.rectTransform.localScale = Vector3.one * UiTheme.Scale;
        }
        catch (Exception e)
        {
            // Any exception in the tick, including one inside Build, ends up here. Everything
            // created under the three roots and the reminder is destroyed. Clearing _root makes
            // Ready false.
            Failed = true;
            RethemePlugin.Logger.LogError($"[hud] disabled, falling back to the text line: {e}");
            foreach (var rt in new[] { _root, _xpRoot, _minionRoot })
                if (rt != null) UnityEngine.Object.Destroy(rt.gameObject);
            if (_reminder != null) UnityEngine.Object.Destroy(_reminder.gameObject);
            _root = null!;
        }
    }

    /// <summary>
    /// Creates every HUD object once, all under parent. It builds the tray with its four slots,
    /// glows, ward text and clouds, then the XP block, the companion chip and the reminder. Later
    /// refreshes only change these objects; the one exception is the ward layers, which
    /// RefreshPlayerShield creates on demand.
    /// </summary>
    static void Build(Transform parent)
    {
        var go = new GameObject("RethemeHud", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        _root = (RectTransform)go.transform;
        _hudRoot = (RectTransform)parent;
        // Anchored and pivoted at bottom-centre, so the tray stays centred and grows upward from
        // 24 units above the HUD's bottom.
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0f);
        _root.pivot = new Vector2(0.5f, 0f);
        // Starts at the three-slot width. RefreshCloud reads whether slot 3 is active to size the
        // mist, not this rect.
        _root.sizeDelta = new Vector2(CloudTrayNarrow, 76f);
        _root.anchoredPosition = new Vector2(0f, 24f);

        // Slots go at x 0, 62, 124 and 186 with 8-unit gaps, at y 22. That leaves the 18-unit ward
        // text band at y 0 underneath.
        for (var i = 0; i < Slots.Length; i++)
            BuildSlot(Slots[i], new Vector2(i * 62, 22f));
        // The tier-4 slot starts hidden; each class's ultimate refresh decides whether to show it.
        Slots[3].Box.gameObject.SetActive(false);

        // Each glow and each cloud moves itself to first sibling. Because the clouds are built
        // after the glows, the final paint order from the bottom is cloud B, cloud A, the combo,
        // armed and frenzy glows, then the slots.
        BuildFrenzy(parent);
        _wardText = NewText(_root, "WardInfo", 12, TextAnchor.MiddleCenter, Vector2.zero,
            new Vector2(CloudTrayNarrow, 18f), UiTheme.Parchment, true);
        // Different seeds give the two mist layers different noise, so they don't line up when
        // laid over each other.
        _cloudA = BuildCloud("CloudA", ref _cloudSpriteA, 11);
        _cloudB = BuildCloud("CloudB", ref _cloudSpriteB, 47);
        BuildXp(parent);
        BuildMinion(parent);

        // The reminder hangs off the HUD root, not the tray, anchored by its top-left corner 24
        // units in and 150 down from the HUD's top-left.
        _reminder = NewText(parent, "TalentReminder", 13, TextAnchor.UpperLeft, Vector2.zero,
            new Vector2(420f, 22f), UiTheme.Gold, true);
        var reminderRt = _reminder.rectTransform;
        reminderRt.pivot = reminderRt.anchorMin = reminderRt.anchorMax = new Vector2(0f, 1f);
        reminderRt.anchoredPosition = new Vector2(24f, -150f);
    }

    /// <summary>
    /// Builds the XP block across the middle 60% of the HUD width (anchors 0.2 to 0.8), 12 units
    /// above the bottom. It holds the level text on the left, progress text on the right and a
    /// 12-unit strip of 20 segments along the bottom.
    /// </summary>
    static void BuildXp(Transform parent)
    {
        var go = new GameObject("RethemeXp", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        _xpRoot = (RectTransform)go.transform;
        _xpRoot.anchorMin = new Vector2(0.2f, 0f);
        _xpRoot.anchorMax = new Vector2(0.8f, 0f);
        _xpRoot.pivot = new Vector2(0.5f, 0f);
        _xpRoot.sizeDelta = new Vector2(0f, 42f);
        _xpRoot.anchoredPosition = new Vector2(0f, 12f);

        _level = NewText(_xpRoot, "Level", 14, TextAnchor.LowerLeft, new Vector2(0f, 16f),
            new Vector2(220f, 20f), UiTheme.Gold, false);
        _xpText = NewText(_xpRoot, "XpText", 13, TextAnchor.LowerRight, new Vector2(0f, 14f),
            new Vector2(420f, 20f), UiTheme.Parchment, true);
        var textRt = _xpText.rectTransform;
        // Pinned by its bottom-right corner, so the progress text stays flush right whatever its
        // length.
        textRt.pivot = textRt.anchorMin = textRt.anchorMax = new Vector2(1f, 0f);
        textRt.anchoredPosition = new Vector2(0f, 16f);

        // Textures from HudSprites are read below; any of them may be null, and each use falls
        // back to a flat theme look.
        HudSprites.EnsureLoaded();
        var strip = Rect(_xpRoot, "Strip", Vector2.zero, Vector2.zero);
        strip.anchorMin = new Vector2(0f, 0f);
        strip.anchorMax = new Vector2(1f, 0f);
        strip.offsetMin = Vector2.zero;
        strip.offsetMax = new Vector2(0f, 12f);
        _xpStrip = strip;
        // The segments are new, so the next RefreshStrip has to snap them again whatever the
        // screen size.
        _snapW = -1;

        for (var i = 0; i < 20; i++)
        {
            // Dark translucent flat backing for when there is no painted empty sprite. When the
            // sprite exists, it carries its own colour, so the tint becomes white.
            var seg = NewImage(strip, "Seg" + i, new Color(0.05f, 0.04f, 0.02f, 0.22f), Vector2.zero, Vector2.zero);
            if (HudSprites.Empty != null)
            {
                seg.sprite = HudSprites.Empty;
                seg.color = Color.white;
            }

            var r = seg.rectTransform;
            // Provisional cut before snapping: segment i spans i/20 to (i+1)/20 of the strip,
            // inset 2 units each side, so segment 3 covers 15% to 20%. SnapXpSegments later
            // replaces these with pixel-rounded offsets from the strip's left edge.
            r.anchorMin = new Vector2(i / 20f, 0f);
            r.anchorMax = new Vector2((i + 1) / 20f, 1f);
            r.offsetMin = new Vector2(2f, 0f);
            r.offsetMax = new Vector2(-2f, 0f);
            SegRect[i] = r;

            // Rested is created before fill, so the fill paints over it. Both start zero-width at
            // the segment's left edge until RefreshStrip sizes them.
            SegRested[i] = NewRawFill(r, "Rested", HudSprites.Rested, UiTheme.RestedTint);
            SegFill[i] = NewRawFill(r, "Fill", HudSprites.Full, UiTheme.Gold);

            // The painted empty segment carries its own outline; the flat fallback needs one.
            var outline = NewImage(r, "Outline", Color.white, Vector2.zero, Vector2.zero);
            outline.sprite = UiTheme.Outline;
            outline.type = Image.Type.Sliced;
            outline.enabled = HudSprites.Empty == null;
            outline.rectTransform.anchorMin = Vector2.zero;
            outline.rectTransform.anchorMax = Vector2.one;
            outline.rectTransform.offsetMin = outline.rectTransform.offsetMax = Vector2.zero;

            // The bevel is always on and created last in the segment, so it sits over the fill and
            // rested bands.
            var bevel = NewImage(r, "Bevel", Color.white, Vector2.zero, Vector2.zero);
            bevel.sprite = UiTheme.Bevel;
            bevel.type = Image.Type.Sliced;
            bevel.rectTransform.anchorMin = Vector2.zero;
            bevel.rectTransform.anchorMax = Vector2.one;
            bevel.rectTransform.offsetMin = bevel.rectTransform.offsetMax = Vector2.zero;
        }

        // Created after all segments, so it paints over the whole strip.
        _xpHatch = NewImage(strip, "Hatch", Color.white, Vector2.zero, Vector2.zero);
        _xpHatch.rectTransform.anchorMin = Vector2.zero;
        _xpHatch.rectTransform.anchorMax = Vector2.one;
        _xpHatch.rectTransform.offsetMin = _xpHatch.rectTransform.offsetMax = Vector2.zero;
        // The painted hatch is preferred; the theme's hatch is the fallback.
        _xpHatch.sprite = HudSprites.Hatch != null ? HudSprites.Hatch : UiTheme.Hatch;
        _xpHatch.type = Image.Type.Tiled;
        _xpHatch.enabled = false;
    }

    /// <summary>
    /// Builds the companion chip anchored at the HUD's bottom-left, at (12, 220) until PlaceMinion
    /// finds the game's panels. Sizes and positions given in the NewImage and NewText calls are
    /// provisional; LayoutMinion rewrites them at the end.
    /// </summary>
    static void BuildMinion(Transform parent)
    {
        var go = new GameObject("RethemeMinion", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        _minionRoot = (RectTransform)go.transform;
        _minionRoot.anchorMin = _minionRoot.anchorMax = _minionRoot.pivot = Vector2.zero;
        _minionRoot.sizeDelta = new Vector2(MinionWidth, MinionHeight);
        _minionRoot.anchoredPosition = new Vector2(12f, 220f);

        _chipPlate = NewImage(_minionRoot, "Plate", new Color(0f, 0f, 0f, 0f), Vector2.zero,
            new Vector2(MinionWidth, MinionHeight));
        _chipHpFrame = NewImage(_minionRoot, "HpFrame", new Color(0.03f, 0.02f, 0.02f, 0.55f), Vector2.zero,
            new Vector2(MinionWidth, 118f));
        _chipHpBg = NewImage(_minionRoot, "HpBg", new Color(0.1f, 0.04f, 0.04f, 1f), new Vector2(3f, 32f),
            new Vector2(24f, 96f));
        // Child of the HP background, created zero-width. SetFillUp turns it into a full-width
        // fill that rises to the health fraction.
        _chipHp = NewFill(_chipHpBg.rectTransform, "HpFill", UiTheme.Hp);

        // The ward layers and value line are children of the HP background created after the fill,
        // so they paint over it. Each starts as a zero-height band on the bottom edge.
        _chipShieldBase = NewImage(_chipHpBg.rectTransform, "ShieldBase", new Color(0f, 0f, 0f, 0.5f), Vector2.zero, Vector2.zero);
        _chipShieldBase.rectTransform.anchorMin = new Vector2(0f, 0f);
        _chipShieldBase.rectTransform.anchorMax = new Vector2(1f, 0f);
        _chipShieldBase.rectTransform.offsetMin = _chipShieldBase.rectTransform.offsetMax = Vector2.zero;
        _chipShieldBase.enabled = false;

        _chipShield = NewImage(_chipHpBg.rectTransform, "Shield", new Color(0.55f, 0.82f, 1f, 0.6f), Vector2.zero, Vector2.zero);
        _chipShield.rectTransform.anchorMin = new Vector2(0f, 0f);
        _chipShield.rectTransform.anchorMax = new Vector2(1f, 0f);
        _chipShield.rectTransform.offsetMin = _chipShield.rectTransform.offsetMax = Vector2.zero;
        _chipShield.enabled = false;

        // The offsets give the line one unit of thickness centred on its anchor height, which
        // SetValueMarker moves to the fill's edge.
        _chipLine = NewImage(_chipHpBg.rectTransform, "ValueLine", new Color(1f, 0.2f, 0.2f, 0.95f), Vector2.zero, Vector2.zero);
        _chipLine.rectTransform.anchorMin = new Vector2(0f, 0f);
        _chipLine.rectTransform.anchorMax = new Vector2(1f, 0f);
        _chipLine.rectTransform.offsetMin = new Vector2(0f, -0.5f);
        _chipLine.rectTransform.offsetMax = new Vector2(0f, 0.5f);
        _chipLine.enabled = false;

        _chipHpText = NewText(_minionRoot, "HpText", 12, TextAnchor.MiddleCenter, new Vector2(0f, 72f),
            new Vector2(30f, 16f), Color.white, true);
        _chipSymbol = NewImage(_minionRoot, "Symbol", UiTheme.Parchment, new Vector2(3f, 4f), new Vector2(24f, 24f));
        _chipSymbol.sprite = UiTheme.PetIcon;
        _chipSymbol.preserveAspect = true;
        _chipCount = NewText(_minionRoot, "Count", 13, TextAnchor.MiddleCenter, new Vector2(0f, 8f),
            new Vector2(30f, 16f), Color.white, true);

        _thrallIcon = NewImage(_minionRoot, "ThrallIcon", Color.white, Vector2.zero, new Vector2(44f, 44f));
        _thrallIcon.sprite = UiTheme.ThrallIcon;
        _thrallIcon.preserveAspect = true;
        // The shade is a child of the icon with the same sprite, darkened and radially filled, so
        // a fillAmount of 0.25 darkens a quarter sweep of the thrall's silhouette.
        _thrallShade = NewImage(_thrallIcon.transform, "ThrallShade", new Color(0f, 0f, 0f, 0.9f), Vector2.zero, new Vector2(44f, 44f));
        _thrallShade.sprite = UiTheme.ThrallIcon;
        _thrallShade.preserveAspect = true;
        _thrallShade.type = Image.Type.Filled;
        _thrallShade.fillMethod = Image.FillMethod.Radial360;
        _thrallShade.fillAmount = 0f;
        var shadeRt = _thrallShade.rectTransform;
        shadeRt.anchorMin = Vector2.zero;
        shadeRt.anchorMax = Vector2.one;
        shadeRt.offsetMin = shadeRt.offsetMax = Vector2.zero;
        _thrallCount = NewText(_minionRoot, "ThrallCount", 16, TextAnchor.MiddleCenter, Vector2.zero,
            new Vector2(60f, 20f), Color.white, true);

        // Applies the real geometry at the default 54-unit width; PlaceMinion may repeat this at
        // the measured width.
        LayoutMinion(MinionWidth);
    }

    /// <summary>
    /// Lays out the chip for width w. Vertical positions are fixed, and only horizontal spans
    /// stretch with w. It runs once from BuildMinion and again from PlaceMinion whenever the
    /// measured food-square width changes.
    /// </summary>
    static void LayoutMinion(float w)
    {
        // Stretches r across the chip's width with left and right insets. Both anchors are at y 0,
        // so yMin and yMax are fixed heights above the chip's bottom.
        void Span(RectTransform r, float yMin, float yMax, float left, float right)
        {
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(1f, 0f);
            r.offsetMin = new Vector2(left, yMin);
            r.offsetMax = new Vector2(-right, yMax);
        }

        _minionRoot.sizeDelta = new Vector2(w, MinionHeight);

        var plate = _chipPlate.rectTransform;
        plate.anchorMin = Vector2.zero;
        plate.anchorMax = Vector2.one;
        plate.offsetMin = plate.offsetMax = Vector2.zero;

        // The frame spans 52 to 170 and the background sits 3 units inside it, at 55 to 167. That
        // 112-unit height is the bar span SetValueMarker assumes.
        Span(_chipHpFrame.rectTransform, 52f, 170f, 0f, 0f);
        Span(_chipHpBg.rectTransform, 55f, 167f, 3f, 3f);

        var symbol = _chipSymbol.rectTransform;
        // Centred, 47 units wide, from y 3 to 50 at the chip's bottom.
        symbol.anchorMin = symbol.anchorMax = new Vector2(0.5f, 0f);
        symbol.offsetMin = new Vector2(-23.5f, 3f);
        symbol.offsetMax = new Vector2(23.5f, 50f);

        Span(_chipCount.rectTransform, 18f, 34f, 0f, 0f);

        // Centred on the chip's right edge at y 27. Tick re-anchors and moves it whenever the chip
        // shows.
        var icon = _thrallIcon.rectTransform;
        icon.anchorMin = icon.anchorMax = new Vector2(1f, 0f);
        icon.pivot = new Vector2(0.5f, 0.5f);
        icon.sizeDelta = new Vector2(44f, 44f);
        icon.anchoredPosition = new Vector2(30f, 27f);

        var count = _thrallCount.rectTransform;
        count.anchorMin = count.anchorMax = new Vector2(1f, 0f);
        count.pivot = new Vector2(0.5f, 0.5f);
        count.sizeDelta = new Vector2(60f, 20f);
        count.anchoredPosition = new Vector2(30f, 56f);

        // Default band for the HP number; SetValueMarker moves it with the marker.
        Span(_chipHpText.rectTransform, 103f, 119f, 0f, 0f);
    }

    // The chip stands just above the health panel and the food bar, left-aligned with
    // the food squares and as wide as one of them.
    static void PlaceMinion()
    {
        // All positions are measured in _hudRoot's local space. top starts at −∞ and left at +∞,
        // so any rectangle found replaces them. If neither the panel nor the food bar exists, they
        // stay infinite and the chip falls back to its fixed spot.
        var foodRoot = Hud.instance.m_foodBarRoot;
        var top = float.NegativeInfinity;
        var left = float.PositiveInfinity;
        var panel = Hud.instance.m_healthPanel != null ? Hud.instance.m_healthPanel.transform as RectTransform : null;
        if (panel != null)
        {
            // Corner 1 is the top-left and corner 0 the bottom-left.
            panel.GetWorldCorners(Corners);
            top = _hudRoot.InverseTransformPoint(Corners[1]).y;
            left = _hudRoot.InverseTransformPoint(Corners[0]).x;
        }

        if (foodRoot != null)
        {
            FoodRects.Clear();
            // Collects the active RectTransforms under the food bar, the bar's own included, into
            // the reused list.
            foodRoot.transform.GetComponentsInChildren(false, FoodRects);
            foreach (var r in FoodRects)
            {
                r.GetWorldCorners(Corners);
                var topLeft = _hudRoot.InverseTransformPoint(Corners[1]);
                var bottomLeft = _hudRoot.InverseTransformPoint(Corners[0]);
                if (topLeft.y - bottomLeft.y > 400f) continue; // stretched containers, not squares
                // Keeps the highest top and the leftmost left over all square-sized rectangles.
                if (topLeft.y > top) top = topLeft.y;
                if (bottomLeft.x < left) left = bottomLeft.x;
            }
        }

        var squareWidth = 0f;
        var squareLeft = float.PositiveInfinity;
        if (panel != null)
        {
            // Among the panel's active images, those named starting with "food" but not "foodicon"
            // are taken as food squares. The widest sets the chip width and the leftmost sets its
            // left edge.
            foreach (var img in panel.GetComponentsInChildren<Image>(false))
            {
                if (!img.name.StartsWith("food") || img.name.StartsWith("foodicon")) continue;
                img.rectTransform.GetWorldCorners(Corners);
                var width = _hudRoot.InverseTransformPoint(Corners[3]).x - _hudRoot.InverseTransformPoint(Corners[0]).x;
                if (width > squareWidth) squareWidth = width;
                squareLeft = Mathf.Min(squareLeft, _hudRoot.InverseTransformPoint(Corners[0]).x);
            }
        }

        // A food square's left edge, when one was found, overrides the panel's and the food bar's.
        if (!float.IsInfinity(squareLeft)) left = squareLeft;

        // The chip is laid out again only for a plausible width of 30 to 140 units that differs
        // from the last one by more than half a unit, so a steady HUD causes no per-tick relayout
        // or log line. For example, a first reading of 54 (last −1) lays out at 54, and a later
        // 54.3 is ignored.
        if (squareWidth >= 30f && squareWidth <= 140f && Mathf.Abs(squareWidth - _laidOutWidth) > 0.5f)
        {
            _laidOutWidth = squareWidth;
            LayoutMinion(squareWidth - MinionTrim);
            RethemePlugin.Logger.LogInfo($"[hud] companion strip width {squareWidth - MinionTrim:0.#} (food square image {squareWidth:0.#})");
        }

        var hudRect = _hudRoot.rect;
        // Without a measured top or left, the chip goes back to its default spot.
        if (float.IsInfinity(top) || float.IsInfinity(left))
        {
            _minionRoot.anchoredPosition = new Vector2(12f, 220f);
            return;
        }

        // Measured values are relative to the HUD's pivot, while the chip is anchored at the HUD's
        // bottom-left, so the rect's xMin and yMin are subtracted. For a centred HUD rect 1920
        // wide, xMin is −960, so a square whose left is at −900 gives x 60. The chip sits 8 units
        // above the highest top.
        _minionRoot.anchoredPosition = new Vector2(left - hudRect.xMin + MinionTrim, top - hudRect.yMin + 8f);
    }

    // One glow behind each of the first three slots, painted under the slot backing.
    static void BuildFrenzy(Transform parent)
    {
        // The frenzy glow spans (−6, 16) to (60, 82), wrapping slot 0 (0 to 54 at y 22) with 6
        // units to spare. RefreshFrenzy later resizes it.
        _frenzyGlow = NewImage(_root, "FrenzyGlow", FrenzyColor, new Vector2(-6f, 16f), new Vector2(66f, 66f));
        _frenzyGlow.sprite = GlowSprite();
        _frenzyGlow.type = Image.Type.Sliced;
        _frenzyGlow.transform.SetAsFirstSibling();
        _frenzyGlow.enabled = false;

        // Spans x 58 to 120 at y 18, wrapping slot 1 (62 to 116) with 4 units each side.
        _armedGlow = NewImage(_root, "ArmedGlow", FrenzyColor, new Vector2(58f, 18f), new Vector2(62f, 62f));
        _armedGlow.sprite = GlowSprite();
        _armedGlow.type = Image.Type.Sliced;
        _armedGlow.transform.SetAsFirstSibling();
        _armedGlow.enabled = false;

        // Spans x 120 to 182, wrapping slot 2 (124 to 178). The Ranger also uses this glow for an
        // armed Killshot.
        _comboGlow = NewImage(_root, "ComboGlow", FrenzyColor, new Vector2(120f, 18f), new Vector2(62f, 62f));
        _comboGlow.sprite = GlowSprite();
        _comboGlow.type = Image.Type.Sliced;
        _comboGlow.transform.SetAsFirstSibling();
        _comboGlow.enabled = false;
    }

    // A solid square with a soft edge of GlowEdge pixels, sliced so it stretches to any size.
    static Sprite GlowSprite()
    {
        // Built once and shared by the three glows.
        if (_glowSprite != null) return _glowSprite;

        const int inner = 24;
        // 24-pixel core plus a 6-pixel rim on each side gives a 36×36 texture.
        var size = inner + 2 * GlowEdge;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[size * size];
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // dx and dy are how far the pixel centre lies outside the core on each axis (0
            // inside), and d is its distance from the core.
            var dx = Mathf.Max(GlowEdge - (x + 0.5f), x + 0.5f - (GlowEdge + inner), 0f);
            var dy = Mathf.Max(GlowEdge - (y + 0.5f), y + 0.5f - (GlowEdge + inner), 0f);
            var d = Mathf.Sqrt(dx * dx + dy * dy);
            // Alpha is 1 in the core and falls as (1 − d/6)^1.6, reaching 0 at the rim. A pixel
            // centre 3 px out gets about 0.5^1.6 ≈ 0.33.
            var a = d <= 0f ? 1f : Mathf.Pow(Mathf.Clamp01(1f - d / GlowEdge), 1.6f);
            px[y * size + x] = new Color32(255, 255, 255, (byte) (a * 255f));
        }

        tex.SetPixels32(px);
        // The second argument drops the CPU copy of the pixels once uploaded, which is fine
        // because nothing reads them back.
        tex.Apply(false, true);
        // The border of GlowEdge on all four sides lets the core stretch while the rim keeps its
        // width. The full-rect mesh is the type slicing expects.
        return _glowSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(GlowEdge, GlowEdge, GlowEdge, GlowEdge));
    }

    static void HideFrenzy()
    {
        // Returns before Build; afterwards it writes only to the glows that are on.
        if (_frenzyGlow == null) return;
        if (_frenzyGlow.enabled) _frenzyGlow.enabled = false;
        if (_armedGlow.enabled) _armedGlow.enabled = false;
        if (_comboGlow.enabled) _comboGlow.enabled = false;
        _frenzyPeak = 0d;
    }

    static void RefreshFrenzy(float remaining)
    {
        if (_frenzyGlow == null) return;
        if (remaining <= 0f)
        {
            HideFrenzy();
            return;
        }

        // The peak only grows, so a longer frenzy replacing a shorter one restarts the glow at
        // full size. For a 10 s frenzy with 5 s left: left 0.5, spread 3.5, glow 61 units square
        // at (−3.5, 18.5). At full time spread is 6 (66 units), and near the end it approaches 1
        // (56 units).
        if (remaining > _frenzyPeak) _frenzyPeak = remaining;
        var left = Mathf.Clamp01(remaining / (float)_frenzyPeak);
        var spread = 1f + 5f * left;
        var rt = _frenzyGlow.rectTransform;
        // Offsetting by spread on both axes keeps the glow centred on slot 0 as it shrinks.
        rt.anchoredPosition = new Vector2(-spread, 22f - spread);
        rt.sizeDelta = new Vector2(MinionWidth + spread * 2f, MinionWidth + spread * 2f);
        // The alpha pulses between 0.7 and 1.0 on unscaled time, so it keeps moving while game
        // time is slowed or stopped.
        _frenzyGlow.color = new Color(FrenzyColor.r, FrenzyColor.g, FrenzyColor.b,
            0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 8f));
        _frenzyGlow.enabled = true;
    }

    /// <summary>
    /// Builds one 54×54 slot at pos inside the tray. Children are created in paint order: gold
    /// frame, a 50×50 inner plate leaving a 2-unit gold border, label, key, cost, the no-resource
    /// hatch, the cooldown wipe and the seconds text on top.
    /// </summary>
    static void BuildSlot(Slot s, Vector2 pos)
    {
        var box = Rect(_root, "Slot", pos, new Vector2(MinionWidth, MinionWidth));
        s.Box = box;
        s.Frame = NewImage(box, "Frame", UiTheme.Gold, Vector2.zero, new Vector2(MinionWidth, MinionWidth));
        // The theme plate colour with its alpha raised by 30%.
        NewImage(box, "Inner", UiTheme.Plate * new Color(1f, 1f, 1f, 1.3f), new Vector2(2f, 2f), new Vector2(50f, 50f));
        s.Label = NewText(box, "Label", 13, TextAnchor.MiddleCenter, new Vector2(0f, 14f),
            new Vector2(MinionWidth, 26f), UiTheme.Parchment, false);
        s.Key = NewText(box, "Key", 12, TextAnchor.LowerRight, new Vector2(0f, 1f),
            new Vector2(51f, 16f), UiTheme.Parchment, true);
        s.Cost = NewText(box, "Cost", 11, TextAnchor.LowerLeft, new Vector2(4f, 1f),
            new Vector2(40f, 16f), new Color(0.62f, 0.83f, 1f), true);

        s.Hatch = NewImage(box, "NoResource", Color.white, Vector2.zero, new Vector2(MinionWidth, MinionWidth));
        s.Hatch.sprite = UiTheme.Hatch;
        s.Hatch.type = Image.Type.Tiled;
        s.Hatch.enabled = false;

        // Radial wipe starting at the top and running clockwise. RefreshSlot sets its fillAmount
        // only while the slot is cooling, and leaves it at 0 otherwise.
        s.Cool = NewImage(box, "Cooldown", UiTheme.Shade, Vector2.zero, new Vector2(MinionWidth, MinionWidth));
        s.Cool.sprite = UiTheme.White;
        s.Cool.type = Image.Type.Filled;
        s.Cool.fillMethod = Image.FillMethod.Radial360;
        s.Cool.fillOrigin = (int)Image.Origin360.Top;
        s.Cool.fillClockwise = true;
        s.Cool.fillAmount = 0f;

        s.Secs = NewText(box, "Secs", 18, TextAnchor.MiddleCenter, Vector2.zero,
            new Vector2(MinionWidth, MinionWidth), Color.white, true);
    }

    /// <summary>
    /// Every HUD object comes from here. It is a bare RectTransform parented without keeping its
    /// world position, and its anchors and pivot sit at the parent's bottom-left, so pos is an
    /// offset from that corner and size its width and height.
    /// </summary>
    static RectTransform Rect(Transform parent, string name, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>
    /// The white sprite makes color the visible colour until a caller sets another sprite.
    /// </summary>
    static Image NewImage(Transform parent, string name, Color color, Vector2 pos, Vector2 size)
    {
        var img = Rect(parent, name, pos, size).gameObject.AddComponent<Image>();
        img.sprite = UiTheme.White;
        img.color = color;
        // HUD images never catch pointer input, so clicks pass through to the game.
        img.raycastTarget = false;
        return img;
    }

    /// <summary>
    /// Zero width but full height at first. SetFillUp later turns it into a fill that grows upward.
    /// </summary>
    static Image NewFill(RectTransform bg, string name, Color color)
    {
        var img = NewImage(bg, name, color, Vector2.zero, Vector2.zero);
        var rt = img.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(0f, 1f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return img;
    }

    /// <summary>
    /// The painted texture may be null; HudSprites.Tint gets both it and the flat fallback colour.
    /// The band starts zero-width at the left edge.
    /// </summary>
    static RawImage NewRawFill(RectTransform bg, string name, Texture2D painted, Color procedural)
    {
        var rt = Rect(bg, name, Vector2.zero, Vector2.zero);
        var f = rt.gameObject.AddComponent<RawImage>();
        f.texture = painted;
        f.color = HudSprites.Tint(painted, procedural);
        f.raycastTarget = false;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(0, 1);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return f;
    }

    // A horizontal band of the segment, its texture cut to the same span.
    static void SetFill(RawImage img, float from, float to)
    {
        // end is never below from, so a reversed span collapses to zero width. The uvRect covers
        // the same span as the anchors, so the texture is cropped rather than squeezed: a band
        // from 0 to 0.4 shows the left 40% of the texture.
        var rt = img.rectTransform;
        var end = Mathf.Max(from, to);
        if (rt.anchorMin.x == from && rt.anchorMax.x == end && rt.anchorMin.y == 0f && rt.anchorMax.y == 1f)
            return; // no layout churn on the per-frame tick
        img.uvRect = new Rect(from, 0f, end - from, 1f);
        rt.anchorMin = new Vector2(from, 0f);
        rt.anchorMax = new Vector2(end, 1f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Full width, rising from the bottom to value. The early return compares exact floats, so only
    /// an unchanged value skips the write.
    /// </summary>
    static void SetFillUp(Image img, float value)
    {
        var rt = img.rectTransform;
        if (rt.anchorMin.x == 0f && rt.anchorMax.x == 1f && rt.anchorMin.y == 0f && rt.anchorMax.y == value)
            return; // no layout churn on the per-frame tick
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(1f, value);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// body picks the theme's body font over its title font. Overflow is on in both directions, so
    /// text never wraps or clips to its box.
    /// </summary>
    static Text NewText(Transform parent, string name, int size, TextAnchor anchor, Vector2 pos, Vector2 box, Color color, bool body = false)
    {
        var t = Rect(parent, name, pos, box).gameObject.AddComponent<Text>();
        t.font = body ? UiTheme.BodyFont : UiTheme.Font;
        t.fontSize = UiTheme.FontSize(size);
        t.alignment = anchor;
        t.color = color;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        // A near-black outline keeps text legible over any game background.
        t.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
        return t;
    }

    /// <summary>
    /// Writes only when the string has changed, so a per-frame call with the same text is a no-op.
    /// </summary>
    static void Set(Text t, string value)
    {
        if (t.text != value) t.text = value;
    }

    // The player's own ward, drawn over the rectangle of the stock health bar: the
    // fill follows the pool as a share of the bar.
    static Image _playerShield, _playerShieldBase;
    /// <summary>
    /// Parent of the game's fast health bar that the ward layers were built under. A different
    /// parent causes new layers.
    /// </summary>
    static RectTransform _playerShieldHost;
    internal static (bool Shown, float Fill) PlayerShield =>
        (_playerShield != null && _playerShield.enabled,
         _playerShield != null ? _playerShield.rectTransform.anchorMax.x : 0f);

    /// <summary>
    /// A negative fraction hides the ward. Otherwise the two layers are found or created over the
    /// health bar's parent and their right edge set to the clamped fraction.
    /// </summary>
    static void RefreshPlayerShield(float fraction, Color? tint = null)
    {
        if (fraction < 0f)
        {
            if (_playerShield != null)
            {
                _playerShield.enabled = false;
                _playerShieldBase.enabled = false;
            }

            return;
        }

        // Laid over the stock health bar's parent, so it spans the same rectangle.
        var host = Hud.instance != null && Hud.instance.m_healthBarFast != null
            ? Hud.instance.m_healthBarFast.transform.parent as RectTransform
            : null;
        // Builds a layer that stretches over the whole host rectangle, so its width can be set by
        // anchorMax.x alone.
        Image Layer(string name, Color colour)
        {
            var img = NewImage(host, name, colour, Vector2.zero, Vector2.zero);
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return img;
        }

        // Without a host, nothing is drawn and the layers keep their last state.
        if (host == null) return;
        // Layers are created on first use, and again whenever the health bar's parent is a
        // different object than before.
        if (_playerShield == null || _playerShieldHost != host)
        {
            _playerShieldHost = host;
            _playerShieldBase = Layer("RethemeWardBase", new Color(0f, 0f, 0f, 0.5f));
            _playerShield = Layer("RethemeWard", WardBlue);
            // The bar's own skin where it exists, the flat colour where it doesn't.
            var skin = StockHpSprite();
            // Simple type stretches the stock skin across the ward's width.
            if (skin != null)
            {
                _playerShield.sprite = skin;
                _playerShield.type = Image.Type.Simple;
            }
        }

        // A ward of 30 on a player with 120 max health gives 0.25, so both layers cover the left
        // quarter of the bar. Values at or below 0.001 hide them. The tint argument, when given,
        // replaces WardBlue on every call.
        var fill = Mathf.Clamp01(fraction);
        _playerShield.color = tint ?? WardBlue;
        foreach (var img in new[] { _playerShieldBase, _playerShield })
        {
            img.enabled = fill > 0.001f;
            img.rectTransform.anchorMax = new Vector2(fill, 1f);
            // Moved to the end of the host on every refresh, so the ward paints over the stock
            // bar's own children.
            img.rectTransform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Fills the tray for the current class. Berserker, Warrior, Ranger and Necromancer each take
    /// their own branch and return; any other class falls through to the Mage layout. Every branch
    /// sets the key labels of slots 0 to 2 and the ward text, then ends with RefreshStrip.
    /// </summary>
    static void Refresh(Player player)
    {
        // The tier-4 slot is hidden unless the class has its ultimate open.
        if ((!ClassGate.IsRanger || !RethemePlugin.State.IsHuntsEndAvailable) &&
            (!ClassGate.IsBerserker || !RethemePlugin.State.IsUltimateAvailable) &&
            (!ClassGate.IsWarrior || !RethemePlugin.State.IsUltimateAvailable) &&
            (!ClassGate.IsMage || !RethemePlugin.State.IsUltimateAvailable) &&
            (!ClassGate.IsNecromancer || !RethemePlugin.State.IsUltimateAvailable))
            Slots[3].Box.gameObject.SetActive(false);
        // A non-Mage loses the ward. The Necromancer branch then redraws it as the bone shield.
        if (!ClassGate.IsMage) RefreshPlayerShield(-1f);

        var c = RethemePlugin.Config;
        var st = RethemePlugin.State;
        // eitr and flow are read once and shared by every Mage slot below.
        var eitr = player.GetEitr();
        var flow = Spells.Flow;
        // Rank 0 when there is no active class state.
        var rank = st.ActiveState?.Rank ?? 0;
        var level = st.Level;

        // The frenzy's glow only belongs to the Berserker's frenzy.
        if (!ClassGate.IsBerserker) HideFrenzy();

        // Each class fills the first three slots from its own build and kit.
        if (ClassGate.IsBerserker)
        {
            RefreshBerserker(rank, level);
            RefreshBerserkerUltimate();
            RefreshCloud();
            for (var i = 0; i < 3; i++) Set(Slots[i].Key, RethemePlugin.KeyLabel(i));
            Set(_wardText, "");
            RefreshStrip(st, c, rank, level);
            return;
        }

        if (ClassGate.IsWarrior)
        {
            RefreshWarrior(player, rank, level);
            RefreshWarriorUltimate();
            RefreshCloud();
            for (var i = 0; i < 3; i++) Set(Slots[i].Key, RethemePlugin.KeyLabel(i));
            Set(_wardText, "");
            RefreshStrip(st, c, rank, level);
            return;
        }

        if (ClassGate.IsRanger)
        {
            RefreshRanger(rank, level, eitr);
            for (var i = 0; i < 3; i++) Set(Slots[i].Key, RethemePlugin.KeyLabel(i));
            Set(_wardText, "");
            RefreshStrip(st, c, rank, level);
            return;
        }

        // The Necromancer's bone shield shows over the player's health bar in bone white.
        if (ClassGate.IsNecromancer)
        {
            RefreshNecromancer(rank, level, eitr);
            RefreshNecromancerUltimate();
            RefreshCloud();
            // The bone shield's share of max health; a zero pool or zero max health hides it.
            RefreshPlayerShield(NecromancerGame.Shield.Pool > 0f && player.GetMaxHealth() > 0f
                                    ? NecromancerGame.Shield.Pool / player.GetMaxHealth()
                                    : -1f,
                                BoneWhite);
            for (var i = 0; i < 3; i++) Set(Slots[i].Key, RethemePlugin.KeyLabel(i));
            // The Necromancer's ward text line carries NecromancerGame.Status instead of a ward
            // reading.
            Set(_wardText, NecromancerGame.Status());
            RefreshStrip(st, c, rank, level);
            return;
        }

        // Bolt is always there; the second slot reads the level-10 choice and the third
        // the level-20 capstone. Slots not unlocked yet show the level they open at.
        var active10 = Spells.ChoiceAt(10);
        var capstone = Spells.ChoiceAt(20);

        // Each Mage cooldown is the configured seconds times CooldownMultiplier, so a 4 s bolt
        // with a multiplier of 0.75 wipes over 3 s. Each cost runs through SpellMath.Cost with the
        // current flow.
        RefreshSlot(0, "Bolt", true, BasicBolt.ReadyAt,
            c.BoltCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.BoltEitrCost, flow));

        switch (active10)
        {
            case "elemental_burst":
                RefreshSlot(1, "Burst", true, Spells.BurstReadyAt,
                    c.BurstCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.BurstEitrCost, flow));
                break;
            case "elemental_ward":
                RefreshSlot(1, "Ward", true, Spells.WardReadyAt,
                    c.WardCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.WardEitrCost, flow));
                break;
            case "entangle":
                RefreshSlot(1, "Entangle", true, Spells.EntangleReadyAt,
                    c.EntangleCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.EntangleEitrCost, flow));
                break;
            // pack_ward uses Ward's label, timer and cost.
            case "pack_ward":
                RefreshSlot(1, "Ward", true, Spells.WardReadyAt,
                    c.WardCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.WardEitrCost, flow));
                break;
            default:
                // "Choose" appears once the level allows the pick (the Mage's tiers need no rank);
                // otherwise the slot shows the level it opens at.
                RefreshLocked(1, level >= 10 ? "Choose" : "Lv 10");
                break;
        }

        // Short labels for a lost capstone; an unknown id shows "Capstone".
        static string CapstoneLabel(string ability) => ability switch
        {
            "prismatic_lance" => "Lance",
            "prismatic_convergence" => "Converge",
            "spirit_volley" => "Spirits",
            _ => "Capstone"
        };

        switch (capstone)
        {
            case "prismatic_lance":
                RefreshSlot(2, "Lance", true, Spells.LanceReadyAt,
                    c.LanceCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.LanceEitrCost, flow));
                break;
            case "prismatic_convergence":
                RefreshSlot(2, "Converge", true, Spells.ConvergenceReadyAt,
                    c.ConvergenceCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.ConvergenceEitrCost, flow));
                break;
            case "spirit_volley":
                RefreshSlot(2, "Spirits", true, Spells.SpiritReadyAt,
                    c.SpiritVolleyCooldownSeconds * c.CooldownMultiplier, eitr, SpellMath.Cost(c, c.SpiritVolleyEitrCost, flow));
                break;
            default:
                // A capstone that was lost shows its name, hatched.
                var staleCapstone = st.CapstoneLost && st.Mage.Choices.TryGetValue(20, out var chosen) ? chosen : "";
                if (staleCapstone != "")
                {
                    RefreshLocked(2, CapstoneLabel(staleCapstone));
                    Slots[2].Hatch.enabled = true;
                }
                else
                {
                    RefreshLocked(2, level >= 20 ? "Choose" : "Lv 20");
                }
                break;
        }

        for (var i = 0; i < 3; i++)
            Set(Slots[i].Key, RethemePlugin.KeyLabel(i));

        // With a 42.6 ward expiring in 3.2 s, this reads "Ward 43  (3.2s)".
        Set(_wardText, Spells.WardActive
            ? $"Ward {Spells.WardPool:0}  ({Spells.WardExpiresAt - Time.time:0.0}s)"
            : "");
        // Hidden when the ward is down or its maximum is 0, which also avoids dividing by zero.
        RefreshPlayerShield(Spells.WardActive && Spells.WardPoolMax > 0
            ? Spells.WardPool / Spells.WardPoolMax : -1f);

        RefreshMageUltimate();
        RefreshCloud();
        RefreshStrip(st, c, rank, level);
    }

    // The Berserker's slots run on fury: Frenzy needs its minimum, the option and
    // the capstone show their fury cost, and Unchained is free. An armed Crushing
    // Blow and Titan Slam's crush combo light their slots in the frenzy orange.
    static void RefreshBerserker(int rank, int level)
    {
        // Each ability's cooldown, fury cost and armed state come from the Berserker's kit against
        // its own clock, now.
        var b = BerserkerGame.Build;
        var kit = BerserkerGame.Kit;
        var cfg = BerserkerGame.Config;
        var now = BerserkerGame.Now;
        // Converts the kit's remaining cooldown into an absolute Time.time, which RefreshSlot
        // turns back into remaining seconds. The two clocks only ever meet through this
        // difference.
        float ReadyAt(string ability) => Time.time + (float)kit.CooldownRemaining(ability, now);
        var fury = BerserkerGame.Meter.Value;

        // Frenzy's cost is its minimum fury, so HudModel weighs current fury against the threshold
        // to start rather than a spend.
        RefreshSlot(0, "Frenzy", true, ReadyAt("frenzy"),
            (float)cfg.FrenzyCooldown, fury, cfg.FrenzyMinFury);

        // Runs before the armed and combo glows are set. HideFrenzy switches those two off too,
        // and the lines below turn them back on if they apply.
        RefreshFrenzy((float)kit.FrenzyRemaining(now));

        // The armed glow shows only when the option is Crushing Blow and the kit reports it armed.
        // It uses the same alpha pulse as the frenzy.
        var armedAura = b.Active10 == "crushing_blow" && kit.CrushingBlowArmed(now);
        if (armedAura)
            _armedGlow.color = new Color(FrenzyColor.r, FrenzyColor.g, FrenzyColor.b,
                0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 8f));
        _armedGlow.enabled = armedAura;

        // The combo glow shows only for the Titan Slam capstone while its crush combo is active.
        var comboAura = b.Capstone == "titan_slam" && kit.CrushComboActive(now);
        if (comboAura)
            _comboGlow.color = new Color(FrenzyColor.r, FrenzyColor.g, FrenzyColor.b,
                0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 8f));
        _comboGlow.enabled = comboAura;

        switch (b.Active10)
        {
            case "whirlwind":
                // Fury costs go through kit.FuryCost with the build and time, so the shown number
                // can differ from the configured spend.
                RefreshSlot(1, "Whirl", true, ReadyAt("whirlwind"),
                    (float)cfg.WhirlwindCooldown, fury, kit.FuryCost(b, cfg.WhirlwindFurySpend, now));
                break;
            case "crushing_blow":
                RefreshSlot(1, "Crush", true, ReadyAt("crushing_blow"),
                    (float)cfg.CrushingBlowCooldown, fury, kit.FuryCost(b, cfg.CrushingBlowFurySpend, now));
                break;
            default:
                // "Choose" needs both rank 1 and level 10. A level-12 character still at rank 0
                // sees "Lv 10".
                RefreshLocked(1, rank >= 1 && level >= 10 ? "Choose" : "Lv 10");
                break;
        }

        switch (b.Capstone)
        {
            case "titan_slam":
                RefreshSlot(2, "Titan", true, ReadyAt("titan_slam"),
                    (float)cfg.TitanSlamCooldown, fury, kit.FuryCost(b, cfg.TitanSlamFurySpend, now));
                break;
            case "unchained":
                RefreshSlot(2, "Unchain", true, ReadyAt("unchained"),
                    (float)cfg.UnchainedCooldown, fury, 0f);
                break;
            default:
                RefreshLocked(2, rank >= 2 && level >= 20 ? "Choose" : "Lv 20");
                break;
        }
    }

    // The Warrior's slots run on stamina. Parry and the capstone are reactive, so
    // their slots only name them; the option shares the maneuver cooldown.
    static void RefreshWarrior(Player player, int rank, int level)
    {
        // Warrior slots compare against the player's current stamina, not eitr.
        var b = WarriorGame.Build;
        var cfg = WarriorGame.Config;
        var now = WarriorGame.Now;
        var stamina = player.GetStamina();

        // Parry always shows as a dim, named slot with no cost or timer.
        RefreshLocked(0, "Parry");

        // Both level-10 options wipe against the shared maneuver cooldown, each with its own total
        // for the fraction.
        float ReadyAt() => Time.time + (float)WarriorGame.Kit.ManeuverCooldownRemaining(now);

        switch (b.Active10)
        {
            case "challenging_shout":
                RefreshSlot(1, "Shout", true, ReadyAt(), (float)cfg.ShoutCooldown,
                    stamina, cfg.ShoutStamina);
                break;
            case "counterstance":
                RefreshSlot(1, "Counter", true, ReadyAt(), (float)cfg.CounterstanceCooldown,
                    stamina, cfg.CounterstanceStamina);
                break;
            default:
                RefreshLocked(1, rank >= 1 && level >= 10 ? "Choose" : "Lv 10");
                break;
        }

        // No capstone yet: "Choose" at rank 2 and level 20, otherwise "Lv 20".
        if (b.Capstone == "")
        {
            RefreshLocked(2, rank >= 2 && level >= 20 ? "Choose" : "Lv 20");
            return;
        }

        // Any capstone other than "immovable" is labelled Riposte. Either way it is dim, with no
        // timer or cost.
        RefreshLocked(2, b.Capstone == "immovable" ? "Immov." : "Riposte");
    }

    // The Necromancer's slots run on eitr; Revenant counts down its return and costs
    // nothing while it stands.
    static void RefreshNecromancer(int rank, int level, float eitr)
    {
        // The Necromancer's slots use the kit's cooldowns against its own clock, with eitr as the
        // resource.
        var b = NecromancerGame.Build;
        var kit = NecromancerGame.Kit;
        var cfg = NecromancerGame.Config;
        var now = NecromancerGame.Now;
        float ReadyAt(string ability) => Time.time + (float)kit.CooldownRemaining(ability, now);

        RefreshSlot(0, "Wither", true, ReadyAt("wither"),
            (float)cfg.WitherCooldown, eitr, cfg.WitherEitr);

        switch (b.Active10)
        {
            case "harvest":
                RefreshSlot(1, "Harvest", true, ReadyAt("harvest"),
                    (float)cfg.HarvestCooldown, eitr, cfg.HarvestEitr);
                break;
            case "grave_surge":
                RefreshSlot(1, "Surge", true, ReadyAt("grave_surge"),
                    (float)cfg.GraveSurgeCooldown, eitr, cfg.GraveSurgeEitr);
                break;
            case "bind_spectre":
                RefreshSlot(1, "Bind", true, ReadyAt("bind_spectre"),
                    (float)cfg.BindSpectreCooldown, eitr, cfg.BindSpectreEitr);
                break;
            default:
                RefreshLocked(1, level >= 10 ? "Choose" : "Lv 10");
                break;
        }

        switch (b.Capstone)
        {
            case "pestilence":
                // Pestilence's total cooldown comes from the kit's rules applied to the build, so
                // the wipe fraction follows build modifiers.
                RefreshSlot(2, "Pestil.", true, ReadyAt("pestilence"),
                    (float)kit.Rules.PestilenceCooldown(b), eitr, cfg.PestilenceEitr);
                break;
            case "revenant":
                // The Revenant's ready time is its own return timer, and the wipe runs against the
                // death cooldown. Its cost reads 0 while it stands.
                RefreshSlot(2, "Revenant", true,
                    Time.time + (float)kit.Revenant.SecondsUntilReady(now),
                    (float)cfg.RevenantDeathCooldown, eitr,
                    kit.Revenant.Active ? 0f : cfg.RevenantEitr);
                break;
            default:
                RefreshLocked(2, rank >= 2 && level >= 20 ? "Choose" : "Lv 20");
                break;
        }
    }

    // The Ranger's slots run on eitr through the build's cost rule; an armed
    // Killshot lights its slot gold, and the tier-4 slot is Huntsman's End.
    static void RefreshRanger(int rank, int level, float eitr)
    {
        // Ranger costs all pass through the build's EitrCost rule, so the shown costs follow the
        // build.
        var b = RangerGame.Build;
        var kit = RangerGame.Kit;
        var cfg = RangerGame.Config;
        var m = RangerGame.Math;
        var now = RangerGame.Now;
        float ReadyAt(string ability) => Time.time + (float)kit.CooldownRemaining(ability, now);

        RefreshSlot(0, "Quick Shot", true, ReadyAt("quick_shot"),
            (float)cfg.QuickShotCooldown, eitr, m.EitrCost(b, cfg.QuickShotEitr));

        switch (b.Active10)
        {
            case "rain_of_arrows":
                RefreshSlot(1, "Rain", true, ReadyAt("rain_of_arrows"),
                    (float)cfg.RainCooldown, eitr, m.EitrCost(b, cfg.RainEitr));
                break;
            case "pinning_shot":
                RefreshSlot(1, "Pin", true, ReadyAt("pinning_shot"),
                    (float)cfg.PinCooldown, eitr, m.EitrCost(b, cfg.PinEitr));
                break;
            default:
                RefreshLocked(1, level >= 10 ? "Choose" : "Lv 10");
                break;
        }

        // Killshot reuses the combo glow over slot 2 in gold, with the same pulse, and turns it
        // off when not armed.
        var armed = b.Capstone == "killshot" && kit.KillshotArmed(now);
        if (armed)
            _comboGlow.color = new Color(1f, 0.86f, 0.2f, 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 8f));
        _comboGlow.enabled = armed;

        switch (b.Capstone)
        {
            case "killshot":
                RefreshSlot(2, "Killshot", true, ReadyAt("killshot"),
                    (float)cfg.KillshotCooldown, eitr, m.EitrCost(b, cfg.KillshotEitr));
                break;
            case "pack_hunt":
                RefreshSlot(2, "Pack", true, ReadyAt("pack_hunt"),
                    (float)m.PackHuntCooldown(b), eitr, m.EitrCost(b, cfg.PackHuntEitr));
                break;
            default:
                RefreshLocked(2, level >= 20 ? "Choose" : "Lv 20");
                break;
        }

        // The tier-4 slot is handled last, after the three ordinary slots.
        RefreshHuntsEnd(eitr);
    }

    // The Mage's tier-4 slot on key 5: "Unlocked" until a pick is made, then
    // Cataclysm or Avatar with its cooldown and cost.
    static void RefreshMageUltimate()
    {
        // Shown only for a Mage whose ultimate is available while a local player exists. Otherwise
        // the slot hides and nothing else is touched.
        var st = RethemePlugin.State;
        var show = ClassGate.IsMage && st.IsUltimateAvailable && Player.m_localPlayer != null;
        Slots[3].Box.gameObject.SetActive(show);
        if (!show) return;

        Set(Slots[3].Key, RethemePlugin.KeyLabel(4));

        // Before a pick, RefreshLocked dims the slot and then the frame is set back to gold, so a
        // gold frame around a dim "Unlocked" label marks a free choice.
        if (!st.HasUltimatePick)
        {
            RefreshLocked(3, "Unlocked");
            Slots[3].Frame.color = UiTheme.Gold;
            if (!_pickPrompted)
            {
                _pickPrompted = true;
                // Point at the surface that has the choice.
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "New abilities available in Spellbook (" + RethemePlugin.SpellbookKeyLabel + ")");
            }

            return;
        }

        _pickPrompted = false;

        var cataclysm = st.UltimatePick == "cataclysm";
        // The remaining cooldown is measured on the wall clock, then added to Time.time so
        // RefreshSlot can compare it like any other timer.
        var inCooldown = st.UltimateCooldownSecondsRemaining(System.DateTimeOffset.UtcNow);
        var c = RethemePlugin.Config;
        var maxEitr = Player.m_localPlayer.GetMaxEitr();

        // Cataclysm costs a fraction of max eitr, so a 0.5 fraction with 200 max eitr shows 100.
        // Avatar shows a cost of 0.
        RefreshSlot(3, cataclysm ? "Cataclysm" : "Avatar", true, Time.time + inCooldown,
            cataclysm ? c.CataclysmCooldownSeconds : c.AvatarCooldownSeconds,
            Player.m_localPlayer.GetEitr(),
            cataclysm ? c.CataclysmEitrFraction * maxEitr : 0f);
    }

    // The Necromancer's tier-4 slot: Final Oath or Lich Form, no cost.
    static void RefreshNecromancerUltimate()
    {
        // Unlike the Mage version, it doesn't check the class here; it is called only from the
        // Necromancer branch of Refresh.
        var st = RethemePlugin.State;
        var show = st.IsUltimateAvailable && Player.m_localPlayer != null;
        Slots[3].Box.gameObject.SetActive(show);
        if (!show) return;

        Set(Slots[3].Key, RethemePlugin.KeyLabel(4));

        if (!st.HasUltimatePick)
        {
            RefreshLocked(3, "Unlocked");
            Slots[3].Frame.color = UiTheme.Gold;
            if (!_pickPrompted)
            {
                _pickPrompted = true;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "New abilities available in Spellbook (" + RethemePlugin.SpellbookKeyLabel + ")");
            }

            return;
        }

        _pickPrompted = false;

        var inCooldown = st.UltimateCooldownSecondsRemaining(System.DateTimeOffset.UtcNow);
        var finalOath = st.UltimatePick == "final_oath";
        var cfg = NecromancerGame.Config;
        // Passes 0 for both eitr and cost, so only the cooldown can change the slot's look.
        RefreshSlot(3, finalOath ? "Final Oath" : "Lich Form", true, Time.time + inCooldown,
            finalOath ? cfg.FinalOathCooldownSeconds : cfg.LichCooldownSeconds, 0f, 0f);
    }

    // The Warrior's tier-4 slot: Shield-Wall or Warlord, no cost.
    static void RefreshWarriorUltimate()
    {
        // Same flow as the Necromancer's tier-4 slot, with the Warrior's picks and cooldowns.
        var st = RethemePlugin.State;
        var show = st.IsUltimateAvailable && Player.m_localPlayer != null;
        Slots[3].Box.gameObject.SetActive(show);
        if (!show) return;

        Set(Slots[3].Key, RethemePlugin.KeyLabel(4));

        if (!st.HasUltimatePick)
        {
            RefreshLocked(3, "Unlocked");
            Slots[3].Frame.color = UiTheme.Gold;
            if (!_pickPrompted)
            {
                _pickPrompted = true;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "New abilities available in Spellbook (" + RethemePlugin.SpellbookKeyLabel + ")");
            }

            return;
        }

        _pickPrompted = false;

        var inCooldown = st.UltimateCooldownSecondsRemaining(System.DateTimeOffset.UtcNow);
        var shieldWall = st.UltimatePick == "shield_wall";
        var cfg = WarriorGame.Config;
        RefreshSlot(3, shieldWall ? "Shield-Wall" : "Warlord", true, Time.time + inCooldown,
            shieldWall ? cfg.ShieldWallCooldownSeconds : cfg.WarlordCooldownSeconds, 0f, 0f);
    }

    // The Berserker's tier-4 slot: Bloodbath or Last Stand, no cost.
    static void RefreshBerserkerUltimate()
    {
        // Same flow again, with the Berserker's picks and cooldowns.
        var st = RethemePlugin.State;
        var show = st.IsUltimateAvailable && Player.m_localPlayer != null;
        Slots[3].Box.gameObject.SetActive(show);
        if (!show) return;

        Set(Slots[3].Key, RethemePlugin.KeyLabel(4));

        if (!st.HasUltimatePick)
        {
            RefreshLocked(3, "Unlocked");
            Slots[3].Frame.color = UiTheme.Gold;
            if (!_pickPrompted)
            {
                _pickPrompted = true;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "New abilities available in Spellbook (" + RethemePlugin.SpellbookKeyLabel + ")");
            }

            return;
        }

        _pickPrompted = false;

        var inCooldown = st.UltimateCooldownSecondsRemaining(System.DateTimeOffset.UtcNow);
        var bloodbath = st.UltimatePick == "bloodbath";
        var cfg = BerserkerGame.Config;
        RefreshSlot(3, bloodbath ? "Bloodbath" : "Last Stand", true, Time.time + inCooldown,
            bloodbath ? cfg.BloodbathCooldownSeconds : cfg.LastStandCooldownSeconds, 0f, 0f);
    }

    // Huntsman's End: Lone Kill or the pack hunt on the tier-4 slot, locked until picked.
    static void RefreshHuntsEnd(float eitr)
    {
        // Called from the Ranger branch. For a Berserker it hands off to the Berserker's tier-4
        // refresh instead.
        var st = RethemePlugin.State;

        // A Berserker shows her own tier-4 slot.
        if (ClassGate.IsBerserker)
        {
            RefreshBerserkerUltimate();
            return;
        }

        // Keyed on IsHuntsEndAvailable, not IsUltimateAvailable as the other classes are.
        var show = st.IsHuntsEndAvailable && Player.m_localPlayer != null;
        Slots[3].Box.gameObject.SetActive(show);
        if (!show) return;

        if (!st.HasUltimatePick)
        {
            RefreshLocked(3, "Unlocked");
            Slots[3].Frame.color = UiTheme.Gold;
            Set(Slots[3].Key, RethemePlugin.KeyLabel(4));

            if (!_pickPrompted)
            {
                _pickPrompted = true;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "New abilities available in Spellbook (" + RethemePlugin.SpellbookKeyLabel + ")");
            }

            return;
        }

        _pickPrompted = false;

        var lone = st.UltimatePick == "lone_kill";
        var inCooldown = st.UltimateCooldownSecondsRemaining(System.DateTimeOffset.UtcNow);
        // Both Ranger ultimates take their cost from max eitr through RangerGame.Math, and the
        // slot compares it with current eitr.
        RefreshSlot(3, lone ? "Lone Kill" : "Hunt", true, Time.time + inCooldown,
            lone ? RangerGame.Config.LoneKillCooldownSeconds : RangerGame.Config.PackAttackCooldownSeconds, eitr,
            lone
                ? RangerGame.Math.LoneKillEitrCost(Player.m_localPlayer.GetMaxEitr())
                : RangerGame.Math.HuntsEndEitrCost(Player.m_localPlayer.GetMaxEitr()));
        Set(Slots[3].Key, RethemePlugin.KeyLabel(4));
    }

    /// <summary>
    /// Gives a slot the dim, static look: label set, cost, seconds, wipe and hatch cleared. Callers
    /// that want a hatch or a gold frame set it afterwards.
    /// </summary>
    static void RefreshLocked(int i, string label)
    {
        var s = Slots[i];
        Set(s.Label, label);
        Set(s.Cost, "");
        Set(s.Secs, "");
        s.Frame.color = UiTheme.Dim;
        s.Label.color = UiTheme.Dim;
        s.Cool.fillAmount = 0;
        s.Hatch.enabled = false;
    }

    /// <summary>
    /// readyAt is an absolute Time.time, so remaining turns negative once the ability is ready.
    /// </summary>
    static void RefreshSlot(int i, string label, bool unlocked, float readyAt, float totalCooldown, float eitr, float cost)
    {
        var s = Slots[i];
        // Remaining seconds feed both HudModel's state choice and the wipe fraction.
        var remaining = readyAt - Time.time;
        // The state is the one HudModel computes; the visuals below are only its image.
        var state = HudModel.Slot(unlocked, remaining, eitr, cost);

        // While cooling, the label is blanked so the seconds text can show instead.
        Set(s.Label, state == SlotState.Cooling ? "" : label);
        Set(s.Cost, cost.ToString("0"));

        s.Cool.fillAmount = state == SlotState.Cooling ? HudModel.CooldownFraction(remaining, totalCooldown) : 0f;
        // Under 10 s the seconds show one decimal ("7.3"); from 10 up, whole ("12"). The cost
        // beside it always shows, rounded ("12.6" becomes "13").
        Set(s.Secs, state == SlotState.Cooling ? remaining < 10 ? remaining.ToString("0.0") : remaining.ToString("0") : "");

        s.Hatch.enabled = state == SlotState.NoResource;
        // Only a ready slot is gold with parchment text. Cooling and no-resource both dim it, and
        // no-resource adds the hatch.
        s.Frame.color = state == SlotState.Ready ? UiTheme.Gold : UiTheme.Dim;
        s.Label.color = state == SlotState.Ready ? UiTheme.Parchment : UiTheme.Dim;
    }

    // The companion bar and the ward borrow the stock health bar's sprite and tint.
    // The lookup is tried until the HUD exists, then settles for good: either on the
    // stock sprite or on the flat colour fallback.
    static Sprite? _stockHp, _stockHpAcross;
    /// <summary>
    /// Set once a lookup has settled, whether it found a sprite, found none or threw.
    /// </summary>
    static bool _stockHpTried;
    /// <summary>
    /// The health panel's "border" sprite, found once alongside the stock sprite.
    /// </summary>
    static Sprite? _stockFrame;

    /// <summary>
    /// Returns the cached sprite, or null once settled without one.
    /// </summary>
    static Sprite? StockHpSprite()
    {
        if (_stockHp != null || _stockHpTried) return _stockHp;

        try
        {
            var bar = Hud.instance != null && Hud.instance.m_healthBarFast != null &&
                      Hud.instance.m_healthBarFast.m_bar != null
                ? Hud.instance.m_healthBarFast.m_bar.GetComponent<Image>()
                : null;
            // A success caches the colour, the turned gradient and the frame in one pass, and logs
            // once.
            if (bar != null && bar.sprite != null)
            {
                _stockHp = bar.sprite;
                // Replaces the default tint set where the field is declared.
                _stockHpColor = bar.color;
                _stockHpTried = true;
                _stockHpAcross = AcrossWidth(bar.sprite);
                _stockFrame = FindStockFrame();
                RethemePlugin.Logger.LogInfo($"[hud] companion bar uses the stock health sprite '{_stockHp.name}' {_stockHp.rect.width:0}x{_stockHp.rect.height:0}, colour #{ColorUtility.ToHtmlStringRGBA(bar.color)}");
            }
            else if (Hud.instance != null)
            {
                _stockHpTried = true;
                RethemePlugin.Logger.LogInfo("[hud] stock health bar has no sprite; companion bar stays flat colour");
            }
        }
        catch (Exception e)
        {
            _stockHpTried = true;
            RethemePlugin.Logger.LogWarning("[hud] stock health sprite unavailable: " + e.Message);
        }

        return _stockHp;
    }

    // The stock bar's gradient runs down its height; the companion bar fills upwards,
    // so each row is averaged into one step of a strip that runs along x.
    static Sprite? AcrossWidth(Sprite stock)
    {
        // The stock texture may not be readable from the CPU, so it is copied through a temporary
        // RenderTexture into a readable texture. The previous active RenderTexture is restored and
        // the temporary released before any pixels are used.
        try
        {
            var source = stock.texture;
            var area = stock.textureRect;
            // Sized to the whole texture, because the sprite may be one region of an atlas.
            var rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source, rt);
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            var readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            readable.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);

            // The sprite's region within the texture, rounded to whole pixels.
            var w = Mathf.RoundToInt(area.width);
            var h = Mathf.RoundToInt(area.height);
            var x0 = Mathf.RoundToInt(area.x);
            var y0 = Mathf.RoundToInt(area.y);

            // The strip is h pixels wide and 4 tall. Column i is the average colour of sprite row
            // h−1−i, so the sprite's top row becomes the strip's left end. A 64×16 sprite yields a
            // 16×4 strip.
            var turned = new Texture2D(h, 4, TextureFormat.RGBA32, false);
            turned.wrapMode = TextureWrapMode.Clamp;
            turned.filterMode = FilterMode.Bilinear;
            for (var i = 0; i < h; i++)
            {
                var sum = Color.clear;
                for (var x = 0; x < w; x++)
                    sum += readable.GetPixel(x0 + x, y0 + (h - 1 - i));
                // Averages all channels, alpha included, over the w pixels of the row.
                var average = sum / w;
                for (var y = 0; y < 4; y++)
                    turned.SetPixel(i, y, average);
            }

            turned.Apply();
            // The readable copy is no longer needed; the turned texture lives on inside the
            // returned sprite.
            UnityEngine.Object.Destroy(readable);
            RethemePlugin.Logger.LogInfo($"[hud] companion bar gradient turned across the width ({h} steps)");
            return Sprite.Create(turned, new Rect(0f, 0f, turned.width, turned.height), new Vector2(0.5f, 0.5f), 100f);
        }
        catch (Exception e)
        {
            // On failure, callers fall back to the stock sprite as it is.
            RethemePlugin.Logger.LogWarning("[hud] could not read the stock bar texture, keeping it stretched: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Searches inactive children too, and returns the first image named "border" that has a
    /// sprite.
    /// </summary>
    static Sprite? FindStockFrame()
    {
        var panel = Hud.instance != null && Hud.instance.m_healthPanel != null
            ? Hud.instance.m_healthPanel.transform
            : null;
        if (panel == null) return null;

        foreach (var img in panel.GetComponentsInChildren<Image>(true))
            if (img.name == "border" && img.sprite != null)
                return img.sprite;

        return null;
    }

    /// <summary>
    /// Runs the lookup if needed, then returns the stock bar's colour, or the theme HP colour when
    /// no stock sprite exists.
    /// </summary>
    static Color StockHpTint()
    {
        StockHpSprite();
        return _stockHp != null ? _stockHpColor : UiTheme.Hp;
    }

    /// <summary>
    /// stockTint applies only when a stock sprite exists, and flat only when it doesn't.
    /// </summary>
    static void ApplyStockHpLook(Color stockTint, Color flat)
    {
        var stock = StockHpSprite();
        if (stock != null)
        {
            // Prefers the gradient turned across the width, falling back to the plain stock
            // sprite.
            _chipHp.sprite = _stockHpAcross != null ? _stockHpAcross : stock;
            _chipHp.type = Image.Type.Simple;
            _chipHp.color = stockTint;
            // The stock bar's own border frame sits around the companion fill too.
            if (_stockFrame != null && _chipHpFrame.sprite != _stockFrame)
            {
                // The frame is switched to the sliced stock border once; later calls see the same
                // sprite and skip it.
                _chipHpFrame.sprite = _stockFrame;
                _chipHpFrame.type = Image.Type.Sliced;
            }
        }
        else
        {
            _chipHp.color = flat;
        }
    }

    // The pet's ward drawn on the companion HP bar itself, up to the ward's share
    // of its maximum, in the same blue as the player's own ward.
    static void SetShield(bool mage)
    {
        // Non-Mage companions never show a pet ward.
        if (!mage)
        {
            _chipShield.enabled = false;
            _chipShieldBase.enabled = false;
            return;
        }

        // A ward of 25 against a maximum of 100 gives 0.25, so the ward and its backing cover the
        // bottom quarter of the HP track. A zero maximum gives 0 rather than a division.
        var shown = PetManager.ShownShieldMax > 0f
            ? Mathf.Clamp01(PetManager.ShownShield / PetManager.ShownShieldMax)
            : 0f;
        if (PetManager.Current == null || shown <= 0.001f)
        {
            // No ward up: the backing reads as the plain stock HP track again.
            _chipShield.enabled = false;
            _chipShieldBase.enabled = false;
            return;
        }

        var shieldRt = _chipShield.rectTransform;
        shieldRt.anchorMin = new Vector2(0f, 0f);
        shieldRt.anchorMax = new Vector2(1f, shown);
        shieldRt.offsetMin = shieldRt.offsetMax = Vector2.zero;

        // A dark backing under the ward, up to the same level.
        var baseRt = _chipShieldBase.rectTransform;
        baseRt.anchorMin = new Vector2(0f, 0f);
        baseRt.anchorMax = new Vector2(1f, shown);
        baseRt.offsetMin = baseRt.offsetMax = Vector2.zero;
        _chipShieldBase.enabled = true;

        // Uses the turned stock gradient when there is one, keeping the ward's texture matched to
        // the HP fill.
        if (_stockHpAcross != null) _chipShield.sprite = _stockHpAcross;
        _chipShield.color = WardBlue;
        _chipShield.enabled = true;
    }

    // The companion's health as a number, with a thin line at the fill's edge.
    static void SetValueMarker(float hp, string text, bool shieldUp = false)
    {
        // While the ward is up the line keeps clear and the number carries the reading alone.
        _chipLine.enabled = text.Length > 0 && !shieldUp;
        // An empty text hides the line, and the number's position is left where it was.
        Set(_chipHpText, text);
        // Nothing below applies without a number to place.
        if (text.Length == 0) return;

        hp = Mathf.Clamp01(hp);
        var rt = _chipLine.rectTransform;
        rt.anchorMin = new Vector2(0f, hp);
        rt.anchorMax = new Vector2(1f, hp);
        rt.offsetMin = new Vector2(0f, -0.5f);
        rt.offsetMax = new Vector2(0f, 0.5f);

        // The bar spans 55 to 167 on the 171px chip; the number rides just above the
        // marker, clamped so it stays inside the bar at either end.
        const float barBottomY = 55f;
        const float barTopY = 167f;
        // At hp 0.5 the marker sits at 55 + 0.5×112 = 111, and the number spans 112 to 126. At hp
        // 1.0 the marker clamps to 153, so the number ends at 168, just inside the chip. At hp 0
        // it sits at 55.
        var markerY = barBottomY + hp * (barTopY - barBottomY);
        markerY = Mathf.Clamp(markerY, barBottomY, barTopY - 14f);
        var textRt = _chipHpText.rectTransform;
        textRt.offsetMin = new Vector2(0f, markerY + 1f);  // 1px of daylight above the line
        textRt.offsetMax = new Vector2(0f, markerY + 15f);
    }

    // The companion chip tracks the Ranger's Wolf, the Necromancer's Revenant or the
    // Mage's pet: a live companion shows its glyph and its health as fill and number;
    // a recovering one shows the seconds until it returns; a fallen one is drawn dim.
    static void RefreshChip(bool wolf, bool revenant = false)
    {
        // The Revenant overrides the wolf, which overrides the Mage pet. Each source brings its
        // life record, live character and clock.
        var life = revenant ? NecromancerGame.Kit.Revenant : wolf ? RangerGame.Kit.Wolf : PetManager.Life;
        var character = revenant ? NecromancerGame.RevenantChar : wolf ? WolfManager.Current : (Character?)PetManager.Current;
        var now = revenant ? NecromancerGame.Now : wolf ? RangerGame.Now : PetManager.Now;
        // From here on, wolf means any non-pet companion: its symbol is drawn white and it never
        // counts as shielded.
        wolf = wolf || revenant;
        var state = HudModel.Chip(life.Active, life.Fallen(now));

        _chipSymbol.sprite = revenant ? UiTheme.RevenantIcon : wolf ? UiTheme.WolfIcon : UiTheme.PetIcon;
        _chipSymbol.rectTransform.localScale = revenant ? Vector3.one : wolf ? new Vector3(0.85f, 0.85f, 1f) : Vector3.one;

        // With a live character, HP and max come from it. Without one, the life record's
        // HealthFraction is used against a max of 1.
        double chipHp = character != null ? character.GetHealth() : life.HealthFraction;
        double chipMaxHp = character != null ? character.GetMaxHealth() : 1.0;
        var fillFraction = HudModel.MinionHpFill(chipHp, chipMaxHp);

        switch (state)
        {
            case ChipState.Active:
                SetFillUp(_chipHp, fillFraction);
                // Healthy fills in the stock bar's own tint; hurt and critical in theirs.
                var band = HudModel.MinionBand(chipHp, chipMaxHp);
                var hpFill = band switch
                {
                    MinionHpBand.Hurt => UiTheme.HpHurt,
                    MinionHpBand.Healthy => UiTheme.Hp,
                    _ => UiTheme.HpCritical,
                };
                // A healthy companion takes the stock bar's tint. Hurt and critical use the
                // theme's colours whether or not a stock sprite exists.
                ApplyStockHpLook(band == MinionHpBand.Healthy ? StockHpTint() : hpFill, hpFill);
                _chipSymbol.color = wolf ? Color.white : UiTheme.Parchment;
                Set(_chipCount, "");
                _chipSymbol.enabled = _chipSymbol.sprite != null;
                var shielded = !wolf && character != null && PetManager.ShownShield > 0.01f;
                // The HP number rounds up, so 12.1 HP reads "13". With the pet ward up, only the
                // line is hidden; the number still moves with the fill.
                SetValueMarker(fillFraction, Mathf.CeilToInt((float) chipHp).ToString(), shielded);
                break;

            case ChipState.Fallen:
                // An empty bar with the whole seconds until the companion returns.
                SetFillUp(_chipHp, 0f);
                _chipSymbol.enabled = false;
                SetValueMarker(0, "");
                // The seconds until return come from the life record and are turned into whole
                // seconds by CompanionChipText.
                Set(_chipCount, CompanionChipText.WholeSeconds(life.SecondsUntilReady(now)).ToString());
                break;

            default:
                // A companion that is not out keeps its last fill, in grey, with no number.
                SetFillUp(_chipHp, fillFraction);
                // Grey in the stock sprite's place, dim without it.
                ApplyStockHpLook(new Color(0.5f, 0.5f, 0.5f, 1f), UiTheme.Dim);
                // The dim symbol and grey fill together mark a companion that is neither active
                // nor fallen.
                _chipSymbol.color = UiTheme.Dim;
                Set(_chipCount, "");
                _chipSymbol.enabled = _chipSymbol.sprite != null;
                SetValueMarker(fillFraction, "");
                break;
        }
    }

    // The strip's segments are cut on whole screen pixels, measured again only when
    // the resolution changes.
    static void SnapXpSegments()
    {
        // Skips when the strip is missing or the screen size is unchanged since the last snap.
        if (_xpStrip == null || (_snapW == Screen.width && _snapH == Screen.height)) return;
        _xpStrip.GetWorldCorners(Corners);
        // A null camera treats world points as screen points, as on an overlay canvas. side is the
        // strip's left edge in pixels and width its width in pixels.
        var side = RectTransformUtility.WorldToScreenPoint(null, Corners[0]).x;
        var width = RectTransformUtility.WorldToScreenPoint(null, Corners[3]).x - side;
        var barWidth = _xpStrip.rect.width;
        // Too narrow or degenerate: the snap size isn't recorded, so the next refresh tries again.
        if (width < 100f || barWidth < 1f) return;
        // Local units per screen pixel. For a 600-unit strip drawn 900 px wide from pixel 510,
        // segment 0 spans pixels 512 to 553, which becomes offsets of 1.33 to 28.67 units.
        var perPx = barWidth / width;
        const int n = 20;
        for (var i = 0; i < n; i++)
        {
            // The 2px inset is in final screen pixels, rounded so the seam falls on a whole px.
            var left = Mathf.Round(side + width * i / n) + 2f;
            // Rounding the segment edges before the inset puts each seam on a whole pixel, leaving
            // a 4-pixel gap between neighbours.
            var right = Mathf.Round(side + width * (i + 1) / n) - 2f;
            var r = SegRect[i];
            if (r == null) return; // strip rebuilt under us: next resolution change remeasures
            // Both anchors collapse onto the strip's left edge, so the offsets become absolute
            // positions from it.
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(0f, 1f);
            r.offsetMin = new Vector2((left - side) * perPx, 0f);
            r.offsetMax = new Vector2((right - side) * perPx, 0f);
        }

        // Recorded only after every segment is set, so an interrupted pass is redone.
        _snapW = Screen.width;
        _snapH = Screen.height;
    }

    // Character level and progress: the fill toward the next level with the rested
    // block past it. At the ceiling the strip shows mastery points instead, in the
    // ceiling's metal and without a rested block.
    static void RefreshStrip(CharacterState st, MageConfig cfg, int rank, int level)
    {
        // Snapping comes first, so the fills below are drawn into the current segment rectangles.
        SnapXpSegments();
        var active = st.ActiveState;

        // The rank names come from the active class definition when there is one, else from
        // config, indexed by rank.
        Set(_level, $"Lv {level}  {(st.ActiveDefinition?.RankNames ?? cfg.RankNames)[rank]}");

        // At the ceiling, mastery points replace XP. A completed mastery fills every segment, and
        // the rested bands are zeroed.
        if (st.AtCeiling)
        {
            var (cur, lim) = st.MasteryPointProgress;
            var maxed = st.MasteryComplete;
            var p = maxed ? 1f : (float)HudModel.Fraction(cur, lim);
            HudModel.XpSegments(p, p, SegFillValue, SegRestedValue);
            var masteryMetal = MasteryMetal.ForCeiling(st.Ceiling);
            AppliedMetalId = masteryMetal.Id;
            // The painted full texture wins when present; otherwise a texture made for the
            // ceiling's metal is used.
            var metalTexture = HudSprites.Full != null ? HudSprites.Full : HudSprites.MetalTexture(masteryMetal);
            for (var i = 0; i < 20; i++)
            {
                SetFill(SegFill[i], 0f, SegFillValue[i]);
                if (SegFill[i].texture != metalTexture) SegFill[i].texture = metalTexture;
                SegFill[i].color = Color.white; // the colour is baked into the band textures
                SetFill(SegRested[i], 0f, 0f);
            }

            _xpHatch.enabled = false;
            Set(_xpText, MasteryText.Strip(st.PointsEarned, st.MasteryPointLimit, st.PointsAvailable, st.MasteryComplete));
            return;
        }

        // XP past the current level's threshold, shown against that level's cost. XP 1250 with a
        // threshold of 1000 and a cost of 500 reads "250/500".
        var toLevel = (active?.ClassXp ?? 0) - st.Threshold(level);
        var cost = cfg.CostForLevel(level);
        var fill = (float)HudModel.Fraction(toLevel, cost);
        // The second argument is where the rested band ends, the fill plus the rested share.
        HudModel.XpSegments(fill, fill + HudModel.RestedSegment(fill, st.RestedPool, cost), SegFillValue, SegRestedValue);

        for (var i = 0; i < 20; i++)
        {
            SetFill(SegFill[i], 0f, SegFillValue[i]);
            // The XP tint and full texture are reapplied each time, which undoes the white colour
            // and metal texture left by the ceiling branch.
            SegFill[i].color = HudSprites.Tint(HudSprites.Full, UiTheme.Xp);
            if (SegFill[i].texture != HudSprites.Full) SegFill[i].texture = HudSprites.Full;
            // In each segment the rested band starts where the fill stops.
            SetFill(SegRested[i], SegFillValue[i], SegFillValue[i] + SegRestedValue[i]);
        }

        _xpHatch.enabled = false;

        // The rested pool is appended only when positive.
        Set(_xpText, st.RestedPool > 0 ? $"{toLevel}/{cost}  Rested XP +{st.RestedPool}" : $"{toLevel}/{cost}");
    }

    /// <summary>
    /// Builds a (w×2)×(h×2) soft mist texture. Its alpha is a rounded-rectangle falloff, inset by
    /// pad from the edges, times two octaves of Perlin noise offset by seed.
    /// </summary>
    static Sprite MakeCloudSprite(int w, int h, int pad, int seed)
    {
        // A soft-edged rounded body with a feathered rim, textured with noise rather
        // than gradient-flat; built at 2x so it stays smooth when stretched.
        const int Scale = 2;
        var width = w * Scale;
        var height = h * Scale;
        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[width * height];
        // Half extents of the cloud body. BuildCloud's 296×110 with pad 28 gives hx 120 and hy 27.
        var hx = w * 0.5f - pad;
        var hy = h * 0.5f - pad;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var fx = (x + 0.5f) / Scale - w * 0.5f;   // back to the 1x pixel space
            var fy = (y + 0.5f) / Scale - h * 0.5f;
            const float cor = 20f;                    // larger radius = bigger edge fade
            var qx = Mathf.Abs(fx) - (hx - cor);
            var qy = Mathf.Abs(fy) - (hy - cor);
            // Signed distance to a rounded rectangle of half size (hx, hy) with corner radius 20:
            // negative inside, positive outside.
            var sd = new Vector2(Mathf.Max(qx, 0), Mathf.Max(qy, 0)).magnitude
                     + Mathf.Min(Mathf.Max(qx, qy), 0) - cor;
            // Outside, alpha fades as exp(−sd²/90), about 0.33 at 10 px out. Inside, it falls from
            // 1 at the edge but never below 0.55, a floor reached about 2.9 px in.
            var soft = sd > 0 ? Mathf.Exp(-(sd * sd) / 90f) : Mathf.Max(Mathf.Exp(-(sd * sd) / 14f), 0.55f);
            var noise = Mathf.PerlinNoise(x * 0.035f + seed, y * 0.05f + seed * 0.7f) * 0.65f
                        + Mathf.PerlinNoise(x * 0.11f + seed, y * 0.11f) * 0.35f;
            // Noise scales the falloff by 0.25 plus up to 1.10 times the two-octave noise, then
            // the result is clamped to 0 to 1, giving a patchy body.
            var a = Mathf.Clamp01(soft * (0.25f + 1.10f * noise));
            px[y * width + x] = new Color32(255, 255, 255, (byte) (a * 255));
        }
        tex.SetPixels32(px);
        tex.Apply(false, true);
        // 200 pixels per unit offsets the doubled texture size.
        return Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 200f);
    }

    static Image BuildCloud(string name, ref Sprite? cache, int seed)
    {
        // Starts at zero alpha, so the cloud is invisible until RefreshCloud tints it. Size and
        // position are provisional.
        var cloud = NewImage(_root, name, new Color(1f, 0.86f, 0.45f, 0f), new Vector2(-28, -6), new Vector2(234, 110));
        // Generated on the first Build and reused through the ref cache afterwards.
        if (cache == null) cache = MakeCloudSprite(296, 110, 28, seed);
        cloud.sprite = cache;
        // Centred over the tray; RefreshCloud sizes it to the tray's width.
        cloud.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        // x 89 is half of the 178-unit three-slot tray.
        cloud.rectTransform.anchoredPosition = new Vector2(89, 49);
        cloud.transform.SetAsFirstSibling(); // paint under the slot backing, not over it
        return cloud;
    }

    // A breathing mist behind the tray while a stand is up or a free cast is on offer:
    // red for a frenzy, blue for a wall, gold otherwise. Both layers start at zero
    // alpha, so every hidden state shows no cloud.
    static void RefreshCloud()
    {
        // Returns before Build creates the clouds.
        if (_cloudA == null || _cloudB == null) return;
        // revenantImmune holds while the Necromancer's Revenant is immune. A Berserker lineage drops
        // it from the blue wall, leaving the gold hue.
        bool revenantImmune = ClassGate.IsNecromancer && NecromancerGame.RevenantImmuneNow;
        // With a Berserker lineage the Revenant's immunity doesn't count as a wall, so the mist
        // stays gold.
        bool berserkerRevenant = revenantImmune && NecromancerGame.Build?.Lineage == RevenantLineageKind.Berserker;
        var frenzy = ClassGate.IsBerserker && (BerserkerGame.Enraged || BerserkerGame.Immune);
        var wall = (revenantImmune && !berserkerRevenant) || (ClassGate.IsWarrior && WarriorGame.ShieldWallActive);
        var warlord = ClassGate.IsWarrior && WarriorGame.WarlordActive;
        // With nothing to show, the layers are turned off and the level reset, so the next
        // appearance ramps up from zero.
        if (!frenzy && !wall && !warlord && !Spells.FreeCastEnabled)
        {
            _cloudLevel = 0f;
            _cloudA.enabled = _cloudB.enabled = false;
            return;
        }

        _cloudA.enabled = _cloudB.enabled = true;

        // The level rises while something is up and falls when it ends, so a spent
        // stand fades out instead of snapping off.
        var anyUp = frenzy || wall || warlord || Spells.FreeCastReady;
        // Ramps at 3.5 per second up (0 to 1 in about 0.29 s) and 5 per second down (about 0.2 s).
        // A free cast that is enabled but not ready keeps the layers on while the level fades.
        _cloudLevel = Mathf.MoveTowards(_cloudLevel, anyUp ? 1f : 0f,
            Time.unscaledDeltaTime * (anyUp ? 3.5f : 5f));
        var t = Time.unscaledTime;
        // At full level the main layer's alpha swings between about 0.31 and 0.74, and the haze
        // between about 0.21 and 0.64, at different rates and phases.
        var breath = _cloudLevel * 0.85f * (0.62f + 0.25f * Mathf.Sin(t * 2.2f));
        var breath2 = _cloudLevel * 0.85f * (0.50f + 0.25f * Mathf.Sin(t * 1.7f + 2f));
        // Frenzy red takes precedence over wall blue. Warlord and a free cast share the gold.
        var hue = frenzy ? new Color(0.9f, 0.08f, 0.05f, breath)
            : wall ? new Color(0.35f, 0.62f, 1f, breath)
            : new Color(1f, 0.86f, 0.45f, breath);
        var haze = frenzy ? new Color(1f, 0.30f, 0.15f, breath2)
            : wall ? new Color(0.78f, 0.90f, 1f, breath2)
            : new Color(1f, 0.95f, 0.75f, breath2);
        _cloudA.color = hue;
        _cloudB.color = haze;

        // Wider than the tray, which widens when the tier-4 slot shows.
        var trayWidth = Slots[3].Box.gameObject.activeSelf ? CloudTrayWide : CloudTrayNarrow;
        // Both layers are 56 units wider than the tray (234 or 296) and centred on it at y 49.
        foreach (var cloud in new[] { _cloudA, _cloudB })
        {
            cloud.rectTransform.sizeDelta = new Vector2(trayWidth + 56f, 110f);
            cloud.rectTransform.anchoredPosition = new Vector2(trayWidth / 2f, 49f);
        }

        // The two layers breathe against each other.
        var exhale = 1f + 0.025f * Mathf.Sin(t * 1.4f);
        // The scale factor swings from 0.975 to 1.025, and layer B gets its mirror, so one swells
        // while the other shrinks.
        _cloudA.rectTransform.localScale = new Vector3(exhale, exhale, 1f);
        _cloudB.rectTransform.localScale = new Vector3(2f - exhale, 2f - exhale, 1f);
    }

    /// <summary>
    /// Holds one slot's UI parts, all assigned by BuildSlot before any refresh reads them.
    /// </summary>
    class Slot
    {
        public Image Frame = null!, Cool = null!, Hatch = null!;
        public Text Label = null!, Key = null!, Cost = null!, Secs = null!;
        public RectTransform Box = null!;
    }
}
