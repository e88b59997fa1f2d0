/*
 * Plays mastery art effects locally and mirrors them to other peers through one routed RPC. Send
 * plays first, then broadcasts the art id, look, two points and size. Receive skips the sender's
 * own echo and replays the message. Play filters out bad or distant requests, handles special-case
 * arts before a generic switch on the look, and adds a swing sound based on the skill.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Axes;
using PRIRONOR.Weapons.Bow;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;
namespace PRIRONOR.Weapons.MasteryArts
{
    internal static class MasteryArtVfxRpc
    {
        private const string RpcName = "MT_Weapons_MasteryArtVfx_v1"; private static ZRoutedRpc _registered; private static int _cutBeat;
        internal static void Register()
        { var routed = ZRoutedRpc.instance;
            // Registers once per routed RPC instance: repeated calls on the same instance do
            // nothing, and a new instance is registered again.
            if (routed == null || routed == _registered) return; routed.Register<ZPackage>(RpcName, Receive); _registered = routed; }
        internal static void Send(string id, MasteryLook look, Vector3 origin, Vector3 other, float size = 1f)
        {
            Play(id, look, origin, other, size);
            if (ZRoutedRpc.instance == null) return;
            SwordProfiler.CountRpc();
            var pkg = new ZPackage(); pkg.Write(id); pkg.Write((int)look); pkg.Write(origin); pkg.Write(other); pkg.Write(size);
            // Target 0 addresses every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
        }
        private static void Receive(long sender, ZPackage pkg)
        {
            // The sender already played the effect in Send, so its own echo is skipped.
            if (ZNet.instance != null && sender == ZNet.GetUID()) return;
            // Fields are read in the same order that Send writes them.
            string id = pkg.ReadString(); int look = pkg.ReadInt(); Vector3 origin = pkg.ReadVector3(); Vector3 other = pkg.ReadVector3(); float size = pkg.ReadSingle();
            // Look values outside 1..8 are dropped instead of being cast.
            if (look >= 1 && look <= 8) Play(id, (MasteryLook)look, origin, other, size);
        }
        private static void Play(string id, MasteryLook look, Vector3 origin, Vector3 other, float size)
        {
            var definition = MasteryArtCatalog.Find(id);
            // Rejects unknown ids, non-finite points, and sizes that are not above 0 and at most
            // 30.
            if (definition == null || !Finite(origin) || !Finite(other) || size <= 0 || size > 30) return;
            var player = Player.m_localPlayer;
            // 6400 is 80 squared, so effects more than 80 units from the local player are skipped.
            // With no local player, nothing is culled.
            if (player != null && (player.transform.position - origin).sqrMagnitude > 6400) return;
            Vector3 direction = other - origin; Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);
            // A direction with no horizontal part falls back to world forward.
            flat = flat.sqrMagnitude > .001f ? flat.normalized : Vector3.forward;
            if (id == "sword_dust") { DustKick.Play(origin, flat, size); return; }
            if (id == "club_bell") { ClubEarthWaveFx.PlayExpansiveShockwave(origin, size); return; }
            // Sound plays only with a display and when ability sounds are enabled. The skill's
            // sound name is passed before the sword swing name.
            if (!GUIManager.IsHeadless() && SwordPresentationConfig.AbilitySounds)
                SwordVanillaFx.SpawnFirst(origin, null, Sound(definition.Skill), "sfx_sword_swing");
            // Knife contacts alternate by the parity of a shared counter: the first call passes
            // true, the next passes false.
            if (definition.Skill == Skills.SkillType.Knives && (look == MasteryLook.Beam || look == MasteryLook.Spin || look == MasteryLook.Curls))
            { WeaponArtLooks.DaggerContact(other, direction.sqrMagnitude > .001f ? direction : Vector3.forward, definition.Color, size, (_cutBeat++ & 1) == 0); return; }
            if (definition.Id == "axe_splitter") { AxeArtFx.Splitter(origin, other, size); return; }
            if (definition.Id == "axe_bloodchain" && look == MasteryLook.Curls) { AxeArtFx.BloodChainActivate(origin); return; }
            if (definition.Id == "axe_fury" && look == MasteryLook.Wave) { AxeArtFx.FuryStrike(origin, direction.sqrMagnitude > .001f ? direction : Vector3.forward); return; }
            // 900 is 30 squared, so blood-chain beams longer than 30 units are not drawn.
            if (definition.Id == "axe_bloodchain" && look == MasteryLook.Beam) { if (direction.sqrMagnitude <= 900f) AxeArtFx.BloodChain(origin, other); return; }
            if (definition.Id == "axe_fury" && look == MasteryLook.Curls) { AxeArtFx.Fury(origin); return; }
            // Spears skip the look switch. A beam with a real direction projects a blade toward
            // the other point; anything else shows a guard 0.9 units ahead along the flat
            // direction.
            if (definition.Skill == Skills.SkillType.Spears)
            {
                if (look == MasteryLook.Beam && direction.sqrMagnitude > .001f)
                    AttackBladePool.Project(origin, other, definition.Color, true, 0);
                else AttackBladePool.Guard(origin + flat * .9f, flat, definition.Color, true, .4f);
                return;
            }
            switch (look)
            {
                case MasteryLook.Wave: WeaponArtVfx.Wave(origin, flat, definition.Color, size); break;
                case MasteryLook.Beam: if (direction.sqrMagnitude <= 900) WeaponArtVfx.Beam(origin, other, definition.Color); break;
                case MasteryLook.Spin: WeaponArtVfx.Spin(origin, size, 6, 1, definition.Color, 1); break;
                case MasteryLook.Fan: WeaponArtVfx.Fan(origin, flat, size, 5, definition.Color, 1.2f); break;
                case MasteryLook.Curls: WeaponArtVfx.Curls(origin, Vector3.up, 5, definition.Color, size); break;
                case MasteryLook.Smoke: WeaponArtVfx.Smoke(origin, size, 1); break;
                case MasteryLook.Ring:
                    WeaponArtVfx.Wave(origin + Vector3.up * .15f, Vector3.up, definition.Color, size);
                    WeaponArtVfx.Spin(origin + Vector3.up * .5f, size * .9f, 8, 1, definition.Color, 1.2f); break;
                case MasteryLook.Rain:
                    for (int i = 0; i < 6; i++)
                    {
                        // Six beams 60 degrees apart drop from 12 units above onto a ring of
                        // radius 0.6 × size; size 5 gives a radius of 3.
                        float angle = i * 60f; var target = origin + Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward * size * .6f;
                        WeaponArtVfx.Beam(target + Vector3.up * 12, target, definition.Color);
                    }
                    WeaponArtVfx.Wave(origin + Vector3.up * .15f, Vector3.up, definition.Color, size); break;
            }
        }
        /// <summary>
        /// Unlisted skills, swords included, use the sword swing sound.
        /// </summary>
        private static string Sound(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Spears: return "sfx_spear_throw";
                case Skills.SkillType.Axes: return "sfx_axe_swing";
                case Skills.SkillType.Knives: return "sfx_knife_swing";
                case Skills.SkillType.Clubs: return "sfx_club_swing";
                case Skills.SkillType.Bows: return "sfx_bow_fire";
                case Skills.SkillType.Polearms: return "sfx_atgeir_swing";
                default: return "sfx_sword_swing";
            }
        }
        /// <summary>
        /// Any NaN or infinite component makes the sum NaN or infinite, so one check covers all
        /// three.
        /// </summary>
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);
    }
}
