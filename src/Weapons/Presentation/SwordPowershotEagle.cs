/*
 * Keeps one pool of sixteen Powershot flights, each made of an eagle head with a leaf wake and a
 * shard wake. Initialize builds the pool once, and Spawn claims the first idle flight to fly
 * between two points. Update moves each active eagle and emits wake particles in proportion to the
 * distance covered. It releases the flight once the trail rules report it finished. Turning slash
 * effects off clears every flight, and destroying the pool drops the static instance and the
 * shared eagle material.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation {
  // Pooled two-dimensional spirit eagles with finite leaf/shard wakes.
  internal sealed class SwordPowershotEagle : MonoBehaviour {
    private sealed class Flight {
      internal GameObject Root;
      internal SwordPowershotHeadVisual Eagle;
      internal ParticleSystem Leaves;
      internal ParticleSystem Shards;
      internal Vector3 From;
      internal Vector3 To;
      internal Vector3 Direction;
      internal Vector3 Last;
      internal float Age;
      internal float Travel;
      /// <summary>
      /// EmitDebt holds the fraction of a particle still owed to the wake. LastEmissionAge is the
      /// flight age at which particles were last emitted.
      /// </summary>
      internal float EmitDebt;
      internal float LastEmissionAge;
      internal bool Active;
    }

    private const int Capacity = 16;
    private const float ShardsPerMetre = 2.2f;
    private const int MaxEmitPerFrame = 96;
    private static SwordPowershotEagle _current;
    private readonly Flight[] _flights = new Flight[Capacity];

    internal static void Initialize(Transform parent) {
      if (_current != null || Jotunn.Managers.GUIManager.IsHeadless()) return;
      SwordPowershotHeadVisual.Preload();
      var root = new GameObject("MT_PowershotFlights");
      // The root stays inactive while the pool builds, so Update never runs on a half-built pool.
      // If Build throws, the root is destroyed, the exception is rethrown and _current stays null,
      // so a later call can try again.
      root.SetActive(false);
      root.transform.SetParent(parent, false);
      var pool = root.AddComponent<SwordPowershotEagle>();
      try {
        pool.Build();
        _current = pool;
        root.SetActive(true);
      } catch { UnityEngine.Object.Destroy(root); throw; }
    }

    private void Build() {
      for (int i = 0; i < Capacity; i++) {
        var root = new GameObject("PowershotFlight");
        root.transform.SetParent(transform, false);
        var flight = new Flight {
          Root = root, Eagle = new SwordPowershotHeadVisual(root.transform),
          Leaves = SwordBowWind.Leaves(root.transform, 160),
          Shards = SwordBowWind.Shards(root.transform, 320)
        };
        // Long-lived wake that only starts sinking late in its lifetime.
        var leaf = flight.Leaves.main;
        // With a 6–8 s lifetime and a gravity curve that stays flat until 35%, particles drift for
        // about 2.1–2.8 s before sinking, reaching at most 0.045 gravity at the end.
        leaf.startLifetime = new ParticleSystem.MinMaxCurve(6f, 8f);
        leaf.gravityModifier = new ParticleSystem.MinMaxCurve(0.045f,
          new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(.35f, 0f),
          new Keyframe(1f, 1f)));
        var shard = flight.Shards.main;
        shard.startLifetime = new ParticleSystem.MinMaxCurve(6f, 8f);
        shard.gravityModifier = leaf.gravityModifier;
        ConfigureWakeFade(flight.Leaves);
        ConfigureWakeFade(flight.Shards);
        _flights[i] = flight;
        // Each flight starts released, so the pool begins with every slot idle and hidden.
        Release(flight);
      }
    }

    internal static void Spawn(Vector3 from, Vector3 to) {
      if (_current == null || !SwordPresentationConfig.SlashEffects) return;
      float distance = Vector3.Distance(from, to);
      // Shots with NaN or infinite length, and shots under 0.1 m, are dropped. A shot is also
      // dropped when all sixteen slots are busy.
      if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0.1f) return;
      for (int i = 0; i < Capacity; i++) {
        var flight = _current._flights[i];
        if (flight.Active) continue;
        flight.From = from; flight.To = to;
        flight.Direction = (to - from).normalized;
        flight.Age = flight.EmitDebt = flight.LastEmissionAge = 0f;
        flight.Travel = PowershotTrailRules.Travel(distance);
        flight.Active = true;
        flight.Root.SetActive(true);
        flight.Leaves.Play();
        flight.Shards.Play();
        flight.Last = from;
        flight.Eagle.Show(from, flight.Direction, 0.9f, 1f);
        return;
      }
    }

    private void Update() {
      // Clearing runs every frame while effects are off, so switching them off mid-flight removes
      // eagles and wakes at once.
      if (!SwordPresentationConfig.SlashEffects) { ClearAll(); return; }
      for (int i = 0; i < Capacity; i++) {
        var flight = _flights[i];
        if (!flight.Active) continue;
        flight.Age += Time.deltaTime;
        if (PowershotTrailRules.Finished(flight.Age, flight.LastEmissionAge)) {
          Release(flight); continue;
        }
        DrawEagle(flight);
      }
    }

    private static void DrawEagle(Flight flight) {
      // Clamped progress holds the eagle at To after Travel seconds, so later frames cover no
      // distance and emit no wake.
      Vector3 position = Vector3.Lerp(flight.From, flight.To,
                                      Mathf.Clamp01(flight.Age / flight.Travel));
      // Hold the visible eagle through impact; the wake keeps emitting residue.
      if (flight.Age < flight.Travel)
        flight.Eagle.Show(position, flight.Direction, 0.9f, 1f);
      else flight.Eagle.Hide();
      Vector3 delta = position - flight.Last;
      // The wake emits 2.2 particles per metre and carries the fraction over. For example, a 0.3 m
      // step gives 0.66 and emits nothing; the next 0.3 m step gives 1.32, emits one and keeps
      // 0.32. Whole particles above 96 in one frame are dropped, not carried.
      flight.EmitDebt += delta.magnitude * ShardsPerMetre;
      int count = Mathf.Min((int)flight.EmitDebt, MaxEmitPerFrame);
      flight.EmitDebt -= (int)flight.EmitDebt;
      if (count > 0) flight.LastEmissionAge = flight.Age;
      Vector3 side = Vector3.Cross(flight.Direction, Vector3.up);
      for (int i = 0; i < count; i++) {
        // Each particle falls in its own randomised slot between the last and current positions,
        // which spreads them evenly along the segment.
        Vector3 at = Vector3.Lerp(flight.Last, position, (i + Random.value) / count);
        Vector3 jitter = Random.insideUnitSphere * 0.45f;
        Vector3 velocity = -flight.Direction * Random.Range(0.2f, 0.9f)
          + side * Random.Range(-0.6f, 0.6f) + Vector3.up * 0.15f;
        // Every third particle is a leaf with extra upward speed, and the other two are shards.
        if (i % 3 == 2)
          SwordVisualResources.Emit(flight.Leaves, at + jitter,
                                     velocity + Vector3.up * 0.3f, 1);
        else SwordVisualResources.Emit(flight.Shards, at + jitter, velocity, 1);
      }
      flight.Last = position;
    }

    private static void ConfigureWakeFade(ParticleSystem particles) {
      var colour = particles.colorOverLifetime;
      colour.enabled = true;
      var gradient = new Gradient();
      gradient.SetKeys(new[] {
        new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
      }, new[] {
        new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, .35f),
        new GradientAlphaKey(0f, 1f)
      });
      colour.color = new ParticleSystem.MinMaxGradient(gradient);
    }

    private static void Release(Flight flight) {
      flight.Active = false;
      flight.Eagle.Hide();
      flight.Leaves.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      flight.Shards.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      flight.Root.SetActive(false);
    }

    internal static void ClearAll() {
      if (_current == null) return;
      for (int i = 0; i < Capacity; i++)
        if (_current._flights[i] != null) Release(_current._flights[i]);
    }

    private void OnDisable() => ClearAll();
    private void OnDestroy() {
      for (int i = 0; i < Capacity; i++) _flights[i]?.Eagle.Dispose();
      if (_current == this) _current = null;
      // Clearing the shared material and mesh makes a later Initialize load them afresh through
      // Preload.
      SwordPowershotHeadVisual.ReleaseMaterial();
    }
  }
}
