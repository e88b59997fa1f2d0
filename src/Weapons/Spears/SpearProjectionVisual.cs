/*
 * Gives spear projectiles a per-kind look and sound while they fly and when they hit. Tag writes
 * kind + 1 into the projectile's ZDO and attaches at once. The Awake patch calls Observe, which
 * reads that value back so any instance whose ZDO already carries it gets the same kind; 0 means
 * untagged. Build swaps the projectile's renderers onto a shared tinted material per kind and
 * starts launch and flight audio; for kinds 2 and 3 it also builds a child object with looping
 * particles and two spiralling ribbons that LateUpdate animates. The RPC_OnHit patch calls Impact,
 * and OnDestroy restores the original materials and removes the extra objects.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    internal sealed class SpearProjectionVisual : MonoBehaviour
    {
        /// <summary>
        /// The index is the kind passed to Tag, and the length bounds the valid kinds 0 to 3 and
        /// sizes Materials.
        /// </summary>
        private static readonly Color[] Colors =
        {
            new Color(0.48f, 0.95f, 0.7f, 0.8f), new Color(0.2f, 0.65f, 1f, 0.85f),
            new Color(1f, 0.4f, 0.06f, 0.85f), new Color(0.55f, 0.85f, 1f, 0.95f)
        };

        /// <summary>
        /// Built lazily in Build, one per kind, and shared by all visuals of that kind until
        /// ClearAll destroys them.
        /// </summary>
        private static readonly Material[] Materials = new Material[Colors.Length];
        /// <summary>
        /// Live visuals; Attach refuses new ones once this holds 24.
        /// </summary>
        private static readonly List<SpearProjectionVisual> Active = new List<SpearProjectionVisual>();
        /// <summary>
        /// Ribbon width tapers linearly from full at the head to zero at the tail.
        /// </summary>
        private static readonly AnimationCurve Width = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        private const string KindKey = "MT_Weapons_SpearProjection";
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Material[]> _originals = new List<Material[]>();
        private readonly LineRenderer[] _ribbons = new LineRenderer[2];
        private GameObject _art;
        /// <summary>
        /// Starts at 2 and only grows to the renderers' largest bound dimension, so the ribbons and
        /// the particle offset always span at least 2 units.
        /// </summary>
        private float _length = 2f;
        private int _kind;
        private ParticleSystem _element;
        private float _nextParticle;
        private AudioSource _flight;
        private bool _impacted;

        /// <summary>
        /// Runs only the first time; later hit calls return at once. Disabling the component stops
        /// LateUpdate, and OnDisable stops the flight sound as well.
        /// </summary>
        internal void Impact(Vector3 point)
        {
            if (_impacted)
            {
                return;
            }

            _impacted = true;
            if (_flight != null)
            {
                _flight.Stop();
            }

            SpearProjectionAudio.Impact(point, _kind);
            if (_kind == 3)
            {
                SwordElementalVisuals.Thunder(point);
            }
            else
            {
                ElementalLanceFx.Impact(transform, point);
            }

            // For kind 2 the particle object is detached and kept for one second, so its burst is
            // not removed together with the projectile.
            if (_kind == 2 && _element != null)
            {
                SwordVisualResources.Emit(_element, point, Vector3.up * 2f, 24);
                _art.transform.SetParent(null, true);
                Destroy(_art, 1f);
                _art = null;
            }

            enabled = false;
        }

        internal static void Tag(Projectile projectile, int kind)
        {
            // Stored as kind + 1 so that a missing key, which reads as 0, is told apart from kind
            // 0.
            projectile.GetComponent<ZNetView>()?.GetZDO()?.Set(KindKey, kind + 1);
            Attach(projectile, kind);
        }

        internal static void Observe(Projectile projectile)
        {
            int stored = (projectile.GetComponent<ZNetView>()?.GetZDO()?.GetInt(KindKey, 0) ?? 0) - 1;
            if (stored >= 0)
            {
                Attach(projectile, stored);
            }
        }

        private static void Attach(Projectile projectile, int kind)
        {
            // Skips invalid kinds, headless instances, the 24-visual cap and projectiles that
            // already have a visual, so calling both Tag and Observe on one projectile attaches
            // only once.
            if (kind < 0 || kind >= Colors.Length || GUIManager.IsHeadless() || Active.Count >= 24
                || projectile.GetComponent<SpearProjectionVisual>() != null)
            {
                return;
            }

            projectile.gameObject.AddComponent<SpearProjectionVisual>().Build(kind);
        }

        /// <summary>
        /// Destroy takes effect later in the frame, so Active is cleared here directly rather than
        /// waiting on each OnDestroy.
        /// </summary>
        internal static void ClearAll()
        {
            for (int index = Active.Count - 1; index >= 0; --index)
            {
                if (Active[index] != null)
                {
                    Destroy(Active[index]);
                }
            }

            Active.Clear();
            ElementalLanceFx.ClearAll();
            SpearProjectionAudio.Clear();
            for (int index = 0; index < Materials.Length; ++index)
            {
                if (Materials[index] != null)
                {
                    Destroy(Materials[index]);
                }

                Materials[index] = null;
            }
        }

        private void Build(int kind)
        {
            _kind = kind;
            Active.Add(this);
            // Audio starts before the effects check, so a projectile gets its sounds even when
            // slash effects are turned off.
            SpearProjectionAudio.Launch(transform.position, kind);
            _flight = SpearProjectionAudio.Flight(transform, kind);
            if (!SwordPresentationConfig.SlashEffects)
            {
                return;
            }

            if (Materials[kind] == null)
            {
                Shader shader = SwordVisualResources.FindShader("Legacy Shaders/Particles/Alpha Blended")
                    ?? SwordVisualResources.FindShader("Sprites/Default");
                // With neither shader available the visual disables itself, which through
                // OnDisable also stops the flight sound.
                if (shader == null)
                {
                    enabled = false;
                    return;
                }

                Materials[kind] = SwordVisualResources.Counted(new Material(shader)
                {
                    mainTexture = Texture2D.whiteTexture
                });
                if (Materials[kind].HasProperty("_TintColor"))
                {
                    Materials[kind].SetColor("_TintColor", Colors[kind]);
                }

                if (Materials[kind].HasProperty("_Color"))
                {
                    Materials[kind].SetColor("_Color", Colors[kind]);
                }
            }

            // Only active renderers are collected. Each one's material array is saved in the same
            // order so OnDestroy can restore it by index.
            GetComponentsInChildren(false, _renderers);
            for (int index = 0; index < _renderers.Count; ++index)
            {
                Renderer renderer = _renderers[index];
                Material[] shared = renderer.sharedMaterials;
                _originals.Add(shared);
                // Every slot gets the kind's shared material, keeping the slot count of the
                // original array.
                Material[] replacement = new Material[shared.Length];
                for (int slot = 0; slot < replacement.Length; ++slot)
                {
                    replacement[slot] = Materials[kind];
                }

                renderer.sharedMaterials = replacement;
                Vector3 size = renderer.bounds.size;
                _length = Mathf.Max(_length, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
            }

            // Kinds 0 and 1 use the lance follow effect, with the flag set for kind 1, and skip
            // the particle and ribbon object.
            if (kind < 2)
            {
                ElementalLanceFx.Follow(transform, kind == 1);
                return;
            }

            _art = new GameObject("MT_ProjectedSpearArt");
            _art.transform.SetParent(transform, false);
            _element = SwordVisualResources.Particles(_art.transform, Colors[kind], 0.7f, 0.3f, 96, -0.1f);
            ParticleSystem.MainModule main = _element.main;
            main.loop = true;
            ParticleSystemRenderer marker = _element.GetComponent<ParticleSystemRenderer>();
            marker.sharedMaterial = kind == 0 ? SwordVisualResources.Leaf : kind == 1 ? SwordVisualResources.WaterDroplet : SwordVisualResources.Particle;
            if (kind == 0)
            {
                ParticleSystem.RotationOverLifetimeModule rotation = _element.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = 5f;
            }

            if (kind == 1)
            {
                marker.renderMode = ParticleSystemRenderMode.Stretch;
                marker.lengthScale = 2f;
                marker.velocityScale = 0.15f;
            }

            // Two ribbons of 24 points each are drawn in local space so they move with the
            // projectile; the end colour is the kind colour at zero alpha.
            for (int index = 0; index < _ribbons.Length; ++index)
            {
                LineRenderer line = SwordVisualResources.NewLine(_art.transform, false, Width);
                line.sharedMaterial = SwordVisualResources.Water;
                line.useWorldSpace = false;
                line.positionCount = 24;
                line.numCapVertices = 0;
                line.widthMultiplier = 0.12f;
                line.startColor = Colors[kind];
                line.endColor = new Color(Colors[kind].r, Colors[kind].g, Colors[kind].b, 0f);
                _ribbons[index] = line;
            }
        }

        private void LateUpdate()
        {
            if (_art == null || _ribbons[0] == null)
            {
                return;
            }

            // Particles are emitted four at a time every 0.04 s from a point 35% of the length
            // behind the centre. Example: with length 2 that point is 0.7 units back along
            // forward.
            if (Time.time >= _nextParticle)
            {
                _nextParticle = Time.time + 0.04f;
                Vector3 direction = _kind == 0
                    ? transform.right * Mathf.Sin(Time.time * 9f) + Vector3.up * 0.6f
                    : _kind == 1 ? Vector3.down * 1.3f : Vector3.up * 1.5f;
                SwordVisualResources.Emit(
                    _element,
                    transform.position - transform.forward * (_length * 0.35f),
                    direction,
                    4);
            }

            for (int ribbon = 0; ribbon < _ribbons.Length; ++ribbon)
            {
                for (int point = 0; point < 24; ++point)
                {
                    // along runs from 0 to 1 over the 24 points, and the angle covers one and a
                    // half turns, scrolls with time and is offset by half a turn for the second
                    // ribbon. The radius is sin(along·π)·0.35, so it is 0 at both ends and near
                    // 0.35 in the middle. Example: point 0 sits on the axis at z = −length/2, and
                    // point 23 sits at +length/2.
                    float along = point / 23f;
                    float angle = along * Mathf.PI * 3f - Time.time * (_kind == 1 ? 9f : 14f) + ribbon * Mathf.PI;
                    float radius = Mathf.Sin(along * Mathf.PI) * 0.35f;
                    // For kind 3, odd points flip to −0.6 of the radius, turning the spiral into a
                    // zigzag.
                    if (_kind == 3)
                    {
                        radius *= point % 2 == 0 ? 1f : -0.6f;
                    }

                    _ribbons[ribbon].SetPosition(point, new Vector3(
                        Mathf.Cos(angle) * radius,
                        Mathf.Sin(angle) * radius,
                        (along - 0.5f) * _length));
                }
            }
        }

        /// <summary>
        /// Restores the saved materials on renderers that still exist, and destroys the child
        /// object and the flight audio source.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
            for (int index = 0; index < _originals.Count; ++index)
            {
                if (_renderers[index] != null)
                {
                    _renderers[index].sharedMaterials = _originals[index];
                }
            }

            if (_art != null)
            {
                Destroy(_art);
            }

            if (_flight != null)
            {
                Destroy(_flight);
            }
        }

        private void OnDisable()
        {
            if (_flight != null)
            {
                _flight.Stop();
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), "Awake")]
    internal static class SpearProjectionObserve
    {
        /// <summary>
        /// Runs after every Projectile Awake, so tagged projectiles get their visuals however they
        /// were created.
        /// </summary>
        private static void Postfix(Projectile __instance)
        {
            SpearProjectionVisual.Observe(__instance);
            TeleportSpearVisual.Observe(__instance);
        }
    }

    [HarmonyPatch(typeof(Projectile), "RPC_OnHit")]
    internal static class SpearProjectionImpactObserve
    {
        /// <summary>
        /// Triggers the impact effect for whichever of the two visuals the projectile carries.
        /// </summary>
        private static void Postfix(Projectile __instance)
        {
            __instance.GetComponent<SpearProjectionVisual>()?.Impact(__instance.transform.position);
            __instance.GetComponent<TeleportSpearVisual>()?.Impact();
        }
    }
}
