/*
 * Builds a temporary full-screen overlay that shows each letter A to Z twice, once in a loaded
 * font named "rune" and once in one named "Norsebold", with a caption under each pair. It then
 * saves a screenshot under the BepInEx root and removes the overlay. Run must be started as a
 * Unity coroutine, because it waits between steps with WaitForSeconds.
 */
namespace Retheme.Plugin;

internal static class UiRuneSheet
{
    internal static System.Collections.IEnumerator Run()
    {
        // FindObjectsOfTypeAll also returns loaded assets that are not in a scene, so fonts are
        // matched by name. No match leaves null, which the font choice below replaces with the
        // theme font.
        var runeFont = System.Linq.Enumerable.FirstOrDefault(
            UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>(), f => f != null && f.name == "rune");
        var serifFont = System.Linq.Enumerable.FirstOrDefault(
            UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>(), f => f != null && f.name == "Norsebold");
        var speakFont = Ui.UiTheme.Font;

        var go = new UnityEngine.GameObject("Retheme_RuneSheet",
            typeof(UnityEngine.Canvas), typeof(UnityEngine.UI.CanvasScaler));
        var canvas = go.GetComponent<UnityEngine.Canvas>();
        canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
        // An overlay canvas with sortingOrder 5000 draws above overlay canvases with a lower
        // order.
        canvas.sortingOrder = 5000;
        var scaler = go.GetComponent<UnityEngine.UI.CanvasScaler>();
        // Positions and sizes below are in 1920x1080 reference units and scale with the real
        // screen.
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new UnityEngine.Vector2(1920, 1080);

        var bgGo = new UnityEngine.GameObject("bg", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
        bgGo.transform.SetParent(go.transform, false);
        // Anchors spanning 0 to 1 with zero offsets stretch the background over the whole canvas.
        var bgRt = (UnityEngine.RectTransform)bgGo.transform;
        bgRt.anchorMin = UnityEngine.Vector2.zero;
        bgRt.anchorMax = UnityEngine.Vector2.one;
        bgRt.offsetMin = bgRt.offsetMax = UnityEngine.Vector2.zero;
        bgGo.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(0.25f, 0.17f, 0.11f);

        var ember = new UnityEngine.Color(0.87f, 0.64f, 0.25f);
        var letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        for (int i = 0; i < letters.Length; i++)
        {
            // Nine cells per row: index 10 ('K') gives col 1 and row 1, and the 26 letters fill
            // rows 0 to 2.
            int col = i % 9, row = i / 9;
            // each letter rendered on both faces: the bundled rune cut and Valheim's Norsebold
            for (int f = 0; f < 2; f++)
            {
                var t = new UnityEngine.GameObject("g" + i + "_" + f,
                    typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Text));
                t.transform.SetParent(go.transform, false);
                var txt = t.GetComponent<UnityEngine.UI.Text>();
                var rt = (UnityEngine.RectTransform)t.transform;
                rt.pivot = new UnityEngine.Vector2(0f, 1f);
                rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0f, 1f);
                // For col 1, row 1 and f 1: x = 60 + 200 + 90 = 350 and y = -60 - 280 = -340. Each
                // 200-wide cell holds two 90-wide glyphs.
                rt.anchoredPosition = new UnityEngine.Vector2(60 + col * 200 + f * 90, -60 - row * 280);
                rt.sizeDelta = new UnityEngine.Vector2(90, 120);
                txt.font = (f == 0 ? runeFont : serifFont) ?? speakFont;
                txt.fontSize = 96;
                txt.color = ember;
                txt.text = letters[i].ToString();
                txt.alignment = UnityEngine.TextAnchor.UpperCenter;
            }
            // caption under the letter pair
            var c = new UnityEngine.GameObject("c" + i, typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Text));
            c.transform.SetParent(go.transform, false);
            var ct = c.GetComponent<UnityEngine.UI.Text>();
            var crt = (UnityEngine.RectTransform)c.transform;
            crt.pivot = new UnityEngine.Vector2(0f, 1f);
            crt.anchorMin = crt.anchorMax = new UnityEngine.Vector2(0f, 1f);
            // The caption top at -190 sits 10 units below the glyph boxes, which end at -60 - 120
            // = -180. Its 180 width spans both glyphs.
            crt.anchoredPosition = new UnityEngine.Vector2(60 + col * 200, -190 - row * 280);
            crt.sizeDelta = new UnityEngine.Vector2(180, 40);
            ct.font = speakFont;
            ct.fontSize = 28;
            ct.color = UnityEngine.Color.white;
            ct.text = letters[i] + "  rune | norse";
        }
        // The first wait gives the sheet time on screen before the capture. The second keeps it up
        // after the capture request before it is destroyed.
        yield return new UnityEngine.WaitForSeconds(1.5f);
        UnityEngine.ScreenCapture.CaptureScreenshot(
            System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "retheme-runes.png"));
        yield return new UnityEngine.WaitForSeconds(1.5f);
        UnityEngine.Object.Destroy(go);
    }
}
