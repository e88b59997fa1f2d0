/*
 * Tracks ice effects on characters through ZDO end times, stored as milliseconds of network time.
 * IceBodyState reads the freeze, chill and ice-lance keys every 0.1 s of unscaled time. When
 * ownership changes, it moves status effects to the new owner. It suspends the character through
 * CharacterSuspension while frozen, and shows or hides the ice visual. Publish writes end times on
 * the owner, and other peers only read them. IceStasisState is a separate lease that suspends a
 * character until an end time. A static count of leases lets Holds return early when none exist.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Presentation.Water;
using UnityEngine;
namespace PRIRONOR.Magic.Execution
{
    internal sealed class IceBodyState : MonoBehaviour
    {
        private static readonly int ChillEnd = "MT.Magic.IceChillEnd.v1".GetStableHashCode();
        private static readonly int FreezeEnd = "MT.Magic.IceFreezeEnd.v1".GetStableHashCode();
        private static readonly Dictionary<int, IceBodyState> ByCharacter = new Dictionary<int, IceBodyState>(256);
        private Character _target;
        private ZNetView _view;
        private int _targetId;
        private ZDO _freezeZdo;
        private uint _freezeRevision;
        private long _freezeEnd;
        private float _nextRead;
        private bool _bodyLocked;
        private bool _wasOwner;
        private bool _rendering;
        private long _shownEnd;
        private bool _shownFrozen;
        private float _shownCoverage;

        internal static void Refresh(Character target)
        {
            if (target != null && target.gameObject.activeInHierarchy && !target.IsDead())
                target.GetComponent<IceBodyState>()?.Render();
        }
        /// <summary>
        /// Falls back to Time.time when no ZNet instance exists.
        /// </summary>
        internal static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }
        internal static bool Frozen(Character target)
        {
            if (target == null)
                return false;
            IceBodyState state;
            if (!ByCharacter.TryGetValue(target.GetInstanceID(), out state) || state == null)
                state = target.GetComponent<IceBodyState>();
            // Stored milliseconds become seconds; e.g. a stored 125000 at now 120 counts as
            // frozen.
            return state != null && state._view != null && state._view.IsValid() && state.FreezeEndMs() / 1000d > Now;
        }

        private long FreezeEndMs()
        {
            ZDO data = _view.GetZDO();
            uint revision = data.DataRevision;
            // The cached end is reread only when the ZDO instance or its DataRevision changes.
            if (!ReferenceEquals(data, _freezeZdo) || revision != _freezeRevision)
            {
                _freezeZdo = data;
                _freezeRevision = revision;
                _freezeEnd = data.GetLong(FreezeEnd, 0L);
            }
            return _freezeEnd;
        }

        internal static void Publish(Character target, bool frozen, float seconds)
        {
            IceBodyState state = target.GetComponent<IceBodyState>();
            if (state == null)
                return;
            if (state._view != null && state._view.IsValid() && state._view.IsOwner())
                state._view.GetZDO().Set(frozen ? FreezeEnd : ChillEnd, seconds > 0f ? (long)((Now + seconds) * 1000d) : 0L);
            // Renders right away on this peer, whether or not it owns the view.
            state.Render();
        }

        private void Awake()
        {
            _target = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            if (_target != null)
            {
                _targetId = _target.GetInstanceID();
                ByCharacter[_targetId] = this;
            }
            _wasOwner = _view != null && _view.IsValid() && _view.IsOwner();
            _target.m_onDeath += Clear;
            // A new owner restores the ice lance effect from the stored rank and end time.
            if (_wasOwner)
            {
                ZDO restored = _view.GetZDO();
                IceLanceStatusEffect.Restore(_target, restored.GetInt(IceLanceStatusEffect.RankKey), 
                    IceLanceRules.Remaining(Now, restored.GetLong(IceLanceStatusEffect.EndKey) / 1000d));
            }
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextRead)
                return;
            _nextRead = Time.unscaledTime + 0.1f;
            Render();
        }

        private void Render()
        {
            // Blocks nested renders; the finally block clears the flag even if RenderFrame throws.
            if (_rendering)
                return;
            _rendering = true;
            try { RenderFrame(); }
            finally { _rendering = false; }
        }

        private void RenderFrame()
        {
            if (_target == null || _target.IsDead() || _view == null || !_view.IsValid())
            {
                Clear();
                return;
            }
            ZDO data = _view.GetZDO();
            double now = Now;
            long serverEnd = data.GetLong(FreezeEnd, 0L);
            long chillEnd = data.GetLong(ChillEnd, 0L);
            // Negative once the stored end has passed, and a stored 0 gives a large negative
            // value.
            float remaining = (float)(serverEnd / 1000d - now);
            float chillRemaining = (float)(chillEnd / 1000d - now);
            long lanceEnd = data.GetLong(IceLanceStatusEffect.EndKey);
            int lanceRank = IceLanceRules.Rank(data.GetInt(IceLanceStatusEffect.RankKey));
            float lanceRemaining = IceLanceRules.Remaining(now, lanceEnd / 1000d);
            bool owner = _view.IsOwner();
            // On an ownership change, all ice status effects are removed and, on the owner only,
            // reapplied with their remaining time.
            if (owner != _wasOwner)
            {
                _wasOwner = owner;
                _target.GetSEMan().RemoveStatusEffect(FrozenStatusEffect.Hash);
                _target.GetSEMan().RemoveStatusEffect(IceChillStatusEffect.Hash);
                IceLanceStatusEffect.Remove(_target.GetSEMan());
                if (owner && lanceRemaining > 0f)
                    IceLanceStatusEffect.Restore(_target, lanceRank, lanceRemaining);
                if (owner && remaining > 0f)
                    FrozenStatusEffect.Apply(_target, remaining);
                if (owner && chillRemaining > 0f)
                    IceChillStatusEffect.Restore(_target, chillRemaining);
            }
            bool active = remaining > 0f;
            // Only the owner stops movement and interrupts attacks, once per freeze.
            bool patchedBody = active && _view.IsOwner();
            if (!patchedBody)
                UnlockBody();
            if (patchedBody && !_bodyLocked)
            {
                _bodyLocked = true;
                _target.SetMoveDir(Vector3.zero);
                if (_target is Humanoid humanoidTarget)
                    NpcAttackControl.InterruptByControl(humanoidTarget);
            }
            // The Ice source follows the freeze state on every peer, owner or not.
            CharacterSuspension.Set(_target, SuspensionSource.Ice, active);
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects)
            {
                IceBodyVisual.Hide(_target);
                _shownEnd = 0L;
                return;
            }
            if (chillRemaining > 0f || active || lanceRemaining > 0f)
            {
                long visualEnd = Math.Max(Math.Max(serverEnd, chillEnd), lanceEnd);
                // Coverage is 1 when frozen and 0.6 when chilled, raised by the lance slow if that
                // is higher. E.g. chill with a lance slow of 0.3 gives 0.6.
                float coverage = Mathf.Max(active ? 1f : chillRemaining > 0f ? 0.6f : 0f,
                    lanceRemaining > 0f ? IceLanceRules.Slow(lanceRank) : 0f);
                // The visual is re-shown only when its end, frozen state or coverage changes.
                if (_shownEnd != visualEnd || _shownFrozen != active || _shownCoverage != coverage)
                {
                    _shownEnd = visualEnd;
                    _shownFrozen = active;
                    _shownCoverage = coverage;
                    IceBodyVisual.Show(_target, Mathf.Max(lanceRemaining, Mathf.Max(chillRemaining, remaining)),
                        active, coverage);
                }
            }
            else if (_shownEnd != 0L)
            {
                IceBodyVisual.Hide(_target);
                _shownEnd = 0L;
            }
        }

        private void Resume()
        {
            CharacterSuspension.Set(_target, SuspensionSource.Ice, false);
        }

        private void UnlockBody()
        {
            _bodyLocked = false;
        }

        private void Clear()
        {
            Resume();
            UnlockBody();
            IceBodyVisual.Hide(_target);
            if (_target != null)
                IceLanceStatusEffect.Remove(_target.GetSEMan());
            _shownEnd = 0L;
            // Only the owner zeroes the stored end times.
            if (_view == null || !_view.IsValid() || !_view.IsOwner())
                return;
            _view.GetZDO().Set(IceLanceStatusEffect.EndKey, 0L);
            _view.GetZDO().Set(ChillEnd, 0L);
            _view.GetZDO().Set(FreezeEnd, 0L);
        }

        private void OnDisable()
        {
            Clear();
        }

        private void OnDestroy()
        {
            Clear();
            if (_target != null)
                _target.m_onDeath -= Clear;
            // Removes the table entry only if it still points to this instance.
            if (_targetId != 0 && ByCharacter.TryGetValue(_targetId, out IceBodyState state) && ReferenceEquals(state, this))
                ByCharacter.Remove(_targetId);
        }
    }

    internal sealed class IceStasisState : MonoBehaviour
    {
        internal static readonly int EndKey = "MT_Magic_IceStasisEnd_v1".GetStableHashCode();
        /// <summary>
        /// Number of live leases across all characters; Release clamps it at zero.
        /// </summary>
        internal static int Count;
        private Character _target;
        private ZNetView _view;
        private bool _leased;
        private bool _bodyLocked;
        private double _end;
        private IceStasisView _visual;

        internal bool Active
        {
            get { return _leased && _target != null && !_target.IsDead() && IceStasisRules.Active(Now, _end); }
        }
        internal static long Stamp(double end) { return IceStasisRules.Stamp(end); }
        internal static double ReadEnd(ZDO data) { return IceStasisRules.EndTime(data.GetLong(EndKey)); }
        /// <summary>
        /// Falls back to 0 without ZNet, so no lease counts as active then.
        /// </summary>
        internal static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; } }

        internal static bool Holds(Character target)
        {
            return Count > 0 && target != null && target.GetComponent<IceStasisState>()?.Active == true;
        }

        internal static void Begin(Character target, double end)
        {
            IceStasisState state = target.GetComponent<IceStasisState>();
            if (state == null)
                state = target.gameObject.AddComponent<IceStasisState>();
            // A stale lease is released without clearing the ZDO, so a new one can start.
            if (state._leased && !state.Active)
                state.Release(false);
            // A live lease wins, and a new end must pass IceStasisRules.AcceptWindow.
            if (state._leased || !IceStasisRules.AcceptWindow(Now, end))
                return;
            target.GetSEMan().RemoveStatusEffect(FrozenStatusEffect.Hash);
            // Publishing frozen with 0 seconds zeroes the owner's FreezeEnd key, so stasis
            // replaces an ordinary freeze.
            if (target.IsOwner())
                IceBodyState.Publish(target, true, 0f);
            state._target = target;
            state._view = target.GetComponent<ZNetView>();
            state._end = end;
            state._leased = true;
            Count++;
            CharacterSuspension.Set(target, SuspensionSource.IceStasis, true);
            if (!ElementalVfxRpc.Headless)
            {
                if (state._visual == null)
                    state._visual = IceStasisView.Create(target);
                state._visual.Show();
            }
            state.Tick();
        }

        internal void Tick()
        {
            if (!_leased)
                return;
            // An expired lease or an invalid view releases the lease and clears the stored end.
            if (!Active || _view == null || !_view.IsValid())
            {
                Release(true);
                return;
            }
            CharacterSuspension.Set(_target, SuspensionSource.IceStasis, true);
            bool owner = _view.IsOwner();
            if (!owner && _bodyLocked)
                UnlockBody();
            // Only the owner locks, once per lease, and replaces the stasis status effect with the
            // remaining duration.
            if (owner && !_bodyLocked)
            {
                _bodyLocked = true;
                _target.SetMoveDir(Vector3.zero);
                if (_target is Humanoid humanoidTarget)
                    NpcAttackControl.InterruptByControl(humanoidTarget);
                _target.GetSEMan().RemoveStatusEffect(IceStasisStatusEffect.Hash);
                IceStasisStatusEffect.Apply(_target, (float)(_end - Now));
            }
            _visual?.Render((float)(_end - Now));
        }

        private void UnlockBody()
        {
            _bodyLocked = false;
            if (_target != null)
                _target.GetSEMan().RemoveStatusEffect(IceStasisStatusEffect.Hash);
        }

        internal void Melt()
        {
            if (!_leased)
                return;
            // The effect position is taken before Release.
            Vector3 point = _target != null ? _target.GetCenterPoint() : transform.position;
            Release(true);
            MagicFx.Visual("vfx_ice_destroyed", point, 0.8f);
            MagicFx.Visual("vfx_water_hit", point, 1f);
        }

        private void Release(bool clear)
        {
            if (!_leased)
                return;
            _leased = false;
            Count = Mathf.Max(0, Count - 1);
            UnlockBody();
            CharacterSuspension.Set(_target, SuspensionSource.IceStasis, false);
            _visual?.Hide();
            // OnDisable and OnDestroy pass false, so the stored end stays in the ZDO.
            if (clear && _view != null && _view.IsValid() && _view.IsOwner())
                _view.GetZDO().Set(EndKey, 0L);
        }

        private void OnDisable()
        {
            Release(false);
        }

        private void OnDestroy()
        {
            Release(false);
        }
    }
}
