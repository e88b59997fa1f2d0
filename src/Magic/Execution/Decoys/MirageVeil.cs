/*
 * Implements the mirage veil. Begin stamps a six-second deadline on the caster's ZDO. It points
 * nearby monsters at the decoy and makes monsters farther out, up to 40 m, drop the caster as a
 * target. Harmony postfixes then make BaseAI's sense and sight checks fail against any veiled
 * player. A local Tick every 0.2 s ends the veil when its owner attacks, renews the steam lease
 * and drives veil visuals for all players. Only the owner of a monster's ZNetView may retarget it,
 * so Send either applies the change directly or routes an RPC to that owner. The RPC is registered
 * at Game.Start.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Visuals;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;
namespace PRIRONOR.Magic.Execution.Decoys;
internal static class MirageVeil
{
    internal const float Seconds = 6f;
    private const string VeilKey = "MT.Magic.MirageVeil.Until";
    private const string TauntRpc = "MT_Magic_MirageTaunt";
    private static ZRoutedRpc _router;
    internal static void RegisterRpc()
    {
        // Comparing against the last router registers the handler once per ZRoutedRpc instance, so
        // a new session's router still gets it.
        var router = ZRoutedRpc.instance; if (router == null || ReferenceEquals(router, _router)) return;
        router.Register<ZDOID, ZDOID, ZDOID>(TauntRpc, OnTaunt); _router = router;
    }

    /// <summary>
    /// The veil holds while the stored millisecond deadline is later than the current network time;
    /// characters that are not players are never veiled.
    /// </summary>
    internal static bool IsVeiled(Character c) => c is Player && ZNet.instance != null && c.GetComponent<ZNetView>() is {} view && view.IsValid() && view.GetZDO().GetLong(VeilKey, 0L) > (long)(ZNet.instance.GetTimeSeconds() * 1000d);

    private static readonly Dictionary<int, bool> Veiled = new Dictionary<int, bool>();
    private static float _next;
    internal static void Begin(Player caster, Character decoy, float radius)
    {
        if (caster == null || ZNet.instance == null) return;
        var selfView = caster.GetComponent<ZNetView>(); if (selfView == null || !selfView.IsValid()) return;
        // The deadline is stored in milliseconds of network time: at 1000.5 s it becomes 1006500.
        selfView.GetZDO().Set(VeilKey, (long)((ZNet.instance.GetTimeSeconds() + Seconds) * 1000d));
        MagicFx.Visual("vfx_odin_despawn", caster.transform.position);
        caster.Message(MessageHud.MessageType.TopLeft, Tr.Format("mirage_veil", Mathf.RoundToInt(Seconds)));
        var all = MagicQuery.All;
        for (int i = all.Count - 1; i >= 0; i--)
        {
            // Players, dead characters, bosses and tamed creatures are never taunted.
            var enemy = all[i]; if (enemy == null || enemy.IsPlayer() || enemy.IsDead() || enemy.IsBoss() || enemy.IsTamed()) continue;
            if (enemy.GetComponent<MonsterAI>() is not {} monster) continue;
            float distance = Vector3.Distance(enemy.transform.position, caster.transform.position);
            bool nearby = distance <= radius;
            // Monsters within the radius are sent the decoy. Monsters farther out but within 40 m
            // are sent only if they already target the caster, and get a null decoy, which clears
            // that target.
            if (nearby || distance <= 40f && monster.GetTargetCreature() == caster) Send(enemy, nearby ? decoy : null, caster);
        }
    }

    private static void Send(Character enemy, Character decoy, Player caster)
    {
        var view = enemy.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) return;
        // ZDOID.None stands for "no decoy" across the RPC.
        var decoyId = decoy != null ? decoy.GetZDOID() : ZDOID.None;
        // Without a router, Apply runs locally and rejects the change itself if this client is not
        // the owner.
        if (view.IsOwner() || ZRoutedRpc.instance == null) { Apply(enemy, decoy, caster); return; }
        MagicProfiler.CountRpc();
        ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), TauntRpc, enemy.GetZDOID(), decoyId, caster.GetZDOID());
    }

    private static void OnTaunt(long sender, ZDOID enemyId, ZDOID decoyId, ZDOID casterId)
    {
        if (ZNetScene.instance == null) return;
        var enemyObject = ZNetScene.instance.FindInstance(enemyId); var casterObject = ZNetScene.instance.FindInstance(casterId); var enemy = enemyObject != null ? enemyObject.GetComponent<Character>() : null; var caster = casterObject != null ? casterObject.GetComponent<Player>() : null;
        // The receiver drops the request unless both objects are loaded here and within 45 m of
        // each other, a limit a little above the 40 m send range.
        if (enemy == null || caster == null || (enemy.transform.position - caster.transform.position).sqrMagnitude > 45f * 45f) return;
        var decoyObject = decoyId.IsNone() ? null : ZNetScene.instance.FindInstance(decoyId); Apply(enemy, decoyObject != null ? decoyObject.GetComponent<Character>() : null, caster);
    }

    private static void Apply(Character enemy, Character decoy, Player caster)
    {
        // Ownership is checked again because this also runs from the RPC handler.
        var view = enemy.GetComponent<ZNetView>(); var monster = enemy.GetComponent<MonsterAI>(); if (view == null || !view.IsValid() || !view.IsOwner() || monster == null || enemy.IsDead()) return;
        // A living decoy becomes the target and the monster is alerted. Otherwise the target is
        // cleared only if it is still the caster, and the alert state is kept.
        if (decoy != null && !decoy.IsDead()) NpcTargetRequests.Set(monster, decoy, NpcAlertChange.Alert);
        else NpcTargetRequests.ClearIf(monster, caster, NpcAlertChange.Keep);
    }

    internal static void Tick()
    {
        // Throttles the whole tick to at most once every 0.2 s of game time.
        if (Time.time < _next || ZNet.instance == null) return; _next = Time.time + .2f;
        long now = (long)(ZNet.instance.GetTimeSeconds()*1000d); var local = Player.m_localPlayer;
        // Attacking while veiled ends the local player's veil at once.
        if (local != null && IsVeiled(local) && local.InAttack()) End(local);
        if (local != null) MagicPhantomVeil.KeepSteam(local, now);
        var players = Player.GetAllPlayers();
        for (int i=0;i<players.Count;i++)
        {
            var p=players[i]; if (p==null) continue;
            long until=Until(p,VeilKey); bool active=until>now; Veiled.TryGetValue(p.GetInstanceID(),out bool before);
            // Marks each start or end of another player's veil with the despawn effect. The local
            // player is skipped here because Begin plays the effect when casting.
            if(active!=before){ Veiled[p.GetInstanceID()]=active; if(p!=local) MagicFx.Visual("vfx_odin_despawn",p.transform.position); }
            MagicPhantomVeil.Present(p,until,now);
        }
    }

    /// <summary>
    /// Returns 0 when the player or its view is missing or invalid, which callers read as expired.
    /// </summary>
    internal static long Until(Player p,string key)=>p!=null&&p.GetComponent<ZNetView>() is {} view&&view.IsValid()?view.GetZDO().GetLong(key,0L):0L;

    private static void End(Player p)
    {
        // Writing 0 makes IsVeiled false for every client that reads this ZDO.
        if (p.GetComponent<ZNetView>() is {} view && view.IsValid()) view.GetZDO().Set(VeilKey, 0L);
    }
}

/// <summary>
/// Registering at Game.Start gives each session's router the taunt handler.
/// </summary>
[HarmonyPatch(typeof(Game), "Start")]
internal static class MirageVeilRpcRegistration { private static void Postfix()=>MirageVeil.RegisterRpc(); }
/// <summary>
/// Lets the veil visual react whenever a VisEquipment rebuilds its LOD group.
/// </summary>
[HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
internal static class MagicPhantomVeilEquipmentPatch {
    private static void Postfix(VisEquipment __instance) => PhantomVeilVisual.EquipmentChanged(__instance);
}
/// <summary>
/// Tick is driven only by the local player's Update, not by every player's.
/// </summary>
[HarmonyPatch(typeof(Player), "Update")]
internal static class MirageVeilTick { private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) MirageVeil.Tick(); } }
/// <summary>
/// These postfixes only turn true into false, so the veil can hide a player but never reveal one.
/// </summary>
[HarmonyPatch(typeof(BaseAI),"CanSenseTarget",typeof(Transform),typeof(Vector3),typeof(float),typeof(float),typeof(float),typeof(bool),typeof(bool),typeof(Character),typeof(bool),typeof(bool))]
internal static class MirageVeilSensePatch{[HarmonyPostfix]private static void Postfix(Character target,ref bool __result){if(__result&&MirageVeil.IsVeiled(target))__result=false;}}
[HarmonyPatch(typeof(BaseAI),"CanSeeTarget",typeof(Transform),typeof(Vector3),typeof(float),typeof(float),typeof(bool),typeof(bool),typeof(Character))]
internal static class MirageVeilSightPatch{[HarmonyPostfix]private static void Postfix(Character target,ref bool __result){if(__result&&MirageVeil.IsVeiled(target))__result=false;}}
