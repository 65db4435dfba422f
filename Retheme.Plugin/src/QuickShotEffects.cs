using UnityEngine;

namespace Retheme.Plugin
{
    // Cosmetic layer of the recast Quick Shot: a tracer behind each shot and a
    // warm flash where one lands.
    //
    // Both parts below are assembled entirely in code under this mod's own
    // GameObjects, so the game's arrow and impact prefabs are never touched.
    internal sealed class QuickShotEffects : MonoBehaviour
    {
        private static readonly Color Amber = new Color(1f, 0.72f, 0.28f);
        private bool _flashed;

        // Streak trailing behind an arrow, parented to the projectile so it
        // travels with it.
        internal static void AddTrail(Projectile projectile)
        {
            // Below 0.5 the cast effects setting turns this off entirely, including the impact
            // flash handler.
            if (Spells.CastFx < 0.5f)
            {
                return;
            }
            Material mat = LanceBeam.StreakMaterial();
            if (mat == null)
            {
                return;
            }
            GameObject g = new GameObject("RethemeQuickShotTrail");
            g.transform.SetParent(projectile.transform, false);
            TrailRenderer tr = g.AddComponent<TrailRenderer>();
            tr.sharedMaterial = mat;
            tr.time = 0.11f;
            tr.minVertexDistance = 0.04f;
            tr.startWidth = 0.13f;
            tr.endWidth = 0.015f;
            tr.startColor = new Color(1f, 0.95f, 0.71f);
            // Alpha 0 at the end makes the tail fade out instead of cutting off.
            tr.endColor = new Color(Amber.r, Amber.g, Amber.b, 0f);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            // Impact flash handler for this projectile.
            projectile.gameObject.AddComponent<QuickShotEffects>();
        }

        // One-shot amber burst at an impact point.
        internal void Flash(Vector3 point, Vector3 normal)
        {
            if (_flashed)
            {
                return;
            }
            Material mat = LanceBeam.StreakMaterial();
            if (mat == null)
            {
                return;
            }
            // Set only after the material check, so a failed lookup does not use up the one flash.
            _flashed = true;
            GameObject g = new GameObject("RethemeQuickShotImpact");
            // Lifted 5 cm off the surface along the normal so the burst does not start inside it.
            g.transform.position = point + normal * 0.05f;
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem plays by default. Stopping and clearing it first lets
            // the main settings be changed and leaves no default particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = 0.14f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.11f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.startColor = Amber;
            ParticleSystem.EmissionModule emission = ps.emission;
            // Continuous emission is off. The only particles are the single Emit(9) burst below.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;
            Renderer rend = g.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            ps.Emit(9);
            // 0.2 s outlasts the 0.14 s particle lifetime.
            Destroy(g, 0.2f);
        }
    }
}
