/*
 * Keeps the phantom veil visual in step with the timed veil stamps stored on each player's ZDO.
 * KeepSteam runs for the owning local player inside a steam cloud zone and moves its own steam
 * deadline forward in short leases. Present takes the later of that deadline and the mirage
 * deadline, and attaches or releases the visual only when that effective deadline changes. Shown
 * caches the last deadline per instance ID, and Clear resets it together with all visuals and
 * materials.
 */
namespace PRIRONOR.Magic.Execution.Decoys;

using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Visuals;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;
internal static class MagicPhantomVeil
{
    internal const string SteamKey = "MT.Magic.SteamVeil.Until";
    private const long SteamLeaseMs = 1200L, SteamRenewMs = 600L;
    private static readonly Dictionary<int, long>  Shown = new Dictionary<int, long>();
    internal static void KeepSteam(Player local, long now)
    {
        if (local == null || local.IsDead() || !SteamCloudZones.Inside(local.transform.position)) return;
        var view = local.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        // Renews only when less than 600 ms remain: a stamp of 10000 at now 9500 leaves 500, so it
        // becomes 10700. Leaving the zone lets the veil lapse within 1.2 s.
        if (view.GetZDO().GetLong(SteamKey, 0L) - now < SteamRenewMs)
            view.GetZDO().Set(SteamKey, now + SteamLeaseMs);
    }
    internal static void Present(Player p, long mirageUntil, long now)
    {
        if (p == null) return;
        long until = System.Math.Max(mirageUntil, MirageVeil.Until(p, SteamKey));
        int id = p.GetInstanceID();
        Shown.TryGetValue(id, out long before);
        if (until > now && !p.IsDead())
        {
            // An unchanged deadline means the visual is already attached for it, so it is not
            // reattached on every tick.
            if (until == before) return;
            Shown[id] = until;
            // Remaining time is converted to seconds: 4500 ms left gives 4.5.
            PhantomVeilVisual.Attach(p, (until - now) / 1000f);
        }
        else if (before != 0)
        {
            // Reached only when a deadline had been recorded, so players who were never veiled
            // cause no release calls.
            Shown.Remove(id);
            PhantomVeilVisual.Release(p);
        }
    }
    internal static void Clear()
    {
        Shown.Clear();
        PhantomVeilVisual.ClearAll();
        PhantomVeilVisual.ClearMaterials();
    }
}
