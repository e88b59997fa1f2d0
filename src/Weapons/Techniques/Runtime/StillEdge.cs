/*
 * Drives the client-side visuals for two sword techniques. The first is a hemispherical readiness
 * dome with a perimeter effect. Show creates or refreshes it, Counter triggers its reaction, and
 * LateUpdate fades it out. The second is the supersonic cut. On the local owner, the runtime
 * samples a whip-shaped path, clips it against walls and sweeps its head forward at 65 m/s,
 * damaging hostile characters it crosses. The runtime also sends the cut's shape through a routed
 * RPC. Receiving clients check the packet and replay the same path on a pooled visual that has no
 * attacker, so it only draws. Visual slots are pooled in fixed arrays of 8 and reused by
 * ReusableSlot.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.Techniques.Rules;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    /// <summary>Client-local spherical readiness field plus predicted counter trigger.</summary>
    internal sealed class StillEdgeVisual : MonoBehaviour
    {
        /// <summary>
        /// Registry of live domes with at most one per owner, searched by Find. Build adds each
        /// dome and OnDestroy removes it.
        /// </summary>
        private static readonly List<StillEdgeVisual> Active = new(4);
        /// <summary>
        /// Built lazily once and shared by every dome.
        /// </summary>
        private static Mesh _domeMesh;
        private static Material _domeMaterial;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private Player _owner;
        private MeshRenderer _shell;
        private MaterialPropertyBlock _properties;
        private StillEdgePerimeter _perimeter;
        /// <summary>
        /// Timers in Time.time seconds: _endAt is when the field expires, _shownAt starts the 0.24
        /// s entrance, _fadeAt starts the 0.18 s closing fade.
        /// </summary>
        private float _endAt;
        private float _shownAt;
        private float _fadeAt;
        private bool _closing;

        /// <summary>
        /// Calling Show again on a live dome reuses it and restarts its timers. The mesh is a unit
        /// hemisphere, so radius becomes a uniform scale; LateUpdate then reshapes only the y axis.
        /// </summary>
        internal static void Show(Player player, float radius, float duration)
        {
            if (player == null || GUIManager.IsHeadless()) return;
            var visual = Find(player);
            // A non-positive duration is the request to close an existing dome; it never creates
            // one.
            if (duration <= 0f)
            {
                if (visual != null) visual.Dismiss();
                return;
            }
            if (visual == null)
            {
                var host = new GameObject("MT_StillEdgeDome");
                visual = host.AddComponent<StillEdgeVisual>();
                visual.Build(player);
            }
            visual.transform.localScale = Vector3.one * radius;
            // Clearing _closing revives a dome that is mid-fade, so a new Show during the 0.18 s
            // fade keeps the same object instead of spawning a second.
            visual._closing = false;
            visual._shownAt = Time.time;
            visual._endAt = Time.time + duration;
            visual.transform.position = player.transform.position;
            visual._perimeter.Place(player.transform.position, radius);
            SwordSonicAudio.Play(player.transform.position + Vector3.up);
        }

        /// <summary>
        /// The petal effect component is added to the player once and reused. The perimeter reacts
        /// only while a dome exists and is not fading.
        /// </summary>
        internal static void Counter(Player player, Vector3 target)
        {
            if (player == null || GUIManager.IsHeadless()) return;
            StillEdgeCounterVisual petals = player.GetComponent<StillEdgeCounterVisual>();
            if (petals == null) petals = player.gameObject.AddComponent<StillEdgeCounterVisual>();
            petals.Play(player, target);
            StillEdgeVisual visual = Find(player);
            if (visual != null && !visual._closing) visual._perimeter.Counter(target);
        }

        private static StillEdgeVisual Find(Player player)
        {
            // The null check skips entries whose objects were already destroyed.
            for (int i = 0; i < Active.Count; i++)
                if (Active[i] != null && Active[i]._owner == player) return Active[i];
            return null;
        }

        /// <summary>
        /// Must run straight after AddComponent, before the first LateUpdate, which reads _shell,
        /// _properties and _perimeter. When the material cannot be loaded the shell stays disabled,
        /// but the perimeter still works.
        /// </summary>
        private void Build(Player player)
        {
            _owner = player;
            Active.Add(this);
            gameObject.AddComponent<MeshFilter>().sharedMesh = DomeMesh();
            _shell = gameObject.AddComponent<MeshRenderer>();
            _shell.sharedMaterial = DomeMaterial();
            _shell.enabled = _shell.sharedMaterial != null;
            _shell.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _shell.receiveShadows = false;
            _properties = new MaterialPropertyBlock();
            _perimeter = new StillEdgePerimeter(transform);
        }

        private static Material DomeMaterial()
        {
            // A failed load leaves _domeMaterial null, so the next Build tries again.
            if (_domeMaterial != null) return _domeMaterial;
            Material source = SharedVfxBundle.Material("MT_WindWall", "mt_ghost");
            if (source == null) return null;
            // The bundle material is cloned, so the tuning below does not alter the shared source.
            _domeMaterial = SwordVisualResources.Counted(new Material(source));
            _domeMaterial.hideFlags = HideFlags.HideAndDontSave;
            // The air field should suggest bounded motion, not a conical mist drifting vertically.
            _domeMaterial.SetFloat("_Strength", 0.006f);
            _domeMaterial.SetFloat("_Mist", 0.14f);
            _domeMaterial.SetFloat("_Streaks", 5f);
            _domeMaterial.SetFloat("_Ripples", 4f);
            _domeMaterial.SetFloat("_Speed", 0.28f);
            return _domeMaterial;
        }

        /// <summary>
        /// Builds the unit hemisphere. Ring 0 is the equator (y 0) and ring 20 is the pole (y 1).
        /// Each ring has 65 vertices because the seam vertex is duplicated so u can reach 1. That
        /// gives 21 × 65 = 1365 vertices and 20 × 64 × 2 = 2560 triangles.
        /// </summary>
        private static Mesh DomeMesh()
        {
            if (_domeMesh != null) return _domeMesh;
            const int rings = 20;
            const int slices = 64;
            var vertices = new Vector3[(rings + 1) * (slices + 1)];
            var uv = new Vector2[vertices.Length];
            var triangles = new int[rings * slices * 6];
            for (int ring = 0; ring <= rings; ring++)
            {
                float v = ring / (float)rings;
                // The polar angle spans only a quarter turn, which gives a dome rather than a full
                // sphere.
                float polar = v * Mathf.PI * 0.5f;
                float y = Mathf.Sin(polar);
                float scale = Mathf.Cos(polar);
                for (int slice = 0; slice <= slices; slice++)
                {
                    float u = slice / (float)slices;
                    float azimuth = u * Mathf.PI * 2f;
                    // Row-major layout; for example, ring 1 slice 0 is index 65.
                    int index = ring * (slices + 1) + slice;
                    vertices[index] = new Vector3(scale * Mathf.Cos(azimuth), y, scale * Mathf.Sin(azimuth));
                    // V covers only 0.06 to 0.65, so the material samples part of its texture from
                    // the base up to the top.
                    uv[index] = new Vector2(u, Mathf.Lerp(0.06f, 0.65f, v));
                    // The top ring and the seam column supply vertices only. Each quad is emitted
                    // from its lower-left corner.
                    if (ring == rings || slice == slices) continue;
                    // Same slice on the ring above.
                    int next = index + slices + 1;
                    int t = (ring * slices + slice) * 6;
                    triangles[t] = index;
                    triangles[t + 1] = next;
                    triangles[t + 2] = index + 1;
                    triangles[t + 3] = index + 1;
                    triangles[t + 4] = next;
                    triangles[t + 5] = next + 1;
                }
            }
            _domeMesh = new Mesh { name = "MT_StillEdgeHemisphere", hideFlags = HideFlags.HideAndDontSave };
            _domeMesh.vertices = vertices;
            // On a unit sphere centred at the origin, each position is also its outward normal.
            _domeMesh.normals = vertices;
            _domeMesh.uv = uv;
            _domeMesh.triangles = triangles;
            _domeMesh.RecalculateBounds();
            return _domeMesh;
        }

        private void LateUpdate()
        {
            // Losing the owner skips the fade and removes the dome immediately.
            if (_owner == null || _owner.IsDead() || _owner.IsTeleporting())
            {
                Destroy(gameObject);
                return;
            }
            if (!_closing && Time.time >= _endAt) Dismiss();
            // Falls from 1 to 0 over 0.18 s after Dismiss; 0.09 s in, it is 0.5.
            float closingFade = _closing ? 1f - (Time.time - _fadeAt) / 0.18f : 1f;
            if (closingFade <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            // A closing dome stays where it was instead of following the player.
            if (!_closing) transform.position = _owner.transform.position;
            float entrance = Mathf.Clamp01((Time.time - _shownAt) / 0.24f);
            float remaining = Mathf.Max(0f, _endAt - Time.time);
            // Alpha is 0.18 × entrance × closing fade × a ramp over the last half second. For
            // example, 0.12 s after Show with 2 s remaining: 0.18 × 0.5 × 1 × 1 = 0.09.
            _properties.SetColor(ColorId, new Color(0.58f, 0.83f, 0.95f, 0.18f * entrance * closingFade * Mathf.Clamp01(remaining / 0.5f)));
            _shell.SetPropertyBlock(_properties);
            Vector3 scale = transform.localScale;
            // Height grows from 8% of the radius to the full radius during the entrance; x keeps
            // the radius set by Show.
            scale.y = scale.x * Mathf.Lerp(0.08f, 1f, entrance);
            transform.localScale = scale;
            _perimeter.Draw(entrance * closingFade, remaining, Time.deltaTime);
        }

        private void Dismiss()
        {
            // Idempotent, so the fade start time is set only once.
            if (_closing) return;
            _closing = true;
            _fadeAt = Time.time;
        }

        /// <summary>
        /// Disabling the host also destroys it, so OnDestroy's cleanup of the registry and
        /// perimeter runs in both cases.
        /// </summary>
        private void OnDisable() => Destroy(gameObject);
        private void OnDestroy()
        {
            Active.Remove(this);
            _perimeter?.Dispose();
        }
    }

    /// <summary>Compact uniform-rate sonic-wall path and on-hit stagger readiness for Sword only.</summary>
    internal sealed class SupersonicTechniqueRuntime : System.IDisposable
    {
        /// <summary>
        /// Reflection accessors for the humanoid's current attack and its chain step, read by
        /// NextShape.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = PRIRONOR.Foundation.Public.Npc.ValheimAi.CurrentAttack;
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, int> ChainLevel = HarmonyLib.AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
        /// <summary>
        /// One cached wait, reused by every delayed secondary cut.
        /// </summary>
        private static readonly WaitForSeconds SecondaryDelay = new WaitForSeconds(0.2f);
        private readonly SwordPlayerSession _session;
        private readonly MTSwordPlugin _host;
        /// <summary>
        /// Eight cut visuals created up front under the plugin host and recycled by Launch.
        /// </summary>
        private readonly SupersonicTechniqueVisual[] _visuals = new SupersonicTechniqueVisual[8];
        /// <summary>
        /// _next is the earliest time a swing cut may fire. _secondaryUntil blocks swing cuts for
        /// 0.9 s after a secondary attack.
        /// </summary>
        private double _next;
        private double _secondaryUntil;
        /// <summary>
        /// Advanced on every shape request so that repeated cuts vary.
        /// </summary>
        private int _variation;
        private Coroutine _secondary;

        internal SupersonicTechniqueRuntime(SwordPlayerSession session)
        {
            _session = session;
            _host = MTSwordPlugin.Current;
            for (int i = 0; i < _visuals.Length; i++)
            {
                var holder = new GameObject("MT_Sword_SupersonicCut");
                holder.transform.SetParent(_host.transform, false);
                _visuals[i] = holder.AddComponent<SupersonicTechniqueVisual>();
            }
        }

        /// <summary>
        /// Adds the stance first, so later Ready checks pass. The opening cut has full damage scale
        /// and 1.15× range, and it holds off swing cuts for 0.7 s.
        /// </summary>
        internal void Cast()
        {
            _session.Player.GetSEMan().AddStatusEffect(SupersonicStanceEffect.Hash, true);
            Launch(1f, NextShape(), 1.15f);
            _next = Time.timeAsDouble + 0.7;
        }

        internal void OnSwing()
        {
            // Swing cuts need Ready, the cooldown and no pending secondary window. They fire at
            // 45% damage with a 0.25 s spacing.
            if (!Ready() || Time.timeAsDouble < _next || Time.timeAsDouble < _secondaryUntil) return;
            _next = Time.timeAsDouble + 0.25;
            Launch(0.45f, NextShape(), 1f);
        }

        /// <summary>
        /// A repeat secondary restarts the coroutine, so only the latest one fires. It fires 0.2 s
        /// later with shape 3, and only if still Ready.
        /// </summary>
        internal void Secondary()
        {
            if (!Ready()) return;
            _secondaryUntil = Time.timeAsDouble + 0.9;
            if (_secondary != null) _host.StopCoroutine(_secondary);
            _secondary = _host.StartCoroutine(SecondaryCut());
        }

        private System.Collections.IEnumerator SecondaryCut()
        {
            yield return SecondaryDelay;
            _secondary = null;
            if (Ready()) Launch(0.45f, 3, 1f);
        }

        /// <summary>
        /// When the technique is no longer prepared, the owner also loses the stance, so readiness
        /// and the status effect stay in step.
        /// </summary>
        private bool Ready()
        {
            Player player = _session.Player;
            if (player != null && (_session.Techniques == null || !_session.Techniques.IsPrepared("supersonic")))
            {
                if (player.IsOwner() && player.GetSEMan().HaveStatusEffect(SupersonicStanceEffect.Hash))
                    player.GetSEMan().RemoveStatusEffect(SupersonicStanceEffect.Hash, false);
                return false;
            }
            // The remaining checks require the local, owning, living player, not teleporting or
            // staggering, holding a Swords-skill weapon while the stance is active.
            return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting()
                && !player.IsStaggering() && player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Swords
                && player.GetSEMan().HaveStatusEffect(SupersonicStanceEffect.Hash);
        }

        private int NextShape()
        {
            Attack attack = CurrentAttack(_session.Player);
            // Without a current attack, the shape uses chain step 0 of 1.
            return SupersonicRules.AttackShape(attack != null ? ChainLevel(attack) : 0, attack != null ? attack.m_attackChainLevels : 1, _variation++);
        }

        /// <summary>
        /// Damage is the weapon's damage scaled by the rank and skill factor times scale. Nothing
        /// is shown or sent when all 8 slots are still travelling.
        /// </summary>
        private void Launch(float scale, int shape, float rangeScale)
        {
            Player player = _session.Player;
            var weapon = player.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;
            int rank = _session.Progress.Rank;
            float skill = player.GetSkillFactor(Skills.SkillType.Swords);
            HitData.DamageTypes damage = weapon.GetDamage();
            damage.Modify(TechniqueParityRules.Damage(1.1f, rank, 3, skill) * scale);
            Vector3 horizontal = player.GetLookDir();
            // Vertical aim is clamped to −0.6..0.9 before normalising, which flattens steep looks.
            Vector3 requested = new Vector3(horizontal.x, Mathf.Clamp(horizontal.y, -0.6f, 0.9f), horizontal.z).normalized;
            // Starts 1 m up and 0.5 m ahead of the player.
            Vector3 origin = player.transform.position + Vector3.up + requested * 0.5f;
            float range = SupersonicRules.Range(rank, skill) * rangeScale;
            // Resolve may redirect the aim and returns the focus distance where the cut snaps.
            requested = SwordTechniqueAim.Resolve(player, origin, requested, range * 0.8f, out float focus);
            int slot = SupersonicTechniqueVisual.ReusableSlot(_visuals);
            if (slot < 0) return;
            _visuals[slot].Begin(origin, requested, range, shape, player, damage, focus);
            // showLocal is false because the local slot was already started above with real
            // damage; showing again would add a second, damage-less copy.
            SupersonicTechniqueRpc.Send(player, origin, requested, range, shape, false, focus);
        }

        public void Dispose()
        {
            // Stops the pending secondary, destroys the pooled visuals and strips the stance from
            // an owned player.
            if (_secondary != null && _host != null) _host.StopCoroutine(_secondary);
            _secondary = null;
            for (int i = 0; i < _visuals.Length; i++) if (_visuals[i] != null) UnityEngine.Object.Destroy(_visuals[i].gameObject);
            if (_session.Player != null && _session.Player.IsOwner()) _session.Player.GetSEMan().RemoveStatusEffect(SupersonicStanceEffect.Hash, false);
        }
    }

    /// <summary>
    /// Lookups in SEMan use the stable hash of EffectName.
    /// </summary>
    internal sealed class SupersonicStanceEffect : StatusEffect { internal const string EffectName = "PRIRONOR.Sword.SupersonicStance"; internal static readonly int Hash = EffectName.GetStableHashCode(); }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SupersonicSecondaryPatch
    {
        /// <summary>
        /// Only a successful secondary attack by the local player is forwarded; the
        /// null-conditional chain stops when there is no plugin or session.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        { if (__result && secondaryAttack && __instance == Player.m_localPlayer) MTSwordPlugin.Current?.Session?.Techniques.OnSecondary(); }
    }

    /// <summary>Small x/y/z state plus owner-only routed presentation; the local caster is predicted immediately.</summary>
    internal static class SupersonicTechniqueRpc
    {
        /// <summary>
        /// Sender and receivers must use the same name.
        /// </summary>
        private const string Name = "MT_Sword_SupersonicPresentation_v2";
        /// <summary>
        /// Remembers which router was registered, so Register is a no-op on the same instance and
        /// registers again when a new instance appears.
        /// </summary>
        private static ZRoutedRpc _router;

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            _router = ZRoutedRpc.instance;
            _router.Register<ZDOID, ZPackage>(Name, Receive);
        }

        internal static void Send(Humanoid player, Vector3 origin, Vector3 direction, float range, int shape, bool showLocal = true, float focus = 0f)
        {
            // Only the owner broadcasts. A missing focus defaults to 80% of range, matching the
            // receiver's fallback.
            if (player == null || !player.IsOwner()) return;
            if (focus <= 0f) focus = range * 0.8f;
            if (showLocal) Show(player.gameObject, origin, direction, range, shape, focus);
            if (ZRoutedRpc.instance == null) return;
            Register();
            // Payload is two Vector3s (24 bytes) plus range, shape and focus (12 bytes), which
            // gives the 36 bytes Receive expects. 32-byte packets are the older form without
            // focus.
            var package = new ZPackage();
            package.Write(origin); package.Write(direction); package.Write(range); package.Write(shape); package.Write(focus);
            SwordProfiler.CountRpc();
            // Routed to target 0L, keyed by the caster's ZDOID.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Name, player.GetZDOID(), package);
        }

        /// <summary>
        /// Drops its own echoes, headless peers and packets of any other size. The ZDOID must
        /// resolve to a Humanoid whose ZDO the sender owns.
        /// </summary>
        private static void Receive(long sender, ZDOID id, ZPackage package)
        {
            if (MTSwordPlugin.Current == null || GUIManager.IsHeadless() || ZNet.instance == null || sender == ZNet.GetUID() || package == null || (package.Size() != 32 && package.Size() != 36)) return;
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ZNetView view = obj != null ? obj.GetComponent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null || view.GetZDO().GetOwner() != sender || obj.GetComponent<Humanoid>() == null) return;
            Vector3 origin, direction;
            float range, focus;
            int shape;
            try
            {
                origin = package.ReadVector3(); direction = package.ReadVector3(); range = package.ReadSingle(); shape = package.ReadInt();
                // A 32-byte packet has no focus field and gets the 80% default.
                focus = package.Size() == 36 ? package.ReadSingle() : range * 0.8f;
            }
            catch (System.IO.EndOfStreamException) { return; }
            // Rejects invalid shapes, waves outside the limits passed to ValidWave, out-of-range
            // focus values, and origins more than 4 m (16 squared) from the caster.
            if (!SupersonicRules.ValidShape(shape) || !SwordPresentationRules.ValidWave(origin.x, origin.y, origin.z, direction.x, direction.y, direction.z, range, 85f, 1.4f)
                || !SupersonicRules.ValidFocus(focus, range) || (origin - obj.transform.position).sqrMagnitude > 16f) return;
            Show(obj, origin, direction, range, shape, focus);
        }

        private static void Show(GameObject obj, Vector3 origin, Vector3 direction, float range, int shape, float focus)
        {
            if (GUIManager.IsHeadless()) return;
            // The remote replay component is added to the caster's object on first use.
            SupersonicRemoteVisual peer = obj.GetComponent<SupersonicRemoteVisual>();
            if (peer == null) peer = obj.AddComponent<SupersonicRemoteVisual>();
            peer.Begin(origin, direction, range, shape, focus);
        }
    }

    internal sealed class SupersonicRemoteVisual : MonoBehaviour
    {
        /// <summary>
        /// Per-character pool of 8 slots, created lazily in Begin.
        /// </summary>
        private readonly SupersonicTechniqueVisual[] _slots = new SupersonicTechniqueVisual[8];
        private Character _carrier;
        private void Awake() { _carrier = GetComponent<Character>(); }
        /// <summary>
        /// Hides every slot once the character is gone or dead.
        /// </summary>
        private void Update() { if (_carrier == null || _carrier.IsDead()) OnDisable(); }
        internal void Begin(Vector3 origin, Vector3 direction, float range, int shape, float focus)
        {
            int slot = SupersonicTechniqueVisual.ReusableSlot(_slots);
            if (slot < 0) return;
            if (_slots[slot] == null)
            {
                var holder = new GameObject("MT_Sword_RemoteSupersonic");
                holder.transform.SetParent(transform, false);
                _slots[slot] = holder.AddComponent<SupersonicTechniqueVisual>();
            }
            // A null attacker and default damage make this an appearance-only cut, because Damage
            // returns early.
            _slots[slot].Begin(origin, direction, range, shape, null, default, focus);
        }
        private void OnDisable() { for (int i = 0; i < _slots.Length; i++) if (_slots[i] != null) _slots[i].Hide(); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
    internal static class SupersonicRegistrationPatch { private static void Postfix() { SupersonicTechniqueRpc.Register(); } }

    internal sealed class SupersonicTechniqueVisual : MonoBehaviour
    {
        /// <summary>
        /// The path is sampled at 72 points. _distances holds the cumulative arc length up to each
        /// point.
        /// </summary>
        private readonly Vector3[] _path = new Vector3[72];
        private readonly float[] _distances = new float[72];
        private readonly HitData _hit = new HitData();
        /// <summary>
        /// Used both to clip the path and to block hits without line of sight.
        /// </summary>
        private static readonly int Walls = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        private Player _attacker;
        private HitData.DamageTypes _damage;
        /// <summary>
        /// Indexed like SwordQuery.All at launch; it grows but never shrinks.
        /// </summary>
        private Character[] _targets = System.Array.Empty<Character>();
        private SwordAirRibbon _ribbon;
        private ParticleSystem _motes;
        /// <summary>
        /// _age counts seconds since Begin and _length is the clipped path length. _finish is the
        /// time the head needs at 65 m/s, and _focusDistance is the arc distance of the snap.
        /// </summary>
        private float _age, _length, _finish, _focusDistance;
        private float _nextMote;
        /// <summary>
        /// _processed is the next segment Damage has not yet checked; _count is the number of
        /// usable path points.
        /// </summary>
        private int _processed;
        private int _count;
        private bool _active;
        private bool _snapped;
        private Vector3 _snapPoint;
        internal bool Active { get { return _active; } }

        /// <summary>
        /// Picks the first empty or idle slot. Otherwise it picks the active slot whose head
        /// finished longest ago, or −1 if every head is still moving. With finish-elapsed values
        /// 0.3, −0.1 and 1.2, it picks the 1.2 slot.
        /// </summary>
        internal static int ReusableSlot(SupersonicTechniqueVisual[] slots)
        {
            int oldest = -1;
            float oldestAge = -1f;
            for (int i = 0; i < slots.Length; i++)
            {
                SupersonicTechniqueVisual slot = slots[i];
                if (slot == null || !slot._active) return i;
                float elapsed = slot._age - slot._finish;
                if (elapsed > 0f && elapsed > oldestAge) { oldest = i; oldestAge = elapsed; }
            }
            return oldest;
        }

        private void Awake()
        {
            // Headless instances have no ribbon or motes; the rest of the code null-checks both.
            if (GUIManager.IsHeadless()) return;
            _ribbon = new SwordAirRibbon(transform);
            _motes = SwordVisualResources.Particles(transform, new Color(0.7f, 0.9f, 1f, 0.5f), 0.22f, 0.055f, 48, 0f);
        }

        internal void Begin(Vector3 origin, Vector3 direction, float range, int shape, Player attacker, HitData.DamageTypes damage, float focus)
        {
            // Hide clears the previous run, including the target array.
            Hide();
            _attacker = attacker; _damage = damage; _age = 0f; _processed = 0; _count = _path.Length; _nextMote = 0f;
            _snapped = false; direction.Normalize();
            AirWarp.Burst(origin, direction, 3f, 0.3f, 55f, 0.9f);
            AirWarp.Travel(origin, direction, range, 65f, 1.6f, 0.9f);
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            // A vertical direction has no cross product with up, so the sideways axis falls back
            // to world right.
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            side.Normalize();
            Vector3 up = Vector3.Cross(direction, side).normalized;
            _focusDistance = float.MaxValue;
            for (int i = 0; i < _path.Length; i++)
            {
                SupersonicPoint point = SupersonicRules.Whip(range, focus, shape, i / (float)(_path.Length - 1));
                _path[i] = origin + direction * point.Forward + side * point.Side + up * point.Up;
                if (i == 0) _distances[i] = 0f;
                else
                {
                    Vector3 step = _path[i] - _path[i - 1];
                    float distance = step.magnitude;
                    RaycastHit wall = default;
                    // Each segment is raycast against walls. On a hit, that point moves to the
                    // wall and the path is cut to i + 1 points.
                    bool blocked = distance > 0.0001f && Physics.Raycast(_path[i - 1], step / distance, out wall, distance, Walls, QueryTriggerInteraction.Ignore);
                    if (blocked) _path[i] = wall.point;
                    _distances[i] = _distances[i - 1] + Vector3.Distance(_path[i - 1], _path[i]);
                    // The focus lies where the whip's forward coordinate crosses focus. For
                    // example, forward 9.5 then 10.5 with focus 10 gives blend 0.5, which is
                    // halfway along that arc segment.
                    if (_focusDistance == float.MaxValue && point.Forward >= focus)
                    {
                        float before = SupersonicRules.Whip(range, focus, shape, (i - 1) / (float)(_path.Length - 1)).Forward;
                        float blend = Mathf.InverseLerp(before, point.Forward, focus);
                        _focusDistance = Mathf.Lerp(_distances[i - 1], _distances[i], blend);
                        _snapPoint = Vector3.Lerp(_path[i - 1], _path[i], blend);
                    }
                    if (blocked) { _count = i + 1; break; }
                }
            }
            _length = _distances[_count - 1];
            // At 65 m/s, a 26 m path finishes in 0.4 s.
            _finish = _length / 65f;
            // A focus beyond the clipped path snaps at its last point.
            if (_focusDistance > _length) { _focusDistance = _length; _snapPoint = _path[_count - 1]; }
            if (attacker != null)
            {
                System.Collections.Generic.List<Character> all = SwordQuery.All;
                if (_targets.Length < all.Count) _targets = new Character[all.Count];
                // Only characters hostile at launch are stored. The other entries stay null
                // because Hide cleared the array.
                for (int i = 0; i < all.Count; i++) if (SwordTechniqueManager.Hostile(attacker, all[i])) _targets[i] = all[i];
            }
            if (_ribbon != null) _ribbon.Begin(_path, _distances, _count, side, up);
            if (_motes != null) _motes.Play();
            SwordSonicAudio.Launch(origin);
            _active = true;
        }

        private void Update()
        {
            if (!_active) return;
            // Ends the cut if the attacker dies, loses ownership or teleports.
            if (_attacker != null && (_attacker.IsDead() || !_attacker.IsOwner() || _attacker.IsTeleporting())) { Hide(); return; }
            _age += Time.deltaTime;
            float traveled = Mathf.Min(_length, _age * 65f);
            int head = 0;
            while (head < _count - 1 && _distances[head + 1] <= traveled) head++;
            Damage(head);
            if (!_snapped && traveled >= _focusDistance)
            {
                _snapped = true;
                SwordSonicAudio.Snap(_snapPoint);
                if (_ribbon != null) _ribbon.Snap(_snapPoint);
                if (_motes != null && SwordPresentationConfig.SlashEffects)
                    SwordVisualResources.Emit(_motes, _snapPoint, Vector3.up * 0.6f, 10);
            }
            // The trace lingers 1.5 s past the end so TraceAlpha can fade it.
            if (_age > _finish + 1.5f) { Hide(); return; }
            float alpha = SupersonicRules.TraceAlpha(_age - _finish);
            // While the head moves, two motes are emitted every 0.025 s.
            if (_motes != null && traveled < _length && _age >= _nextMote && SwordPresentationConfig.SlashEffects)
            {
                _nextMote = _age + 0.025f;
                SwordVisualResources.Emit(_motes, _path[head], Vector3.up * 0.35f, 2);
            }
            if (_ribbon != null) _ribbon.Draw(traveled, alpha, Time.deltaTime);
        }

        /// <summary>
        /// Checks segments from one before _processed up to head, so the last segment of the
        /// previous frame is checked once more. A hit nulls that target, so each target is struck
        /// at most once per cut.
        /// </summary>
        private void Damage(int head)
        {
            if (_attacker == null || head < _processed) return;
            for (int i = 0; i < _targets.Length; i++)
            {
                Character target = _targets[i];
                if (!SwordTechniqueManager.Hostile(_attacker, target)) continue;
                Vector3 center = target.GetCenterPoint();
                for (int j = Mathf.Max(0, _processed - 1); j < head; j++)
                {
                    Vector3 delta = _path[j + 1] - _path[j];
                    float length = delta.magnitude;
                    if (length < 0.0001f) continue;
                    Vector3 direction = delta / length;
                    Vector3 offset = center - _path[j];
                    // Hit radius is 1.4 m plus the target's radius, with 1 m more for flying
                    // targets.
                    float radius = 1.4f + target.GetRadius() + (target.IsFlying() ? 1f : 0f);
                    // The linecast from the segment start to the target's centre blocks hits
                    // through walls.
                    if (!SwordWaveRules.Intersects(offset.x, offset.y, offset.z, direction.x, direction.y, direction.z, length, radius)
                        || Physics.Linecast(_path[j], center, Walls, QueryTriggerInteraction.Ignore)) continue;
                    _targets[i] = null;
                    PRIRONOR.Weapons.Techniques.AirSlash.AirSlashHitWriter.Fill(_hit, _attacker, _damage, 0, center, direction);
                    _hit.m_statusEffectHash = SwordWaveRuntime.HitMarker;
                    _hit.m_staggerMultiplier = 1.5f;
                    _hit.m_pushForce = 15f;
                    SwordStyleEffects.Apply(_hit, _attacker, target, SwordStyle.Sword);
                    WeaponTalents.Hit(target, _hit);
                    target.Damage(_hit);
                    break;
                }
            }
            _processed = head + 1;
        }

        internal void Hide()
        {
            // Clearing targets ensures a recycled slot starts its next Begin with an empty target
            // list.
            _active = false; _attacker = null; System.Array.Clear(_targets, 0, _targets.Length); if (_ribbon != null) _ribbon.Hide();
            if (_motes != null) _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        private void OnDisable() => Hide();
        private void OnDestroy() => Hide();
    }
}
