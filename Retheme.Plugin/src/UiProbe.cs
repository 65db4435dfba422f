/*
 * Writes a depth-first dump of the inventory GUI's transform tree to retheme-ui.txt under the
 * BepInEx root. Each object gets one row with its active flag, layout geometry, components and any
 * image or text details. The dump runs from the retheme_ui console command or when Dump is called
 * directly.
 */
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Retheme.Plugin
{
    internal sealed class UiProbe : ConsoleCommand
    {
        public override string Name => "retheme_ui";
        public override string Help => "Dump the inventory GUI hierarchy (tabs, crafting panel) to BepInEx/retheme-ui.txt.";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Dump();
        }

        internal static void Dump()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                Console.instance?.Print("retheme_ui: no InventoryGui");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("# depth | path | active | anchors min/max | pos | size | components | sprite/text");
            // Starts at depth 0 with a limit of 9, so objects nine levels below the GUI are listed
            // but their children are not.
            Walk(gui.transform, 0, sb, 9);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "retheme-ui.txt"), sb.ToString());
            RethemePlugin.Logger.LogInfo("[ui] written to " + Path.Combine(Paths.BepInExRootPath, "retheme-ui.txt"));
            Console.instance?.Print("retheme_ui written to retheme-ui.txt");
        }

        private static void Walk(Transform t, int depth, StringBuilder sb, int max)
        {
            var rt = t as RectTransform;
            // Excluding Transform also drops RectTransform, since it derives from Transform; its
            // data appears in the geometry column instead.
            string comps = string.Join(",", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            string extra = "";
            Image img = t.GetComponent<Image>();
            if (img != null)
            {
                extra += $"img={(img.sprite != null ? img.sprite.name : "none")} {img.type} #{ColorUtility.ToHtmlStringRGBA(img.color)}";
            }

            Text txt = t.GetComponent<Text>();
            if (txt != null)
            {
                extra += $" text={(txt.text ?? "").Replace("\n", "/")}";
            }

            // Objects with a plain Transform print "-" for geometry.
            string geom = rt != null ? $"{rt.anchorMin}-{rt.anchorMax} | {rt.anchoredPosition} | {rt.sizeDelta}" : "-";
            // Each row is indented by one space per depth level ahead of the depth number, so
            // nesting shows in the text.
            sb.AppendLine($"{new string(' ', depth)}{depth} | {t.name} | {t.gameObject.activeSelf} | {geom} | {comps} | {extra}");

            if (depth >= max)
            {
                return;
            }

            for (int i = 0; i < t.childCount; i++)
            {
                Walk(t.GetChild(i), depth + 1, sb, max);
            }
        }

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new UiProbe());
        }
    }
}
