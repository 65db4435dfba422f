/*
 * Swaps the local player's drawn body for the Skeleton prefab's model while keeping the player's
 * own rig and animator. Swap maps the Skeleton mesh's bones onto the player's transforms by name,
 * saves every renderer and model value it overwrites in a Saved record, and hides worn pieces.
 * Restore writes those values back. The static Current record is the only swap state; it is shared
 * by Swap, Restore, the two Harmony patches and the console command. Swap is refused while Current
 * is set. Restore clears Current, so a second call does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// Puts the player's own body back when the local player dies.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
internal static class LichSwapDeathPatch
{
    /// <summary>
    /// Restore may run with no swap active. It then only sets LastNote to "not swapped".
    /// </summary>
    private static void Postfix(Player __instance)
    {
        // The skeleton model is drawn on the player's own rig, so put the body back now.
        if (__instance == Player.m_localPlayer) LichSwapSpike.Restore(__instance);
    }
}

/// <summary>
/// Puts the player's own body back when the local player object is torn down, if still swapped.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Player), "OnDestroy")]
internal static class LichSwapDestroyPatch
{
    /// <summary>
    /// Runs before the game's OnDestroy, so the body renderer still exists when the saved values
    /// are written back.
    /// </summary>
    private static void Prefix(Player __instance)
    {
        // The Active check keeps LastNote unchanged when nothing is swapped, for example after the
        // death patch has already restored.
        if (LichSwapSpike.Active && __instance == Player.m_localPlayer) LichSwapSpike.Restore(__instance);
    }
}

/// <summary>
/// Test for drawing the Skeleton model on the player's own rig. It spawns nothing: it borrows
/// the player's own renderer, mapping the Skeleton mesh's bones onto the player's by name.
/// </summary>
internal static class LichSwapSpike
{
    /// <summary>
    /// Holds every value Swap overwrites so that Restore can put it back.
    /// </summary>
    internal sealed class Saved
    {
        internal Mesh Mesh;
        internal Material[] Materials;
        internal Transform[] Bones;
        internal Transform RootBone;
        internal Bounds LocalBounds;
        internal bool UpdateWhenOffscreen;
        /// <summary>
        /// Each object's earlier activeSelf is kept, so pieces that were already inactive stay
        /// inactive after restore.
        /// </summary>
        internal readonly List<(GameObject Go, bool WasActive)> Hidden = new();
        /// <summary>
        /// All PlayerModel entries are recorded, not just the one in use, because Swap overwrites
        /// each of them.
        /// </summary>
        internal readonly List<(VisEquipment.PlayerModel Model, Mesh Mesh, Material Mat)> Models = new();
    }

    /// <summary>
    /// A null value means not swapped. There is one slot, so at most one swap exists at a time.
    /// </summary>
    internal static Saved Current;
    internal static bool Active => Current != null;
    /// <summary>
    /// Set by Swap and Restore; the console command prints it after each run.
    /// </summary>
    internal static string LastNote = "";

    /// <summary>Bones the Skeleton model wants that the player's rig does not have by name, and those it has.</summary>
    internal static int MissingBones, MappedBones;

    private static VisEquipment Vis(Player p) => p.GetComponentInChildren<VisEquipment>(true);
    /// <summary>
    /// Reads a non-public VisEquipment field by name through Harmony's Traverse.
    /// </summary>
    private static GameObject Inst(VisEquipment v, string f) =>
        HarmonyLib.Traverse.Create(v).Field(f).GetValue<GameObject>();
    private static Animator Anim(Player p) => p.GetComponentInChildren<Animator>(true);

    /// <summary>The player's body renderer.</summary>
    private static SkinnedMeshRenderer BodyOf(Player p)
    {
        var v = Vis(p);
        if (v == null) return null;
        return v.m_bodyModel;
    }

    /// <summary>
    /// The Skeleton model on its prefab, taken from ZNetScene: the VisEquipment child's
    /// m_bodyModel, or else the renderer with the most bones.
    /// </summary>
    internal static SkinnedMeshRenderer SkeletonBody(out GameObject prefab)
    {
        // Null until ZNetScene exists or when no prefab is registered as "Skeleton".
        prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Skeleton") : null;
        if (prefab == null) return null;
        var v = prefab.GetComponentInChildren<VisEquipment>(true);
        if (v != null && v.m_bodyModel != null) return v.m_bodyModel;
        // The renderer with the most bones is taken as the body. FirstOrDefault gives null when
        // the prefab has no skinned renderer.
        return prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .OrderByDescending(r => r.bones.Length).FirstOrDefault();
    }

    /// <summary>
    /// Draw the Skeleton model instead of the player, on the player's own rig.
    /// Mesh, bones and the first material are swapped; the player's other materials are kept.
    /// </summary>
    internal static bool Swap(Player p)
    {
        // A second swap would save the skeleton values as the originals, and Restore could then
        // not bring the player's body back.
        if (Current != null) { LastNote = "already swapped"; return false; }
        var body = BodyOf(p);
        var sk = SkeletonBody(out _);
        if (body == null || sk == null || sk.sharedMesh == null)
        {
            LastNote = $"missing renderer (player body {body != null}, skeleton {sk != null})";
            return false;
        }

        // Bone map. Every unresolved bone falls back to the player's root bone, and the count
        // is reported.
        var byName = new Dictionary<string, Transform>();
        // Covers every transform under the player's root bone, or the whole player when there is
        // none. The first transform with a given name wins, so later duplicates are ignored.
        foreach (var t in (body.rootBone != null ? body.rootBone.GetComponentsInChildren<Transform>(true)
                                                 : p.GetComponentsInChildren<Transform>(true)))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;

        var mapped = new Transform[sk.bones.Length];
        MissingBones = 0; MappedBones = 0;
        for (int i = 0; i < mapped.Length; i++)
        {
            // A null bone slot gets an empty name and is counted as missing.
            var want = sk.bones[i] != null ? sk.bones[i].name : "";
            // Example: 40 skeleton bones, 36 of whose names exist on the player. That gives
            // MappedBones 36 and MissingBones 4, and those 4 slots are bound to the player's root
            // bone.
            if (want != "" && byName.TryGetValue(want, out var hit)) { mapped[i] = hit; MappedBones++; }
            else { mapped[i] = body.rootBone; MissingBones++; }
        }

        // Captured before any write below, so it holds the player's own values.
        var saved = new Saved
        {
            Mesh = body.sharedMesh, Materials = body.sharedMaterials, Bones = body.bones,
            RootBone = body.rootBone, LocalBounds = body.localBounds,
            UpdateWhenOffscreen = body.updateWhenOffscreen,
        };
        var vis = Vis(p);
        if (vis?.m_models != null)
            foreach (var m in vis.m_models)
            {
                // The old mesh and material are recorded before each entry is given the skeleton's
                // mesh and first material.
                saved.Models.Add((m, m.m_mesh, m.m_baseMaterial));
                m.m_mesh = sk.sharedMesh;
                m.m_baseMaterial = sk.sharedMaterials[0];
            }

        body.sharedMesh = sk.sharedMesh;
        body.bones = mapped;
        // The copy is edited so that the saved array keeps the player's first material. Only slot
        // 0 changes; the other slots keep the player's materials.
        var mats = (Material[])saved.Materials.Clone();
        mats[0] = sk.sharedMaterials[0];
        body.sharedMaterials = mats;
        body.localBounds = sk.localBounds;
        // With updateWhenOffscreen on, Unity recomputes the bounds from the bones each frame, so
        // culling follows the posed skeleton.
        body.updateWhenOffscreen = true;

        // The hair, beard, helmet and armour pieces are skinned against the player's rig and do
        // not fit the skeleton model; hide them until restore.
        {
            foreach (var field in new[] { "m_hairItemInstance", "m_beardItemInstance", "m_helmetItemInstance" })
            {
                // Slots with nothing worn read as null and are skipped.
                var go = Inst(vis, field);
                if (go != null) { saved.Hidden.Add((go, go.activeSelf)); go.SetActive(false); }
            }
            foreach (var field in new[] { "m_chestItemInstances", "m_legItemInstances", "m_shoulderItemInstances" })
            {
                // Each non-null piece in these lists is recorded with its active state, then
                // deactivated.
                var list = HarmonyLib.Traverse.Create(vis).Field(field).GetValue<List<GameObject>>();
                if (list != null) foreach (var go in list)
                    if (go != null) { saved.Hidden.Add((go, go.activeSelf)); go.SetActive(false); }
            }
        }

        // Set only after every change, so the early returns above leave no swap state behind.
        Current = saved;
        LastNote = $"swapped: bones mapped {MappedBones}/{mapped.Length} (missing {MissingBones}), mesh {sk.sharedMesh.name}";
        return true;
    }

    internal static bool Restore(Player p)
    {
        var s = Current;
        if (s == null) { LastNote = "not swapped"; return false; }
        // Cleared before anything is written back, so a later Restore from the destroy patch or
        // the command finds nothing to do.
        Current = null;
        // With no player or no body, the renderer is left alone, but the model entries and hidden
        // pieces below are still restored.
        var body = p != null ? BodyOf(p) : null;
        if (body != null)
        {
            body.sharedMesh = s.Mesh;
            body.bones = s.Bones;
            body.rootBone = s.RootBone;
            body.sharedMaterials = s.Materials;
            body.localBounds = s.LocalBounds;
            body.updateWhenOffscreen = s.UpdateWhenOffscreen;
        }
        foreach (var (m, mesh, mat) in s.Models) { m.m_mesh = mesh; m.m_baseMaterial = mat; }
        // Pieces destroyed since the swap are skipped.
        foreach (var (go, was) in s.Hidden) if (go != null) go.SetActive(was);
        LastNote = "restored";
        return true;
    }

    // ---------------------------------------------------------------- probe

    internal static string Probe(Player p)
    {
        var sb = new StringBuilder();

        var body = BodyOf(p);
        // Missing parts print as "null" or 0 instead of stopping the report.
        sb.AppendLine($"PLAYER body renderer: {body?.name ?? "null"} mesh {body?.sharedMesh?.name ?? "null"} bones {body?.bones.Length ?? 0} verts {body?.sharedMesh?.vertexCount ?? 0} materials {string.Join(",", body?.sharedMaterials.Select(m => m != null ? m.name + "[" + (m.shader?.name) + "]" : "null") ?? new string[0])}");
        sb.AppendLine($"PLAYER animator controller {Anim(p)?.runtimeAnimatorController?.name} avatar {Anim(p)?.avatar?.name} humanoid {Anim(p)?.isHuman} rootMotion {Anim(p)?.applyRootMotion}");
        sb.AppendLine($"PLAYER collider {p.GetComponent<CapsuleCollider>()?.height} r {p.GetComponent<CapsuleCollider>()?.radius}; model index {HarmonyLib.Traverse.Create(Vis(p)).Field("m_modelIndex").GetValue<int>()}; scale {p.transform.localScale}");

        var sk = SkeletonBody(out var skPrefab);
        sb.AppendLine($"SKELETON prefab {skPrefab?.name ?? "null"} renderer {sk?.name ?? "null"} mesh {sk?.sharedMesh?.name ?? "null"} bones {sk?.bones.Length ?? 0} verts {sk?.sharedMesh?.vertexCount ?? 0} materials {string.Join(",", sk?.sharedMaterials.Select(m => m != null ? m.name + "[" + (m.shader?.name) + "]" : "null") ?? new string[0])}");
        if (skPrefab != null)
        {
            var ska = skPrefab.GetComponentInChildren<Animator>(true);
            sb.AppendLine($"SKELETON animator controller {ska?.runtimeAnimatorController?.name} avatar {ska?.avatar?.name} humanoid {ska?.isHuman}");
            foreach (var smr in skPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                sb.AppendLine($"  SKELETON SMR {smr.name} mesh {smr.sharedMesh?.name ?? "null"} bones {smr.bones.Length} active {smr.gameObject.activeSelf}");
        }

        if (body != null && sk != null)
        {
            // This is the same name set that Swap builds. Here null skeleton bones are dropped,
            // while Swap counts them as missing, so the two counts can differ.
            var playerNames = new HashSet<string>((body.rootBone != null
                ? body.rootBone.GetComponentsInChildren<Transform>(true)
                : p.GetComponentsInChildren<Transform>(true)).Select(t => t.name));
            var skNames = sk.bones.Where(b => b != null).Select(b => b.name).ToList();
            var miss = skNames.Where(n => !playerNames.Contains(n)).ToList();
            sb.AppendLine($"BONE OVERLAP: skeleton mesh bones {skNames.Count}, found on player rig {skNames.Count - miss.Count}, missing {miss.Count}: {string.Join(",", miss)}");
            sb.AppendLine("SKELETON BONES: " + string.Join(",", skNames));
            sb.AppendLine("PLAYER BONES: " + string.Join(",", body.bones.Where(b => b != null).Select(b => b.name)));
        }
        return sb.ToString();
    }

    internal static System.Collections.IEnumerator Shot(string name)
    {
        // Waiting for the end of the frame lets the capture include the finished rendered frame.
        yield return new WaitForEndOfFrame();
        // Written to the BepInEx root folder; a later shot with the same name replaces the earlier
        // file.
        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,
            $"retheme-swap-{name}.png"));
        yield return null;
    }
}

internal sealed class LichSwapCommand : Jotunn.Entities.ConsoleCommand
{
    public override string Name => "retheme_lichswap";
    public override string Help => "retheme_lichswap on|off|probe: spike for the Lich Form skeleton model swap";
    public override bool IsCheat => false;

    public override void Run(string[] args)
    {
        var p = Player.m_localPlayer;
        if (p == null) { Console.instance?.Print("not in a world"); return; }
        // With no argument, and with any word other than on or off, the command runs a probe.
        var arg = args.Length > 0 ? args[0] : "probe";
        if (arg == "on") LichSwapSpike.Swap(p);
        else if (arg == "off") LichSwapSpike.Restore(p);
        else
        {
            // probe runs regardless of swap state.
            var text = LichSwapSpike.Probe(p);
            // The report goes to a file that each probe overwrites. The printed note is then
            // whatever Swap or Restore last left.
            System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "retheme-lichswap-probe.txt"), text);
        }
        Console.instance?.Print("lichswap " + arg + ": " + LichSwapSpike.LastNote);
    }

    /// <summary>Registers the console command.</summary>
    internal static void Register()
    {
        // Adds one instance of the command to Jotunn's command manager.
        Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new LichSwapCommand());
    }
}
