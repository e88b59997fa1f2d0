/*
 * Plays weapon art visuals for a set of shapes and mirrors them to other clients. Send plays the
 * shape locally, then packs the shape, origin, direction and size into a ZPackage for a routed
 * RPC. OnVfx reads the values back in the same order. It skips its own echo, bad values and
 * origins more than 80 units from the local player, then plays the same shape. Play maps each
 * shape to presentation helpers and passes a shared beat counter to the shapes that vary with it.
 */
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Visuals;

namespace PRIRONOR.Weapons.WeaponArts
{
    internal static class WeaponArtVfxRpc
    {
        private const string RpcName = "MT_Sword_WeaponArtVfx_v1";

        private static ZRoutedRpc _registered;
        /// <summary>
        /// Advanced on every Play except WallThrust. MillSpin, ReapCut and SpikeGuard receive it so
        /// successive plays can differ.
        /// </summary>
        private static int _beat;

        /// <summary>
        /// Shapes travel as one byte, so a number must mean the same shape on every client.
        /// </summary>
        internal enum Shape : byte
        {
            BladeFan = 1,
            Guard = 2,
            ShadowStep = 3,
            GaleThrust = 4,
            MillSpin = 5,
            ReapCut = 6,
            Sweep = 7,
            DragonRise = 8,
            DragonImpact = 9,
            SpikeGuard = 10,
            Vault = 11,
            SweepReturn = 12,
            GuardImpact = 13,
            WallThrust = 14,
            ClubPressure = 15
        }

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registered)
                return;

            rpc.Register<ZPackage>(RpcName, OnVfx);
            _registered = rpc;
        }

        internal static void Send(Shape shape, Vector3 origin, Vector3 dir, float size)
        {
            Play(shape, origin, dir, size);

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            ZPackage pkg = new ZPackage();
            // Written as an int after narrowing to byte. OnVfx reads an int and narrows it the
            // same way, so the write and read order must match field for field.
            pkg.Write((int)(byte)shape);
            pkg.Write(origin);
            pkg.Write(dir);
            pkg.Write(size);

            Runtime.SwordProfiler.CountRpc();
            rpc.InvokeRoutedRPC(0L, RpcName, pkg);
        }

        private static void OnVfx(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && sender == ZNet.GetUID())
                return;

            // An unknown number casts without error and just matches no case in Play.
            Shape shape = (Shape)(byte)pkg.ReadInt();
            Vector3 origin = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            float size = pkg.ReadSingle();

            // Size must lie in (0, 30]. Vectors are checked by summing their components, which
            // catches NaN or infinity in any axis.
            if (!Finite(origin) || !Finite(dir) || size <= 0f || size > 30f)
                return;

            Player local = Player.m_localPlayer;
            // Unlike the axe relay, this still plays when there is no local player.
            if (local != null && (local.transform.position - origin).sqrMagnitude > 80f * 80f)
                return;

            Play(shape, origin, dir, size);
        }

        private static void Play(Shape shape, Vector3 o, Vector3 dir, float size)
        {
            // WallThrust is handled before the direction is flattened, so it keeps its vertical
            // part, and it does not advance the beat.
            if (shape == Shape.WallThrust)
            {
                Presentation.AttackBladePool.Project(o, o + dir.normalized * size, new Color(0.55f, 0.85f, 1f), true, 0f);
                Techniques.Runtime.TechniqueAudio.Play(o, 0);
                return;
            }

            // All other shapes use a horizontal direction, falling back to Vector3.forward when
            // dir is vertical or zero.
            dir = Vector3.ProjectOnPlane(dir, Vector3.up);
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;

            int beat = _beat++;

            switch (shape)
            {
                case Shape.ClubPressure:
                    AirWarp.Burst(o, dir, size, 0.4f, 80f, 0.9f, new Color(0.55f, 0.34f, 0.16f), false); Weapons.Clubs.ClubEarthWaveFx.PlaySeismicFrenzyPulse(o, dir, size); break;
                case Shape.BladeFan: Presentation.WeaponArtLooks.KnifeFan(o, dir, size); break;
                case Shape.GuardImpact: Presentation.WeaponArtLooks.DaggerContact(o, dir, Presentation.WeaponArtLooks.Lilac, 1f, false); break;
                case Shape.Guard: Presentation.WeaponArtLooks.KnifeParry(o, dir); break;
                case Shape.ShadowStep:
                {
                    Techniques.Runtime.TechniqueAudio.Burst(o, 0, 2, 0.12f);
                    Color tint = ShadowAfterimage.Tint();
                    WeaponArtVfx.Smoke(o, 1.2f, 0.8f);
                    WeaponArtVfx.Curls(o, Vector3.up, 4, tint, 1.2f);
                    // A shadow step smaller than 1.5 also puts an afterimage on the nearest player
                    // within 3 units, who may be null.
                    if (size < 1.5f)
                    {
                        Player p = Nearest(o);
                        ShadowAfterimage.Spawn(p, tint); ShadowAfterimage.Follow(p, 0.6f);
                    }
                    break;
                }
                case Shape.GaleThrust: Presentation.WeaponArtLooks.AtgeirGale(o, dir, size); break;
                case Shape.MillSpin: Presentation.WeaponArtLooks.AtgeirMill(o, dir, size, beat); break;
                case Shape.ReapCut: Presentation.WeaponArtLooks.AtgeirReap(o, dir, size, beat); break;
                case Shape.Sweep: Presentation.WeaponArtLooks.AtgeirSweep(o, dir, size, 0); break;
                case Shape.SweepReturn: Presentation.WeaponArtLooks.AtgeirSweep(o, dir, size, 1); break;
                case Shape.DragonRise: Presentation.WeaponArtLooks.SpearDragonRise(o); break;
                case Shape.DragonImpact: Presentation.WeaponArtLooks.SpearDragonImpact(o, size); break;
                case Shape.SpikeGuard: Presentation.WeaponArtLooks.SpearGuard(o, dir, size, beat); break;
                case Shape.Vault: Presentation.WeaponArtLooks.SpearVault(o, dir, size); break;
            }
        }

        private static Player Nearest(Vector3 o)
        {
            Player best = null;
            // Starting at 3 squared means the scan returns null when no player is closer than 3
            // units.
            float bestSq = 3f * 3f;
            System.Collections.Generic.List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                float d = (all[i].transform.position - o).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = all[i]; }
            }
            return best;
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class WeaponArtVfxRegistrationPatch
    {
        /// <summary>
        /// Registers several relays when the game starts. WeaponArtVfxRpc.Register itself returns
        /// early when the router instance is unchanged.
        /// </summary>
        private static void Postfix()
        {
            Clubs.Thunder.ThunderVisualRpc.Register();
            WeaponArtVfxRpc.Register();
            EchoVfxRpc.Register();
            Weapons.MasteryArts.MasteryArtVfxRpc.Register();
        }
    }
}
