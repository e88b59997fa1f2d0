using System.Collections.Generic;
using BepInEx.Configuration;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>Colour of the power bar under the crosshair, and of the reciting runes.
    /// Off (PowerColorFromIcon) = school colour. The result is cached per spell; a failed
    /// icon read caches the school colour.</summary>
    internal static class MagicPowerColor
    {
        private const int Sample = 16;
        /// <summary>
        /// One cache holds both spell ids and prefab names, so a spell id that equals a prefab name
        /// would share an entry.
        /// </summary>
        private static readonly Dictionary<string, Color> Cache = new Dictionary<string, Color>();
        /// <summary>Below the minimum channel, where the FX are hidden.</summary>
        internal static readonly Color BelowMinimum = new Color(0.62f, 0.62f, 0.62f);
        private static ConfigEntry<bool> _fromIcon;

        internal static void Bind(ConfigFile config)
        {
            _fromIcon = config.Bind("Interface", "PowerColorFromIcon", true,
                "Colour the bar under the crosshair and the reciting runes with each spell's icon colour (false = its school colour).");
        }

        internal static Color Of(MagicSpellDefinition spell)
        {
            if (spell == null) return Color.white;
            var school = CastRunePresentation.SchoolColor(spell.School);
            // If Bind has not run yet, the icon colour is used, since the setting's default is on.
            if (_fromIcon != null && !_fromIcon.Value) return school;
            // Headless instances skip the texture read and use the school colour.
            if (ElementalVfxRpc.Headless) return school;
            if (Cache.TryGetValue(spell.Id, out var cached)) return cached;
            bool explicitColor = Read(IconService.GetIcon(spell.IconAssetId), out var color);
            // A failed read caches the school colour, so the icon is never read again until Clear.
            Cache[spell.Id] = explicitColor ? color : school;
            return explicitColor ? color : school;
        }

        /// <summary>The colour actually under way: fireball follows its stage colour by rank and
        /// charge, ember rain turns purple past full concentration, the stone bullet glows with heat.</summary>
        internal static Color OfCharge(
            MagicSpellDefinition spell,
            float charge,
            bool belowMinimum,
            float heat = 0f,
            int rank = 0)
        {
            if (spell == null) return Color.white;
            // The grey applies only to spells that have a minimum channel; others ignore
            // belowMinimum.
            if (belowMinimum && MagicProjectileRules.HasMinimumChannel(spell)) return BelowMinimum;
            if (spell.Id == "bola_fuego")
            {
                FireballStageRules.Color(rank, charge, out var stageR, out var stageG, out var stageB);
                return new Color(stageR, stageG, stageB);
            }
            if (spell.Id == "lluvia_brasas")
                return MagicPowerRules.Concentration(rank, charge, true) > 1f ? MagicFx.Purple : MagicFx.FireChargeColor(charge);
            if (spell.Id == "bala_piedra")
                return Color.Lerp(new Color(0.36f, 0.33f, 0.29f), new Color(1.00f, 0.07f, 0.015f), Mathf.Clamp01(heat));
            if (spell.Id == "bala_agua") return new Color(0.35f, 0.65f, 1f);
            if (spell.Id == "lanza_hielo")
                return Color.Lerp(new Color(0.45f, 0.75f, 1f), new Color(0.92f, 0.97f, 1f), IceLanceRules.Rank(rank) / 6f);
            // Shots whose own particles carry the colour: read it from them instead of the icon.
            var projectile =
                spell.Id == "lanzas_tierra" ? "gdking_root_projectile" :
                spell.Id == "siembra_putrida" ? "bonemass_throw_projectile" :
                spell.Id == "bilis_corrosiva" ? "SeekerQueen_projectile_spit" : null;
            if (projectile != null) return ProjectileColor(projectile, spell);
            return Of(spell);
        }

        /// <summary>Start colour of a cast's own particles, at full alpha. Cached by prefab
        /// (a prefab with no particle system falls back to its material colour, else the spell colour).</summary>
        private static Color ProjectileColor(string prefab, MagicSpellDefinition spell)
        {
            if (Cache.TryGetValue(prefab, out var cached)) return cached;
            var go = MagicFx.Prefab(prefab);
            // A missing prefab is not cached, so it is looked up again on the next call.
            if (go == null) return Of(spell);
            var ps = go.GetComponentInChildren<ParticleSystem>(true);
            // colorMax is the upper colour of the start colour range, which for a single-colour
            // setting is that colour.
            var color = ps != null ? ps.main.startColor.colorMax : Of(spell);
            var rend = go.GetComponentInChildren<Renderer>(true);
            var mat = rend != null ? rend.sharedMaterial : null;
            if (ps == null && mat != null && mat.HasProperty("_Color")) color = mat.GetColor("_Color");
            // Alpha is forced to 1 so a translucent particle colour still yields a solid bar.
            color.a = 1f;
            Cache[prefab] = color;
            return color;
        }

        internal static bool UsesHeat(MagicSpellDefinition spell)
        {
            return spell != null && SpellPresentationRules.ColorProfile(spell.Id) == CastColorProfile.Heat;
        }

        internal static void Clear()
        {
            Cache.Clear();
        }

        /// <summary>Dominant colour of an icon, read off a small RGBA32 copy: icons may be
        /// compressed, and reading Color32 pixels directly from a compressed texture throws.</summary>
        private static bool Read(Texture2D icon, out Color color)
        {
            color = Color.white;
            if (icon == null) return false;
            // The active render target is saved and restored in finally, so other rendering is not
            // left drawing into the temporary texture.
            var previous = RenderTexture.active;
            // A 16x16 sample keeps the GPU readback and the scan to 256 pixels.
            var rt = RenderTexture.GetTemporary(Sample, Sample, 0, RenderTextureFormat.ARGB32);
            Texture2D copy = null;
            try
            {
                Graphics.Blit(icon, rt);
                RenderTexture.active = rt;
                copy = new Texture2D(Sample, Sample, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, Sample, Sample), 0, 0);
                copy.Apply(false);
                var pixels = copy.GetPixels32();
                // Pixels are flattened to RGBA bytes, four per pixel, to match what TryDominant
                // reads.
                var bytes = new byte[pixels.Length * 4];
                for (int i = 0; i < pixels.Length; i++)
                {
                    bytes[i * 4] = pixels[i].r;
                    bytes[i * 4 + 1] = pixels[i].g;
                    bytes[i * 4 + 2] = pixels[i].b;
                    bytes[i * 4 + 3] = pixels[i].a;
                }
                if (!IconColorRules.TryDominant(bytes, out var r, out var g, out var b))
                    return false;
                color = new Color(r, g, b, 1f);
                return true;
            }
            catch (System.Exception)
            {
                // a non-readable render target or a pixel-format hitch: no colour, same fallback
                return false;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                // The readable copy is a fresh texture on each call, so it is destroyed here, even
                // on failure.
                if (copy != null) Object.Destroy(copy);
            }
        }
    }
}
