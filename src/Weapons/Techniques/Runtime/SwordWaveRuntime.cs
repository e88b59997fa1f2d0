/*
 * Flies the local player's sword wave as a coroutine on the plugin host and mirrors it to other
 * clients through a routed RPC. Fly works out damage, direction, start point and range, and
 * announces the wave. It then picks hostile targets within reach and, on each physics step, sweeps
 * forward and damages the targets the segment touches. It ends when the range runs out, an
 * obstacle is struck, or the player stops being valid. SwordWaveVfxRpc packs slot, catalog index
 * and geometry, shows the wave locally, and on receipt checks sender ownership, size and ranges
 * before showing it on the remote humanoid. Registration hooks in after Game.Start.
 */
using System.Collections;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Definitions;
using PRIRONOR.Weapons.Techniques.Rules;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;

internal sealed class SwordWaveRuntime : System.IDisposable
{
    /// <summary>
    /// Stable hash written into the status effect field of both wave and thrust hits, so every
    /// client computes the same value.
    /// </summary>
    internal static readonly int HitMarker = StringExtensionMethods.GetStableHashCode("PRIRONOR.Sword.TechniqueWave");
    private static readonly WaitForFixedUpdate PhysicsStep = new WaitForFixedUpdate();
    private static readonly int Obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    /// <summary>
    /// The host is captured once in the constructor; if it was null, Start and Restart never launch
    /// anything.
    /// </summary>
    private readonly SwordPlayerSession _session; private readonly MTSwordPlugin _host; private Coroutine _flight; private readonly int _slot;
    private readonly ReusableTargetBuffer<Character> _targets = new ReusableTargetBuffer<Character>(32); private readonly HitData _hit = new HitData();
    internal bool Active { get { return _flight != null; } }
    internal SwordWaveRuntime(SwordPlayerSession session, int slot) { _session = session; _slot = slot; _host = MTSwordPlugin.Current; }
    internal void Restart(SwordTechniqueDefinition definition)
    {
        // A running flight is stopped here, and the same cleanup as Fly's finally block is done
        // here before the new flight begins.
        if (Active && _host != null) { _host.StopCoroutine(_flight); SwordWaveVfxRpc.Stop(_session.Player, _slot); _targets.Clear(); _flight = null; }
        Start(definition);
    }
    /// <summary>
    /// Ignored while a flight is active. minimumRange sets a floor under the computed range; the
    /// wind thrust passes 16.
    /// </summary>
    internal void Start(SwordTechniqueDefinition definition, float minimumRange = 0f) { if (_host != null && !Active) _flight = _host.StartCoroutine(Fly(definition, minimumRange)); }
    private IEnumerator Fly(SwordTechniqueDefinition definition, float minimumRange)
    {
        // Waits one physics step before reading the player, so all sweeping happens in fixed-step
        // time.
        yield return PhysicsStep;
        // The finally part sends the stop message, clears targets and marks the runtime inactive
        // however the flight ends, including early yield breaks.
        try
        {
            var player = _session.Player;
            if (!Valid(player)) yield break;
            var weapon = player.GetCurrentWeapon(); if (weapon?.m_shared == null) yield break;
            // Base weapon damage is scaled by the rank and skill factor from TechniqueParityRules
            // times the crescent damage factor for this technique id.
            var damage = weapon.GetDamage(); damage.Modify(TechniqueParityRules.Damage(definition.DamageMultiplier, _session.TechniqueRank(definition), definition.RequiredRank, player.GetSkillFactor(weapon.m_shared.m_skillType)) * SaintChoiceEffects.CrescentDamage(definition.Id));
            var horizontalReachBonus = SaintChoiceEffects.CrescentReach(definition.Id);
            // Pitch is clamped before normalising: a look of (0.6, -0.8, 0) becomes (0.6, -0.35,
            // 0), about (0.864, -0.504, 0).
            var look = player.GetLookDir(); var direction = new Vector3(look.x, Mathf.Clamp(look.y, -0.35f, 0.9f), look.z).normalized;
            // The wave starts 1.1 m above the feet and 0.6 m along the aim.
            var position = player.transform.position + Vector3.up * 1.1f + direction * 0.6f;
            var remaining = Mathf.Max(minimumRange, TechniqueParityRules.FlightRange(definition.Range, _session.TechniqueRank(definition), definition.RequiredRank) * horizontalReachBonus);
            // Speed is floored at 15 and width at 0.8, and the sweep below uses the same speed
            // floor, so visuals and hits move together.
            SwordWaveVfxRpc.Send(player, _slot, position, direction, remaining, Mathf.Max(15f, definition.Speed), Mathf.Max(0.8f, definition.Width * horizontalReachBonus), definition.Id);
            var targetsFound = SwordQuery.All;
            _targets.Clear(); _targets.EnsureCapacity(targetsFound.Count);
            for (var i = 0; i < targetsFound.Count; i++)
            {
                var target = targetsFound[i];
                if (!Hostile(player, target)) continue;
                var to = target.GetCenterPoint() - position;
                // Candidates are kept only within range plus 8 m, compared squared: with 20 m left
                // that is 28 m, or 784.
                if (to.sqrMagnitude <= (remaining + 8f) * (remaining + 8f)) _targets.Add(target);
            }
            if (definition.Id == "spell_cut") SwordTechniqueVfx.InterceptSpellCut(player, position, direction, remaining);
            while (remaining > 0f && Valid(player))
            {
                // Each step is speed × fixed step, capped by what remains.
                var step = Mathf.Min(remaining, Mathf.Max(15f, definition.Speed) * Time.fixedDeltaTime);
                RaycastHit terrainHit;
                var obstacleStruck = Physics.Raycast(position, direction, out terrainHit, step, Obstacles, QueryTriggerInteraction.Ignore);
                // Shortening the step to the hit distance keeps targets beyond the obstacle out of
                // this step's sweep.
                if (obstacleStruck) step = terrainHit.distance;
                for (var i = 0; i < _targets.Count; i++)
                {
                    var target = _targets.Get(i); if (!Hostile(player, target)) continue;
                    var center = target.GetCenterPoint(); var toTarget = center - position;
                    // Hit radius is half the scaled width, at least 0.4, plus the target's own
                    // radius.
                    var radius = Mathf.Max(0.4f, definition.Width * horizontalReachBonus * 0.5f) + target.GetRadius();
                    if (!SwordWaveRules.Intersects(toTarget.x, toTarget.y, toTarget.z, direction.x, direction.y, direction.z, step, radius)) continue;
                    // A target whose centre is hidden behind an obstacle layer is skipped.
                    if (Physics.Linecast(position, center, Obstacles, QueryTriggerInteraction.Ignore)) continue;
                    // The target is taken from the buffer before the hit is written.
                    _targets.Take(i);
                    AirSlashHitWriter.Fill(_hit, player, damage, (short)weapon.m_shared.m_toolTier, center, direction);
                    _hit.m_skill = weapon.m_shared.m_skillType; _hit.m_statusEffectHash = HitMarker;
                    _hit.m_staggerMultiplier = definition.StaggerMultiplier; _hit.m_pushForce = definition.PushForce;
                    WeaponTalents.Hit(target, _hit, false); target.Damage(_hit); SwordWaveRemoteVisual.Impact(player, _slot, center);
                }
                // On an obstacle the wave advances to the hit point, then stops.
                position += direction * step; remaining -= step; if (obstacleStruck) break;
                yield return PhysicsStep;
            }
        }
        finally { SwordWaveVfxRpc.Stop(_session.Player, _slot); _targets.Clear(); _flight = null; }
    }
    /// <summary>
    /// Only the local player's own, living, non-teleporting character keeps a flight going.
    /// </summary>
    private static bool Valid(Player player) { return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting(); }
    /// <summary>
    /// Other players, tamed creatures and the dead are never hit.
    /// </summary>
    private static bool Hostile(Player player, Character target) { return target != null && target != player && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && BaseAI.IsEnemy(player, target); }
    /// <summary>
    /// Stops the coroutine and still sends the stop message, even when no flight is running.
    /// </summary>
    public void Dispose() { if (_flight != null && _host != null) _host.StopCoroutine(_flight); SwordWaveVfxRpc.Stop(_session.Player, _slot); _flight = null; _targets.Clear(); }
}

internal static class SwordWaveVfxRpc
{
    private const string RpcName = "MT_Sword_WavePresentation_v4";
    private static ZRoutedRpc _router;
    internal static void Register()
    {
        // Registers once per router instance, and again after ZRoutedRpc.instance is replaced.
        var current = ZRoutedRpc.instance; if (current == null || current == _router) return; current.Register<ZDOID, ZPackage>(RpcName, Receive); _router = current;
    }
    internal static void Send(Humanoid player, int slot, Vector3 position, Vector3 direction, float range, float speed, float width, string actionId = "air_slash")
    {
        // Only the owner of the character broadcasts.
        if (player == null || !player.IsOwner()) return;
        // The id travels as its catalog index; ids not in the catalog send nothing.
        var action = ActionIndex(actionId);
        if (action < 0) return;
        // The local show happens before the network check, so it also runs when there is no
        // router.
        SwordHumanoidPresentation.Show(player, slot, actionId, position, direction, range, speed, width);
        if (ZRoutedRpc.instance == null) return;
        Register();
        // Seven fields: two ints, two Vector3s and three floats. At four bytes per value that is
        // 44 bytes, which the receiver requires.
        var package = new ZPackage(); package.Write(slot); package.Write(action); package.Write(position); package.Write(direction); package.Write(range); package.Write(speed); package.Write(width);
        SwordProfiler.CountRpc();
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), package);
    }
    private static int ActionIndex(string actionId)
    {
        for (var i = 0; i < SwordTechniqueCatalog.All.Length; i++) if (string.Equals(SwordTechniqueCatalog.All[i].Id, actionId, System.StringComparison.Ordinal)) return i;
        return -1;
    }
    /// <summary>
    /// A stop is a message with range 0 and the default air_slash id; receivers pass range 0 on a
    /// slot of 0 or more straight to presentation.
    /// </summary>
    internal static void Stop(Humanoid player, int slot) { Send(player, slot, Vector3.zero, Vector3.forward, 0f, 24f, 1f); }
    private static void Receive(long sender, ZDOID carrierId, ZPackage package)
    {
        // Ignores echoes of this client's own messages and packages that are not exactly 44 bytes.
        if (MTSwordPlugin.Current == null || ZNet.instance == null || sender == ZNet.GetUID() || package == null || package.Size() != 44) return;
        var carrier = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(carrierId) : null; if (carrier == null) return;
        // The sender must own the carrier's ZDO, so one client cannot drive another's visuals.
        var view = carrier.GetComponent<ZNetView>(); if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender) return;
        var player = carrier.GetComponent<Humanoid>(); if (player == null || player.IsDead()) return;
        int slot, actionIndex; Vector3 position, direction; float range, speed, width;
        try { slot = package.ReadInt(); actionIndex = package.ReadInt(); position = package.ReadVector3(); direction = package.ReadVector3(); range = package.ReadSingle(); speed = package.ReadSingle(); width = package.ReadSingle(); }
        catch (System.IO.EndOfStreamException) { return; }
        // Slots run from -2 up to SlotCount - 1; -2 and -1 are the thrust and ring channels
        // checked below.
        if (slot < -2 || slot >= SwordWaveRemoteVisual.SlotCount || actionIndex < 0 || actionIndex >= SwordTechniqueCatalog.All.Length) return;
        var definition = SwordTechniqueCatalog.All[actionIndex]; var actionId = definition.Id;
        // Posture techniques are accepted only on slot -2.
        if (definition.IsPosture && slot != -2) return;
        // Stop messages skip geometry validation, since their zero position would fail the
        // distance check.
        if (range == 0f && slot >= 0) { SwordHumanoidPresentation.Show(player, slot, actionId, position, direction, range, speed, width); return; }
        // Slot -1 must carry a ring technique and other normal slots must not. The wave must pass
        // ValidWave and start within 4 m of the carrier (16 squared).
        if ((slot != -2 && (slot == -1) != definition.IsRing) || !SwordPresentationRules.ValidWave(position.x, position.y, position.z, direction.x, direction.y, direction.z, range, speed, width) || (position - player.transform.position).sqrMagnitude > 16f) return;
        SwordHumanoidPresentation.Show(player, slot, actionId, position, direction.normalized, range, speed, width);
    }
}
[HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
internal static class SwordWaveVfxRegistrationPatch { private static void Postfix() { SwordWaveVfxRpc.Register(); } }
