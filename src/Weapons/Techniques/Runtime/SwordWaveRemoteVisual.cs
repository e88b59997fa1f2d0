/*
 * Drives the visual side of sword waves on one character, with one slot per catalog technique plus
 * two more. Begin routes each slot by action id to one of four visuals: the crescent moon arc, a
 * generation-tracked cut wave for air slash, a definition-driven flying slash, or a fallback
 * AirSlashVisual child. FixedUpdate steps the fallback forward itself and stops it at an obstacle.
 * Finish lets launched visuals complete, while Stop tears a slot down at once. A static set of
 * live instances lets ClearAll shut every one down, and Update stops all slots once the carrier is
 * missing or dead.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Techniques.AirSlash;
using PRIRONOR.Weapons.Techniques.Definitions;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime;

internal sealed class SwordWaveRemoteVisual : MonoBehaviour
{
    /// <summary>
    /// Layers that block the fallback wave; SwordWaveRuntime sweeps hits against the same list.
    /// </summary>
    private static readonly int Obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly HashSet<SwordWaveRemoteVisual> Instances = new();
    internal static int SlotCount => SwordTechniqueCatalog.All.Length + 2;
    private readonly SwordFlyingSlashVisual[] _visuals = new SwordFlyingSlashVisual[SlotCount];
    private readonly SwordCutWaveVisual[] _cuts = new SwordCutWaveVisual[SlotCount];
    /// <summary>
    /// Generation read from the cut when it was launched; CutActive checks it through Matches, so a
    /// cut whose generation has moved on is no longer completed or hidden by this slot.
    /// </summary>
    private readonly int[] _cutGenerations = new int[SlotCount];
    private readonly AirSlashVisual[] _fallback = new AirSlashVisual[SlotCount];
    private readonly Vector3[] _positions = new Vector3[SlotCount];
    private readonly Vector3[] _directions = new Vector3[SlotCount];
    private readonly float[] _remaining = new float[SlotCount];
    private readonly float[] _speeds = new float[SlotCount];
    private readonly float[] _widths = new float[SlotCount];
    /// <summary>
    /// Slot that is showing the crescent moon arc, or -1 when none is; Finish checks it before any
    /// other visual.
    /// </summary>
    private int _moonSlot = -1;
    private Character _carrier;
    /// <summary>
    /// Destroys only the component, not its GameObject. Disabling first runs OnDisable, which stops
    /// every slot. Unity defers Destroy, so OnDestroy removes the instance from the set after this
    /// loop has ended.
    /// </summary>
    internal static void ClearAll()
    {
        foreach (var instance in Instances)
        {
            if (instance == null) continue;
            instance.enabled = false;
            Destroy(instance);
        }
    }
    private void Awake()
    {
        Instances.Add(this);
        _carrier = GetComponent<Character>();
    }

    internal void Begin(int slot, Vector3 position, Vector3 direction, float range, float speed, float width, string actionId)
    {
        // The crescent moon stops whatever the slot held and hands the arc to SwordMoonArcVisual,
        // keyed by the humanoid rather than by slot.
        if (actionId == "crescent_moon")
        {
            Stop(slot);
            _moonSlot = slot;
            SwordMoonArcVisual.Play(GetComponent<Humanoid>(), position, direction, range, speed, width, SwordVisualDefinition.For(actionId, width, speed).Color);
            return;
        }
        if (actionId == "air_slash")
        {
            // An earlier cut still live on this slot is completed, not hidden, before the new one
            // replaces it.
            if (CutActive(slot)) _cuts[slot].Complete();
            _cuts[slot] = SwordCutWaveVisual.Launch(GetComponent<Humanoid>(), actionId, position, direction, range, speed, width);
            // Launch may return null, in which case generation 0 is kept.
            _cutGenerations[slot] = _cuts[slot] != null ? _cuts[slot].Generation : 0;
            return;
        }
        Stop(slot);
        // Any other id uses a flying slash when a visual definition exists for it, and otherwise
        // uses the fallback below.
        var visual = SwordVisualDefinition.For(actionId, width, speed);
        if (visual != null)
        {
            _visuals[slot] = SwordFlyingSlashVisual.Launch(visual, position, direction, range, false);
            return;
        }
        // The fallback child is created once per slot and reused by later waves.
        if (_fallback[slot] == null)
        {
            var child = new GameObject("MT_Sword_PendingParityWave");
            child.transform.SetParent(transform, false);
            _fallback[slot] = child.AddComponent<AirSlashVisual>();
        }
        _positions[slot] = position;
        _directions[slot] = direction;
        // The range becomes the distance still to travel; FixedUpdate counts it down and treats 0
        // as an idle slot.
        _remaining[slot] = range;
        _speeds[slot] = speed;
        _widths[slot] = width;
        _fallback[slot].Show(position, direction, width);
    }
    /// <summary>
    /// Moon, cut and flying slash are asked to finish in that order, so they can play out. Only a
    /// fallback or empty slot is cut off through Stop.
    /// </summary>
    internal void Finish(int slot)
    {
        if (slot == _moonSlot)
        {
            _moonSlot = -1;
            SwordMoonArcVisual.Finish(GetComponent<Humanoid>());
            return;
        }

        if (CutActive(slot))
        {
            _cuts[slot].Complete();
            return;
        }

        if (_visuals[slot] != null)
        {
            _visuals[slot].Complete();
            return;
        }

        Stop(slot);
    }

    private bool CutActive(int slot) => _cuts[slot] != null && _cuts[slot].Matches(_cutGenerations[slot]);

    /// <summary>
    /// Only flying slash visuals react to impacts; cut waves, moon arcs and the fallback ignore
    /// them.
    /// </summary>
    internal static void Impact(Humanoid actor, int slot, Vector3 center)
    {
        var remote = actor != null ? actor.GetComponent<SwordWaveRemoteVisual>() : null;
        if (remote != null && remote._visuals[slot] != null) remote._visuals[slot].Impact(center);
    }
    /// <summary>
    /// The moon arc and _moonSlot are left alone; only Finish ends the arc.
    /// </summary>
    internal void Stop(int slot)
    {
        if (CutActive(slot)) _cuts[slot].Hide();
        _cuts[slot] = null;
        if (_visuals[slot] != null) Destroy(_visuals[slot].gameObject);
        _visuals[slot] = null;
        _remaining[slot] = 0f;
        if (_fallback[slot] != null) _fallback[slot].Hide();
    }

    private void Update()
    {
        if (_carrier == null || _carrier.IsDead()) for (var i = 0; i < SlotCount; i++) Stop(i);
    }
    private void FixedUpdate()
    {
        for (var slot = 0; slot < SlotCount; slot++)
        {
            if (_remaining[slot] <= 0f) continue;
            // The wave moves speed × fixed step but never past what remains: at speed 30 and a
            // 0.02 s step it moves 0.6, or 0.4 when 0.4 remains.
            var step = Mathf.Min(_remaining[slot], _speeds[slot] * Time.fixedDeltaTime);
            // A blocked wave stops where it is, without moving up to the obstacle.
            if (Physics.Raycast(_positions[slot], _directions[slot], step, Obstacles, QueryTriggerInteraction.Ignore))
            {
                Stop(slot);
                continue;
            }
            _positions[slot] += _directions[slot] * step;
            _remaining[slot] -= step;
            if (_remaining[slot] <= 0f) Stop(slot);
            else _fallback[slot].Show(_positions[slot], _directions[slot], _widths[slot]);
        }
    }

    private void OnDisable()
    {
        for (var i = 0; i < SlotCount; i++) Stop(i);
    }
    /// <summary>
    /// Runs the same slot shutdown as OnDisable, leaves the instance set, then destroys the
    /// fallback children this component created.
    /// </summary>
    private void OnDestroy()
    {
        OnDisable();
        Instances.Remove(this);
        for (var i = 0; i < SlotCount; i++)
            if (_fallback[i] != null) Destroy(_fallback[i].gameObject);
    }
}
