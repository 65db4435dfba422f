/*
 * Writes every UI text component in the loaded scenes, inactive ones included, to
 * retheme-fonts.txt under the BepInEx root when the retheme_fonts console command runs. Unity Text
 * is read directly and TextMeshPro by reflection, so the TextMeshPro section appears only when its
 * type is loaded. Rows sort by root name, then by path below the root, and a list of fonts held in
 * memory closes the report.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Retheme.Plugin
{
    internal sealed class FontProbe : ConsoleCommand
    {
        public override string Name => "retheme_fonts";
        public override string Help => "Dump the fonts, sizes and outlines of the game's own UI text to BepInEx/retheme-fonts.txt.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# root | path | font | size | style | colour | effects | sample text");

            UnityEngine.UI.Text[] texts = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>(true);
            // Ordering by root and then by path keeps each hierarchy's rows together in the
            // report.
            foreach (UnityEngine.UI.Text t in texts.OrderBy(x => Root(x.transform)).ThenBy(x => Path(x.transform)))
            {
                // Outline derives from Shadow, so both checks match an Outline, but GetType gives
                // the real name: one of each prints "Outline+Shadow", and none prints "-".
                string fx = string.Join("+", t.GetComponents<UnityEngine.Component>()
                    .Where(c => c is UnityEngine.UI.Outline || c is UnityEngine.UI.Shadow)
                    .Select(c => c.GetType().Name));
                // Line breaks become " / " so each component stays on one row, and the sample is
                // then cut to 40 characters.
                string sample = (t.text ?? "").Replace("\n", " / ");
                if (sample.Length > 40)
                {
                    sample = sample.Substring(0, 40);
                }

                // ToHtmlStringRGB drops alpha, so colours print without their transparency.
                sb.AppendLine($"{Root(t.transform)} | {Path(t.transform)} | {(t.font != null ? t.font.name : "none")} | {t.fontSize} | {t.fontStyle} | #{UnityEngine.ColorUtility.ToHtmlStringRGB(t.color)} | {(fx.Length == 0 ? "-" : fx)} | {sample}");
            }

            // TextMeshPro components; not everything uses the Unity Text above.
            int tmpCount = 0;
            // GetType with false returns null instead of throwing, so tmpType stays null when no
            // loaded assembly defines the type.
            Type tmpType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("TMPro.TMP_Text", false)).FirstOrDefault(t => t != null);

            // A missing property or a throwing getter yields null, which prints as an empty field.
            object Prop(object o, string name)
            {
                try
                {
                    return tmpType.GetProperty(name)?.GetValue(o, null);
                }
                catch
                {
                    return null;
                }
            }

            if (tmpType != null)
            {
                sb.AppendLine();
                sb.AppendLine("# TextMeshPro: root | path | font asset | size | style | colour | outline width | sample text");
                var all = UnityEngine.Object.FindObjectsOfType(tmpType, true).Cast<UnityEngine.Component>().ToList();
                tmpCount = all.Count;
                foreach (var t in all.OrderBy(x => Root(x.transform)).ThenBy(x => Path(x.transform)))
                {
                    object font = Prop(t, "font"), col = Prop(t, "color"), txt = Prop(t, "text");
                    UnityEngine.Object fontObj = font as UnityEngine.Object;
                    string colHex = col is UnityEngine.Color c ? UnityEngine.ColorUtility.ToHtmlStringRGB(c) : "?";
                    string sample = (txt as string ?? "").Replace("\n", " / ");
                    if (sample.Length > 40) sample = sample.Substring(0, 40);
                    sb.AppendLine($"{Root(t.transform)} | {Path(t.transform)} | {(fontObj != null ? fontObj.name : "none")} | {Prop(t, "fontSize")} | {Prop(t, "fontStyle")} | #{colHex} | {Prop(t, "outlineWidth")} | {sample}");
                }
            }

            sb.AppendLine();
            // FindObjectsOfTypeAll also returns loaded fonts that no component uses.
            sb.AppendLine("# fonts in memory: " + string.Join(", ", UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>().Select(f => f.name).Distinct().OrderBy(n => n)));

            string path = System.IO.Path.Combine(Paths.BepInExRootPath, "retheme-fonts.txt");
            File.WriteAllText(path, sb.ToString());
            RethemePlugin.Logger.LogInfo($"[fonts] {texts.Length} Text and {tmpCount} TextMeshPro components written to {path}");
            // The null-conditional call lets the command finish when no console exists, and the
            // log line above still records the counts.
            Console.instance?.Print($"retheme_fonts: {texts.Length} Text + {tmpCount} TMP written to retheme-fonts.txt");
        }

        private static string Root(UnityEngine.Transform t)
        {
            while (t.parent != null)
            {
                t = t.parent;
            }

            return t.name;
        }

        /// <summary>
        /// Stops before the root, which Root reports separately: for Hud/Bar/Label this gives
        /// "Bar/Label", and for Hud itself just "Hud".
        /// </summary>
        private static string Path(UnityEngine.Transform t)
        {
            string p = t.name;
            UnityEngine.Transform up = t.parent;
            while (up != null && up.parent != null)
            {
                p = up.name + "/" + p;
                up = up.parent;
            }

            return p;
        }

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new FontProbe());
        }
    }
}
