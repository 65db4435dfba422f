/*
 * Builds and runs a spellbook window as uGUI objects under the game's inventory canvas, plus an
 * icon cloned from the inventory's Skills button that toggles it. Build runs once per inventory
 * instance and keeps the header, tab widgets, list pane and detail pane in static fields. Each
 * redraw goes through Refresh, which empties both panes and calls one page drawer chosen by the
 * tab and the character state. Button callbacks change the static selection and confirmation
 * flags, or call into CharacterState, and then call Refresh, often through Report. Tick must run
 * every frame while the window is open: it closes the window, runs key capture, and redraws only
 * when resting, trophies, tab locks or level change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Retheme.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Retheme.Plugin.Ui;

/// <summary>
/// The spellbook, opened by a button that we add to the inventory screen.
/// </summary>
internal static class SpellbookDialog
{
    /// <summary>
    /// Shared page colours. Req writes Orange and Red again as hex rich-text tags, so the colour
    /// values must change in both places together.
    /// </summary>
    private static readonly Color Orange = new Color32(255, 161, 60, 255);
    private static readonly Color GoldName = new Color32(255, 206, 0, 255);
    private static readonly Color Title = new Color32(255, 183, 92, 255);
    private static readonly Color Red = new Color32(255, 85, 85, 255);
    private static readonly Color Green = new Color32(127, 191, 90, 255);
    private static readonly Color Muted = new Color32(205, 191, 159, 255);
    /// <summary>
    /// Tab indexes into TabNames. Index 0 is talents and 1 is mastery. Index 2, the class page, is
    /// reached through the default branch of the switch in Refresh.
    /// </summary>
    private const int StatsTab = 3;
    private const int KeysTab = 4;
    private const int AboutTab = 5;
    /// <summary>
    /// Six tabs start at x 22 and are 123.6 apart, so the last one starts at 22 + 5 × 123.6 = 640
    /// and ends at 640 + 118 = 758. That is the right end of the 736-wide rule drawn from x 22.
    /// </summary>
    private const float TabWidth = 118f;
    private const float TabStep = 123.6f;
    private static readonly string[] TabNames = { "TALENTS", "MASTERY", "CLASS", "STATS", "KEYBINDS", "ABOUT" };

    /// <summary>
    /// Indexed by rank and clamped with Math.Min, so any rank of 5 or more shows as the last entry.
    /// </summary>
    private static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI" };

    /// <summary>
    /// A null _root means the window is not built yet. _list and _detail are the two panes that
    /// Refresh empties and refills on every redraw.
    /// </summary>
    private static GameObject? _root;
    private static RectTransform? _list;
    private static RectTransform? _detail;
    private static Text? _status;
    /// <summary>
    /// _thrallRaise is set only while the necromancer stats page is drawn. Refresh clears it, so
    /// Tick updates it only while that page is on screen.
    /// </summary>
    private static Text? _rest;
    private static Text? _thrallRaise;
    /// <summary>
    /// Parallel lists where the list index is the tab index. Build fills them once per built
    /// window, and Refresh recolours them by index.
    /// </summary>
    private static readonly List<Image> TabImages = new();
    private static readonly List<Text> TabTexts = new();
    private static Material? _panelMat;
    private static Material? _buttonMat;
    /// <summary>
    /// Vertical position of the general message on most pages. DrawTalents moves it below its
    /// option buttons, and Refresh puts it back to -466 before each draw.
    /// </summary>
    private static int _msgY = -466;
    /// <summary>
    /// Index into KeyBinds.All of the binding that is waiting for a key press, or -1 when no
    /// capture is running.
    /// </summary>
    private static int _capture = -1;
    private static string _message = "";
    /// <summary>
    /// Mastery ranks bought per upgrade since the window was opened, shown as a green "+n" on its
    /// row. Cleared on Open and after a successful mastery reset.
    /// </summary>
    private static readonly Dictionary<string, int> _masteryGain = new();
    /// <summary>
    /// Tick compares these snapshots each frame. They start at -1 and the computed lock mask is
    /// never negative, so the first Tick after a load differs from the snapshot and forces a full
    /// Refresh.
    /// </summary>
    private static int _lastHeld = -1;
    private static int _lastLocks = -1;
    /// <summary>
    /// When set, Resting reports true without asking RestingCheck.
    /// </summary>
    internal static bool ForceResting;
    private static bool _lastResting;
    private static int _lastLevel;
    /// <summary>
    /// Read by LayoutInfoRow. They can be changed and LayoutInfoRow run again to move the row.
    /// </summary>
    internal static float RowShiftX = -14f;
    internal static float SpellbookOffsetX = 8f;
    /// <summary>
    /// White means the Dagaz sprite is used as is. Any other value makes AddIcon and RetintIcon ask
    /// UiTheme.Recolor for a tinted copy.
    /// </summary>
    internal static UnityEngine.Color IconTint = new(1f, 1f, 1f, 1f);
    /// <summary>
    /// OpenLink sets this even when SuppressOpenUrl stops the browser from opening.
    /// </summary>
    internal static string LastOpenedUrl = "";

    /// <summary>
    /// When set, TabLocked reports every tab as open.
    /// </summary>
    internal static bool ForceUnlocked;
    private const int MasteryUnlockLevel = 10;

    private static bool Resting(Player player) => ForceResting || RestingCheck.IsResting(player);

    /// <summary>
    /// Only active objects are searched, so this finds nothing while the window is closed. It
    /// matches any substring of a visible label.
    /// </summary>
    internal static bool Has(string text) => _root != null && _root.GetComponentsInChildren<Text>(false).Any(t => t.text.Contains(text));

    /// <summary>
    /// Invokes the first interactable button, in hierarchy order, whose label starts with the given
    /// text. Because it matches a prefix, "Reset" also matches "Reset to defaults", and whichever
    /// comes first wins. Returns false when the window is not built or no button matches.
    /// </summary>
    internal static bool Click(string label)
    {
        if (_root == null)
        {
            return false;
        }

        foreach (var button in _root.GetComponentsInChildren<Button>(false))
        {
            var text = button.GetComponentInChildren<Text>();
            if (text != null && button.interactable && text.text.StartsWith(label))
            {
                button.onClick.Invoke();
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// The inventory's Info row, kept so LayoutInfoRow can place its buttons again after an offset
    /// changes.
    /// </summary>
    private static Transform? _infoRow;
    private static Image? _spellIcon;

    /// <summary>
    /// Both the flag and the active root are needed. A root destroyed along with its inventory
    /// compares equal to null in Unity, so IsOpen turns false without a call to Close.
    /// </summary>
    internal static bool IsOpen => _open && _root != null && _root.activeSelf;

    /// <summary>
    /// Can be called repeatedly. The window is built only while _root is null, and AddIcon returns
    /// early once the icon exists.
    /// </summary>
    internal static void EnsureBuilt(InventoryGui gui)
    {
        if (gui == null)
        {
            return;
        }

        if (_root == null)
        {
            // A world entered again after a logout has a new inventory; the last one's tabs went with it.
            TabImages.Clear();
            TabTexts.Clear();
            // Built hidden. Open shows it.
            _root = Build(gui);
            _root.SetActive(false);
        }

        AddIcon(gui);
    }

    internal static void Toggle()
    {
        var gui = InventoryGui.instance;
        if (gui == null || Player.m_localPlayer == null)
        {
            return;
        }

        // EnsureBuilt comes first so that IsOpen is checked against a window that exists.
        EnsureBuilt(gui);
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open(gui);
        }
    }

    /// <summary>
    /// Opening resets the confirmations, message and mastery gains, so each visit starts with no
    /// half-finished confirmation.
    /// </summary>
    internal static void Open(InventoryGui gui)
    {
        EnsureBuilt(gui);
        if (_root == null)
        {
            return;
        }

        // Tick closes the window whenever the inventory is hidden, so the inventory is shown
        // first.
        if (!InventoryGui.IsVisible())
        {
            gui.Show(null);
        }

        _open = true;
        _root.SetActive(true);
        // Moves the window to the end of the inventory canvas's children so it is drawn over the
        // stock panels.
        _root.transform.SetAsLastSibling();
        _confirmKeyReset = _confirmReset = _confirmPromotion = false;
        _message = "";
        _masteryGain.Clear();
        Refresh();
    }

    /// <summary>
    /// No lock check happens here. If the tab is locked, Refresh drops back to the talents tab.
    /// Unsaved keybind changes are thrown away.
    /// </summary>
    internal static void SelectTab(int tab)
    {
        StopCapture();
        KeyBinds.Discard();
        _tab = tab;
        _sel = 0;
        _classSel = null;
        _message = "";
        _confirmReset = _confirmPromotion = _confirmKeyReset = false;
        Refresh();
    }

    /// <summary>
    /// Unsaved keybind edits are discarded. Other confirmation flags stay set until Open clears
    /// them.
    /// </summary>
    internal static void Close()
    {
        StopCapture();
        KeyBinds.Discard();
        _confirmKeyReset = false;
        _open = false;
        if (_root != null)
        {
            _root.SetActive(false);
        }
    }

    private static void StopCapture()
    {
        _capture = -1;
        KeyBinds.Capturing = false;
    }

    /// <summary>
    /// Pressing the button of the binding already being captured cancels the capture instead of
    /// starting it again.
    /// </summary>
    private static void BeginCapture(int index)
    {
        if (_capture == index)
        {
            StopCapture();
            _message = "Cancelled.";
            Refresh();
            return;
        }

        _capture = index;
        KeyBinds.Capturing = true;
        _message = "";
        Refresh();
    }

    /// <summary>
    /// TrySet returns an empty string on success. Any other text is the problem, and it is shown as
    /// the message, which DrawKeys colours red. Capture stops in both cases.
    /// </summary>
    internal static void ApplyCapturedKey(KeyCode key, params KeyCode[] modifiers)
    {
        if (_capture < 0)
        {
            return;
        }

        var index = _capture;
        var problem = KeyBinds.TrySet(index, key, modifiers);
        // On success the message reports the binding as it now stands and reminds the player to
        // save.
        _message = problem.Length == 0
            ? $"{KeyBinds.All[index].Label} is now {KeyBinds.Describe(KeyBinds.Current(index))}. Save to keep it."
            : problem;
        KeyBinds.BoundFrame = Time.frameCount;
        StopCapture();
        Refresh();
    }

    /// <summary>
    /// The order matters. Capture is handled before Escape-to-close, so Escape during a capture
    /// cancels only the capture. The change check comes after both.
    /// </summary>
    internal static void Tick()
    {
        if (!IsOpen)
        {
            return;
        }

        if (Player.m_localPlayer == null || !InventoryGui.IsVisible())
        {
            Close();
            return;
        }

        if (_capture >= 0)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // This press was made to leave the capture. Mark it so the inventory
                // underneath does not treat the same keypress as a request to close.
                KeyBinds.EscGuardFrame = Time.frameCount;
                StopCapture();
                _message = "Cancelled.";
                Refresh();
                return;
            }

            // Right-click is refused while capturing and capture carries on. TryRead is not
            // reached in that frame.
            if (Input.GetKeyDown(KeyCode.Mouse1))
            {
                _message = "Left and right mouse buttons are used by the game.";
                Refresh();
                return;
            }

            // When no key is read this frame, capture stays active and is tried again on the next
            // Tick.
            if (KeyBinds.TryRead(out var key, out var modifiers))
            {
                ApplyCapturedKey(key, modifiers);
            }

            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }

        var nowResting = Resting(Player.m_localPlayer);
        var held = HeldTrophies();
        // A change to what can be done has to reload the pages. Otherwise an option stays
        // dimmed after its level is reached and looks broken. The cost stays off this list
        // because it changes every frame on its own.
        int locks = (TabLocked(1) ? 1 : 0) | (TabLocked(2) ? 2 : 0);
        var level = RethemePlugin.State?.Level ?? 0;
        if (nowResting != _lastResting || held != _lastHeld || locks != _lastLocks || level != _lastLevel)
        {
            _lastResting = nowResting;
            _lastHeld = held;
            _lastLocks = locks;
            _lastLevel = level;
            // Returning here skips the thrall update for this frame, but Refresh redraws the stats
            // page and that already calls UpdateThrallRaise.
            Refresh();
            return;
        }
        else
        {
            // Nothing else changed, so only the header is updated instead of the whole dialog.
            RefreshHeaderOnly();
        }

        // _thrallRaise is non-null only while the necromancer stats page is shown, so this runs
        // only on that page.
        if (_thrallRaise != null && NecromancerGame.Build is { } build)
        {
            UpdateThrallRaise(build, Player.m_localPlayer);
        }
    }

    /// <summary>
    /// Only tabs 1 and 2 can be locked. Without a state or a class, both are locked. With a class,
    /// mastery is locked below MasteryUnlockLevel and the class page is open.
    /// </summary>
    internal static bool TabLocked(int tab)
    {
        if (ForceUnlocked || tab is < 1 or > 2)
        {
            return false;
        }
        var state = RethemePlugin.State;
        if (state is null || !state.HasClass)
        {
            return true;
        }

        return tab == 1 && state.Level < MasteryUnlockLevel;
    }

    /// <summary>
    /// Counts the trophy needed for the active class's next promotion, indexed by rank. Returns -1
    /// when there is no class or player, or when the rank is past the end of the trophy list. The
    /// result only feeds Tick's change check.
    /// </summary>
    private static int HeldTrophies()
    {
        var state = RethemePlugin.State;
        var config = RethemePlugin.Config;
        if (state == null || !state.HasClass || Player.m_localPlayer == null)
        {
            return -1;
        }

        var rank = state.ActiveState.Rank;
        return rank >= config.PromotionTrophies.Length
            ? -1
            : Inventory().Count(config.PromotionTrophies[rank]);
    }

    /// <summary>
    /// Searches every loaded sprite by name on each call, and Refresh calls it for every button and
    /// tab. Returns null when no sprite has that name, and callers then fall back to flat colours.
    /// </summary>
    private static Sprite? Stock(string name)
    {
        return UnityEngine.Resources.FindObjectsOfTypeAll<Sprite>()
            .FirstOrDefault(s => s != null && s.name == name);
    }

    /// <summary>
    /// Same lookup over loaded fonts. Callers fall back to UiTheme fonts when it returns null.
    /// </summary>
    private static Font? FontByName(string name)
    {
        return UnityEngine.Resources.FindObjectsOfTypeAll<Font>()
            .FirstOrDefault(f => f != null && f.name == name);
    }

    // --- Layout. ---
    private static GameObject Build(InventoryGui gui)
    {
        // Everything is parented to the inventory's transform, so the window is destroyed along
        // with that inventory.
        var canvas = gui.transform;

        var root = new GameObject("Retheme_Spellbook", typeof(RectTransform), typeof(CanvasGroup));
        var rootRt = (RectTransform)root.transform;
        rootRt.SetParent(canvas, false);
        Stretch(rootRt);

        var darken = Child(rootRt, "darken", Stretch);
        var darkenImg = darken.gameObject.AddComponent<Image>();
        // Nearly transparent and not a raycast target, so it dims nothing and blocks no clicks.
        darkenImg.color = new Color(0f, 0f, 0f, 0.001f);
        darkenImg.raycastTarget = false;

        var panel = Child(rootRt, "panel", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(780f, 850f);
            r.anchoredPosition = Vector2.zero;
        });
        var panelImg = panel.gameObject.AddComponent<Image>();
        // The game's own crafting panel wood, with its own material, so the
        // spellbook matches the stock windows instead of being a flat rectangle.
        panelImg.sprite = Stock("woodpanel_crafting_240");
        panelImg.type = Image.Type.Sliced;
        // The panel itself takes raycasts, so clicks on empty parts of the window do not reach the
        // inventory under it.
        panelImg.raycastTarget = true;
        // Materials taken from the crafting panel's background and repair button. Either is null
        // when its path is not found, and every later use checks for that.
        _panelMat = gui.transform.Find("root/Crafting/Bkg")?.GetComponent<Image>()?.material;
        _buttonMat = gui.transform.Find("root/Crafting/RepairButton")?.GetComponent<Image>()?.material;
        if (_panelMat != null)
        {
            panelImg.material = _panelMat;
        }
        if (panelImg.sprite == null)
        {
            panelImg.color = new Color(0.30f, 0.21f, 0.15f, 1f); // Fallback only.
        }

        var title = Label(panel, "title", "SPELLBOOK", FontByName("Norsebold") ?? UiTheme.Font, 36, Title,
            TextAnchor.UpperCenter, 0f, -22f, 780f, 50f);
        if (title.gameObject.GetComponent<Outline>() == null)
        {
            title.gameObject.AddComponent<Outline>();
        }

        _rest = Label(panel, "rest", "", UiTheme.BodyFont, 17, Muted, TextAnchor.UpperCenter,
            0f, -64f, 780f, 24f);

        for (var i = 0; i < TabNames.Length; i++)
        {
            // The onClick listener runs later, so it needs its own copy of the index. The Child
            // setup lambda runs at once and can read i directly.
            var tabIndex = i;
            var tab = Child(panel, "tab" + i, r =>
            {
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
                r.anchoredPosition = new Vector2(22f + i * TabStep, -92f);
                r.sizeDelta = new Vector2(TabWidth, 40f);
            });
            var tabImage = tab.gameObject.AddComponent<Image>();
            tabImage.color = new Color32(44, 38, 32, 255);
            TabImages.Add(tabImage);
            var shadow = tab.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
            shadow.effectDistance = new Vector2(2f, -2f);
            var button = tab.gameObject.AddComponent<Button>();
            button.targetGraphic = tabImage;
            button.onClick.AddListener(() =>
            {
                StopCapture();
                KeyBinds.Discard();
                _sel = 0;
                _classSel = null;
                _confirmKeyReset = _confirmReset = _confirmPromotion = false;
                // Clicking a locked tab stays on talents. Only the mastery tab explains why, with
                // the unlock level.
                if (TabLocked(tabIndex))
                {
                    if (tabIndex == 1)
                    {
                        _tab = 0;
                        _message = $"Mastery unlocks at level {MasteryUnlockLevel}.";
                    }
                    else
                    {
                        _tab = 0;
                        _message = "";
                    }

                    Refresh();
                    return;
                }

                _tab = tabIndex;
                _message = "";
                Refresh();
            });
            TabTexts.Add(Label(tab, "t", TabNames[i], UiTheme.Font, 17, new Color32(164, 145, 107, 255),
                TextAnchor.MiddleCenter, 0f, 0f, TabWidth, 40f, stretch: true));
        }

        var rule = Child(panel, "rule", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(22f, -140f); // Below the tabs.
            r.sizeDelta = new Vector2(736f, 1f);
        });
        rule.gameObject.AddComponent<Image>().color = new Color32(201, 162, 75, 180);

        // The list is 262 wide from x 22, and the detail pane starts at 22 + 262 + 12 = 296 and is
        // 462 wide, ending at 758 like the rule.
        _list = Child(panel, "list", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(22f, -148f);
            r.sizeDelta = new Vector2(262f, 615f);
        });
        PaneImage(_list);
        _detail = Child(panel, "detail", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(296f, -148f);
            r.sizeDelta = new Vector2(462f, 615f);
        });
        PaneImage(_detail);

        // Anchored to the bottom-left corner, so its y of 16 counts up from the bottom edge.
        _status = Label(panel, "status", "", UiTheme.BodyFont, 17, Muted, TextAnchor.LowerLeft,
            24f, 16f, 700f, 24f, false, bottom: true);

        // Centred at the bottom of the panel.
        Button(panel, "Close", 290f, -783f, 200f, 48f, Orange, Close);

        return root;
    }

    /// <summary>
    /// Translucent black over the item background sprite, or an opaque brown when that sprite is
    /// not loaded.
    /// </summary>
    private static void PaneImage(RectTransform r)
    {
        // A panel has no opaque outer edge of its own, so it gets the game's item background.
        var img = r.gameObject.AddComponent<Image>();
        img.sprite = Stock("item_background");
        img.type = Image.Type.Sliced;
        img.color = new Color32(0, 0, 0, 144); // A translucent well, the same colour the game uses behind items.
        if (img.sprite == null)
        {
            img.color = new Color(0.12f, 0.08f, 0.05f, 0.9f);
        }
    }

    /// <summary>
    /// The icon's name serves as a marker, so repeated EnsureBuilt calls add at most one icon per
    /// inventory. Without an Info row or a Skills button to copy, no icon is added.
    /// </summary>
    private static void AddIcon(InventoryGui gui)
    {
        var info = gui.transform.Find("root/Info");
        if (info == null || info.Find("Retheme_Spellbook_Icon") != null)
        {
            return;
        }

        var stock = info.Find("Skills");
        if (stock == null)
        {
            return;
        }

        // Copy the game's own skills button so it looks, sits and behaves like one.
        var mine = UnityEngine.Object.Instantiate(stock.gameObject, info);
        mine.name = "Retheme_Spellbook_Icon";
        var button = mine.GetComponent<Button>();
        // The clone carries a copy of Skills' click handlers. Replacing the event object drops
        // them, so the icon only toggles the spellbook.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Toggle());
        var tip = mine.GetComponent<UITooltip>();
        if (tip != null)
        {
            tip.m_text = "Spellbook";
            tip.m_topic = "Spellbook";
        }

        // The stock icon visual.
        var stockImage = mine.transform.Find("Icon")?.GetComponent<Image>();

        var dagaz = UiTheme.DagazIcon;
        if (stockImage != null)
        {
            RethemePlugin.Logger.LogInfo($"[ui] stock Skills icon: color {stockImage.color}, material {(stockImage.material != null ? stockImage.material.name + "/" + (stockImage.material.shader != null ? stockImage.material.shader.name : "?") : "none")}, sprite {(stockImage.overrideSprite != null ? stockImage.overrideSprite.name : "none")}, type {stockImage.type}");
        }
        if (stockImage != null && dagaz != null)
        {
            // Use the Skills button's own visual box, so this keeps
            // its position, size and clickable area.
            var rt = stockImage.rectTransform;
            // Worked case: with a 40×40 icon rect and a 64×32 preserve-aspect sprite, side becomes
            // min(40, 40 × 32 / 64) = 20, and the square is 20×20.
            var side = rt.rect.height;
            var s = stockImage.overrideSprite;
            if (stockImage.preserveAspect && s != null)
            {
                // Fit the square inside the stock sprite's aspect.
                side = Mathf.Min(side, rt.rect.width * s.rect.height / s.rect.width);
            }
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(side, side);
            // Skills' button draws its glyph from overrideSprite, not from image.sprite.
            stockImage.overrideSprite = null;
            _spellIcon = stockImage;
            // Recolor can return null, and then the untinted sprite is used.
            stockImage.sprite = IconTint == Color.white ? dagaz : UiTheme.Recolor(dagaz, IconTint) ?? dagaz;
            // Simple preserves the texture's alpha, so its transparent border is kept.
            stockImage.type = Image.Type.Simple;
            stockImage.preserveAspect = true;
            stockImage.color = Color.white;
            stockImage.enabled = true;
        }
        else if (stockImage != null)
        {
            // Without a Dagaz sprite, the stock image is hidden and a single text glyph is drawn
            // instead. The unscaled size 70 and an outline in the fill colour make it heavier.
            stockImage.enabled = false;
            var fillColor = new Color(1f, 1f, 1f, 1f);
            var fill = Label(stockImage.transform, "rune", "D", FontByName("rune") ?? UiTheme.Font, 70, fillColor,
                TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f, stretch: true, scaled: false);
            var outline = fill.gameObject.GetComponent<Outline>() ?? fill.gameObject.AddComponent<Outline>();
            outline.effectColor = fillColor;
            outline.effectDistance = new Vector2(1.6f, -1.6f);
        }

        // Set on both the sprite and the glyph path, so the row is laid out either way.
        _infoRow = info;
        LayoutInfoRow();
    }

    /// <summary>
    /// Button i is placed at -240 + 100 × i + RowShiftX, plus SpellbookOffsetX for the sixth. With
    /// -14 and 8, Texts sits at -254, PVP at 146 and the spellbook icon at 254. Buttons that are
    /// missing are skipped, and each keeps its y.
    /// </summary>
    internal static void LayoutInfoRow()
    {
        if (_infoRow == null)
        {
            return;
        }

        // The stock buttons of the info row and ours, one step of 100 apart,
        // shifted as a whole by RowShiftX and ours by SpellbookOffsetX on top.
        var ours = new[] { "Texts", "Skills", "Trophies", "Achievements", "PVP", "Retheme_Spellbook_Icon" };
        for (var i = 0; i < ours.Length; i++)
        {
            var t = _infoRow.Find(ours[i]) as RectTransform;
            if (t != null)
            {
                t.anchoredPosition = new Vector2(-240 + i * 100 + RowShiftX + (i == 5 ? SpellbookOffsetX : 0f), t.anchoredPosition.y);
            }
        }
    }

    /// <summary>
    /// Applies the current tint to the spellbook icon again.
    /// </summary>
    internal static void RetintIcon()
    {
        if (_spellIcon == null)
        {
            return;
        }

        var dagaz = UiTheme.DagazIcon;
        if (dagaz != null)
        {
            var img = IconTint == Color.white ? dagaz : UiTheme.Recolor(dagaz, IconTint);
            if (img != null)
            {
                _spellIcon.sprite = img;
            }
        }
    }

    /// <summary>
    /// The header is empty while resting and otherwise asks the player to rest. Tick calls this on
    /// frames that do not need a full Refresh.
    /// </summary>
    private static void RefreshHeaderOnly()
    {
        var player = Player.m_localPlayer;
        if (_rest is null || player is null)
        {
            return;
        }

        var resting = Resting(player);
        _rest.text = resting ? "" : "(Rest to Access)";
    }

    // ---------------------------------------------------------------------------
    // Pages
    // ---------------------------------------------------------------------------

    private static bool _open;
    /// <summary>
    /// Rebuilds both panes from scratch. It returns without drawing when the window is not built or
    /// there is no state or player. Page drawers add widgets and callbacks only, and every change
    /// to state goes through a callback that calls Refresh again.
    /// </summary>
    internal static void Refresh()
    {
        if (_root == null || _list == null || _detail == null)
        {
            return;
        }

        var state = RethemePlugin.State;
        var player = Player.m_localPlayer;
        if (state == null || player == null)
        {
            return;
        }

        var resting = Resting(player);

        RefreshHeaderOnly();

        // A locked current tab falls back to talents, for example after a class is cleared or the
        // level drops below the mastery unlock.
        if (_tab != KeysTab && TabLocked(_tab))
        {
            _tab = 0;
        }

        for (var i = 0; i < TabImages.Count; i++)
        {
            var selected = i == _tab;
            // The game's stock button for the selected tab, a flat colour for the others.
            var sprite = selected ? Stock("button") : null;
            if (sprite != null)
            {
                TabImages[i].sprite = sprite;
                TabImages[i].type = Image.Type.Sliced;
                TabImages[i].color = Color.white;
                if (_buttonMat != null)
                {
                    TabImages[i].material = _buttonMat;
                }
            }
            else
            {
                TabImages[i].sprite = null;
                TabImages[i].material = null;
                TabImages[i].color = selected ? new Color32(58, 53, 44, 255) : new Color32(44, 38, 32, 255);
            }
            var greyed = TabLocked(i);
            TabTexts[i].text = TabNames[i];
            TabTexts[i].color = greyed ? new Color32(98, 88, 70, 255)
                : selected ? new Color32(231, 195, 106, 255) : new Color32(164, 145, 107, 255);
        }

        Clear(_list);
        Clear(_detail);
        _thrallRaise = null;
        // DrawRangerStats shrinks the detail pane and adds a wolf pane beside it, so both are
        // undone before any page draws.
        _detail.sizeDelta = new Vector2(462f, 615f);
        var wolfPane = _detail.parent.Find("wolfpane");
        if (wolfPane != null)
        {
            UnityEngine.Object.Destroy(wolfPane.gameObject);
        }
        if (_status != null)
        {
            _status.text = "";
        }
        _msgY = -466;

        // About and Keybinds are drawn before the store-lock and no-class checks, so they stay
        // usable in both cases. They draw their own messages because the general message below is
        // skipped when they return.
        if (_tab == AboutTab)
        {
            DrawAbout();
            return;
        }
        if (_tab == KeysTab)
        {
            DrawKeys();
            return;
        }

        // When the saved data could not be read, no page is drawn that could change it.
        if (RethemePlugin.Store.Locked)
        {
            Text(_detail, "Your saved data could not be read", UiTheme.Font, 30, Red, 24f, -24f, 414f, 80f);
            Text(_detail, "The spellbook is read-only so nothing gets overwritten. Your character and world are untouched.",
                UiTheme.BodyFont, 20, UnityEngine.Color.white, 24f, -120f, 414f, 120f);
            return;
        }

        // With no class, the chooser replaces every game tab.
        if (!state.HasClass)
        {
            DrawClassChooser(state, resting);
            return;
        }

        switch (_tab)
        {
            case 0:
                DrawTalents(state, resting);
                break;
            case 1:
                DrawMastery(state, resting);
                break;
            case StatsTab:
                DrawStats(state);
                break;
            default:
                DrawClassPage(state, resting);
                break;
        }

        // The class page puts the message at -560, below its promotion rows. Other pages use
        // _msgY, which the talents page may have lowered.
        if (_message.Length > 0)
        {
            // The class page's promotion rows reach lower, so its message goes below them.
            Text(_detail, _message, UiTheme.BodyFont, 19, Muted, 24f, _tab == 2 ? -560 : _msgY, 414f, 30f);
        }
    }

    // No class yet: offer the classes to choose from.
    private static void DrawClassChooser(CharacterState state, bool resting)
    {
        Text(_detail, "Choose your class", UiTheme.Font, 36, GoldName, 24f, -14f, 414f, 50f);
        var y = -80;
        foreach (var def in state.AvailableClasses)
        {
            if (!ClassGate.IsOffered(state, def.Id))
            {
                continue;
            }

            var id = def.Id;
            var name = def.DisplayName;
            Button(_detail, name, 24f, y, 414f, 48f, Orange,
                () => Report(ClassSwitch.Switch(id, resting: true), name + " is now your class."));
            y -= 60;
        }

        Text(_detail, "Your keys", UiTheme.Font, 26, GoldName, 24f, y - 20f, 414f, 36f);
        Text(_detail, RethemePlugin.HotkeyHelp(), UiTheme.BodyFont, 19, UnityEngine.Color.white, 24f, y - 58f, 414f, 220f);
        Text(_detail, "Rest at a campfire to change talents later.", UiTheme.BodyFont, 16, Muted, 24f, y - 270f, 414f, 30f);
        // Jumps to the key tab directly without SelectTab, so no capture or pending bind is
        // discarded here.
        Button(_detail, "Change keys", 24f, y - 310f, 414f, 44f, Orange, () =>
        {
            _tab = KeysTab;
            _sel = 0;
            _message = "";
            Refresh();
        });
    }

    internal const string RepoUrl = "https://code.example/spellbook-mod";
    internal const string ReadmeUrl = "https://code.example/spellbook-mod#readme";
    internal const string ThunderstoreUrl = "https://mods.example/spellbook-mod/";
    internal static bool SuppressOpenUrl;

    /// <summary>
    /// The About page draws the message itself, because Refresh returns before the general message
    /// on that tab.
    /// </summary>
    private static void OpenLink(string url)
    {
        LastOpenedUrl = url;
        // Tests set this so that no real browser is opened.
        if (!SuppressOpenUrl)
        {
            Application.OpenURL(url);
        }
        _message = "Opened in your browser.";
        Refresh();
    }

    private static void DrawAbout()
    {
        Text(_list, "New Game Deluxe\n\nVersion 0.4.2\n\nBy Example Studio",
            UiTheme.BodyFont, 19, Muted, 14f, -14f, 234f, 320f);
        Text(_detail, "About", UiTheme.Font, 40, GoldName, 24f, -14f, 414f, 56f);
        Text(_detail, "Found a bug or have an idea? Use the link below to open a browser.",
            UiTheme.BodyFont, 19, UnityEngine.Color.white, 24f, -86f, 414f, 56f);
        Button(_detail, "Report a bug or idea on GitHub", 24f, -150f, 414f, 44f, Orange,
            () => OpenLink(ReadmeUrl));
        Text(_detail, "Updates are posted on Thunderstore.", UiTheme.BodyFont, 19,
            UnityEngine.Color.white, 24f, -216f, 414f, 30f);
        Button(_detail, "Thunderstore", 24f, -254f, 414f, 44f, Orange,
            () => OpenLink(ThunderstoreUrl));
        if (_message.Length > 0)
        {
            Text(_detail, _message, UiTheme.BodyFont, 19, Muted, 24f, -314f, 414f, 40f);
        }
    }

    private static bool _confirmKeyReset;
    /// <summary>
    /// Rows are 44 apart from y -86. The label is drawn 8 lower than its 42-high button so the two
    /// line up in the middle. The reset confirmation replaces the message and Save button while it
    /// is shown.
    /// </summary>
    private static void DrawKeys()
    {
        Text(_list,
            "Select a button on the right to remap.\n\n"
            + "Hold Shift, Ctrl or Alt first to make a combination.\n\n"
            + "Esc cancels.",
            UiTheme.BodyFont, 19, Muted, 14f, -14f, 234f, 320f);

        Text(_detail, "Keybinds", UiTheme.Font, 40, GoldName, 24f, -14f, 414f, 56f);

        var y = -86f;
        for (var i = 0; i < KeyBinds.All.Count; i++)
        {
            var index = i;
            // The row being captured shows a prompt and the selected look. Pressing it again
            // cancels through BeginCapture.
            var capturing = _capture == i;
            Text(_detail, KeyBinds.All[i].Label, UiTheme.BodyFont, 19, UnityEngine.Color.white, 24f, y - 8f, 220f, 34f);
            Button(_detail, capturing ? "Press key..." : KeyBinds.Describe(KeyBinds.Current(i)),
                248f, y, 190f, 42f, Orange, () => BeginCapture(index), look: capturing ? 1 : 0);
            y -= 44f;
        }

        if (_confirmKeyReset)
        {
            Text(_detail, "Are you sure you want to reset to default keybindings?",
                UiTheme.BodyFont, 19, UnityEngine.Color.white, 24f, y - 4f, 414f, 56f);
            Button(_detail, "Reset", 24f, -556f, 200f, 44f, Orange, () =>
            {
                _confirmKeyReset = false;
                StopCapture();
                KeyBinds.ResetAll();
                _message = "Keys reset to their defaults.";
                Refresh();
            });
            Button(_detail, "Cancel", 238f, -556f, 200f, 44f, Orange, () =>
            {
                _confirmKeyReset = false;
                Refresh();
            });
            return;
        }

        if (_message.Length > 0)
        {
            Text(_detail, _message, UiTheme.BodyFont, 19,
                _message.Contains(" is now ") || _message == "Cancelled." || _message.StartsWith("Keys reset") || _message.StartsWith("Changes saved")
                    ? Muted : Red,
                24f, y - 4f, 414f, 56f);
        }

        // Save appears only while KeyBinds has unsaved edits. Leaving the tab or closing the
        // window discards those edits.
        if (KeyBinds.HasPending)
        {
            Button(_detail, "Save Changes", 24f, -504f, 414f, 44f, Orange, () =>
            {
                StopCapture();
                KeyBinds.Save();
                _message = "Changes saved.";
                Refresh();
            });
        }

        Button(_detail, "Reset to defaults", 24f, -556f, 414f, 44f, Orange, () =>
        {
            StopCapture();
            _confirmKeyReset = true;
            Refresh();
        });
    }

    // The passive ladder, and for the necromancer the thrall caps by rank.
    private static void DrawStats(CharacterState state)
    {
        var cid = state.ActiveClassId;
        if (cid == "ranger")
        {
            DrawRangerStats(state.Level);
            return;
        }

        var stats = Passives.StatsFor(cid);
        var level = state.Level;
        if (stats.Count == 0)
        {
            Text(_detail, "Stats", UiTheme.Font, 40, GoldName, 24f, -14f, 414f, 56f);
            Text(_detail, "This class has no passive gains yet.", UiTheme.BodyFont, 21, UnityEngine.Color.white, 24f, -80f, 414f, 90f);
            return;
        }

        var gains = Passives.Ladder(cid);
        var necro = cid == "necromancer";

        // The ladder on the left, with a reached/not-reached split.
        var host = _list!;
        Text(host, $"Current level: {level}", UiTheme.Font, 22, GoldName, 14f, -4f, 236f, 34f);
        if (necro)
        {
            var rules = NecromancerGame.Kit.Rules;
            Text(host, "Base thrall slots by rank", UiTheme.BodyFont, 17, GoldName, 14f, -34f, 236f, 22f);
            var caps = string.Join("   ", rules.ThrallLadder().Select(step => $"{step.Rank}: {step.BaseCap}"));
            Text(host, caps, UiTheme.BodyFont, 16, UnityEngine.Color.white, 14f, -56f, 236f, 24f);
            _thrallRaise = Text(host, "", UiTheme.BodyFont, 17, UnityEngine.Color.white, 14f, -82f, 236f, 40f);
            UpdateThrallRaise(NecromancerBuild.From(state), Player.m_localPlayer);
        }
        var content = necro ? ScrollList(host, 124f, gains.Count * 34f + 8f, out _) : host;
        var y = necro ? 0f : -34f;

        // The divider goes above the first level not reached yet, or below the last one.
        float dividerY = float.NaN;
        for (var i = 0; i < gains.Count; i++)
        {
            var gain = gains[i];
            var reached = gain.Level <= level;
            if (!reached && float.IsNaN(dividerY))
            {
                dividerY = y;
                DrawLevelRule(content, y);
            }
            var color = reached ? new Color32(243, 234, 214, 255) : new Color32(143, 131, 108, 255);
            // The setup lambda runs inside Child, so it reads the current y before y steps down.
            var row = Child(content, "gain" + i, r =>
            {
                r.anchorMin = new Vector2(0f, 1f);
                r.anchorMax = new Vector2(1f, 1f);
                r.pivot = new Vector2(0f, 1f);
                r.anchoredPosition = new Vector2(0f, y);
                r.sizeDelta = new Vector2(0f, 34f);
            });
            Label(row, "lv", $"Lv {gain.Level}", UiTheme.Font, 19, reached ? GoldName : (Color)color,
                TextAnchor.MiddleLeft, 0f, 0f, 0f, 0f, stretch: true).rectTransform.offsetMin = new Vector2(14f, 0f);
            // Routed damage is shown as a flat amount. Every other stat is formatted from tenths
            // by Passives.Signed.
            var gainText = gain.Stat == PassiveStat.RoutedDamage
                ? $"{SignedFlat(gain.FlatDamage)} {Passives.ShortName(gain.Stat)}"
                : $"{Passives.Signed(gain.Stat, gain.Tenths)} {Passives.ShortName(gain.Stat)}";
            Label(row, "what", gainText, UiTheme.BodyFont, 17, (Color)color, TextAnchor.MiddleLeft, 0f, 0f, 0f, 0f,
                stretch: true).rectTransform.offsetMin = new Vector2(76f, 0f);
            y -= 34f;
        }
        if (float.IsNaN(dividerY))
        {
            DrawLevelRule(content, y);
        }

        if (necro)
        {
            DrawNecromancerStats(stats, NecromancerBuild.From(state));
            return;
        }

        Text(_detail, "Passives are awarded on level up.", UiTheme.BodyFont, 16, Muted, 24f, -10f, 414f, 22f);
        var dy = -40f;
        foreach (var stat in stats)
        {
            var tenths = Passives.Total(cid, stat, level);
            var has = Passives.Reached(cid, stat, level);
            Text(_detail, Passives.Name(stat), UiTheme.Font, 26, GoldName, 24f, dy, 414f, 34f);
            var fill = $"{(has ? "Current Bonus: " + Passives.Signed(stat, tenths) : "No gain yet")}   Cap {Passives.Signed(stat, Passives.CapTenths)} at level 50";
            Text(_detail, fill, UiTheme.BodyFont, 19, UnityEngine.Color.white, 24f, dy - 36f, 414f, 26f);
            // The bar is the total in tenths over 150, so 75 fills half. DrawPassiveBar clamps
            // anything above 150 to a full green bar.
            DrawPassiveBar(dy - 68f, tenths / 150f);
            var note = 86f;
            if (stat == PassiveStat.RunCost)
            {
                Text(_detail, "Running drains this much less stamina.", UiTheme.BodyFont, 17, Muted, 24f, dy - 88f, 414f, 24f);
                note = 116f;
            }
            // Each stat takes 116 units, or 146 for run cost, which has an extra line of text.
            dy -= note + 30f;
        }
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark in every locale. "0.##" keeps at most two
    /// decimals, so 3.456 shows as "+3.46" and 5 as "+5".
    /// </summary>
    private static string SignedFlat(float damage)
        => "+" + damage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Called from DrawStats and from every Tick while the page is open, so the raise cost follows
    /// the player's current maximum health. The cost reads zero while lich form is active.
    /// </summary>
    private static void UpdateThrallRaise(NecromancerBuild build, Player player)
    {
        var rules = NecromancerGame.Kit.Rules;
        var nextCost = NecromancerGame.LichActive ? 0f : rules.LifeCost(build, player.GetMaxHealth());
        var text = $"Current thrall cap: {rules.ThrallCap(build)}\n"
                   + $"Raise cost: {nextCost:0.##} HP";
        if (_thrallRaise!.text != text)
        {
            _thrallRaise.text = text;
        }
    }


    /// <summary>
    /// Each stat shows the current total, the total at level 50, and a bar of current over level
    /// 50. Rows are 132 apart, or 114 when Death's Might text is shown, which leaves room for that
    /// block under the list.
    /// </summary>
    private static void DrawNecromancerStats(System.Collections.Generic.IReadOnlyList<PassiveStat> stats, NecromancerBuild build)
    {
        int level = build.Level;
        var deaths = NecromancerText.DeathsMightActive(build, NecromancerGame.Config);
        Text(_detail, "Passives are awarded on level up. Scroll the list for more.", UiTheme.BodyFont, 16, Muted, 24f, -10f, 414f, 22f);
        var dy = -42f;
        foreach (var stat in stats)
        {
            bool flat = stat == PassiveStat.RoutedDamage;
            int tenths = Passives.Total("necromancer", stat, 50);
            float earned = Passives.EarnedFlatDamage("necromancer", stat, 50);
            var cap = flat ? SignedFlat(earned) + " damage" : Passives.Signed(stat, tenths);
            if (stat == PassiveStat.BloodThrift)
            {
                // The same level-50 tenths are also shown as the Siphon rate for GraveFlow.
                cap += $" life cost, {Passives.Signed(PassiveStat.GraveFlow, tenths)} Siphon rate";
            }
            Text(_detail, Passives.Name(stat), UiTheme.Font, 26, GoldName, 24f, dy, 414f, 34f);
            Text(_detail, NecromancerText.PassiveTotalText(stat, level), UiTheme.BodyFont, 19, UnityEngine.Color.white, 24f, dy - 34f, 414f, 44f);
            Text(_detail, $"At level {50}: {cap}", UiTheme.BodyFont, 16, Muted, 24f, dy - 78f, 414f, 24f);
            float fraction = flat
                ? Passives.EarnedFlatDamage("necromancer", stat, level) / earned
                : Passives.Total("necromancer", stat, level) / (float)tenths;
            DrawPassiveBar(dy - 106f, fraction);
            dy -= deaths.Length == 0 ? 132f : 114f;
        }
        Text(_detail, "Combined cap per percentage stat: " + Passives.Percent(Passives.CapTenths), UiTheme.BodyFont, 16, Muted, 24f, dy - 5f, 414f, 24f);
        if (deaths.Length > 0)
        {
            Text(_detail, "Death's Might", UiTheme.Font, 22, GoldName, 24f, dy - 30f, 414f, 24f);
            Text(_detail, deaths, UiTheme.BodyFont, 16, UnityEngine.Color.white, 24f, dy - 55f, 414f, 52f);
        }
    }

    // A level or progress bar: a dark track with a lighter fill over it, like a health bar.
    private static void DrawPassiveBar(float y, float fraction)
    {
        var track = Child(_detail!, "pbar", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(24f, y);
            r.sizeDelta = new Vector2(414f, 12f);
        });
        track.gameObject.AddComponent<Image>().color = new Color32(26, 20, 14, 255);
        var f = Mathf.Clamp01(fraction);
        Child(track, "fill", r =>
        {
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(f, 1f);
            r.offsetMin = r.offsetMax = Vector2.zero;
        }).gameObject.AddComponent<Image>().color = f >= 1f ? Green : (Color)new Color32(192, 200, 208, 255);
    }

    /// <summary>
    /// Levels 1 to 50 are walked twice: once to count passive grants and size the scroll content,
    /// and once to draw them. Companion lines use smaller text.
    /// </summary>
    private static void DrawRangerStats(int level)
    {
        var host = _list!;
        Text(host, $"Current level: {level}", UiTheme.Font, 22, GoldName, 14f, -4f, 236f, 38f);
        // Every level that grants a passive, dimmed until it is reached.
        int shown = 0;
        for (int lv = 1; lv <= 50; lv++)
        {
            if (RangerMath.GrantAt(lv) is { Kind: LevelGrantKind.Passive })
            {
                shown++;
            }
        }

        var content = ScrollList(host, 38f, shown * 38f + 8f, out var scrolls);
        float y = 0f;
        for (int lv = 1; lv <= 50; lv++)
        {
            if (RangerMath.GrantAt(lv) is not { Kind: LevelGrantKind.Passive } grant) continue;
            bool companion = RangerMath.IsCompanionLine(grant.Id);
            var color = level >= lv ? UnityEngine.Color.white : Muted;
            Text(content, $"Lv {lv}", UiTheme.Font, companion ? 15 : 18, color, 14f, y, 52f, 38f).alignment = TextAnchor.MiddleLeft;
            Text(content, Retheme.Core.RangerText.PassiveGain(grant.Id, RangerGame.Config), UiTheme.BodyFont, companion ? 13 : 15, color, 68f, y, 186f, 38f).alignment = TextAnchor.MiddleLeft;
            y -= 38f;
        }

        var shownLine = RangerMath.PassiveLines;
        Text(_detail, scrolls ? "Passives are awarded on level up. Scroll the list for more." : "Passives are awarded on level up.",
            UiTheme.BodyFont, 16, Muted, 24f, -10f, 414f, 22f);
        var passives = RangerGame.Math.Passives(level);
        float yy = -40f;
        foreach (var line in shownLine)
        {
            bool companionLine = RangerMath.IsCompanionLine(line);
            var lineSteps = RangerMath.StepsAt(line, level);
            Text(_detail, Retheme.Core.RangerText.PassiveName(line), UiTheme.Font, companionLine ? 20 : 26, GoldName, 24f, yy, 414f, companionLine ? 26f : 34f);
            Text(_detail, lineSteps == 0 ? "No gain yet" : "Current Bonus: " + Retheme.Core.RangerText.PassiveTotal(line, passives),
                UiTheme.BodyFont, companionLine ? 15 : 19, UnityEngine.Color.white, 24f, yy - (companionLine ? 26f : 36f), 414f, companionLine ? 20f : 26f);
            yy -= companionLine ? 60f : 76f;
        }

        // The Dire Wolf's abilities for this build, in a pane of their own below.
        _detail.sizeDelta = new Vector2(_detail.sizeDelta.x, 316f);
        var wolfPane = Child(_detail.parent, "wolfpane", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(296f, -476f);
            r.sizeDelta = new Vector2(462f, 287f);
        });
        PaneImage(wolfPane);
        var build = RangerGame.Build;
        // With no build, the base values from config are shown.
        var bite = build != null ? RangerGame.Math.WolfBite(build, pounce: false, flank: false, packHunt: false) : RangerGame.Config.WolfBaseBite;
        double pounceSeconds = build != null ? RangerGame.Math.PounceCooldown(build, packHunt: false) : RangerGame.Config.PounceCooldown;
        double rescueSeconds = build != null ? RangerGame.Math.RescueCooldown(build) : RangerGame.Config.RescueCooldown;
        var wy = -10f;
        Text(wolfPane, "Dire Wolf abilities", UiTheme.Font, 22, GoldName, 24f, wy, 414f, 30f); wy -= 36f;
        foreach (var (name, detail) in Retheme.Core.RangerText.WolfAbilities(RangerGame.Config, bite, pounceSeconds, rescueSeconds))
        {
            Text(wolfPane, name, UiTheme.Font, 18, GoldName, 24f, wy, 414f, 24f);
            // Step down by the wrapped text's own height.
            var line = Text(wolfPane, detail, UiTheme.BodyFont, 15, UnityEngine.Color.white, 24f, wy - 24f, 414f, 60f);
            // The next ability starts below the 24-high name, the wrapped text's preferred height
            // (at least 18) and an 8-unit gap.
            wy -= 24f + Mathf.Max(18f, line.preferredHeight) + 8f;
        }
    }


    /// <summary>
    /// The game's own scrollbar, preferably the recipe list's, otherwise any other
    /// scroll view's in the inventory screen.
    /// </summary>
    private static Scrollbar? GameScrollbar()
    {
        // Hidden scroll views are searched too. A view with "Recipe" in its name wins. Any failure
        // is logged and yields null, and ScrollList then builds a view with no scrollbar.
        try
        {
            var gui = InventoryGui.instance;
            if (gui == null)
            {
                return null;
            }

            foreach (var view in gui.GetComponentsInChildren<ScrollRect>(true))
            {
                if (view.verticalScrollbar != null
                    && view.gameObject.name.IndexOf("Recipe", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return view.verticalScrollbar;
                }
            }

            foreach (var view in gui.GetComponentsInChildren<ScrollRect>(true))
            {
                if (view.verticalScrollbar != null)
                {
                    return view.verticalScrollbar;
                }
            }
        }
        catch (Exception ex)
        {
            RethemePlugin.Logger.LogWarning($"[ui] game scrollbar: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// A scroll view inside the pane below <paramref name="top"/>, with a copy of the
    /// game's scrollbar beside it when the content does not fit. Returns the content.
    /// </summary>
    private static RectTransform ScrollList(RectTransform pane, float top, float contentHeight, out bool scrolls)
    {
        var viewHeight = pane.sizeDelta.y - top;
        scrolls = contentHeight > viewHeight;
        var bar = scrolls ? GameScrollbar() : null;
        var barWidth = bar != null ? Mathf.Max(8f, ((RectTransform)bar.transform).rect.width) : 0f;

        var view = Child(pane, "scrollview", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(0f, -top);
            r.sizeDelta = new Vector2(pane.sizeDelta.x - (barWidth > 0f ? barWidth + 6f : 0f), viewHeight);
        });
        // A fully transparent Image gives the view something to hit, so pointer and wheel events
        // over it reach the ScrollRect. The mask clips rows scrolled outside it.
        view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        view.gameObject.AddComponent<RectMask2D>();

        var content = Child(view, "content", r =>
        {
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(0f, Mathf.Max(contentHeight, viewHeight));
        });

        var scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = view;
        scroll.content = content;
        scroll.horizontal = false;
        // Without a game scrollbar, content that overflows still scrolls by wheel or drag, and the
        // view keeps the pane's full width.
        scroll.vertical = scrolls;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40f;
        scroll.inertia = false;

        if (bar != null)
        {
            var go = UnityEngine.Object.Instantiate(bar.gameObject, pane, false);
            go.name = "scrollbar";
            var rt = (RectTransform)go.transform;
            // Anchored to the pane's right edge over its full height. The -top size shrinks it by
            // the header area, and the -top/2 offset centres it in what is left, so it spans
            // exactly the scroll view's height.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(barWidth, -top);
            rt.anchoredPosition = new Vector2(0f, -top / 2f);
            var barComponent = go.GetComponent<Scrollbar>();
            // A new event drops the listeners copied from the game's scrollbar, so dragging the
            // copy moves only this list.
            barComponent.onValueChanged = new Scrollbar.ScrollEvent();
            scroll.verticalScrollbar = barComponent;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }

        return content;
    }

    // The orange line that marks the current level in a ladder.
    private static void DrawLevelRule(RectTransform content, float y)
    {
        Child(content, "here", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(10f, y);
            r.sizeDelta = new Vector2(242f, 2f);
        }).gameObject.AddComponent<Image>().color = Orange;
    }

    private static void Stretch(RectTransform r)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Parented with worldPositionStays false, so the setup's anchors and positions are in the
    /// parent's space. Setup runs before the call returns.
    /// </summary>
    private static UnityEngine.RectTransform Child(UnityEngine.Transform parent, string name, System.Action<UnityEngine.RectTransform> setup)
    {
        var child = new GameObject(name, typeof(RectTransform));
        var childRt = (RectTransform)child.transform;
        childRt.SetParent(parent, false);
        setup(childRt);
        return childRt;
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, so for the rest of this frame the old children
    /// still count in childCount and can still be found by name.
    /// </summary>
    private static void Clear(UnityEngine.RectTransform r)
    {
        for (var i = r.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(r.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Unless stretched, the label hangs from the parent's top centre, or from its bottom-left when
    /// bottom is set. Sizes go through TextScale unless scaled is false.
    /// </summary>
    private static Text Label(UnityEngine.Transform parent, string name, string text, Font font, int size,
        UnityEngine.Color color, TextAnchor anchor, float x, float y, float w, float h,
        bool stretch = false, bool bottom = false, bool scaled = true)
    {
        var child = Child(parent, name, rr =>
        {
            if (stretch)
            {
                Stretch(rr);
                return;
            }
            rr.anchorMin = rr.anchorMax = rr.pivot = bottom ? new Vector2(0f, 0f) : new Vector2(0.5f, 1f);
            rr.anchoredPosition = bottom ? new Vector2(x, y) : new Vector2(x, y);
            rr.sizeDelta = new Vector2(w, h);
        });
        var t = child.gameObject.AddComponent<Text>();
        t.font = font;
        t.fontSize = scaled ? Mathf.RoundToInt(size * TextScale) : size;
        t.color = color;
        t.alignment = anchor;
        t.text = text;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        var outline = child.gameObject.AddComponent<Outline>();
        outline.effectColor = UnityEngine.Color.black;
        outline.effectDistance = new Vector2(1.5f, -1.5f);
        return t;
    }

    /// <summary>
    /// Every scaled size is multiplied by this and rounded, so 36 becomes 31 and 17 becomes 14.
    /// </summary>
    private const float TextScale = 0.85f;
    /// <summary>
    /// Anchored top-left, so x and y count from the parent's top-left corner, with y negative going
    /// down. Text wraps to the width and may run past the height.
    /// </summary>
    private static Text Text(UnityEngine.RectTransform parent, string text, Font font, int size,
        UnityEngine.Color color, float x, float y, float w, float h)
    {
        var child = Child(parent, "text", rr =>
        {
            rr.anchorMin = rr.anchorMax = rr.pivot = new Vector2(0f, 1f);
            rr.anchoredPosition = new Vector2(x, y);
            rr.sizeDelta = new Vector2(w, h);
        });
        var t = child.gameObject.AddComponent<Text>();
        t.font = font;
        t.fontSize = Mathf.RoundToInt(size * TextScale);
        t.color = color;
        t.text = text;
        t.alignment = TextAnchor.UpperLeft;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        var outline = child.gameObject.AddComponent<Outline>();
        outline.effectColor = UnityEngine.Color.black;
        outline.effectDistance = new Vector2(1.5f, -1.5f);
        return t;
    }

    /// <summary>
    /// Rows are 44 high at y -44 × index, spanning the 262-wide list. Right-hand text longer than
    /// 12 characters drops to a smaller size. A dim row stays clickable.
    /// </summary>
    private static void Row(RectTransform list, int index, string left, string right, bool selected, bool dim, Action onClick, Color? rightColor = null)
    {
        var row = Child(list, "row" + index, rr =>
        {
            rr.anchorMin = rr.anchorMax = rr.pivot = new Vector2(0f, 1f);
            rr.anchoredPosition = new Vector2(0f, -index * 44f);
            rr.sizeDelta = new Vector2(262f, 44f);
        });
        var img = row.gameObject.AddComponent<Image>();
        img.color = selected ? (Color)new Color32(201, 138, 43, 255) : new Color(0f, 0f, 0f, 0.001f);
        var button = row.gameObject.AddComponent<Button>();
        button.onClick.AddListener(() => onClick());

        var leftColor = dim ? new Color32(143, 131, 108, 255) : (selected ? (Color32)Color.white : new Color32(233, 224, 207, 255));
        Label(row, "l", left, UiTheme.Font, 20, leftColor, TextAnchor.MiddleLeft, 14f, 0f, 0f, 0f, stretch: true).rectTransform.offsetMin = new Vector2(14f, 0f);
        Label(row, "r", right, UiTheme.Font, right.Length > 12 ? 16 : 20, rightColor ?? leftColor, TextAnchor.MiddleRight, 0f, 0f, 0f, 0f, stretch: true).rectTransform.offsetMax = new Vector2(-14f, 0f);
    }

    /// <summary>
    /// look 0 normal, 1 selected (white label), 2 struck down (grey). A disabled button
    /// with look 0 keeps its shape but is greyed.
    /// </summary>
    private static void Button(UnityEngine.RectTransform parent, string label, float x, float y, float w, float h,
        UnityEngine.Color color, Action onClick, bool enabled = true, int look = 0, Action<bool>? hover = null)
    {
        var child = Child(parent, "btn", rr =>
        {
            rr.anchorMin = rr.anchorMax = rr.pivot = new Vector2(0f, 1f);
            rr.anchoredPosition = new Vector2(x, y);
            rr.sizeDelta = new Vector2(w, h);
        });
        var image = child.gameObject.AddComponent<Image>();
        // The game's stock button sprite and its in-game material.
        image.sprite = Stock("button");
        image.type = Image.Type.Sliced;
        if (_buttonMat != null)
        {
            image.material = _buttonMat;
        }

        // A disabled button with look 1 or 2 keeps that look's colour. Only look 0 greys when
        // disabled.
        image.color = look switch
        {
            2 => new Color(0.45f, 0.45f, 0.45f, 1f),       // Dimmer again for a struck-down grey.
            1 => (Color)new Color32(224, 154, 48, 255),    // A selected option is more vivid.
            _ => enabled ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f), // Disabled = greyed.
        };
        if (image.sprite == null)
        {
            image.color = new Color32(58, 58, 61, 255); // Fallback only.
        }

        var button = child.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.interactable = enabled;
        // The listener is added even when disabled, since Unity's Button does not fire while not
        // interactable.
        button.onClick.AddListener(() => onClick());

        // Reports when the pointer enters or leaves the button.
        if (hover != null)
        {
            var trigger = child.gameObject.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => hover(true));
            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => hover(false));
            trigger.triggers.Add(enter);
            trigger.triggers.Add(exit);
        }

        // Label colours: white for selected, grey for struck down or disabled, and otherwise the
        // colour passed in.
        Label(child, "l", label, UiTheme.Font, 26, look switch { 1 => UnityEngine.Color.white, 2 => (Color)new Color32(140, 140, 140, 255), _ => enabled ? (Color)(Color32)color : (Color)new Color32(140, 140, 140, 255) }, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f, stretch: true);
    }

    /// <summary>
    /// Rich text in Orange when the requirement is met and in Red when it is not.
    /// </summary>
    private static string Req(bool met, string value) => $"<color=#{(met ? "FFA13C" : "FF5555")}>{value}</color>";

    /// <summary>
    /// A 64×64 inventory-style slot with the item icon and the count in its lower-right corner. Any
    /// failure in the icon lookup leaves the slot without an icon.
    /// </summary>
    private static void DrawTrophySlot(string prefab, int have, float x, float y)
    {
        if (_detail == null)
        {
            return;
        }

        var trophySlot = Child(_detail, "trophy", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(64f, 64f);
        });
        var slot = trophySlot.gameObject.AddComponent<Image>();
        // The game's own item background: this is what fills an inventory slot and holds an
        // item, so the slot here reads as one instead of a near-black square.
        slot.sprite = Stock("item_background");
        slot.type = Image.Type.Sliced;
        slot.color = new Color32(0, 0, 0, 176); // A translucent well the game's item backgrounds use, not a black slab.
        Sprite? icon = null;
        try
        {
            icon = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        }
        catch
        {
        }

        if (icon != null)
        {
            var i = Child(trophySlot, "icon", r =>
            {
                Stretch(r);
                r.offsetMin = new Vector2(6f, 6f);
                r.offsetMax = new Vector2(-6f, -6f);
            }).gameObject.AddComponent<Image>();
            i.sprite = icon;
            i.preserveAspect = true;
            i.raycastTarget = false;
            // With none held, the icon is dimmed and the count turns red.
            if (have < 1)
            {
                i.color = new Color(1f, 1f, 1f, 0.35f);
            }
        }

        var count = Label(trophySlot, "n", have.ToString(), UiTheme.Font, 18, have >= 1 ? UnityEngine.Color.white : Red,
            TextAnchor.LowerRight, 0f, 0f, 0f, 0f, stretch: true);
        count.rectTransform.offsetMax = new Vector2(-4f, 0f);
    }

    /// <summary>
    /// Reads Player.m_localPlayer without a null check. Refresh has already returned when there is
    /// no local player.
    /// </summary>
    private static IInventory Inventory()
        => new PlayerInventoryAdapter(Player.m_localPlayer.GetInventory());

    /// <summary>
    /// _classSel null means the class page shows the active class. _sel is the selected row on the
    /// talents and mastery lists, and a tab change resets it to 0.
    /// </summary>
    private static string? _classSel;
    private static int _tab;
    private static int _sel;
    private static bool _confirmPromotion;
    private static bool _confirmReset;

    /// <summary>
    /// Shows the offered classes with their ranks. The selected class's details follow, and then
    /// one of three endings: fully promoted, a switch prompt for another class, or the promotion
    /// requirements and its two-step confirmation for the active class.
    /// </summary>
    private static void DrawClassPage(CharacterState state, bool resting)
    {
        var config = RethemePlugin.Config;
        var classes = state.AvailableClasses.Where(d => ClassGate.IsOffered(state, d.Id)).ToList();
        // A remembered selection that is no longer offered falls back to the active class.
        var selId = _classSel != null && classes.Any(d => d.Id == _classSel) ? _classSel : state.ActiveClassId;

        var i = 0;
        foreach (var def in classes)
        {
            var c = state.GetClass(def.Id);
            var label = c == null ? "New" : $"Rank {Roman[Math.Min(c.Rank, Roman.Length - 1)]}";
            Row(_list!, i++, def.DisplayName, label, def.Id == selId, false,
                () =>
                {
                    _classSel = def.Id;
                    _confirmPromotion = false;
                    _message = "";
                    Refresh();
                },
                def.Id == state.ActiveClassId ? Green : null);
        }

        var sel = classes.First(d => d.Id == selId);
        var isActive = selId == state.ActiveClassId;
        var selState = state.GetClass(selId);
        var rank = selState?.Rank ?? 0;
        var names = sel.RankNames ?? config.RankNames;
        // Names from the class or from config, clamped, so a rank past the end shows the last
        // name.
        var rankName = names[Math.Min(rank, names.Count - 1)];

        Text(_detail!, sel.DisplayName, UiTheme.Font, 36, GoldName, 24f, -10f, 414f, 50f);
        var status = selState == null ? "Not started" : $"Rank {Roman[Math.Min(rank, Roman.Length - 1)]}: {rankName}";
        if (isActive)
        {
            status += $"   (your class, level {state.Level})";
        }

        Text(_detail!, status, UiTheme.BodyFont, 17, Muted, 24f, -62f, 414f, 24f);
        Text(_detail!, ClassText.Blurb(selId), UiTheme.BodyFont, 17, UnityEngine.Color.white, 24f, -92f, 414f, 150f);

        var ult = ClassText.Ultimates(selId);
        if (ult.Count > 0)
        {
            Text(_detail!, "Ultimates", UiTheme.Font, 24, GoldName, 24f, -246f, 414f, 30f);
            Text(_detail!, string.Join("\n", ult.Select(u => $"{u.Key}: {u.Value}")), UiTheme.BodyFont, 17, UnityEngine.Color.white, 24f, -278f, 414f,
                96f);
        }

        Child(_detail!, "classrule", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(24f, -380f);
            r.sizeDelta = new Vector2(414f, 1f);
        }).gameObject.AddComponent<Image>().color = new Color32(201, 162, 75, 120);


        // A rank at or past the trophy list's length counts as fully promoted, the same test
        // HeldTrophies uses.
        if (rank >= config.PromotionTrophies.Length)
        {
            Text(_detail!, $"Fully promoted: you hold the highest rank, {names[names.Count - 1]}. Mastery points are earned instead of levels.",
                UiTheme.BodyFont, 17, UnityEngine.Color.white, 24f, -386f, 414f, 46f);
            if (!isActive)
            {
                Button(_detail!, "Switch to " + sel.DisplayName, 24f, -504f, 414f, 44f,
                    Orange, () => Report(ClassSwitch.Switch(selId, resting), sel.DisplayName + " is now your class."));
            }

            return;
        }

        // names[rank + 1] is safe here, because a class with that many trophy steps is expected to
        // have a name for the following rank.
        var nextName = ClassText.PromotionText(names[rank + 1], config.RankCeilings, rank);
        Text(_detail!, nextName, UiTheme.BodyFont, 17, UnityEngine.Color.white, 24f, -386f, 414f, 46f);
        if (!isActive)
        {
            Text(_detail!, "Switch to " + sel.DisplayName + " to work towards this promotion. Switching needs a rest at a campfire.",
                UiTheme.BodyFont, 17, Muted, 24f, -436f, 414f, 60f);
            Button(_detail!, "Switch to " + sel.DisplayName, 24f, -504f, 414f, 44f, Orange, () =>
                Report(ClassSwitch.Switch(selId, resting), sel.DisplayName + " is now your class."));
            return;
        }

        var inv = Inventory();
        var requiredPrefab = config.PromotionTrophies[rank];
        var requiredName = TrophyName(requiredPrefab);
        var requiredHave = inv.Count(requiredPrefab);
        DrawTrophySlot(requiredPrefab, requiredHave, 374f, -436f);

        var preview = state.PreviewPromotion(inv, resting);
        // A null preview counts as not blocked.
        var blocked = preview is { Blocker: not Failure.None };
        // Confirmation shows only while nothing blocks it. Otherwise the flag is dropped below, so
        // a promotion blocked after the first click needs a new click.
        if (_confirmPromotion && !blocked)
        {
            Text(_detail!, "This uses one " + requiredName + " and cannot be undone.", UiTheme.BodyFont, 17, Muted, 24f, -436f, 340f, 60f);
            Button(_detail!, "Promote", 24f, -504f, 200f, 44f, Orange, () =>
            {
                _confirmPromotion = false;
                // The rank is read before Promote, so MageFeedback gets the rank the player came
                // from.
                var rankBefore = state.ActiveState.Rank;
                var result = state.Promote(inv, resting);
                if (result.Ok)
                {
                    MageFeedback.OnPromoted(state, rankBefore);
                }
                Report(result, "Promoted to " + state.ActiveRankName + ".");
            });
            Button(_detail!, "Cancel", 238f, -504f, 200f, 44f, Orange, () =>
            {
                _confirmPromotion = false;
                Refresh();
            });
            return;
        }
        _confirmPromotion = false;
        var reqText =
            $"Level needed: {Req(state.Level >= state.Ceiling, state.Ceiling.ToString())} (you are level {state.Level})\n" +
            $"Trophy needed: {requiredName} ({Req(requiredHave >= 1, requiredHave + " of 1")})";
        Text(_detail!, reqText, UiTheme.BodyFont, 17, UnityEngine.Color.white, 24f, -436f, 340f, 60f);
        Button(_detail!, "Promote to " + names[rank + 1], 24f, -504f, 414f, 44f, Orange, () =>
        {
            _confirmPromotion = true;
            Refresh();
        }, enabled: !blocked);
    }

    /// <summary>
    /// Returns the item's localized display name, or the prefab name when the item or its name
    /// cannot be found.
    /// </summary>
    private static string TrophyName(string prefab)
    {
        try
        {
            var key = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(key))
            {
                return Localization.instance.Localize(key);
            }
        }
        catch
        {
        }

        return prefab;
    }

    /// <summary>
    /// Rows are dimmed when the tier is not reached, the level 20 tier is lost, or there is no
    /// level 1 pick yet and the row is not the first. Picking takes two clicks: the first marks
    /// _pendingPick and the second selects.
    /// </summary>
    private static void DrawTalents(CharacterState state, bool resting)
    {
        var level = state.Level;
        var cls = state.ActiveState;
        var tiers = state.ActiveDefinition.Tiers;
        if (_sel >= tiers.Count)
        {
            _sel = 0;
        }

        // Tiers are keyed by level, so this checks for a choice at the level 1 tier.
        var hasSignature = cls.Choices.ContainsKey(1);
        for (var i = 0; i < tiers.Count; i++)
        {
            var t = tiers[i];
            var reached = level >= t.Level && cls.Rank >= t.RequiredRank;
            var struck = state.CapstoneLost && t.Level == 20;
            var right = TierLabel(state, t.Level, cls.Choices);
            var index = i;
            Row(_list!, i, $"Lv {t.Level}", right, i == _sel, !reached || struck || (!hasSignature && i > 0),
                () =>
                {
                    _sel = index;
                    _message = "";
                    _pendingPick = null;
                    Refresh();
                });
        }

        var tier = tiers[_sel];
        var isReached = level >= tier.Level && cls.Rank >= tier.RequiredRank && !(state.CapstoneLost && tier.Level == 20);
        cls.Choices.TryGetValue(tier.Level, out var current);

        Text(_detail!, TierLabel(state, tier.Level, cls.Choices), UiTheme.Font, 40,
            isReached ? GoldName : (Color)new Color32(184, 154, 58, 255), 24f, -14f, 414f, 56f);
        var taken = current != null;
        // Option buttons start at y -250 and are 58 apart. With three options they sit at -250,
        // -308 and -366, y ends at -424, and the message goes at -430.
        var y = -250;
        var cfg = RethemePlugin.Config;
        var req = state.CapstoneLost && tier.Level == 20
            ? $"Level up to unlock again." : $"Opens at level {tier.Level}.";
        // Buttons also need rest. Outside a rest they are drawn but disabled, and hovering still
        // shows their text.
        var canPick = isReached && (hasSignature || tier.Level == 1);
        var idle = !isReached
            ? req + " Hover a pick to read it."
            : (current != null ? Describe(state, current, cfg) : "");
        var tip = Text(_detail!, idle, UiTheme.BodyFont, 21, UnityEngine.Color.white, 24f, -80f, 414f, 160f);
        // Options unavailable under the earlier choices are left out.
        var list = tier.Options
            .Where(opt => state.ActiveDefinition.IsOptionAvailable(cls.Choices, tier.Level, opt));
        foreach (var opt in list)
        {
            var name = opt;
            var picked = opt == current;
            // The pending pick is matched by tier and option, and clicking any tier row clears it.
            var pending = _pendingPick is { } pp && pp.Tier == tier.Level && pp.Option == name;
            Button(_detail!, pending ? "Confirm " + Pretty(opt) : Pretty(opt), 24f, y, 414f, 48f, Orange, () =>
            {
                if (!pending)
                {
                    _pendingPick = (tier.Level, opt);
                    _message = "Click again to confirm " + Pretty(opt) + ".";
                    Refresh();
                    return;
                }

                _pendingPick = null;
                var result = state.SelectTalent(tier.Level, opt, resting);
                // The mark is server-state too, so the choice that retires it has to clear it
                // directly rather than waiting on another cast to notice.
                if (result.Ok && state.ActiveClassId == "ranger" && tier.Level == MasteryUnlockLevel && opt != "pinning_shot")
                {
                    RangerGame.Kit.ClearPinning();
                }
                Report(result, Pretty(opt) + " selected.");
            }, canPick && resting, picked ? 1 : (taken ? 2 : 0), tip == null ? null : (System.Action<bool>)(on => { if (tip != null) { tip.text = on ? Describe(state, opt, cfg) : idle; } }));
            y -= 58;
        }
        _msgY = y - 6;
    }

    // The points to spend and a blocked row can be pressed, so it has to show how far it is
    // from the next point. Counted from the same server values, never an estimate.
    private static void DrawMastery(CharacterState state, bool resting)
    {
        var cfg = RethemePlugin.Config;
        var cls = state.ActiveState;
        var ups = state.ActiveDefinition.Upgrades;
        if (_sel >= ups.Count)
        {
            _sel = 0;
        }

        var isMage = state.ActiveClassId == "mage";
        // Only a mage with "caster" at level 1 and "flow" at level 15 passes true to MasteryText.
        var casterFlow = isMage
            && cls.Choices.TryGetValue(1, out var path) && path == "caster"
            && cls.Choices.TryGetValue(15, out var flow) && flow == "flow";

        for (var i = 0; i < ups.Count; i++)
        {
            var index = i;
            var gain = _masteryGain.TryGetValue(ups[i], out var g) && g > 0 ? $" <color=#6FD36F>+{g}</color>" : "";
            Row(_list!, i, MasteryName(ups[i]) + gain, cls.Spent[ups[i]] + "/" + ProgressionConfig.RanksPerUpgrade, i == _sel, false,
                () =>
                {
                    _sel = index;
                    _message = "";
                    Refresh();
                },
                cls.Spent[ups[i]] >= ProgressionConfig.RanksPerUpgrade ? Green : null);
        }

        DrawMasteryStrip(state);

        // A complete rank replaces the points line, lower in the list, because the strip below
        // hides its own counter then.
        if (state.MasteryComplete)
        {
            Text(_list!, $"{state.ActiveRankName} rank complete", UiTheme.BodyFont, 19, UnityEngine.Color.white, 14f, -552f, 236f, 30f);
        }
        else
        {
            Text(_list!, $"Mastery points {state.PointsAvailable} to spend, {state.PointsEarned} earned", UiTheme.BodyFont, 17,
                UnityEngine.Color.white, 14f, -520f, 236f, 50f);
        }

        var name = ups[_sel];
        var spent = cls.Spent[name];
        Text(_detail!, MasteryName(name), UiTheme.Font, 40, GoldName, 24f, -14f, 414f, 56f);
        // Classes not listed here get an empty description.
        var text = state.ActiveClassId switch
        {
            "berserker" => BerserkerText.MasteryTooltip(name, spent, cls.Rank, state.PointsAvailable, BerserkerGame.Config),
            "mage" => MasteryText.Tooltip(name, spent, cls.Rank, state.PointsAvailable, cfg, casterFlow),
            "necromancer" => name == "deaths_might"
                ? NecromancerText.DeathsMightTooltip(spent, cls.Rank, state.PointsAvailable, NecromancerGame.Config)
                : NecromancerText.MasteryTooltip(name, spent, cls.Rank, state.PointsAvailable, NecromancerGame.Config),
            "ranger" => Retheme.Core.RangerText.MasteryTooltip(name, cls.Rank, spent, state.PointsAvailable, RangerGame.Math),
            _ => "",
        };
        Text(_detail!, text, UiTheme.BodyFont, 21, UnityEngine.Color.white, 24f, -80f, 414f, 300f);

        // Blocked when the class rank needed for the next rank of this upgrade is above the
        // current rank.
        var rankBlocked = ClassDefinition.RequiredClassRank(state.ActiveDefinition.UpgradeIndex(name), spent + 1) > cls.Rank;
        Button(_detail!, "Buy rank " + (spent + 1), 24f, -500f, 414f, 44f, Orange,
            () =>
            {
                var result = state.PurchaseMastery(name, resting);
                if (result.Ok)
                {
                    _masteryGain[name] = _masteryGain.TryGetValue(name, out var g) ? g + 1 : 1;
                }
                Report(result, "");
            },
            enabled: resting && spent < ProgressionConfig.RanksPerUpgrade && state.PointsAvailable >= 1 && !rankBlocked);

        // A price of 0 reads as free in both the button and the confirmation.
        var price = state.NextResetPrice;
        if (_confirmReset)
        {
            Text(_detail!, "Reset mastery for " + (price == 0 ? "free" : price + " coins") + "? You get the points back.",
                UiTheme.BodyFont, 18, UnityEngine.Color.white, 24f, -400f, 414f, 60f);
            Button(_detail!, "Reset", 24f, -556f, 200f, 44f, Orange, () =>
            {
                _confirmReset = false;
                var result = state.ResetMastery(resting, Inventory());
                if (result.Ok)
                {
                    _masteryGain.Clear();
                }
                Report(result, "Mastery reset.");
            }, enabled: resting);
            Button(_detail!, "Cancel", 238f, -556f, 200f, 44f, Orange, () =>
            {
                _confirmReset = false;
                Refresh();
            });
            return;
        }
        // The same Muted the other detail-pane text uses.
        Button(_detail!, price == 0 ? "Reset mastery (free)" : $"Reset mastery ({price} coins)", 24f, -556f, 414f, 44f, Muted,
            () =>
            {
                _confirmReset = true;
                Refresh();
            }, enabled: resting);
    }

    private static (int Tier, string Option)? _pendingPick;

    /// <summary>
    /// Underscores become spaces and each word is capitalised, so "some_upgrade" shows as "Some
    /// Upgrade".
    /// </summary>
    private static string MasteryName(string id)
        => id == "deaths_might" ? "Death's Might" : TitleCase(id.Replace('_', ' '));

    /// <summary>
    /// Progress towards the next mastery point at the bottom of the list. It turns into a full
    /// green bar without a counter once the rank's mastery is complete.
    /// </summary>
    private static void DrawMasteryStrip(CharacterState state)
    {
        if (_list == null)
        {
            return;
        }

        var (done, need) = state.MasteryPointProgress;
        var f = state.MasteryComplete ? 1f : HudModel.Fraction(done, need);
        var track = Child(_list, "mbar", r =>
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(14f, -590f);
            r.sizeDelta = new Vector2(234f, 12f);
        });
        track.gameObject.AddComponent<Image>().color = new Color32(26, 20, 14, 255);
        Child(track, "fill", r =>
        {
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(Mathf.Clamp01(f), 1f);
            r.offsetMin = r.offsetMax = Vector2.zero;
        }).gameObject.AddComponent<Image>().color = state.MasteryComplete ? Green : (Color)new Color32(192, 200, 208, 255);
        if (!state.MasteryComplete)
        {
            Text(_list, $"{done} / {need} to the next point", UiTheme.BodyFont, 15, Muted, 14f, -570f, 236f, 20f);
        }
    }

    /// <summary>
    /// Turns a switch result into a CommandResult so both kinds of result share one message path.
    /// </summary>
    private static void Report(SwitchResult r, string ok)
        => Report(r.Ok ? CommandResult.Success() : CommandResult.Fail(r.Reason), ok);

    /// <summary>
    /// Success shows the given text. An ultimate on cooldown gets its own sentence, and any other
    /// failure shows "Failed: " and the reason. The message is logged before the redraw.
    /// </summary>
    private static void Report(CommandResult r, string ok)
    {
        _message = r.Ok ? ok : r.Reason == Failure.UltimateOnCooldown ? "Skill cannot be changed while on cooldown."
            : "Failed: " + r.Reason;
        RethemePlugin.Logger.LogInfo("[spellbook] " + _message);
        Refresh();
    }

    /// <summary>
    /// Fixed names for the usual tier levels. Any other level reads as a generic choice, so 25
    /// gives "Level 25 choice".
    /// </summary>
    private static string TierName(int level, IReadOnlyDictionary<int, string> choices) => level switch
    {
        1 => "Discipline",
        5 => "Element",
        10 => "Spellcraft",
        15 => "Attunement",
        20 => "Signature",
        30 => "Reach",
        40 => "Mastery",
        50 => "Ultimate",
        _ => $"Level {level} choice"
    };

    /// <summary>
    /// Class-specific names come first. Ranger, warrior and necromancer fall back to the generic
    /// names when theirs are null.
    /// </summary>
    private static string TierLabel(CharacterState state, int level, IReadOnlyDictionary<int, string> choices) => state.ActiveClassId switch
    {
        "berserker" => BerserkerText.TierName(level),
        "ranger" => Retheme.Core.RangerText.TierName(level) ?? TierName(level, choices),
        "warrior" => WarriorText.TierName(level) ?? TierName(level, choices),
        "necromancer" => NecromancerText.TierName(level) ?? TierName(level, choices),
        _ => TierName(level, choices),
    };

    /// <summary>
    /// Each class tries its own describer first and falls back along the ?? chain. The
    /// necromancer's final oath is computed from the current build instead of fixed text.
    /// </summary>
    private static string Describe(CharacterState state, string option, MageConfig cfg) => state.ActiveClassId switch
    {
        "berserker" => BerserkerText.Describe(option, BerserkerGame.Config),
        "ranger" => Retheme.Core.RangerText.Describe(option, RangerGame.Config, state.Level, "orange"),
        "warrior" => WarriorText.Describe(option, WarriorGame.Config)
                     ?? TalentText.Describe(option, cfg),
        "necromancer" when option == "final_oath" => DescribeFinalOath(NecromancerBuild.From(state)),
        "necromancer" => NecromancerText.Describe(option, NecromancerGame.Config)
                         ?? RevenantText.Describe(option, NecromancerGame.Config) ?? TalentText.Describe(option, cfg),
        _ => TalentText.Describe(option, cfg),
    };

    private static string DescribeFinalOath(NecromancerBuild build)
    {
        var config = NecromancerGame.Config;
        var rules = NecromancerGame.Kit.Rules;
        // P0 shows the boss factor as a whole percentage, so 0.25 reads as 25 percent.
        return $"Release {rules.FinalOathGhostCount(build)} seeking ghosts. Each ghost deals {rules.FinalOathGhostDamage(build):0.##} spirit damage and applies or refreshes your curse. Bosses take {config.FinalOathBossFactor:P0} damage. {config.FinalOathCooldownSeconds} s shared cooldown.";
    }

    /// <summary>
    /// "pack_ward" is shown as "Ward". Other ids become spaced title case, so "pinning_shot" shows
    /// as "Pinning Shot".
    /// </summary>
    private static string Pretty(string option)
        => TitleCase(option == "pack_ward" ? "ward" : option.Replace('_', ' '));

    /// <summary>
    /// Capitalises the first character of each space-separated word and leaves the rest as is.
    /// Empty words from double spaces are kept.
    /// </summary>
    private static string TitleCase(string s) => string.Join(" ", s.Split(' ').Select(
        w => w.Length == 0 ? w : char.ToUpper(w[0]) + w[1..]));
}
