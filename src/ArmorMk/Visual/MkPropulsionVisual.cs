/*
 * Plays the propulsion effect on one player. Play fires an opening burst and starts a timer.
 * Update then emits small puffs until the timer expires, Stop is called, the component is disabled
 * or the player dies. Ejection runs 0.7 s, opening with a ring followed by rising sparks. Thrust
 * runs 5 s, opening with dust followed by sparks behind the upper body, plus ground dust.
 */
using UnityEngine;

namespace PRIRONOR.ArmorMk.Visual
{
	internal sealed class MkPropulsionVisual : MonoBehaviour
	{
		private static readonly Color SparkA = new Color(0.45f, 0.85f, 1f, 0.8f);
		private static readonly Color SparkB = new Color(0.8f, 0.95f, 1f, 0.6f);
		private static readonly Color DustA = new Color(0.55f, 0.47f, 0.36f, 0.6f);
		private static readonly Color DustB = new Color(0.45f, 0.4f, 0.32f, 0.4f);

		private Player _player;
		private float _remaining;
		private float _nextPuff;
		private bool _ejection;

		private void Awake()
		{
			_player = GetComponent<Player>();
		}

		/// <summary>
		/// Each call restarts the timer; resetting _nextPuff makes the next Update emit at once.
		/// </summary>
		internal void Play(bool eject)
		{
			_ejection = eject;
			_remaining = eject ? 0.7f : 5f;
			_nextPuff = 0f;
			// Without a player only the timer is set, and Update then returns at once.
			if (_player == null)
			{
				return;
			}
			Vector3 position = _player.transform.position;
			if (eject)
			{
				MkParticles.Burst(MkParticles.Kind.Ring, position + Vector3.up * 0.1f, SparkA, SparkB, 0.5f, 0.8f, 2f, 3f, 0.2f, 0.35f, 0.3f, true, 40);
			}
			else
			{
				MkParticles.Burst(MkParticles.Kind.Dust, position + Vector3.up * 0.1f, DustA, DustB, 0.6f, 1.1f, 0.5f, 2f, 0.3f, 0.8f, 0.5f, true, 18);
			}
		}

		private void Update()
		{
			if (_remaining <= 0f || _player == null)
			{
				return;
			}
			if (_player.IsDead())
			{
				Stop();
				return;
			}
			// The timer counts scaled time, and puffs come at most every 0.07 s. A 5 s thrust
			// gives about 71 puffs.
			_remaining -= Time.deltaTime;
			if (Time.time < _nextPuff)
			{
				return;
			}
			_nextPuff = Time.time + 0.07f;
			Transform transform = _player.transform;
			if (_ejection)
			{
				MkParticles.Burst(MkParticles.Kind.Sparks, transform.position + Vector3.up * 0.3f, SparkA, SparkB, 0.4f, 0.8f, 0.5f, 1.5f, 0.05f, 0.14f, 0.35f, false, 10);
				return;
			}
			// Sparks come from 1.2 units up and 0.35 behind the player's facing.
			MkParticles.Burst(MkParticles.Kind.Sparks, transform.position + Vector3.up * 1.2f - transform.forward * 0.35f, SparkA, SparkB, 0.4f, 0.9f, 0.3f, 1.2f, 0.04f, 0.12f, 0.3f, false, 6);
			if (_player.IsOnGround())
			{
				MkParticles.Burst(MkParticles.Kind.Dust, transform.position + Vector3.up * 0.1f - transform.forward * 0.3f, DustA, DustB, 0.5f, 1f, 0.4f, 1.2f, 0.25f, 0.6f, 0.35f, true, 4);
			}
		}

		internal void Stop()
		{
			_remaining = 0f;
		}

		/// <summary>
		/// Ends the run when disabled, so re-enabling does not resume an old effect.
		/// </summary>
		private void OnDisable()
		{
			Stop();
		}
	}
}
