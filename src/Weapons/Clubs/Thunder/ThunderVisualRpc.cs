/*
 * Sends club thunder presentation between peers. Send plays the view locally, then broadcasts a
 * fixed-layout package over a routed RPC. Receive checks the size, ranges, ownership and distances
 * before replaying the view through ThunderView.Play. Register must be bound to the current
 * ZRoutedRpc to receive anything; Send calls it lazily. NextGroup gives an id that a view and its
 * later None stop message share.
 */
using System.Threading;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs.Thunder;

/// Transient ability presentation. Its owned caster may announce or end views.
internal static class ThunderVisualRpc
{
    private const string Name = "MT.Weapons.ClubThunderVfx.v1";
    private static ZRoutedRpc _router;
    private static long _sequence;

    /// <summary>
    /// The id is incremented atomically, so the first group is 1. Receive rejects groups of 0 or
    /// less.
    /// </summary>
    internal static long NextGroup() => Interlocked.Increment(ref _sequence);

    internal static void Register()
    {
        // New routers appear across connections. Register once per object,
        // never as an unbounded accumulation of equal delegates.
        if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _router) return;
        _router = ZRoutedRpc.instance;
        _router.Register<ZPackage>(Name, Receive);
    }
    internal static void Send(Character actor, long group, ThunderLook look, Vector3 from, Vector3 to, float size, float duration, Character a = null, Character b = null)
    {
        // Only the owner sends, which matches Receive's check that the sender owns the caster.
        if (actor == null || !actor.IsOwner()) return;
        var caster = actor.GetZDOID();
        var first = a != null ? a.GetZDOID() : default;
        var second = b != null ? b.GetZDOID() : default;
        ThunderView.Play(caster, group, look, from, to, size, duration, first, second);
        Register();
        if (_router == null) return;
        var package = new ZPackage();
        package.Write(caster); package.Write(group); package.Write((int)look);
        package.Write(from); package.Write(to); package.Write(size); package.Write(duration);
        package.Write(first); package.Write(second);
        Runtime.SwordProfiler.CountRpc();
        // 0L is the routed-RPC broadcast target. Receive then drops the sender's own copy.
        _router.InvokeRoutedRPC(0L, Name, package);
    }

    private static bool Finite(Vector3 p) => ClubThunderRules.Finite(p.x) && ClubThunderRules.Finite(p.y) && ClubThunderRules.Finite(p.z);

    private static void Receive(long sender, ZPackage p)
    {
        // 80 is the byte length of the fields that Send writes, so a package of any other size is
        // dropped before reading.
        if (p is null || p.Size() != 80
            || ZNet.instance != null && sender == ZNet.GetUID())
            return;
        ZDOID caster = p.ReadZDOID();
        long group = p.ReadLong();
        int look = p.ReadInt();
        var from = p.ReadVector3();
        var to = p.ReadVector3();
        float size = p.ReadSingle();
        float seconds = p.ReadSingle();
        ZDOID a = p.ReadZDOID();
        ZDOID b = p.ReadZDOID();
        // The look must be in 0..13, the size in 0..30 and the duration in 0..20 seconds.
        if (look is < 0 or > 13 || group <= 0
            || !Finite(from) || !Finite(to)
            || !ClubThunderRules.Finite(size) || !ClubThunderRules.Finite(seconds)
            || size < 0f || size > 30f || seconds < 0f || seconds > 20f) return;
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caster) : null;
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        // The sender must own the caster's ZDO.
        if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender) return;
        // The origin must be within 100 m of the caster and the span within 200 m, from 10000 =
        // 100² and 40000 = 200². A None message skips these checks.
        if (look != (int)ThunderLook.None
            && ((from - go.transform.position).sqrMagnitude > 10000f
                || (to - from).sqrMagnitude > 40000f)) return;
        var local = Player.m_localPlayer;
        // Effects that start more than 120 m (14400 = 120²) from the local player are ignored.
        if (look != (int)ThunderLook.None && local != null
            && (local.transform.position - from).sqrMagnitude > 14400f) return;
        ThunderView.Play(caster, group, (ThunderLook)look, from, to, size, seconds, a, b);
    }
}
