/*
 * Implements the ice lance freeze at seven ranks, each registered as its own status effect with
 * its own name and hash. Only the owning client can add a fresh lance, and only after a recovery
 * time stored on the ZDO has passed. Setup writes rank, end time and recovery time to the ZDO in
 * milliseconds so that other code can read them by key. The static helpers search a character's
 * SEMan over all rank hashes for the first live instance, which drives speed changes and, at rank
 * 6, rooting. A static counter tracks how many instances are set up and not yet stopped or
 * destroyed.
 */
using Jotunn.Managers;
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Execution
{
    internal sealed class IceLanceStatusEffect : StatusEffect
    {
        /// <summary>
        /// The array index is the normalised rank. Hashes and Templates use the same indexing.
        /// </summary>
        private static readonly string[] Names =
        {
            "MT_Magic_IceLance_Beginner", "MT_Magic_IceLance_Intermediate", "MT_Magic_IceLance_Advanced",
            "MT_Magic_IceLance_Saint", "MT_Magic_IceLance_King", "MT_Magic_IceLance_Emperor", "MT_Magic_IceLance_God"
        };
        private static readonly int[] Hashes = BuildHashes();
        private static readonly IceLanceStatusEffect[] Templates = new IceLanceStatusEffect[Names.Length];
        internal static readonly int EndKey = StringExtensionMethods.GetStableHashCode("PRIRONOR.Magic.IceLanceEnd.v1");
        internal static readonly int RankKey = StringExtensionMethods.GetStableHashCode("PRIRONOR.Magic.IceLanceRank.v1");
        private static readonly int RecoveryKey = StringExtensionMethods.GetStableHashCode("PRIRONOR.Magic.IceLanceRecovery.v1");
        private static bool _registered;
        /// <summary>
        /// Raised in Setup and lowered once per instance by Uncount, whether Stop or OnDestroy
        /// comes first.
        /// </summary>
        private static int _live;
        private bool _counted;
        private int _rank;
        private double _end;
        private bool _restoring;
        private ZNetView _view;

        internal static int Hash(int rank)
        {
            // The rank goes through IceLanceRules.Rank before indexing, so callers can pass a raw
            // rank.
            return Hashes[IceLanceRules.Rank(rank)];
        }
        internal static bool IsHash(int hash)
        {
            for (int i = 0; i < Hashes.Length; i++)
                if (hash == Hashes[i]) return true;
            return false;
        }
        internal static IceLanceStatusEffect Active(SEMan manager)
        {
            if (manager == null) return null;
            for (int i = 0; i < Hashes.Length; i++)
            {
                // Searches in rank order and returns the first instance whose end time has not
                // passed and whose character is alive. An expired instance that is still attached
                // is skipped.
                if (manager.GetStatusEffect(Hashes[i]) is IceLanceStatusEffect candidate && candidate.Live)
                    return candidate;
            }
            return null;
        }
        private bool Live
        {
            get { return m_character != null && !m_character.IsDead() && IceBodyState.Now < _end; }
        }
        internal static bool AnyLive
        {
            get { return _live > 0; }
        }
        internal static bool Rooted(SEMan manager)
        {
            // Rank 6 is the last entry in Names. Null-propagation makes a missing effect compare
            // unequal and return false.
            return Active(manager)?._rank == 6;
        }
        internal static void ApplySpeed(SEMan manager, ref float speed)
        {
            IceLanceStatusEffect active = Active(manager);
            // Speed is left unchanged when no live lance is found.
            if (active != null) speed = IceLanceRules.SpeedAfter(active._rank, speed);
        }
        internal static void Remove(SEMan manager)
        {
            if (manager == null) return;
            for (int i = 0; i < Hashes.Length; i++)
                manager.RemoveStatusEffect(Hashes[i]);
        }
        public override bool CanAdd(Character character)
        {
            // Frost-immune or dead targets are never frozen, not even when restoring.
            if (character == null || character.IsDead() || character.GetDamageModifiers().GetModifier(HitData.DamageType.Frost) == HitData.DamageModifier.Immune)
                return false;
            if (_restoring) return true;
            ZNetView view = character.GetComponent<ZNetView>();
            // A restore skips the ownership and recovery checks. A fresh lance needs an owned,
            // valid view and must satisfy Ready, with the stored milliseconds converted back to
            // seconds.
            return view != null && view.IsValid() && view.IsOwner() &&
                IceLanceRules.Ready(IceBodyState.Now, view.GetZDO().GetLong(RecoveryKey, 0L) / 1000.0);
        }
        public override void Setup(Character character)
        {
            _counted = true;
            // Counting happens before base.Setup, so _live includes this instance even if a later
            // step throws.
            _live++;
            base.Setup(character);
            _view = character.GetComponent<ZNetView>();
            if (!_restoring)
            {
                m_ttl = IceLanceRules.Duration(_rank, character.IsBoss(), character.IsPlayer(), IceChillStatusEffect.Resistant(character));
            }
            // _end is absolute time in IceBodyState's clock. Restored effects use the remaining
            // time given to Restore as m_ttl.
            _end = IceBodyState.Now + m_ttl;
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                _view.GetZDO().Set(RankKey, _rank);
                _view.GetZDO().Set(EndKey, (long)(_end * 1000.0));
                // Recovery starts 2 seconds after the natural end. For example, _end = 100.5
                // stores 100500 for EndKey and 102500 for RecoveryKey.
                _view.GetZDO().Set(RecoveryKey, (long)((_end + 2.0) * 1000.0));
            }
            IceBodyState.Refresh(character);
        }

        /// <summary>
        /// Left empty so that adding the same effect again does not extend a running freeze.
        /// </summary>
        public override void ResetTime()
        {
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            // Only a live rank 6 lance cancels jumping. Lower ranks change speed only through
            // ApplySpeed.
            if (Live && _rank == 6) jump = Vector3.zero;
        }

        public override void Stop()
        {
            // Zeroing _end makes Live false at once, even before the effect is removed.
            _end = 0.0;
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                _view.GetZDO().Set(EndKey, 0L);
                // An early stop restarts recovery from now rather than from the planned end, so a
                // new lance still waits 2 seconds.
                _view.GetZDO().Set(RecoveryKey, (long)((IceBodyState.Now + 2.0) * 1000.0));
            }
            Uncount();
            base.Stop();
        }
        public override void OnDestroy()
        {
            Uncount();
            base.OnDestroy();
        }
        private void Uncount()
        {
            // The flag makes the decrement happen at most once per instance.
            if (!_counted) return;
            _counted = false;
            _live--;
        }
        internal static void Restore(Character character, int rank, float remaining)
        {
            if (remaining <= 0f) return;
            var template = Templates[IceLanceRules.Rank(rank)];
            // Templates stay null until Register has run. In that case nothing is restored.
            if (template == null) return;
            var instance = (IceLanceStatusEffect)template.Clone();
            instance._restoring = true;
            instance.m_ttl = remaining;
            character.GetSEMan().AddStatusEffect(instance);
        }

        private static IceLanceStatusEffect Create(int rank)
        {
            var effect = ScriptableObject.CreateInstance<IceLanceStatusEffect>();
            effect._rank = IceLanceRules.Rank(rank);
            effect.name = Names[effect._rank];
            // The default duration uses the raw rank for a non-boss, non-player, non-resistant
            // target. Setup recomputes it per target.
            effect.m_ttl = IceLanceRules.Duration(rank, false, false, false);
            effect.m_name = PRIRONOR.Magic.Localization.Tr.Token("status_ice_lance_name");
            effect.m_tooltip = PRIRONOR.Magic.Localization.Tr.Token("status_ice_lance_description");
            return effect;
        }

        internal static void Register()
        {
            if (_registered || ItemManager.Instance == null) return;
            // One template is created and registered per rank name, and kept so that Restore can
            // clone it later.
            for (int i = 0; i < Names.Length; i++)
            {
                Templates[i] = Create(i);
                ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(Templates[i]));
            }
            _registered = true;
        }

        private static int[] BuildHashes()
        {
            var result = new int[Names.Length];
            for (int i = 0; i < Names.Length; i++)
                result[i] = StringExtensionMethods.GetStableHashCode(Names[i]);
            return result;
        }
    }
}
