/*
 * Holds the timed mastery windows for one player session and reacts to block, hit and kill events
 * by reading them. Each window is an expiry time on the game clock, indexed by the MasteryWindow
 * value and used by Open, Close and Remaining. Shadow-step charges and snare traps run in
 * coroutines on the plugin host. Each coroutine clears its own handle when it ends, so a later
 * Open or PlaceSnare can start it again. Venom stacks are kept per character instance ID, and
 * Dispose stops the coroutines so every query reports closed.
 */
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.WeaponArts;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Weapons.MasteryArts
{
    internal sealed class MasteryArtState : System.IDisposable
    {
        /// <summary>
        /// Slots are indexed by the enum's integer value, so every MasteryWindow used must be below
        /// WindowCount. ChainInterval is the minimum gap in seconds between blood-chain jumps.
        /// </summary>
        private const int WindowCount = 8; private const double ChainInterval = 0.3;
        private readonly SwordPlayerSession _session; private readonly double[] _until = new double[WindowCount];
        private readonly float[] _duration = new float[WindowCount]; private readonly Dictionary<int, VenomStack> _venom = new();
        private readonly List<SnareTrap> _traps = new(2); private readonly List<int> _expired = new(); private Character _marked;
        /// <summary>
        /// _nextChain is the game time before which blood chain cannot jump again. _shadowWatch and
        /// _trapTick are non-null only while their coroutine is running.
        /// </summary>
        private double _nextChain; private Coroutine _shadowWatch, _trapTick; private int _shadowCharges; private bool _disposed;
        private struct SnareTrap { internal Vector3 Position; internal double Until; }
        private struct VenomStack { internal int Stacks; internal double Until; }
        internal MasteryArtState(SwordPlayerSession session) { _session = session; }
        /// <summary>
        /// A window is open only while its expiry is strictly later than now, so a zero or negative
        /// length never opens it.
        /// </summary>
        internal bool IsOpen(MasteryWindow window) => !_disposed && _until[(int)window] > Time.timeAsDouble;
        internal void Close(MasteryWindow window) => _until[(int)window] = 0;
        /// <summary>
        /// Clamped to zero once expired. Duration keeps the last opened length even after Close.
        /// </summary>
        internal float Remaining(MasteryWindow window) => _disposed ? 0 : Mathf.Max(0, (float)(_until[(int)window] - Time.timeAsDouble));
        internal float Duration(MasteryWindow window) => _duration[(int)window];
        internal int ShadowCharges => IsOpen(MasteryWindow.ShadowStep) ? _shadowCharges : 0;
        internal void Open(MasteryWindow window, float seconds)
        {
            if (_disposed) return;
            _duration[(int)window] = System.Math.Max(0, seconds);
            _until[(int)window] = Time.timeAsDouble + _duration[(int)window];
            // Reopening shadow step resets charges to zero even if a watcher is already running. A
            // watcher starts only when none exists, the window really opened and a plugin host is
            // present.
            if (window == MasteryWindow.ShadowStep) _shadowCharges = 0;
            if (window == MasteryWindow.ShadowStep && _shadowWatch == null && IsOpen(MasteryWindow.ShadowStep) && MTSwordPlugin.Current != null)
                _shadowWatch = MTSwordPlugin.Current.StartCoroutine(WatchDodge());
        }
        internal void Mark(Character target, float seconds)
        { _marked = target; Open(MasteryWindow.HunterMark, seconds); }
        internal void OnBlock(bool perfect, Character attacker, HitData.DamageTypes original)
        {
            if (_disposed || attacker == null || attacker.IsDead()) return;
            // Spear tide fires on any block, perfect or not, and uses up its window. A perfect
            // block raises the line factor from 1 to 1.5.
            if (_session.Player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Spears && IsOpen(MasteryWindow.SpearTide))
            {
                Close(MasteryWindow.SpearTide);
                Execute("spear_tide", e => { Vector3 d = WeaponArtExecution.Flat(attacker.transform.position - e.Position, e.Forward);
                    Vector3 end = e.End(e.Chest, d, e.Range);
                    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, e.Chest, end, 1);
                    MasteryArtHits.Line(e, e.Chest, end, e.Def.Width, perfect ? 1.5f : 1, 0, 0); });
            }
            // Sword mirror needs a perfect block and leaves its window open. Each further perfect
            // block while it is open reflects a clone of the blocked damage again.
            if (_session.Player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Swords && perfect && IsOpen(MasteryWindow.Mirror))
                Execute("sword_mirror", e => { e.Damage = original.Clone();
                    MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Wave, e.Chest, attacker.GetCenterPoint(), 1.2f);
                    e.HitWith(attacker, attacker.GetCenterPoint(), WeaponArtExecution.Flat(attacker.transform.position - e.Position, e.Forward), 0.5f, false, 0, 0, 0); });
        }
        internal void OnHit(Character target, HitData hit)
        {
            if (_disposed || target == null || hit == null) return;
            // Each knife hit spends one charge, scales the damage by the knife_shadowstep catalog
            // value and trains the North style by 3.
            if (hit.m_skill == Skills.SkillType.Knives && ShadowCharges > 0) { _shadowCharges--; hit.m_damage.Modify(MasteryArtCatalog.Find("knife_shadowstep").Damage);
                MasteryArtVfxRpc.Send("knife_shadowstep", MasteryLook.Curls, target.GetCenterPoint(), target.GetCenterPoint(), 1);
                _session.Train(SwordStyle.North, 3); }
            // Only the exact character last passed to Mark counts, compared by reference.
            if (hit.m_skill == Skills.SkillType.Bows && IsOpen(MasteryWindow.HunterMark) && target == _marked) hit.m_damage.Modify(1.2f);
            if (hit.m_skill == Skills.SkillType.Axes && IsOpen(MasteryWindow.Fury))
            { hit.m_damage.Modify(1.3f); if (hit.m_statusEffectHash == 0) hit.m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash;
                // Falls back to the player's facing when the hit direction is near zero, so the
                // effect always has a second point.
                Vector3 direction = hit.m_dir.sqrMagnitude > .001f ? hit.m_dir.normalized : _session.Player.transform.forward;
                MasteryArtVfxRpc.Send("axe_fury", MasteryLook.Wave, target.GetCenterPoint(), target.GetCenterPoint() + direction, 1); }
            if (hit.m_skill == Skills.SkillType.Axes && IsOpen(MasteryWindow.BloodChain))
            {
                if (hit.m_statusEffectHash == 0) hit.m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash;
                // Rending is put on the struck target directly as well as on the hit, so the chain
                // check below can pass on this same hit.
                target.GetSEMan()?.AddStatusEffect(Techniques.AirSlash.RendingEffect.Hash, true, 0, 0, -1);
            }
            // The cooldown is set before the search, so a hit that finds no other enemy still
            // blocks chaining for 0.3 s. With a neighbour in range the chain jumps to it at factor
            // 1; otherwise the same target is struck again at 0.6.
            if (hit.m_skill == Skills.SkillType.Axes && IsOpen(MasteryWindow.BloodChain) && Time.timeAsDouble >= _nextChain &&
                target.GetSEMan()?.HaveStatusEffect(Techniques.AirSlash.RendingEffect.Hash) == true)
            { _nextChain = Time.timeAsDouble + ChainInterval; var next = Nearest(target, MasteryArtCatalog.Find("axe_bloodchain").Range);
                if (next != null) Execute("axe_bloodchain", e => { MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, target.GetCenterPoint(), next.GetCenterPoint(), 1);
                    e.HitWith(next, next.GetCenterPoint(), WeaponArtExecution.Flat(next.transform.position - target.transform.position, e.Forward), 1, false,
                        Techniques.AirSlash.RendingEffect.Hash, AxeArtRules.BleedLevel(e.Damage.GetTotalPhysicalDamage()), 0); });
                else Execute("axe_bloodchain", e => { MasteryArtVfxRpc.Send(e.Def.Id, MasteryLook.Beam, e.Chest, target.GetCenterPoint(), 1);
                        e.HitWith(target, target.GetCenterPoint(), WeaponArtExecution.Flat(target.transform.position - e.Position, e.Forward), .6f, false,
                            Techniques.AirSlash.RendingEffect.Hash, AxeArtRules.BleedLevel(e.Damage.GetTotalPhysicalDamage()), 0); }); }
        }
        /// <summary>
        /// An axe kill while fury is open resets the session's axe weapon-art cooldowns.
        /// </summary>
        internal void OnKill(Skills.SkillType skill)
        { if (_disposed || skill != Skills.SkillType.Axes || !IsOpen(MasteryWindow.Fury)) return;
            _session.WeaponArts.ResetCooldowns(Skills.SkillType.Axes);
            MasteryArtVfxRpc.Send("axe_fury", MasteryLook.Curls, _session.Player.GetCenterPoint(), _session.Player.GetCenterPoint(), 1.2f); }
        internal int NextVenomStack(Character target)
        {
            int id = target.GetInstanceID(); double now = Time.timeAsDouble;
            // Live stacks grow by one, up to 3, and each call refreshes a 10-second expiry.
            // Expired or absent entries restart at 1, so 0 becomes 1, 2 becomes 3, and 3 stays 3.
            int stacks = _venom.TryGetValue(id, out var old) && old.Until > now ? old.Stacks : 0; stacks = System.Math.Min(3, stacks + 1);
            _venom[id] = new VenomStack { Stacks = stacks, Until = now + 10 };
            // Pruning removes only expired entries, so while more than 32 live entries exist it
            // runs on every call.
            if (_venom.Count > 32) PruneVenom(now); return stacks;
        }
        /// <summary>
        /// At most two traps exist; placing a third one discards the oldest.
        /// </summary>
        internal void PlaceSnare(Vector3 position, float seconds)
        { if (_traps.Count >= 2) _traps.RemoveAt(0);
            _traps.Add(new SnareTrap { Position = position, Until = Time.timeAsDouble + seconds });
            // Only one ticker runs. It clears _trapTick when it ends, which lets the next
            // placement start a new one.
            if (_trapTick == null && MTSwordPlugin.Current != null) _trapTick = MTSwordPlugin.Current.StartCoroutine(TickSnares()); }
        private IEnumerator TickSnares()
        {
            var wait = new WaitForSeconds(0.2f); var d = MasteryArtCatalog.Find("bow_snare");
            while (!_disposed && _traps.Count > 0)
            { double now = Time.timeAsDouble;
                for (int i = _traps.Count - 1; i >= 0; i--)
                {
                    if (_traps[i].Until <= now) { _traps.RemoveAt(i); continue; }
                    // While the player fails the snare's Valid check, unexpired traps stay armed
                    // and are neither sprung nor dropped. Otherwise the nearest hostile within the
                    // definition's Width of the trap springs it.
                    if (!WeaponArtExecution.Valid(_session.Player, d)) continue; var victim = Closest(_traps[i].Position, d.Width);
                    // The trap is removed before the hit, so it fires only once.
                    if (victim == null) continue; Vector3 at = _traps[i].Position; _traps.RemoveAt(i); SpringSnare(d, victim, at);
                }
                yield return wait;
            }
            _trapTick = null;
        }
        private void SpringSnare(WeaponArtDefinition d, Character victim, Vector3 at)
        {
            using (var e = new WeaponArtExecution(_session, d))
            {
                if (!WeaponArtExecution.Valid(_session.Player, d)) return;
                e.Capture(); MasteryArtVfxRpc.Send(d.Id, MasteryLook.Curls, at, at, 1.5f); bool boss = victim.IsBoss();
                // Bosses get neither the bind marker hash nor its value of 2, so only the plain
                // hit lands on them.
                e.HitWith(victim, victim.GetCenterPoint(), WeaponArtExecution.Flat(victim.transform.position - at, e.Forward), 1, false,
                    boss ? 0 : BowBindRuntime.HitMarker, boss ? 0 : 2, 0);
            }
        }
        /// <summary>
        /// Counts a charge only on the frame a dodge begins, by comparing this frame's dodge state
        /// with the last one, up to three charges. The first charge of a window triggers the knife
        /// saint effect. When the window closes, it zeroes the charges and clears its handle.
        /// </summary>
        private IEnumerator WatchDodge()
        {
            bool dodging = false;
            while (!_disposed && IsOpen(MasteryWindow.ShadowStep))
            {
                var p = _session.Player; bool now = p != null && p.InDodge();
                if (now && !dodging && _shadowCharges < 3)
                {
                    if (_shadowCharges == 0) SaintChoiceEffects.OnShadowStep(_session);
                    _shadowCharges++;
                    MasteryArtVfxRpc.Send("knife_shadowstep", MasteryLook.Smoke, p.transform.position, p.transform.position, 1.2f);
                }
                dodging = now; yield return null;
            }
            _shadowCharges = 0; _shadowWatch = null;
        }
        /// <summary>
        /// Runs a catalog art through a fresh execution, which is disposed when the body returns.
        /// Capture is called before the body runs. Unknown ids, a disposed state or a failed Valid
        /// check do nothing.
        /// </summary>
        internal void Execute(string id, System.Action<WeaponArtExecution> body)
        {
            var d = MasteryArtCatalog.Find(id);
            if (_disposed || d == null || !WeaponArtExecution.Valid(_session.Player, d)) return;
            using (var e = new WeaponArtExecution(_session, d)) { e.Capture(); body(e); }
        }
        /// <summary>
        /// Each accepted distance shrinks the limit, which leaves the closest hostile strictly
        /// inside the range and skips the origin character. Closest does the same around a point,
        /// with nothing excluded.
        /// </summary>
        private Character Nearest(Character from, float range)
        {
            Character best = null; float limit = range * range;
            foreach (var c in SwordQuery.All)
            {
                if (c == from || !WeaponArtExecution.Hostile(_session.Player, c)) continue;
                float d2 = (c.transform.position - from.transform.position).sqrMagnitude;
                if (d2 >= limit) continue; limit = d2; best = c;
            }
            return best;
        }
        private Character Closest(Vector3 point, float range)
        {
            Character best = null; float limit = range * range;
            foreach (var c in SwordQuery.All)
            {
                if (!WeaponArtExecution.Hostile(_session.Player, c)) continue;
                float d2 = (c.transform.position - point).sqrMagnitude;
                if (d2 >= limit) continue; limit = d2; best = c;
            }
            return best;
        }
        private void PruneVenom(double now)
        {
            _expired.Clear();
            foreach (var item in _venom) if (item.Value.Until <= now) _expired.Add(item.Key);
            for (int i = 0; i < _expired.Count; i++) _venom.Remove(_expired[i]);
        }
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            var host = MTSwordPlugin.Current;
            if (host != null)
            {
                if (_shadowWatch != null) host.StopCoroutine(_shadowWatch);
                if (_trapTick != null) host.StopCoroutine(_trapTick);
            }
            _shadowWatch = _trapTick = null; System.Array.Clear(_until, 0, _until.Length); _venom.Clear(); _traps.Clear(); _marked = null;
            // The fury status effect is removed only when the session's player exists and owns its
            // object.
            var p = _session.Player; if (p != null && p.IsOwner()) p.GetSEMan()?.RemoveStatusEffect(MasteryFuryEffect.Hash);
        }
    }
}
