/*
 * Absorbs ranged hits on the Orsted while a timed gate is open, and answers them with a knockback
 * wave. Activate opens the window. The damage patch calls Absorb for each incoming hit, and Absorb
 * runs EmitWave at most once per WaveCooldown. EmitWave draws a 4 m area effect, using a plain
 * wave effect when no technique provider handles it. It then pushes each distinct enemy within
 * WaveRadius.
 */
using System.Collections.Generic;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Orsted.Powers;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Porta do Dragao. Enquanto ativa, o dano a distancia ao Orsted e absorvido
    /// e solta uma onda que empurra os inimigos proximos. Corpo-a-corpo nao e absorvido.
    /// </summary>
    public sealed class DragonGate : MonoBehaviour
    {
        /// <summary>
        /// Shared by all gates; a single sweep reads at most 64 colliders.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[64];
        private static readonly HashSet<Character> Pushed = new HashSet<Character>();
        private const float WaveRadius = 8f;
        private const float WaveCooldown = 0.75f;
        private float _until;
        private float _nextWave;
        private Character _character;

        public bool IsActive => Time.time < _until;

        private void Awake() { _character = GetComponent<Character>(); }

        public void Activate(float seconds)
        {
            // Each call restarts the window from now, so Activate(5) at time 10 keeps IsActive
            // true until 15.
            _until = Time.time + seconds;
            var player = Player.m_localPlayer;
            // 625 is 25 squared, so only a local player within 25 metres sees the message.
            if (player != null && (player.transform.position - transform.position).sqrMagnitude < 625f)
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Tr.Get("dragon_gate"), 0, null, false, true);
        }

        /// <summary>Chamado pelo patch de dano. True = absorve.</summary>
        public bool Absorb(HitData hit)
        {
            // so dano a distancia e absorvido.
            if (!IsActive || hit == null || !hit.m_ranged) return false;
            // A hit at 10.2 emits a wave and moves the next one to 10.95, so a hit at 10.5 is
            // still absorbed but emits nothing.
            if (Time.time >= _nextWave) { _nextWave = Time.time + WaveCooldown; EmitWave(); }
            return true;
        }

        private void EmitWave()
        {
            Vector3 here = transform.position;
            // efeito de 4m; o empurrao alcanca os inimigos dentro de WaveRadius.
            if (OrstedPowersApi.Techniques == null ||
                !OrstedPowersApi.Techniques.Area(_character, here + Vector3.up, 4f, OrstedAreaShape.Storm))
                PowerVfx.Wave(here + Vector3.up, 4f, true);
            int n = Physics.OverlapSphereNonAlloc(here, WaveRadius, Buffer);
            Pushed.Clear();
            for (int i = 0; i < n; i++)
            {
                Character c = Buffer[i] != null ? Buffer[i].GetComponentInParent<Character>() : null;
                if (c == null || c == _character || c.IsDead() || !BaseAI.IsEnemy(_character, c)) continue;
                // A character with several colliders is pushed only once per wave.
                if (!Pushed.Add(c)) continue;
                HitData wave = new HitData
                {
                    m_point = c.transform.position,
                    m_dir = (c.transform.position - here).normalized,
                    m_pushForce = 150f,
                    m_staggerMultiplier = 10f
                };
                wave.SetAttacker(_character);
                c.Damage(wave);
            }
            Pushed.Clear();
        }
    }
}
