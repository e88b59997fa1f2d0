/*
 * Sends elemental visual effects to every peer as one fixed-layout ZPackage, and plays them
 * locally through a single dispatcher, Play. Initialize must run once a router exists so the
 * endpoint is registered. Send broadcasts only while that cached router is still the current
 * instance. Receive decodes, bounds-checks and range-filters incoming packages before calling the
 * same Play. IsPlaying is shared state: Play and the Local helpers set it while drawing, so any
 * Send reached from effect code (as FrostMist does) only draws instead of broadcasting again.
 * Cleanup releases the cached resources of the visual classes.
 */
using System;
using System.IO;
using UnityEngine.Rendering;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Presentation.Gravity;
using PRIRONOR.Magic.Presentation.Water;
using PRIRONOR.Magic.Runtime;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Transient local-only VFX.
    /// </summary>
    internal static class ElementalVfxRpc
    {
        /// <summary>
        /// Register and InvokeRoutedRPC both use this name, so only peers registering the same
        /// string receive these packages.
        /// </summary>
        private const string Endpoint = "MT_Magic_ElementalVfx_v2";
        /// <summary>
        /// The router the handler was registered on. It is compared by reference with
        /// ZRoutedRpc.instance, so a replaced router stops sends until Initialize registers on the
        /// new one.
        /// </summary>
        private static ZRoutedRpc _router;
        /// <summary>
        /// True while Play or a Local helper runs. Each sets it and restores the previous value in
        /// finally, so nested calls keep it true until the outermost call ends.
        /// </summary>
        internal static bool IsPlaying { get; private set; }
        /// <summary>
        /// A Null graphics device means nothing can be rendered (for example in batch mode), so
        /// Play and Receive do nothing.
        /// </summary>
        internal static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        /// <summary>
        /// Calling this repeatedly is harmless: it returns early without a router, or when it is
        /// already registered on this same instance.
        /// </summary>
        internal static void Initialize()
        {
            var router = ZRoutedRpc.instance;
            if (router == null || ReferenceEquals(router, _router)) return;
            router.Register<ZPackage>(Endpoint, Receive);
            _router = router;
        }

        /// <summary>
        /// Only frees cached visual resources; the endpoint registration and _router are left as
        /// they are.
        /// </summary>
        internal static void Cleanup()
        {
            SupportSealChains.Cleanup();
            BarrierDome.Cleanup();
            GravityPresentationResources.Cleanup();
            MagicParticles.Cleanup();
            MagicFx.Cleanup();
            MagicMaterials.Cleanup();
            StoneSkinVisual.ClearMaterial();
            IceBodyMaterial.Cleanup();
            AbsoluteZeroFieldVisual.Cleanup();
        }

        /// <summary>
        /// Fields are written as kind, pos, dir, a, b, c, d, two colors, name, actor, target, and
        /// Receive reads them back in exactly this order, so any change must be mirrored there.
        /// With playLocal false the package is sent but nothing is drawn here. The return value is
        /// whatever Play yields, which is null for most kinds.
        /// </summary>
        internal static GameObject Send(ElementalVisual kind,
            Vector3 pos,
            Vector3 dir = default,
            float a = 0f,
            float b = 0f,
            float c = 0f,
            float d = 0f,
            Color first = default,
            Color second = default,
            string name = "",
            ZDOID actor = default,
            ZDOID target = default,
            bool playLocal = true)
        {
            // The broadcast is skipped during playback, before Initialize, or after the router was
            // replaced. The local play on the return line still happens in those cases.
            if (!IsPlaying && _router != null && ReferenceEquals(_router, ZRoutedRpc.instance))
            {
                var p = new ZPackage();
                p.Write((int)kind);
                p.Write(pos);
                p.Write(dir);
                p.Write(a);
                p.Write(b);
                p.Write(c);
                p.Write(d);
                WriteColor(p, first);
                WriteColor(p, second);
                p.Write(name);
                p.Write(actor);
                p.Write(target);
                MagicProfiler.CountRpc();
                // Everybody includes this peer; Receive drops it by comparing the sender with the
                // local session ID.
                _router.InvokeRoutedRPC(ZRoutedRpc.Everybody, Endpoint, p);
            }
            return playLocal ? Play(kind, pos, dir, a, b, c, d, first, second, name, actor, target) : null;
        }

        /// <summary>
        /// Runs on each peer for every broadcast. Before reading anything, it also rejects calls on
        /// headless peers, null packages and packages larger than 512 bytes.
        /// </summary>
        private static void Receive(long sender, ZPackage packet)
        {
            // The sender already played the effect locally; applying the package again
            // would double the effect.
            if (_router == null || ZDOMan.instance != null && sender == ZDOMan.GetSessionID() || Headless || packet == null || packet.Size() > 512)
                return;
            // A read past the end of a short package, or any exception thrown while playing, is
            // swallowed, so bad input is silently ignored.
            try
            {
                // The raw integer is cast without checking here; its range is validated after all
                // fields are read.
                var kind = (ElementalVisual)packet.ReadInt();
                Vector3 pos = packet.ReadVector3(), dir = packet.ReadVector3();
                float a = packet.ReadSingle(), b = packet.ReadSingle(), c = packet.ReadSingle(), d = packet.ReadSingle();
                Color first = ReadColor(packet), second = ReadColor(packet);
                string name = packet.ReadString();
                ZDOID actor = packet.ReadZDOID(), target = packet.ReadZDOID();
                // The whole package is dropped unless every check passes. The kind must be 0..60
                // and every float finite. Colors must pass ValidColor. |a| and |d| may be at most
                // 200, |b| and |c| at most 4000, and the name at most 80 characters.
                if ((int)kind < 0 || (int)kind > 60 ||
                    !Finite(pos.x) || !Finite(pos.y) || !Finite(pos.z) ||
                    !Finite(dir.x) || !Finite(dir.y) || !Finite(dir.z) ||
                    !Finite(a) || !Finite(b) || !Finite(c) || !Finite(d) ||
                    !ValidColor(first) || !ValidColor(second) ||
                    Mathf.Abs(a) > 200f || Mathf.Abs(b) > 4000f || Mathf.Abs(c) > 4000f || Mathf.Abs(d) > 200f ||
                    name.Length > 80)
                    return;
                // Squared distances avoid a square root. The limit is 160² = 25600: an effect 150
                // units away gives 22500 and plays, while one 170 units away gives 28900 and is
                // dropped. Nothing plays without a local player.
                var player = Player.m_localPlayer;
                if (player == null || (player.transform.position - pos).sqrMagnitude > 160f * 160f) return;
                Play(kind, pos, dir, a, b, c, d, first, second, name, actor, target);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shared by local sends and received packages. Many cases clamp or validate their
        /// arguments here, so the limits apply to both paths. It returns a GameObject only for
        /// Visual, Copy, Breath and Tornado; every other case returns null.
        /// </summary>
        private static GameObject Play(ElementalVisual kind, Vector3 pos, Vector3 dir, float a, float b, float c, float d,
            Color first, Color second, string name, ZDOID actor = default, ZDOID target = default)
        {
            if (Headless) return null;
            // The old value is saved so a nested Play does not clear the flag its caller still
            // relies on.
            var old = IsPlaying;
            IsPlaying = true;
            try
            {
                switch (kind)
                {
                    case ElementalVisual.Flames: FireVfx.Flames(pos, a, b, c, d); break;
                    case ElementalVisual.LavaPool: FireVfx.LavaPool(pos, Mathf.Clamp(a, 0.5f, 8f), Mathf.Clamp(b, 1f, 60f)); break;
                    case ElementalVisual.Embers: FireVfx.Embers(pos, a, (int)b, c); break;
                    case ElementalVisual.Smoke: FireVfx.Smoke(pos, a, (int)b, c, d); break;
                    case ElementalVisual.Burst: FireVfx.Burst(pos, a, (int)b); break;
                    case ElementalVisual.Wave: FireVfx.Wave(pos, a, b, first, second); break;
                    case ElementalVisual.Flash: FireVfx.Flash(pos, a, b, c, first); break;
                    case ElementalVisual.Pillar: FireVfx.Pillar(pos, a, b, c); break;
                    case ElementalVisual.Wind: WindVfx.Wind(pos, dir, a, b, first, c != 0f); break;
                    case ElementalVisual.Leaves: WindVfx.Leaves(pos, dir, a, (int)b); break;
                    case ElementalVisual.Blade: WindVfx.Blade(pos, dir, a, first); break;
                    case ElementalVisual.Crescent: WindVfx.Crescent(pos, dir, Mathf.Clamp(a, 0f, 80f), Mathf.Clamp(b, 5f, 80f)); break;
                    case ElementalVisual.Lines: WindVfx.Lines(pos, dir, a, (int)b); break;
                    case ElementalVisual.Earth: MagicParticles.Earth(pos, a, b); break;
                    case ElementalVisual.Shake: MagicFx.Shake(pos, a, b); break;
                    // The name must pass Allowed; when it does not, the case falls through to the
                    // null return.
                    case ElementalVisual.Visual: if (Allowed(name)) return MagicFx.Visual(name, pos, a); break;
                    case ElementalVisual.Copy:
                    case ElementalVisual.Breath:
                        if (Allowed(name))
                        {
                            var prefab = MagicFx.Prefab(name);
                            // LookRotation cannot use a zero vector, so a near-zero dir faces
                            // world forward instead.
                            var copy = MagicFx.LocalCopy(prefab, pos, Quaternion.LookRotation(dir.sqrMagnitude > 0.001f ? dir : Vector3.forward));
                            if (copy != null)
                            {
                                // b multiplies the prefab's scale and a is the lifetime in
                                // seconds. For example, Copy(name, pos, rot, 2f, 1.5f) yields an
                                // object 1.5 times larger that is destroyed after 2 seconds.
                                copy.transform.localScale *= b;
                                UnityEngine.Object.Destroy(copy, a);
                                // If the actor has no Player component, Bind receives null and the
                                // follower destroys the copy on its first LateUpdate.
                                if (kind == ElementalVisual.Breath)
                                {
                                    var actorObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                                    if (actorObject != null)
                                        copy.AddComponent<ElementalBreathFollow>().Bind(actorObject.GetComponent<Player>());
                                }
                                return copy;
                            }
                        }
                        break;
                    case ElementalVisual.WallRise:
                        {
                            // WallRise ignores pos and every float; it needs only an actor
                            // instance that exists on this peer.
                            var actorObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                            if (actorObject != null) WallEmergenceVisual.Begin(actorObject);
                        }
                        break;
                    case ElementalVisual.ElectricArc: ElectricArcVisual.Spawn(pos, dir, first, a, b, c); break;
                    case ElementalVisual.TravelingLightning: TravelingLightningVisual.Launch(pos, dir, first, a); break;
                    case ElementalVisual.ThunderBeam: ThunderBeamVisual.ShowLocal(actor, pos, dir); break;
                    case ElementalVisual.TravelingDischarge: TravelingDischargeVisual.Create(pos, dir, first, a); break;
                    case ElementalVisual.StoneSkin:
                    case ElementalVisual.StoneSkinBreak:
                    case ElementalVisual.StoneSkinStop:
                        // Nothing is shown when the actor is not spawned locally or has no
                        // Character.
                        var skinObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        var skinCharacter = skinObject != null ? skinObject.GetComponent<Character>() : null;
                        if (skinCharacter != null)
                        {
                            if (kind == ElementalVisual.StoneSkin) StoneSkinVisual.Show(skinCharacter, a);
                            else if (kind == ElementalVisual.StoneSkinBreak) StoneSkinVisual.Break(skinCharacter);
                            else StoneSkinVisual.Hide(skinCharacter);
                        }
                        break;
                    case ElementalVisual.SanctuaryDome: SanctuaryDomeVisual.Create(pos, a, b, first); break;
                    case ElementalVisual.SanctuaryTotem: SanctuaryTotemVisual.Create(pos, a, b); break;
                    // a is truncated to an int before being passed on, so 2.9 becomes 2.
                    case ElementalVisual.ShotAudio: MagicShotAudio.PlayLocal((int)a, pos, dir, b, actor); break;
                    case ElementalVisual.Deluge: WaterVisuals.Deluge(pos); break;
                    case ElementalVisual.Blizzard: WaterVisuals.Blizzard(pos); break;
                    case ElementalVisual.Wash: WaterVisuals.Wash(pos); break;
                    case ElementalVisual.GravityPoint: GravityVisuals.GravityPoint(pos, a, (int)b); break;
                    case ElementalVisual.GravityGlow: GravityVisuals.Glow(pos, a); break;
                    case ElementalVisual.GravityPull: GravityVisuals.GravityPull(pos, dir); break;
                    case ElementalVisual.GravityAura:
                    case ElementalVisual.WindFeet:
                    case ElementalVisual.WindImpulse:
                        // c2 may be null here and is passed on as is; the flags are derived by
                        // sign, a > 0 for WindImpulse.
                        var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        var c2 = obj != null ? obj.GetComponent<Character>() : null;
                        if (kind == ElementalVisual.GravityAura) GravityVisuals.Gravity(c2, a, b);
                        else if (kind == ElementalVisual.WindImpulse) WindImpulseVisual.Spawn(c2, dir, a > 0f);
                        else GravityVisuals.WindFeet(c2, a);
                        break;
                    case ElementalVisual.SummonCircle: SummoningVisual.Circle(pos, a, first, b); break;
                    case ElementalVisual.SummonAppear: SummoningVisual.Appear(pos, a, first); break;
                    case ElementalVisual.Tornado:
                        {
                            // b > 0 is passed as a flag, and the returned object is the tornado's
                            // GameObject.
                            var tornado = TornadoVisual.Create(pos, a, b > 0f, dir);
                            return tornado != null ? tornado.gameObject : null;
                        }
                    case ElementalVisual.GravityPressure: GravityPressureVisual.Cast(pos, a); break;
                    case ElementalVisual.HealHand: CharacterMagicVisuals.HealHand(pos); break;
                    case ElementalVisual.Heal:
                    case ElementalVisual.Electric:
                    case ElementalVisual.HealStop:
                        var healObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        var healCharacter = healObject != null ? healObject.GetComponent<Character>() : null;
                        if (kind == ElementalVisual.Heal) CharacterMagicVisuals.Heal(healCharacter, a, first, b > 0f);
                        else if (kind == ElementalVisual.HealStop) CharacterMagicVisuals.StopRegeneration(healCharacter);
                        else CharacterMagicVisuals.Electric(healCharacter, a);
                        break;
                    // Because IsPlaying is true inside Play, FrostMist spawns particles instead of
                    // sending again.
                    case ElementalVisual.FrostMist: FrostMist(pos, dir); break;
                    case ElementalVisual.AbsoluteZeroField: AbsoluteZeroFieldVisual.Create(pos, Mathf.Clamp(a, 5f, 30f), Mathf.Clamp(b, 1f, 60f)); break;
                    case ElementalVisual.GravityCast:
                        // c must be a whole number from 0 to 5 before it is cast to
                        // GravityCastStyle. For example, c = 2 selects style 2, while 2.5 or 6
                        // skips the effect.
                        if (c >= 0f && c <= 5f && c == Mathf.Floor(c))
                        {
                            var castObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                            GravityCastVisual.Local(pos, Mathf.Clamp(a, .1f, 60f), Mathf.Clamp(b, .1f, 60f), (GravityCastStyle)(int)c,
                                castObject != null ? castObject.GetComponent<Character>() : null, null);
                        }
                        break;
                    case ElementalVisual.IceLanceImpact:
                        // a must lie in (0, 8] and b must be a whole number from 0 to 6, otherwise
                        // nothing is shown.
                        if (a > 0f && a <= 8f && b >= 0f && b <= 6f && b == Mathf.Floor(b))
                            IceLanceImpactVisual.Show(pos, a, (int)b);
                        break;
                    case ElementalVisual.FireballImpact:
                        // b must be a whole number from 0 to 3; a is non-negative and capped at
                        // 25, so 40 is shown as 25.
                        if (b >= 0f && b <= 3f && b == Mathf.Floor(b) && a >= 0f)
                            FireballImpactVisual.Show(pos, Mathf.Min(a, 25f), first, (int)b);
                        break;
                    case ElementalVisual.FairyHeal:
                        var fairyObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        if (fairyObject != null) FairyHealingAura.Show(fairyObject.GetComponent<Character>(), Mathf.Clamp(a, .1f, 3f));
                        break;
                    case ElementalVisual.IcePrison:
                        // IcePrison looks up target rather than actor.
                        var prisonObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
                        if (prisonObject != null) IcePrisonView.Show(prisonObject.GetComponent<Character>(), Mathf.Clamp(a, .1f, 4f));
                        break;
                    case ElementalVisual.FlashExpansion: SupportParityVisuals.Flash(pos, Mathf.Clamp(a, .1f, 30f)); break;
                    case ElementalVisual.Sanctuary: SupportParityVisuals.Sanctuary(pos, Mathf.Clamp(a, .1f, 30f), Mathf.Clamp(b, .1f, 60f)); break;
                    case ElementalVisual.Honeycomb: HoneycombDomeVisual.Create(pos, Mathf.Clamp(a, .1f, 30f), Mathf.Clamp(b, .1f, 60f), first); break;
                    case ElementalVisual.LeafWhirl:
                        var whirlObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        if (whirlObject != null) WindVfx.LeafWhirl(whirlObject.GetComponent<Character>(), Mathf.Clamp(a, .5f, 6f), Mathf.Clamp(b, .5f, 60f));
                        break;
                    case ElementalVisual.SacredShield:
                        var shieldObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        var shieldCharacter = shieldObject != null ? shieldObject.GetComponent<Character>() : null;
                        if (shieldCharacter != null)
                            HoneycombDomeVisual.Attach(shieldCharacter, Mathf.Clamp(a, .3f, 4f), Mathf.Clamp(b, .1f, 180f), first, c > .5f);
                        break;
                    case ElementalVisual.AllyShieldHit:
                        var hitObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        var hitCharacter = hitObject != null ? hitObject.GetComponent<Character>() : null;
                        if (hitCharacter != null) HoneycombDomeVisual.Hit(hitCharacter);
                        break;
                    case ElementalVisual.AllyShieldBreak:
                        var breakObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        var breakCharacter = breakObject != null ? breakObject.GetComponent<Character>() : null;
                        if (breakCharacter != null) HoneycombDomeVisual.Break(breakCharacter);
                        break;
                    case ElementalVisual.Seal:
                        var sealObject = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        if (sealObject != null) SupportParityVisuals.Seal(sealObject.GetComponent<Character>(), Mathf.Clamp(a, .1f, 60f));
                        break;
                    case ElementalVisual.SealChains:
                        // Both instances must exist locally; the source is read as a Player, the
                        // target as a Character.
                        var chainSource = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(actor) : null;
                        var chainTarget = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
                        if (chainSource != null && chainTarget != null)
                            SupportSealChains.Show(chainSource.GetComponent<Player>(), chainTarget.GetComponent<Character>(), false, 0f, 0f);
                        break;
                }
                return null;
            }
            finally { IsPlaying = old; }
        }

        /// <summary>
        /// Draws wind with fixed parameters and no broadcast. IsPlaying is set so any Send reached
        /// from WindVfx only plays locally.
        /// </summary>
        internal static void LocalWind(Vector3 origin, Vector3 direction, bool leaves)
        {
            var old = IsPlaying; IsPlaying = true;
            try { WindVfx.Wind(origin, direction, 5f, 24f, new Color(.65f, .95f, 1f), leaves); }
            finally { IsPlaying = old; }
        }

        /// <summary>
        /// Same pattern as LocalWind, with the caller's range and count.
        /// </summary>
        internal static void LocalLeaves(Vector3 origin, Vector3 direction, float range, int count)
        {
            var old = IsPlaying; IsPlaying = true;
            try { WindVfx.Leaves(origin, direction, range, count); }
            finally { IsPlaying = old; }
        }

        /// <summary>
        /// Only the rotation's forward vector is transported, and Play rebuilds the rotation with
        /// LookRotation. Roll about that axis is therefore not carried.
        /// </summary>
        internal static GameObject Copy(string name, Vector3 pos, Quaternion rotation, float seconds, float scale = 1f) =>
            Send(ElementalVisual.Copy, pos, rotation * Vector3.forward, seconds, scale, name: name);

        /// <summary>
        /// Outside playback this goes through Send, which broadcasts and then calls Play. Play
        /// calls back here with IsPlaying true, so local and remote peers spawn the particles
        /// through the same path.
        /// </summary>
        internal static void FrostMist(Vector3 pos, Vector3 dir)
        {
            if (!IsPlaying)
            { Send(ElementalVisual.FrostMist, pos, dir); return; }
            var ps = MagicParticles.Spawn(pos, new MagicParticles.Config
            {
                ColorA = new Color(.92f, .96f, 1f, .45f), ColorB = new Color(.8f, .9f, 1f, .3f),
                LifeMin = .6f, LifeMax = 1f, SpeedMin = 6f, SpeedMax = 10f,
                SizeMin = .5f, SizeMax = .9f, Radius = .3f, Rate = 120f, Duration = .5f,
                Additive = false, FadeIn = .1f, Grow = 3f
            });
            // Points the particle system along dir.
            if (ps != null) ps.transform.rotation = Quaternion.LookRotation(dir);
        }

        /// <summary>
        /// Prefix checks are ordinal, plus a few exact names. They limit which prefabs Visual, Copy
        /// and Breath may spawn from a received name.
        /// </summary>
        private static bool Allowed(string name) =>
            name.StartsWith("sfx_", StringComparison.Ordinal) ||
            name.StartsWith("vfx_", StringComparison.Ordinal) ||
            name.StartsWith("fx_", StringComparison.Ordinal) ||
            name == "lightningAOE" || name == "Fader_Fissure_AOE" ||
            name == "Fader_WallOfFire_AOE" || name == "Fader_Flamebreath_AOE" ||
            name == "goblinking_beam";
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        /// <summary>
        /// Color channels r, g and b may reach ±10, which allows values above 1; alpha is limited
        /// to ±1.
        /// </summary>
        private static bool ValidColor(Color c) => Finite(c.r) && Finite(c.g) && Finite(c.b) && Finite(c.a) &&
            Mathf.Abs(c.r) <= 10f && Mathf.Abs(c.g) <= 10f && Mathf.Abs(c.b) <= 10f && Mathf.Abs(c.a) <= 1f;
        /// <summary>
        /// Four floats in r, g, b, a order, read back in the same order by ReadColor.
        /// </summary>
        private static void WriteColor(ZPackage p, Color c) { p.Write(c.r); p.Write(c.g); p.Write(c.b); p.Write(c.a); }
        private static Color ReadColor(ZPackage p) => new Color(p.ReadSingle(), p.ReadSingle(), p.ReadSingle(), p.ReadSingle());
    }

    /// <summary>
    /// Keeps a Breath copy in front of its actor each frame: 1.5 units up plus 0.9 along the
    /// horizontal look direction. It destroys its own GameObject once the actor is gone or dead.
    /// </summary>
    internal sealed class ElementalBreathFollow : MonoBehaviour
    {
        private Player _actor;
        internal void Bind(Player actor) { _actor = actor; }
        private void LateUpdate()
        {
            if (_actor == null || _actor.IsDead()) { Destroy(gameObject); return; }
            var look = _actor.GetLookDir();
            // Flattening keeps the offset horizontal when looking up or down. Looking straight up
            // normalizes a zero vector to zero, which leaves only the vertical offset.
            var flat = Vector3.ProjectOnPlane(look, Vector3.up).normalized;
            transform.SetPositionAndRotation(
                _actor.transform.position + Vector3.up * 1.5f + flat * .9f,
                Quaternion.LookRotation(look.sqrMagnitude > .001f ? look : _actor.transform.forward));
        }
    }
}
