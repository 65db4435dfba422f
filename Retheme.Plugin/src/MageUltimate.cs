/*
 * Casts the mage ultimate and draws the Ranger's mark cue. Cast checks the player and kit gates,
 * lets CharacterState.TryMageUltimate approve the cast and price it, spends the Eitr, then runs
 * either Cataclysm or Avatar. Cataclysm strikes in waves from a coroutine, so the delay between
 * waves never blocks a frame. The static counters and last-value fields are rewritten by every
 * cast. MarkCue attaches to a creature once, moves its gem every frame and removes itself when the
 * mark lapses. The three Harmony prefixes skip natural spawning while TestRunner.NoNaturalSpawns
 * is set.
 */
using System.Collections;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    // The mage ultimates: the Core decides (CharacterState.TryMageUltimate --
    // ownership, cooldown and cost), this applies the effects.
    internal static class MageUltimate
    {
        /// <summary>
        /// LastTargets is set to -1 at the start of a Cataclysm, so -1 means no wave has struck
        /// yet; WavesFired counts waves of the current cast only.
        /// </summary>
        internal static int CataclysmCasts, AvatarCasts, LastTargets, LastAvatarCount, WavesFired;
        internal static float LastDamage, LastEitrSpent;

        internal static void Cast(Player player)
        {
            if (!ClassGate.IsMage || player.IsDead() || player.InCutscene()
                || !RethemePlugin.State.IsUltimateAvailable || !RethemePlugin.State.HasUltimatePick)
                return;
            UltimateResult r = RethemePlugin.State.TryMageUltimate(RethemePlugin.Config, player.GetEitr(), player.GetMaxEitr(), System.DateTimeOffset.UtcNow);
            if (!r.Ok)
            {
                // A cooldown failure shows the seconds left, an Eitr failure gets its own text,
                // and any other reason is shown by its enum name.
                player.Message(MessageHud.MessageType.TopLeft, r.Reason == Failure.UltimateOnCooldown ? $"Ultimate: on cooldown ({RethemePlugin.State.UltimateCooldownSecondsRemaining(System.DateTimeOffset.UtcNow)}s)" : r.Reason == Failure.NotEnoughEitr ? $"Not enough Eitr" : $"Ultimate: {r.Reason}");
                return;
            }
            // Eitr is only spent after the Core approves; a zero cost leaves LastEitrSpent at its
            // previous value.
            if (r.EitrCost > 0f) { player.UseEitr(r.EitrCost); LastEitrSpent = r.EitrCost; }
            // Any ability other than "cataclysm" is treated as the Avatar.
            if (r.Ability == "cataclysm") CastCataclysm(player);
            else CastAvatar(player);
        }

        private static void CastCataclysm(Player player)
        {
            CataclysmCasts++; WavesFired = 0; LastTargets = -1;
            // The counters are reset before the coroutine starts, so they are already current when
            // Cast returns.
            RethemePlugin.Instance.StartCoroutine(CataclysmWaves(player));
        }

        private static IEnumerator CataclysmWaves(Player player)
        {
            MageConfig cfg = RethemePlugin.Config;
            // Ring visuals for each wave: element, fraction of the strike radius, point count.
            // Later waves reuse the last entry, because the index is clamped.
            var rings = new[] { ("frost", 0.35f, 6), ("lightning", 0.65f, 8), ("fire", 0.9f, 3) };
            // A zero or negative wave setting still gives one wave.
            int waves = Mathf.Max(1, cfg.CataclysmWaves);
            Spells.LastCastFree = false;
            // Damage is computed once for all waves; e.g. CataclysmDamage 200 with fraction 0.25
            // passes 50 to Spells.Dmg.
            float dmg = Spells.Dmg(cfg, cfg.CataclysmDamage * cfg.CataclysmWaveFraction);
            LastDamage = dmg;
            for (int w = 0; w < waves; w++)
            {
                // If the player dies or is gone between waves, the remaining waves never fire.
                if (player == null || player.IsDead()) yield break;
                // The centre is read again for each wave, so later waves follow the player.
                Vector3 centre = player.transform.position;
                bool last = w == waves - 1;
                // Every wave staggers, but only the last wave knocks back.
                int struck = Spells.AreaStrike(player, centre, cfg.CataclysmRadius, cfg.CataclysmMaxTargets,
                    h => Spells.SetPrismatic(h, dmg), cfg.CataclysmStagger, last ? cfg.CataclysmKnockback : 0f);
                if (w == 0) LastTargets = struck;
                WavesFired++;
                var ring = rings[Mathf.Min(w, rings.Length - 1)];
                Spells.PlayNamed(last ? "fx_goblinbrute_groundslam" : "sfx_club_hit", centre, 1f);
                if (last) Spells.PlayNamed("sfx_troll_rock_destroyed", centre, 1f);
                // The phase turns each wave's ring by 0.4 rad; e.g. wave 0 draws six frost effects
                // at 0.35 of the radius.
                Ring(centre, cfg.CataclysmRadius * ring.Item2, ring.Item3, ring.Item1, w * 0.4f);
                RethemePlugin.Logger.LogInfo($"[cataclysm] wave {w + 1}/{waves}: {dmg:0.#} tri-element at {struck} target(s)");
                // The last wave has no trailing wait.
                if (!last) yield return new WaitForSeconds((float)cfg.CataclysmWaveDelaySeconds);
            }
        }

        private static void Ring(Vector3 centre, float radius, int points, string element, float phase)
        {
            for (int i = 0; i < points; i++)
            {
                // Points are spaced evenly, e.g. 6 points sit 60° apart. The whole offset is
                // scaled by radius, so the 0.3 height grows with the ring.
                float a = i * Mathf.PI * 2f / points + phase;
                Spells.PlayEffect(centre + new Vector3(Mathf.Cos(a), 0.3f, Mathf.Sin(a)) * radius, element, 1f);
            }
        }

        private static void CastAvatar(Player player)
        {
            AvatarCasts++;
            LastAvatarCount = PetManager.SummonAvatar(player, RethemePlugin.Config.AvatarSeconds);
            Spells.PlayNamed("sfx_fenring_alerted", player.transform.position, 1f);
            RethemePlugin.Logger.LogInfo($"[avatar] {LastAvatarCount} companion(s) for {RethemePlugin.Config.AvatarSeconds:0.#}s");
        }
    }

    // The Mark prey cue: a red gem floating over the marked creature's head
    // while the Ranger kit says the mark is live. Cosmetic only.
    internal sealed class MarkCue : MonoBehaviour
    {
        private Character _target;
        private GameObject _gem;
        private float _topOffset;
        // The mark's identity, pinned at Build.
        private string _id = "";
        /// <summary>
        /// One glyph texture, built on first use, is shared by every cue.
        /// </summary>
        private static Texture2D _glyph;

        internal static bool Has(Character c) =>
            c != null && c.GetComponent<MarkCue>() != null;

        // Idempotent per creature and self-cleaning: it destroys itself once
        // the kit no longer deems the target marked. Gated on the Ranger kit
        // being live.
        internal static void Show(Character c)
        {
            // Nothing is shown without a live Ranger kit, and a second call on the same creature
            // does nothing.
            if (c == null || MarkCue.Has(c) || RangerGame.Kit == null) return;
            c.gameObject.AddComponent<MarkCue>().Build(c);
        }

        private void Build(Character c)
        {
            _target = c;
            // The id is pinned here, and Update asks the kit about this id rather than about the
            // creature.
            _id = RangerGame.IdOf(c);

            // Head height straight off the colliders, relative to the creature.
            float top = 0f;
            // Takes the highest collider top relative to the creature's origin; the start at 0
            // ignores colliders that lie entirely below it.
            foreach (Collider col in c.GetComponentsInChildren<Collider>())
                top = Mathf.Max(top, col.bounds.max.y - c.transform.position.y);
            // Top is at least 1.2, plus clearance; e.g. top 0.8 gives 2.35, top 2.0 gives 3.15.
            _topOffset = Mathf.Max(1.2f, top) + 1.15f;

            _gem = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _gem.name = "RethemeMarkGem";
            // The sphere's collider is removed so the gem takes no part in physics.
            Object.Destroy(_gem.GetComponent<Collider>());
            _gem.transform.localScale = Vector3.one * 0.7f;
            // A sprite shader carrying the alpha-keyed glyph, turned to face
            // the camera.
            Shader sh = Shader.Find("Sprites/Default");
            // Without the shader the gem keeps its default material.
            if (sh != null)
            {
                Material gemMat = new Material(sh) { name = "RethemeMarkGem", mainTexture = Glyph() };
                Renderer mr = _gem.GetComponent<Renderer>();
                mr.material = gemMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            // The gem is placed at once, so it doesn't sit at the primitive's default spot until
            // the next Update.
            Place();
        }

        // The red mark glyph: a crimson body over a bright core, on clear.
        // Polygons are filled, blurred, then mapped to colour and alpha.
        private static Texture2D Glyph()
        {
            if (_glyph != null) return _glyph;

            // Polygons as flat x,y pairs in 0–1 texture space; a pixel inside any of them counts
            // as body.
            float[][] rings =
            {
                new[] { 0.04f, 0.96f, 0.44f, 0.9f, 0.4f, 0.8f, 0.14f, 0.86f },
                new[] { 0.96f, 0.96f, 0.56f, 0.9f, 0.6f, 0.8f, 0.86f, 0.86f },
                new[] { 0.26f, 0.84f, 0.74f, 0.84f, 0.6f, 0.46f, 0.5f, 0.04f, 0.4f, 0.46f },
                new[] { 0.1f, 0.44f, 0.4f, 0.46f, 0.36f, 0.34f, 0.22f, 0.26f, 0.12f, 0.3f },
                new[] { 0.9f, 0.44f, 0.6f, 0.46f, 0.64f, 0.34f, 0.78f, 0.26f, 0.88f, 0.3f },
            };
            // This polygon feeds only the shine mask.
            float[] dot = { 0.5f, 0.78f, 0.57f, 0.6f, 0.5f, 0.18f, 0.43f, 0.6f };

            const int N = 128;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            float[] signal = new float[N * N];
            float[] shine = new float[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Sampling at pixel centres keeps the edges symmetric.
                    float u = (x + 0.5f) / N, v = (y + 0.5f) / N;
                    foreach (float[] ring in rings)
                        if (Inside(ring, u, v, 1f)) { signal[y * N + x] = 1f; break; }
                    if (Inside(dot, u, v, 1f)) shine[y * N + x] = 1f;
                }

            // Repeated box blurs soften the hard masks; the shine gets wider radii, so its glow
            // spreads further.
            signal = Blur(Blur(signal, N, 4), N, 3);
            shine = Blur(Blur(shine, N, 5), N, 4);
            Color crimson = new Color(0.6f, 0.02f, 0.02f), red = new Color(0.95f, 0.1f, 0.08f),
                  center = new Color(1.0f, 0.6f, 0.55f);
            Color[] px = new Color[N * N];
            for (int i = 0; i < px.Length; i++)
            {
                float s = signal[i];
                // Signal from 0.35 to 0.9 ramps crimson to red, and shine then pulls up to 70%
                // toward the core colour, reaching that full pull at shine 0.625.
                float t = Mathf.SmoothStep(0.35f, 0.9f, s);
                Color body = Color.Lerp(crimson, red, t);
                body = Color.Lerp(body, center, Mathf.Clamp01(shine[i] * 1.6f) * 0.7f);
                // Alpha ramps over signal 0.08 to 0.55 and is capped at 0.6, so even the solid
                // body stays partly see-through while the blurred fringe fades to clear.
                float alpha = Mathf.SmoothStep(0.08f, 0.55f, s) * 0.6f;
                body.a = alpha;
                px[i] = body;
            }
            tex.SetPixels(px);
            tex.Apply();
            return _glyph = tex;
        }

        /// <summary>
        /// Separable box blur: a horizontal pass into tmp, then a vertical pass into dst, each
        /// averaging 2r+1 samples with edge indices clamped. E.g. r=4 averages 9.
        /// </summary>
        private static float[] Blur(float[] src, int n, int r)
        {
            float[] tmp = new float[src.Length], dst = new float[src.Length];
            float inv = 1f / (2 * r + 1);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float s = 0;
                    for (int k = -r; k <= r; k++) s += src[y * n + Mathf.Clamp(x + k, 0, n - 1)];
                    tmp[y * n + x] = s * inv;
                }
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float s = 0;
                    for (int k = -r; k <= r; k++) s += tmp[Mathf.Clamp(y + k, 0, n - 1) * n + x];
                    dst[y * n + x] = s * inv;
                }
            return dst;
        }

        // Even-odd point-in-polygon around the centroid (shrink < 1 for margin).
        private static bool Inside(float[] p, float u, float v, float shrink)
        {
            // The centroid is the plain average of the k vertices, and shrink scales each vertex
            // toward it.
            int k = p.Length / 2;
            float cx = 0, cy = 0;
            for (int i = 0; i < k; i++) { cx += p[2 * i]; cy += p[2 * i + 1]; }
            cx /= k; cy /= k;
            bool inside = false;
            // j trails i, so every edge is tested, including the closing edge from the last vertex
            // to the first.
            for (int i = 0, j = k - 1; i < k; j = i++)
            {
                float xi = cx + (p[2 * i] - cx) * shrink, yi = cy + (p[2 * i + 1] - cy) * shrink;
                float xj = cx + (p[2 * j] - cx) * shrink, yj = cy + (p[2 * j + 1] - cy) * shrink;
                // Toggles for each edge that crosses the row at v to the right of u. The first
                // clause guarantees yi ≠ yj, so the division is never by zero.
                if ((yi > v) != (yj > v) && u < (xj - xi) * (v - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        private void Place()
        {
            Vector3 basePos = _target.transform.position;
            // Bobs ±0.14 on scaled game time, so the bob stops while the game is paused.
            float bob = Mathf.Sin(Time.time * 2.5f) * 0.14f;
            _gem.transform.position = basePos + Vector3.up * (_topOffset + bob);
            Camera cam = Camera.main;
            if (cam != null)
                _gem.transform.rotation = Quaternion.LookRotation(_gem.transform.position - cam.transform.position);
        }

        private void Update()
        {
            // The cue ends when the target is gone, dead or no longer marked according to the kit.
            if (_target == null || _target.IsDead() || !RangerGame.Kit.IsMarked(_id, RangerGame.Now))
            {
                // Destroying the component runs OnDestroy, which removes the gem.
                Object.Destroy(this);
                return;
            }
            Place();
        }

        private void OnDestroy()
        {
            if (_gem != null) Object.Destroy(_gem);
        }
    }

    // Stops natural spawning while a scripted scenario asks for it.
    [HarmonyLib.HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    internal static class NoSpawnSystemPatch
    {
        /// <summary>
        /// Returning false skips the game's spawn update, and true lets it run; the two prefixes
        /// below work the same way.
        /// </summary>
        private static bool Prefix()
        {
            return !TestRunner.NoNaturalSpawns;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    internal static class NoCreatureSpawnerPatch
    {
        private static bool Prefix()
        {
            return !TestRunner.NoNaturalSpawns;
        }
    }

    // Random events (raids) count as spawns too.
    [HarmonyLib.HarmonyPatch(typeof(RandEventSystem), "StartRandomEvent")]
    internal static class NoRaidPatch
    {
        private static bool Prefix()
        {
            return !TestRunner.NoNaturalSpawns;
        }
    }
}
