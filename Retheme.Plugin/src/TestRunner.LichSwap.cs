/*
 * Runs the lich swap spike as a coroutine: it writes a probe report to a text file, records the
 * player body's mesh, materials, bone array, capsule height and scale, then drives LichSwapSpike
 * through swap, armed attack, restore, a second cycle, a class switch and a death, appending one
 * Row to _rows per check. The body renderer captured at the start serves as the baseline for every
 * later identity comparison. The scenarios depend on their order: each starts from the state the
 * previous one left, and the death case comes last because it replaces the player object the
 * earlier checks used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal sealed partial class TestRunner : MonoBehaviour
    {
        // Lich swap spike. Captures mesh/material/bone identity, then drives the real swap code.
        private IEnumerator LichSwapScenarios(Player player)
        {
            // Probe runs before anything is swapped, so the report on disk describes the
            // unmodified player.
            string probe = LichSwapSpike.Probe(player);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "retheme-lichswap-probe.txt"), probe);

            // Every reference captured here is the pre-swap baseline; if the body renderer is
            // missing, all the later identity checks fail rather than throw.
            VisEquipment vis = player.GetComponentInChildren<VisEquipment>(true);
            SkinnedMeshRenderer body = vis?.m_bodyModel;
            Mesh origMesh = body != null ? body.sharedMesh : null;
            Material[] origMats = body != null ? body.sharedMaterials : null;
            // A separate array copy is taken, so the comparisons after restore check the bone map
            // as it was before the swap.
            Transform[] origBones = body != null ? body.bones.ToArray() : null;
            CapsuleCollider col = player.GetComponent<CapsuleCollider>();
            // Without a collider the height baseline is 0, and the collider check fails because it
            // also requires col to be non-null.
            float origHeight = col != null ? col.height : 0f;
            Vector3 origScale = player.transform.localScale;

            yield return LichSwapSpike.Shot("0-before");
            // The one-second wait lets the swapped body settle before the screenshot and the
            // checks.
            bool applied = LichSwapSpike.Swap(player);
            yield return new WaitForSeconds(1f);
            yield return LichSwapSpike.Shot("1-swapped");

            // This is a reference comparison, so it passes only if the renderer now holds a
            // different mesh object.
            bool bodyChanged = body != null && body.sharedMesh != origMesh;
            _rows.Add(new Row
            {
                Scenario = "Spike: skeleton body replaces the player body",
                Manual = "retheme_lichswap on",
                Expected = "swap applies, every skeleton bone maps onto the player rig",
                Observed = LichSwapSpike.LastNote,
                Pass = applied && bodyChanged && LichSwapSpike.MissingBones == 0,
            });

            // Height is compared with Mathf.Approximately because it is a float that may be
            // recomputed.
            bool capsuleUnchanged = col != null && Mathf.Approximately(col.height, origHeight)
                && player.transform.localScale == origScale;
            _rows.Add(new Row
            {
                Scenario = "Spike: collider and scale unchanged during the swap",
                Manual = "n/a",
                Expected = "capsule height and scale equal",
                Observed = $"height {col?.height} (was {origHeight}), scale {player.transform.localScale}",
                Pass = capsuleUnchanged,
            });

            // Weapon and shield while swapped, then swing.
            Inventory inv = player.GetInventory();
            // AddItem can return null, which the guards below handle by skipping the equip, so the
            // armed check then fails instead of throwing.
            var blade = inv.AddItem("SwordBronze", 1, 1, 0, 0L, "", false, false);
            var shield = inv.AddItem("ShieldWood", 1, 1, 0, 0L, "", false, false);
            if (blade != null) player.EquipItem(blade, false);
            if (shield != null) player.EquipItem(shield, false);
            // Equip visuals are created after a delay, hence the wait before looking up the item
            // instances.
            yield return new WaitForSeconds(1.5f);
            VisEquipment handsVis = player.GetComponentInChildren<VisEquipment>(true);
            // The equipped item instances are read from private VisEquipment fields through
            // Harmony's Traverse.
            GameObject rightItem = Traverse.Create(handsVis).Field("m_rightItemInstance").GetValue<GameObject>();
            GameObject leftItem = Traverse.Create(handsVis).Field("m_leftItemInstance").GetValue<GameObject>();
            // Both items must exist, be active and sit somewhere under the player's transform; a
            // single missing hand fails the row.
            bool armed = rightItem != null && rightItem.activeInHierarchy
                      && leftItem != null && leftItem.activeInHierarchy
                      && rightItem.transform.IsChildOf(player.transform)
                      && leftItem.transform.IsChildOf(player.transform);
            yield return LichSwapSpike.Shot("3-armed");
            _rows.Add(new Row
            {
                Scenario = "Spike: weapon and shield attach to the skeleton body",
                Manual = "Wield a sword and shield while swapped",
                Expected = "both instances active under the player's hand bones",
                Observed = "right " + (rightItem != null ? rightItem.transform.parent.name : "none")
                        + ", left " + (leftItem != null ? leftItem.transform.parent.name : "none"),
                Pass = armed,
            });

            Animator animator = player.GetComponentInChildren<Animator>(true);
            // InAttack is sampled 0.25 seconds after StartAttack, while the swing should still be
            // running; the later 1.2 second wait lets it finish before the restore.
            bool attacked = player.StartAttack(null, false);
            yield return new WaitForSeconds(0.25f);
            yield return LichSwapSpike.Shot("4-attack");
            bool attackRunning = player.InAttack();
            yield return new WaitForSeconds(1.2f);
            _rows.Add(new Row
            {
                Scenario = "Spike: attack animation plays on the skeleton body",
                Manual = "Swing the sword while swapped",
                Expected = "attack starts and the animator runs it (see screenshot 4-attack)",
                Observed = $"started {attacked}, in attack {attackRunning}, animator speed {animator?.speed}",
                Pass = attacked && attackRunning,
            });

            // The restore screenshot is named 2-restored but taken after 3 and 4, because the
            // armed and attack checks happen while still swapped.
            LichSwapSpike.Restore(player);
            yield return new WaitForSeconds(0.5f);
            yield return LichSwapSpike.Shot("2-restored");
            // SequenceEqual compares element by element by reference, so a restore must put back
            // the same materials and bone transforms in the same order, not equivalent copies.
            bool restoredIdentically = body != null && body.sharedMesh == origMesh
                                    && body.sharedMaterials.SequenceEqual(origMats)
                                    && body.bones.SequenceEqual(origBones);
            _rows.Add(new Row
            {
                Scenario = "Spike: restore returns the original body",
                Manual = "retheme_lichswap off",
                Expected = "mesh, materials and bone map identical to before",
                Observed = $"identical {restoredIdentically}",
                Pass = restoredIdentically,
            });

            bool secondSwap = LichSwapSpike.Swap(player);
            yield return new WaitForSeconds(0.5f);
            LichSwapSpike.Restore(player);
            yield return new WaitForSeconds(0.5f);
            // secondSwap is part of the condition because a swap that silently failed would also
            // leave the body identical and would otherwise pass.
            bool secondRestored = body != null && body.sharedMesh == origMesh
                               && body.sharedMaterials.SequenceEqual(origMats)
                               && body.bones.SequenceEqual(origBones)
                               && secondSwap;
            _rows.Add(new Row
            {
                Scenario = "Spike: a second swap and restore cycle leaves nothing behind",
                Manual = "Toggle twice",
                Expected = "second cycle applies and restores identically",
                Observed = $"second swap {secondSwap}, restored {secondRestored}",
                Pass = secondRestored,
            });

            // Class switch clears the swap and brings the original body back.
            LichSwapSpike.Swap(player);
            CharacterState state = RethemePlugin.State;
            // The target class always differs from the active one: when the active id is mage the
            // switch goes to berserker, otherwise to mage.
            SwitchResult sw = ClassSwitch.Switch(state.ActiveClassId == "mage" ? "berserker" : "mage", true);
            yield return new WaitForSeconds(0.3f);
            // The check needs both the flag cleared and the original mesh object back on the
            // baseline renderer.
            bool swapCleared = !LichSwapSpike.Active && body != null && body.sharedMesh == origMesh;
            _rows.Add(new Row
            {
                Scenario = "Spike: switching class restores the body",
                Manual = "Switch class while swapped",
                Expected = "swap cleared and original mesh back",
                Observed = $"switch ok {sw.Ok}, active {LichSwapSpike.Active}",
                Pass = sw.Ok && swapCleared,
            });

            // Death. The swap has to come off at the death transition, and the respawned player
            // has to show a normal body.
            ClassSwitch.Switch("mage", true);
            // God mode is turned off so the damage below can kill the player.
            player.SetGodMode(false);
            LichSwapSpike.Swap(player);
            yield return new WaitForSeconds(0.3f);
            HitData kill = new HitData();
            // A very large damage value makes the hit lethal.
            kill.m_damage.m_damage = 100000f;
            kill.m_point = player.GetCenterPoint();
            player.Damage(kill);
            yield return new WaitForSeconds(0.5f);
            // Active is sampled shortly after death, so it reflects whether the swap came off at
            // the death transition.
            bool stillActiveAtDeath = LichSwapSpike.Active;

            // Wait for the respawned local player and a loaded scene.
            for (float waited = 0f; waited < 30f; waited++)
            {
                // The loop polls once per second for up to 30 seconds and stops as soon as a
                // different, living local player exists and ZNetScene is loaded.
                yield return new WaitForSeconds(1f);
                Player candidate = Player.m_localPlayer;
                if (candidate != null && candidate != player && !candidate.IsDead() && ZNetScene.instance != null)
                    break;
            }
            Player respawned = Player.m_localPlayer;
            SkinnedMeshRenderer respawnedBody = respawned != null ? respawned.GetComponentInChildren<VisEquipment>(true)?.m_bodyModel : null;
            // If the loop times out, m_localPlayer may still be the dead player or null, so
            // respawnedAlive is false and the row fails.
            bool respawnedAlive = respawned != null && respawned != player && !respawned.IsDead();
            // The respawned body must be present, have a mesh, and that mesh must not be named
            // Skeleton.
            bool respawnedNormal = respawnedAlive && !LichSwapSpike.Active && respawnedBody != null
                                && respawnedBody.sharedMesh != null && respawnedBody.sharedMesh.name != "Skeleton";
            if (respawnedAlive)
            {
                // God mode goes back on and clutter is cleared only when a living respawned player
                // exists.
                respawned.SetGodMode(true);
                yield return new WaitForSeconds(1f);
                TestRunner.ClearClutter(200f);
            }
            _rows.Add(new Row
            {
                Scenario = "Spike: death and respawn leave a normal body",
                Manual = "Die while swapped, respawn",
                Expected = "swap cleared at death; respawned body shows the player mesh",
                Observed = $"active at death {stillActiveAtDeath}, respawned {respawnedAlive}, mesh {(respawnedBody?.sharedMesh != null ? respawnedBody.sharedMesh.name : "none")}",
                Pass = !stillActiveAtDeath && respawnedNormal,
            });
        }
    }
}
