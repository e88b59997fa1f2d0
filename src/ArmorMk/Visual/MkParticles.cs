/*
 * Emits one-shot particle bursts through up to three world-space particle systems, one per Kind.
 * Each system is built on first use and kept across scene loads. Burst gets the system from Get
 * and places each particle itself through Emit, because the built-in emission and shape modules
 * are off. All systems use one soft round texture drawn in code. Clear destroys the systems, their
 * materials and that texture, so the next Burst rebuilds them.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.ArmorMk.Visual
{
	internal static class MkParticles
	{
		/// <summary>
		/// The Kind values are the slot indexes 0 to 2 of the arrays sized in Get, so adding a kind
		/// also needs larger arrays.
		/// </summary>
		internal enum Kind { Dust, Sparks, Ring }

		private static ParticleSystem[] _systems;
		private static Material[] _materials;
		private static Texture2D _soft;
		/// <summary>
		/// Reused for every particle; each field it uses is reassigned before every Emit.
		/// </summary>
		private static ParticleSystem.EmitParams _emit;

		/// <summary>
		/// Each particle takes a random unit direction; with hemisphere set, downward directions
		/// are mirrored upward. It starts up to radius along that direction and moves outward along
		/// it. Its color is a random blend of a and b. Does nothing when no system is available or
		/// count is zero or below.
		/// </summary>
		internal static void Burst(Kind kind, Vector3 position, Color a, Color b, float lifeMin, float lifeMax, float speedMin, float speedMax, float sizeMin, float sizeMax, float radius, bool hemisphere, int count)
		{
			ParticleSystem ps = Get(kind);
			if (ps == null || count <= 0)
			{
				return;
			}
			for (int i = 0; i < count; i++)
			{
				Vector3 direction = Random.onUnitSphere;
				if (hemisphere && direction.y < 0f)
				{
					direction.y = -direction.y;
				}
				_emit.position = position + direction * Random.Range(0f, radius);
				_emit.velocity = direction * Random.Range(speedMin, speedMax);
				_emit.startLifetime = Random.Range(lifeMin, lifeMax);
				_emit.startSize = Random.Range(sizeMin, sizeMax);
				_emit.startColor = Color.Lerp(a, b, Random.value);
				ps.Emit(_emit, 1);
			}
		}

		/// <summary>
		/// Returns null on headless servers. Dust uses an alpha-blended shader and the other kinds
		/// use an additive one, with Sprites/Default as fallback. When no shader is found nothing
		/// is cached, so later calls try again.
		/// </summary>
		private static ParticleSystem Get(Kind kind)
		{
			if (GUIManager.IsHeadless())
			{
				return null;
			}
			if (_systems == null)
			{
				_systems = new ParticleSystem[3];
				_materials = new Material[3];
			}
			int slot = (int)kind;
			if (_systems[slot] != null)
			{
				return _systems[slot];
			}
			Shader shader = Shader.Find(kind == Kind.Dust ? "Legacy Shaders/Particles/Alpha Blended" : "Legacy Shaders/Particles/Additive");
			shader = shader ?? Shader.Find("Sprites/Default");
			if (shader == null)
			{
				return null;
			}
			GameObject host = new GameObject("MT_ArmorMk_Particles_" + kind);
			UnityEngine.Object.DontDestroyOnLoad(host);
			ParticleSystem ps = host.AddComponent<ParticleSystem>();
			// The system is configured while stopped and started at the end, so particles passed
			// to Emit are simulated even though automatic emission stays off.
			ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			ParticleSystem.MainModule main = ps.main;
			main.loop = false;
			main.playOnAwake = false;
			main.maxParticles = 1500;
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			// Sparks get a slight negative gravity and drift upward, dust sinks slowly, and rings
			// get no gravity.
			main.gravityModifier = new ParticleSystem.MinMaxCurve(
				kind == Kind.Sparks ? -0.04f : kind == Kind.Dust ? 0.02f : 0f);
			ParticleSystem.EmissionModule emission = ps.emission;
			emission.enabled = false;
			ParticleSystem.ShapeModule shape = ps.shape;
			shape.enabled = false;
			ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
			limit.enabled = true;
			// With a limit of zero, the damping slows every particle toward rest over its
			// lifetime.
			limit.dampen = 0.08f;
			limit.limit = new ParticleSystem.MinMaxCurve(0f);
			ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
			size.enabled = true;
			// Size multiplier runs linearly from 1 to this end value. Rings double in size, sparks
			// shrink to 30% and dust grows to 1.8 times.
			float end = kind == Kind.Ring ? 2f : kind == Kind.Sparks ? 0.3f : 1.8f;
			size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, end));
			ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
			color.enabled = true;
			Gradient gradient = new Gradient();
			// Alpha fades in to full by 12% of the lifetime and out to zero at the end. The color
			// keys are white, so the tint comes only from each particle's start color.
			gradient.SetKeys(
				new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
				new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0f, 1f) });
			color.color = gradient;
			Material material = new Material(shader)
			{
				name = "MT_ArmorMk_Particle_" + kind,
				mainTexture = Soft()
			};
			ParticleSystemRenderer renderer = host.GetComponent<ParticleSystemRenderer>();
			renderer.sharedMaterial = material;
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			ps.Play();
			_materials[slot] = material;
			_systems[slot] = ps;
			return ps;
		}

		/// <summary>
		/// Draws a 64x64 radial falloff once. d is the distance from the center, scaled so the edge
		/// midpoints are at 1. Alpha is the smoothstep of 1-d, clamped at zero. At d = 0.5 the
		/// alpha is 0.5, and the corners are transparent. Built without mipmaps and made
		/// non-readable on upload.
		/// </summary>
		private static Texture2D Soft()
		{
			if (_soft != null)
			{
				return _soft;
			}
			const int size = 64;
			Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
			{
				name = "MT_ArmorMk_SoftPuff",
				wrapMode = TextureWrapMode.Clamp
			};
			_soft = texture;
			Color32[] pixels = new Color32[size * size];
			for (int y = 0; y < size; y++)
			{
				for (int x = 0; x < size; x++)
				{
					float dx = (x + 0.5f) / size * 2f - 1f;
					float dy = (y + 0.5f) / size * 2f - 1f;
					float alpha = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
					alpha = alpha * alpha * (3f - 2f * alpha);
					pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
				}
			}
			_soft.SetPixels32(pixels);
			_soft.Apply(false, true);
			return _soft;
		}

		internal static void Clear()
		{
			if (_systems != null)
			{
				for (int i = 0; i < _systems.Length; i++)
				{
					if (_systems[i] != null)
					{
						UnityEngine.Object.Destroy(_systems[i].gameObject);
					}
					if (_materials[i] != null)
					{
						UnityEngine.Object.Destroy(_materials[i]);
					}
				}
			}
			if (_soft != null)
			{
				UnityEngine.Object.Destroy(_soft);
			}
			_systems = null;
			_materials = null;
			_soft = null;
		}
	}
}
