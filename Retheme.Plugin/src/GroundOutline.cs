using UnityEngine;

namespace Retheme.Plugin
{
    /// A thin round ring on the ground of the given radius, drawn as a looped line in the
    /// holder's local space.
    internal static class GroundOutline
    {
        internal static void Draw(GameObject holder, float radius, Color color)
        {
            Material mat = LanceBeam.StreakMaterial();
            // Without the streak material, no LineRenderer is added at all.
            if (mat == null) return;
            var ring = holder.AddComponent<LineRenderer>();
            ring.sharedMaterial = mat;
            // Local positions keep the ring centred on the holder as it moves.
            ring.useWorldSpace = false;
            ring.loop = true;
            // 36 points set 10 degrees apart, and loop joins the last point back to the first.
            ring.positionCount = 36;
            // Width is 8.5% of the radius, limited to the range 0.065 to 0.14. Radius 1 gives
            // 0.085, and radius 2 is capped at 0.14.
            ring.widthMultiplier = Mathf.Clamp(radius * 0.085f, 0.065f, 0.14f);
            ring.startColor = ring.endColor = color;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;
            for (int i = 0; i < 36; i++)
            {
                float a = i * (2f * Mathf.PI / 36f);
                ring.SetPosition(i, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
        }
    }
}
