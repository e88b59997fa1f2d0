/*
 * Keeps an Orsted aura on the Character it sits on. The aura is purple while BadigadiRules reads
 * his health as calm and red once it reads it as enraged. Awake and Start both attach it, Update
 * rechecks health every quarter second and re-attaches only when the state flips, and OnDisable
 * clears it.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.SevenPowers.Orsted.Powers;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// Badigadi's presence, shown to everyone. Calm purple in peace, burning red
    /// once his health drops into rage.
    /// </summary>
    internal sealed class BadigadiAura : MonoBehaviour
    {
        private float _nextPublish;
        private Character _actor;

        private void Awake()
        {
            _actor = GetComponent<Character>();
            Attach();
        }

        private void Start()
        {
            Attach();
        }

        private static readonly Color Calm = new Color(0.6f, 0.28f, 0.85f, 1.0f);
        private static readonly Color Rage = new Color(0.95f, 0.12f, 0.08f, 1.0f);

        private void Attach()
        {
            if (_actor == null) return;
            OrstedAuraApi.Attach(_actor, _rage ? Rage : Calm, 1.0f);
        }

        private bool _rage;

        private void Update()
        {
            // The health check runs at most every 0.25 s, and _nextPublish starts at zero, so the
            // first Update checks at once.
            if (_actor == null || Time.time < _nextPublish) return;
            _nextPublish = Time.time + 0.25f;
            bool provoked = BadigadiRules.Enraged(_actor.GetHealthPercentage());
            if (provoked == _rage) return;
            _rage = provoked;
            Attach();
        }

        private void OnDisable()
        {
            if (_actor != null) OrstedAuraApi.Clear(_actor);
        }
    }
}
