/*
 * Shared spell-execution helpers that place cast origins, aim from the camera ray, build damage
 * packets, apply single, area, cone and line hits, and spawn projectiles or stripped local
 * visuals. Hit and DamageArea cooperate through MagicTalentCapstone.Current and SuppressDirect:
 * DamageArea sets them for the length of its hit loop and restores the earlier values in a finally
 * block. The static buffers are reused across calls, so a list returned by any EnemiesIn method is
 * overwritten by the next query and must be used before another query runs. Cleanup empties every
 * buffer and the missing-prefab memory. Layer masks are built on first use and then kept.
 */
using System.Collections.Generic;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.WorldParity;
using PRIRONOR.Magic.Localization;
using PRIRONOR.Magic.Progression;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.Talents;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    internal static class MagicFx
    {
        /// <summary>
        /// Replaces the projectile effect colour when concentration exceeds 1, except for the
        /// "bola_fuego" spell.
        /// </summary>
        internal static readonly Color Purple = new Color(0.62f, 0.25f, 1f);

        /// <summary>
        /// Prefab names that have already produced a warning, so each missing name is logged once
        /// until Cleanup clears the set.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Fixed 64-slot buffer for the crosshair raycast; hits beyond 64 are not seen by AimPoint.
        /// </summary>
        private static readonly RaycastHit[] AimHits = new RaycastHit[64];
        /// <summary>
        /// One shared result list: EnemiesInRadius, EnemiesInCone and EnemiesInLine all return this
        /// same instance.
        /// </summary>
        private static readonly List<Character> Targets = new List<Character>(32);
        private static readonly List<Piece> PieceBuffer = new List<Piece>();
        /// <summary>
        /// Not readonly because DamageTrees replaces it with a doubled array when a sphere query
        /// fills it, up to 8192 slots.
        /// </summary>
        private static Collider[] _treeBuffer = new Collider[128];
        /// <summary>
        /// Holds destructibles already chopped in one DamageTrees call, so a tree with several
        /// colliders is hit only once.
        /// </summary>
        private static readonly HashSet<IDestructible> TreesDone = new HashSet<IDestructible>();
        /// <summary>
        /// A value of 0 means the mask has not been built yet; it is computed on first use.
        /// </summary>
        private static int _aimMask;
        private static int _solidMask;
        private static int _groundMask;
        // Spawn forward is relative to the direction the player is LOOKING (view-space offset rotated to
        // world), so it works in any fly direction and in third person. These only nudge the spawn clear
        // of the torso for particles; the projectile itself launches at the look/aim direction.
        internal const float OriginHeight = 1.5f;
        /// <summary>
        /// Also the minimum distance a default projectile origin must sit ahead of the caster's
        /// centre along the shot direction.
        /// </summary>
        internal const float OriginForward = 0.9f;
        /// <summary>
        /// Extra lift applied only to fire projectiles that were not given an explicit origin.
        /// </summary>
        internal const float FireHeight = 0.6f;
        /// <summary>
        /// Every projectile's ttl is capped to this, and channeled small shots get exactly this
        /// ttl.
        /// </summary>
        internal const float ProjectileLifetime = 12f;
        /// <summary>
        /// ViewHeight, ViewSide and ViewDistance are used only by ChargeOrigin: eye height,
        /// right-hand offset and forward reach.
        /// </summary>
        internal const float ViewHeight = 1.85f;
        internal const float ViewSide = 0.7f;
        internal const float ViewDistance = 1.8f;
        /// <summary>
        /// Frame of the latest projectile from any caster; the per-caster frame is kept in
        /// MagicProjectilePresentationState.
        /// </summary>
        internal static int LastProjectileFrame = -1;

        /// <summary>
        /// Flattens the look direction to the horizontal plane; when looking almost straight up or
        /// down the flattened vector is tiny (squared length 1e-3 or less) and the player's forward
        /// is used instead. The result is 1.5 m up and 0.9 m ahead of the feet.
        /// </summary>
        internal static Vector3 CastOrigin(Player p)
        {
            Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
            Vector3 h = new Vector3(look.x, 0f, look.z);
            h = h.sqrMagnitude > 1e-3f ? h.normalized : p.transform.forward;
            return p.transform.position + Vector3.up * OriginHeight + h * OriginForward;
        }

        // Direction from the cast origin to the world AIM POINT (so the aim dot is exact, in any Free-Look
        // orientation). Falls back to the player's forward if the aim point collapses onto the origin.
        internal static Vector3 AimDir(Player p)
        {
            // Aims at a point up to 60 m out rather than AimPoint's 40 m default.
            Vector3 d = AimPoint(p, 60f) - CastOrigin(p);
            // A squared length of 0.01 means the aim point is within 0.1 m of the origin.
            return d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward;
        }

        // The world point under the crosshair (ray from the camera, Free-Look aware), used to aim
        // projectiles. Nothing ahead → a point at max range; a hit behind the player (aiming level into
        // the ground near their feet, or straight down) is clamped out in front so it never hits them.
        internal static Vector3 AimPoint(Player p, float maxDistance = 40f)
        {
            // Without a game camera the player's own transform acts as the ray source.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            if (_aimMask == 0) _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "character", "character_net", "vehicle");
            RaycastHit hit = default(RaycastHit);
            float hitDist = float.MaxValue;
            // The ray runs 10 m past maxDistance because the acceptance limit below adds the
            // camera-to-player distance.
            int n = Physics.RaycastNonAlloc(new Ray(cam.position, cam.forward), AimHits, maxDistance + 10f, _aimMask, QueryTriggerInteraction.Ignore);
            // Unity does not return non-alloc raycast hits sorted, so every hit is compared and
            // the nearest one that does not belong to the casting player wins.
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = AimHits[i];
                if (h.distance >= hitDist) continue;
                if (h.collider.GetComponentInParent<Player>() == p) continue;
                hit = h; hitDist = h.distance;
            }
            // Camera-to-feet distance, added so range is counted roughly from the player. With
            // maxDistance 40 and the camera 5 m away, hits up to 45 m along the ray count;
            // otherwise the target is 45 m along the camera forward.
            float camOffset = Vector3.Distance(cam.position, p.transform.position);
            Vector3 target = hitDist < float.MaxValue && hitDist <= maxDistance + camOffset ? hit.point
                : cam.position + cam.forward * (maxDistance + camOffset);
            // Horizontal part of the camera forward; when the camera looks almost vertically this
            // is near zero and no clamp is applied.
            Vector3 fwdH = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            // If the target lies less than 3 m ahead of the player horizontally, it is replaced by
            // a point 3 m ahead and 1.2 m up, lowered by three times the downward look. Looking
            // about 45° down (forward.y ≈ -0.707) lowers it by 2.12 m, to roughly 0.92 m below the
            // feet.
            if (fwdH.sqrMagnitude > 1e-4f && Vector3.Dot(target - p.transform.position, fwdH.normalized) < 3f)
                target = p.transform.position + Vector3.up * 1.2f +
                             fwdH.normalized * 3f +
                             Vector3.down * Mathf.Max(0f, -cam.forward.y) * 3f;
            return target;
        }

        // Spell ORIGIN at the caster's eyeline each cast. Offset to the right of the view,
        // and raised when aiming up so it never sinks into the torso.
        internal static Vector3 ChargeOrigin(Player p)
        {
            // This mask has no character layers, so origin probes only react to world geometry.
            if (_solidMask == 0) _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "vehicle");
            Vector3 eye = p.transform.position + Vector3.up * ViewHeight;
            Vector3 fwdH = Vector3.ProjectOnPlane(GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward, Vector3.up);
            Vector3 flatLook = fwdH.sqrMagnitude > 1e-3f ? fwdH.normalized : p.transform.forward;
            // Up crossed with the flat look gives the view's right-hand direction in Unity's
            // coordinate system.
            Vector3 right = Vector3.Cross(Vector3.up, flatLook);
            float side = ViewSide;
            // A wall closer than 0.9 m on the right pulls the origin in to 0.3 m short of it; a
            // wall at 0.5 m leaves a 0.2 m offset, and anything under 0.3 m leaves none.
            if (Physics.Raycast(eye, right, out RaycastHit wall, side + 0.2f, _solidMask, QueryTriggerInteraction.Ignore))
                side = Mathf.Max(0f, wall.distance - 0.3f);
            eye += right * side;
            // The camera pitch is clamped to [-0.2, 0.6] and halved, so the upward tilt added to
            // the flat look ranges from -0.1 to 0.3 before normalising.
            float lift = GameCamera.instance != null
                ? Mathf.Clamp(GameCamera.instance.transform.forward.y, -0.2f, 0.6f) * 0.5f
                : 0f;
            Vector3 aim = (flatLook + Vector3.up * lift).normalized;
            // Probes 2 m along the tilted look and stops 0.3 m short of any wall; otherwise the
            // origin sits 1.8 m out.
            Vector3 pos = Physics.Raycast(eye, aim, out RaycastHit wall2, 2f, _solidMask, QueryTriggerInteraction.Ignore)
                ? eye + aim * Mathf.Max(0f, wall2.distance - 0.3f)
                : eye + aim * ViewDistance;
            // Probes from 2 m above down 4 m, and keeps the origin at least 1.2 m above any ground
            // it finds.
            if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 4f, _solidMask, QueryTriggerInteraction.Ignore))
                pos.y = Mathf.Max(pos.y, ground.point.y + 1.2f);
            return pos;
        }

        /// <summary>
        /// Casts from 6 m above the point down 30 m, so ground up to 24 m below is found. Otherwise
        /// it falls back to ZoneSystem's ground height, or to the input height when there is no
        /// ZoneSystem.
        /// </summary>
        internal static float GroundY(Vector3 at)
        {
            if (_groundMask == 0) _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            if (Physics.Raycast(at + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 30f, _groundMask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
        }

        /// <summary>
        /// Area payloads carry no fire or spirit, so those components are always zero here.
        /// </summary>
        internal static HitData.DamageTypes Damage(float power, SpellAreaPayload payload)
            => Damage(power, payload.Blunt, payload.Slash, payload.Pierce, 0f, payload.Frost, payload.Lightning, payload.Poison, 0f);

        /// <summary>
        /// Returns the first name that Prefab resolves, or null if none resolve, including for an
        /// empty array.
        /// </summary>
        internal static string FirstExisting(string[] names)
        {
            for (int i = 0; i < names.Length; i++) if (Prefab(names[i]) != null) return names[i];
            return null;
        }

        /// <summary>
        /// Looks in ZNetScene first, then in Jotunn's prefab cache; a null or empty name skips the
        /// cache lookup.
        /// </summary>
        internal static GameObject Prefab(string name)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return go == null && !string.IsNullOrEmpty(name) ? Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name) : go;
        }

        /// <summary>
        /// Each component is its coefficient times power; power 2 with blunt 10 and frost 5 gives
        /// m_blunt 20 and m_frost 10.
        /// </summary>
        internal static HitData.DamageTypes Damage(float power, float blunt = 0f, float slash = 0f, float pierce = 0f,
            float fire = 0f, float frost = 0f, float lightning = 0f, float poison = 0f, float spirit = 0f)
        {
            return new HitData.DamageTypes
            {
                m_blunt = blunt * power, m_slash = slash * power, m_pierce = pierce * power,
                m_fire = fire * power, m_frost = frost * power, m_lightning = lightning * power,
                m_poison = poison * power, m_spirit = spirit * power,
            };
        }

        // Direct single hit. `stagger` scales the stagger buildup of the hit.
        internal static bool Hit(Player p, Character target, HitData.DamageTypes damage, float push = 0f, float stagger = 1f,
            MagicSpellDefinition spell = null, MagicTalentCast talent = null)
        {
            // The hit direction runs from caster to target and is used by the push force.
            HitData hit = new HitData { m_damage = damage, m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - p.transform.position).normalized, m_skill = Skills.SkillType.ElementalMagic,
                m_pushForce = push, m_staggerMultiplier = stagger };
            // Any frost in the packet attaches the ice-chill status by hash.
            if (damage.m_frost > 0f) { hit.m_statusEffectHash = IceChillStatusEffect.Hash; }
            hit.SetAttacker(p);
            // Health snapshot, passed to MagicSchoolEffects.After and used for the return value.
            float before = target.GetHealth();
            // The order is: school rank, school pre-hit effects (which receive the HitData),
            // capstone multiplier, the actual damage, then school post-hit effects.
            int schoolRank = MagicSchoolEffects.Rank(p, spell);
            MagicSchoolEffects.Before(p, spell, target, hit, schoolRank);
            hit.m_damage.Modify(MagicTalentCapstone.DirectMultiplier(p, spell, talent));
            target.Damage(hit);
            MagicSchoolEffects.After(p, spell, target, hit, schoolRank, before);
            if (damage.m_lightning > 0f) CharacterMagicVisuals.Electric(target, 2f);
            if (damage.m_fire > 0f) { WorldWaterIce.MeltNear(target.GetCenterPoint(), 3.5f); FireSnowTerrain.Melt(p, hit.m_point, 1f); }
            if (spell != null) MagicProgressionRuntime.RecordDefeat(p, spell, target);
            // True only when health fell by more than 0.01; DamageArea counts these as landed
            // hits.
            return target.GetHealth() < before - 0.01f;
        }

        // Area hit: the cast's area multiplier and talent range grow the radius.
        internal static int DamageArea(Player p, MagicCastContext ctx, Vector3 center, float radius, HitData.DamageTypes damage,
            float push = 0f, float stagger = 1f, MagicSpellDefinition spell = null)
        {
            // AreaMult scales every use of the radius, while TalentRangeFactor is added only for
            // the snow melt and the target search, not for SelfBurn or MeltNear.
            radius *= ctx.AreaMult;
            if (damage.m_fire > 0f)
            {
                FireSnowTerrain.Melt(p, center, radius * ctx.TalentRangeFactor);
                SelfBurn(p, ctx, center, radius, damage.m_fire);
                WorldWaterIce.MeltNear(center, radius + 1f);
            }
            // The returned list is the shared Targets buffer; Hit does not query enemies, so it
            // stays intact during the loop.
            List<Character> targets = EnemiesInRadius(p, center, radius, ctx.TalentRangeFactor);
            int count = 0;
            // Saves the capstone state so the finally block restores it even if a hit throws.
            bool suppressDirect = MagicTalentCapstone.SuppressDirect;
            MagicTalentCast previous = MagicTalentCapstone.Current;
            // Hit is called without a talent argument below, so the direct multiplier comes only
            // from MagicTalentCapstone.Current.
            bool allow = ctx.TalentCast != null && ctx.TalentCast.DirectEligible; // damage bonus only on the path the talent's multipliers applied (cast-gateway gate)
            MagicTalentCapstone.Current = ctx.TalentCast;
            // Suppression can only be turned on here: an outer suppression stays active whatever
            // this cast allows.
            MagicTalentCapstone.SuppressDirect = suppressDirect || !allow;
            try { for (int i = 0; i < targets.Count; i++) if (Hit(p, targets[i], damage, push, stagger, spell)) count++; }
            finally { MagicTalentCapstone.SuppressDirect = suppressDirect; MagicTalentCapstone.Current = previous; }
            return count;
        }

        /// <summary>
        /// The radius only feeds the protection check; the charge is spawned once at pos at its own
        /// size.
        /// </summary>
        internal static void Crater(MagicCastContext ctx, Vector3 pos, float radius)
        {
            radius *= ctx.AreaMult;
            // Does nothing when destruction is disabled or a player-placed piece is within radius
            // plus the base protection radius.
            if (!MagicVfxSettings.AllowDestruction || IsProtected(pos, radius)) return;
            // digg_bombdynamite is the terrain-only dynamite charge (no blast damage) — valid terrain delta.
            GameObject dyn = Prefab("digg_bombdynamite");
            if (dyn != null) Object.Instantiate(dyn, pos, Quaternion.identity);
        }

        internal static void SelfBurn(Player p, MagicCastContext ctx, Vector3 center, float radius, float fire)
        {
            // Applies only when the caster's feet are within the radius of a positive fire blast.
            if (p == null || p.IsDead() || fire <= 0f || Vector3.Distance(p.transform.position, center) > radius) return;
            // The burn fraction falls from 0.25 at rank 0 to 0.15 at rank 3 and 0.05 at rank 6;
            // Mathf.Lerp clamps, so higher ranks stay at 0.05.
            float j = Mathf.Lerp(0.25f, 0.05f, ctx.SchoolRank / 6f);
            // No attacker is set on this self-inflicted burning hit.
            HitData hit = new HitData { m_point = p.GetCenterPoint(), m_dir = (p.transform.position - center).normalized, m_hitType = HitData.HitType.Burning };
            // For example, 40 fire at rank 0 burns the caster for 10.
            hit.m_damage.m_fire = fire * j; p.Damage(hit);
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magic_own_fire_burns"));
        }

        /// <summary>
        /// Does nothing for a null character; the status is looked up by the stable hash of its
        /// name.
        /// </summary>
        internal static void AddStatus(Character c, string name, float value = 0f)
        {
            if (c != null) c.GetSEMan().AddStatusEffect(name.GetStableHashCode(), true, 0, value);
        }

        /// <summary>
        /// True when any player-placed piece lies within radius plus the configured base protection
        /// radius; null entries are skipped. The shared buffer is cleared first because other calls
        /// reuse it.
        /// </summary>
        internal static bool IsProtected(Vector3 pos, float radius)
        {
            PieceBuffer.Clear();
            Piece.GetAllPiecesInRadius(pos, radius + MagicVfxSettings.BaseProtectionRadius, PieceBuffer);
            for (int i = 0; i < PieceBuffer.Count; i++)
                if (PieceBuffer[i] != null && PieceBuffer[i].IsPlacedByPlayer()) return true;
            return false;
        }

        internal static void DamageTrees(Player p, MagicCastContext ctx, Vector3 center, float radius, float chop)
        {
            // Radius grows with the area multiplier and chop damage with the cast's charge.
            radius *= ctx.AreaMult; chop *= ctx.Charge;
            if (!MagicVfxSettings.AllowDestruction || IsProtected(center, radius)) return;
            // No layer mask, so every collider layer is gathered. A full buffer may mean colliders
            // were dropped, so the buffer doubles (128, 256, …) and the query repeats, up to 8192
            // slots.
            int count = Physics.OverlapSphereNonAlloc(center, radius, _treeBuffer);
            while (count == _treeBuffer.Length && _treeBuffer.Length < 8192)
            {
                _treeBuffer = new Collider[_treeBuffer.Length * 2];
                count = Physics.OverlapSphereNonAlloc(center, radius, _treeBuffer);
            }
            TreesDone.Clear();
            for (int i = 0; i < count; i++)
            {
                Collider c = _treeBuffer[i];
                if (c == null) continue;
                IDestructible d = c.GetComponentInParent<IDestructible>();
                if (d == null || TreesDone.Contains(d)) continue;
                // Trees are TreeBase, TreeLog, or a Destructible whose type is Tree; everything
                // else is skipped.
                bool tree = d is TreeBase || d is TreeLog || (d as Destructible != null && ((Destructible)d).GetDestructibleType() == DestructibleType.Tree);
                if (!tree) continue;
                TreesDone.Add(d);
                // Each tree gets one chop hit at its collider's position, pointing outward from
                // the blast centre.
                HitData hit = new HitData { m_point = c.transform.position, m_toolTier = 10, m_dir = (c.transform.position - center).normalized };
                hit.m_damage.m_chop = chop; hit.m_skill = Skills.SkillType.ElementalMagic; hit.SetAttacker(p);
                d.Damage(hit);
            }
            // Empties the buffer so no collider references linger between calls.
            System.Array.Clear(_treeBuffer, 0, _treeBuffer.Length);
            TreesDone.Clear();
        }

        internal static void Cleanup()
        {
            // Clearing Missing lets missing prefabs be warned about again.
            Missing.Clear(); Targets.Clear(); PieceBuffer.Clear(); TreesDone.Clear();
            MagicShotAudio.Clear();
            System.Array.Clear(_treeBuffer, 0, _treeBuffer.Length);
            System.Array.Clear(AimHits, 0, AimHits.Length);
        }

        // Spawn a prefab copy with its collider/scripts stripped so it can't push or hurt anything.
        internal static GameObject Visual(string name, Vector3 pos, float scale = 1f)
        {
            // When ElementalVfxRpc.IsPlaying is false, the visual is handed to
            // ElementalVfxRpc.Send and its return value is passed back instead of spawning here.
            if (!ElementalVfxRpc.IsPlaying)
                return ElementalVfxRpc.Send(ElementalVisual.Visual, pos, default(Vector3), scale, 0f, 0f, 0f,
                    default(Color), default(Color), name, default(ZDOID), default(ZDOID), true);
            if (ElementalVfxRpc.Headless) return null; // dedicated server has no scene/GPU; client-only presentation
            GameObject prefab = Prefab(name);
            // Warns once per name and returns null.
            if (prefab == null) { if (Missing.Add(name)) Debug.LogWarning("[PRIRONOR.Magic] Effect not found: " + name); return null; }
            GameObject go = LocalCopy(prefab, pos, Quaternion.identity);
            // Scale multiplies the prefab's own local scale rather than replacing it.
            if (scale != 1f) go.transform.localScale *= scale;
            // Every copy is destroyed after 15 s, whatever its own effects do.
            Object.Destroy(go, 15f);
            return go;
        }

        // Ready-made spell impacts — don't reinvent what the game's eikthyr charge and sword slam look like.
        internal static void EikthyrStrike(Vector3 point, float scale = 1f)
        {
            // One networked copy through ElementalVfxRpc.Copy plus two local visuals; only the
            // stomp follows the scale argument (0.7 × scale), while the chain-lightning hit stays
            // at 1.
            ElementalVfxRpc.Copy("lightningAOE", point, Quaternion.identity, 2.5f, scale);
            Visual("fx_eikthyr_stomp", point, 0.7f * scale);
            Visual("fx_chainlightning_hit", point, 1f);
        }
        internal static void StagShockwave(Vector3 from, Vector3 point, float scale = 1f)
        {
            // Faces the flattened direction from caster to point; under 0.1 m of horizontal offset
            // it uses the identity rotation.
            Vector3 dir = point - from; dir.y = 0f;
            ElementalVfxRpc.Copy("fx_eikthyr_forwardshockwave", point, dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : Quaternion.identity, 2f, scale);
        }

        // Duplicate a prefab with colliders and Behaviours (except sound) removed, enough for VFX.
        internal static GameObject LocalCopy(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            if (prefab == null) return null;
            // Forcing ZNetView init off while instantiating keeps the copy from becoming a
            // networked object; the previous value is restored in finally even if Instantiate
            // throws.
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            MagicProfiler.CountVisual();
            GameObject go;
            try { go = Object.Instantiate(prefab, pos, rot); }
            finally { ZNetView.m_forceDisableInit = prev; }
            // Every MonoBehaviour except ZSFX sound is disabled as well as destroyed, because
            // Unity's Destroy only takes effect at the end of the frame.
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(b is ZSFX)) { b.enabled = false; Object.Destroy(b); }
            // With colliders removed, the copy cannot push, block or trigger anything.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            return go;
        }

        /// <summary>
        /// Recolours lights, particle start colours and renderer colours, keeping each original
        /// alpha. Renderers are changed through per-slot property blocks, so shared materials are
        /// left untouched.
        /// </summary>
        internal static void Tint(GameObject go, Color color)
        {
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = color;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main; Color c = main.startColor.color; main.startColor = new Color(color.r, color.g, color.b, c.a);
            }
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i]; if (m == null) continue;
                    r.GetPropertyBlock(mpb, i);
                    if (m.HasProperty("_Color")) mpb.SetColor("_Color", new Color(color.r, color.g, color.b, m.GetColor("_Color").a));
                    if (m.HasProperty("_TintColor")) mpb.SetColor("_TintColor", new Color(color.r, color.g, color.b, m.GetColor("_TintColor").a));
                    // Emission keeps its brightness: the new colour is multiplied by the
                    // original's largest component, at least 1, so an original peak of 3 gives
                    // color × 3.
                    if (m.HasProperty("_EmissionColor")) mpb.SetColor("_EmissionColor", color * Mathf.Max(1f, m.GetColor("_EmissionColor").maxColorComponent));
                    // Clearing the block stops one slot's values from carrying over into the next
                    // slot.
                    r.SetPropertyBlock(mpb, i); mpb.Clear();
                }
            }
        }

        internal static void Shake(Vector3 at, float range, float strength)
        {
            // Uses the same IsPlaying branch as Visual: a shake is sent through
            // ElementalVfxRpc.Send, otherwise applied to the local camera.
            if (!ElementalVfxRpc.IsPlaying) { ElementalVfxRpc.Send(ElementalVisual.Shake, at, default(Vector3), range, strength, 0f, 0f, default(Color), default(Color), "", default(ZDOID), default(ZDOID), true); return; }
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, range, strength, false);
        }

        internal static HitData.DamageTypes Damage(float power, FireAreaSpellStats stats)
            => Damage(power, stats.Blunt, 0f, 0f, stats.Fire, 0f, 0f, 0f, 0f);

        /// <summary>
        /// True only when this caster's presentation state recorded a projectile on the given
        /// frame; a caster with no state gives false.
        /// </summary>
        internal static bool FiredProjectile(Character caster, int frame)
        {
            var state = caster != null ? caster.GetComponent<MagicProjectilePresentationState>() : null;
            return state != null && state.LastFrame == frame;
        }

        // Projectile: spawn a real thrown prefab.
        internal static Projectile Projectile(Character caster, MagicSpellDefinition spell, MagicCastContext ctx, string prefabName, Vector3 dir, float speed,
            HitData.DamageTypes damage, float push = 0f, Vector3? origin = null, string statusEffect = null,
            float scale = 1f, float aoe = 0f, float stagger = 1f, ProjectileLook look = ProjectileLook.Default, float visualHeat = -1f)
        {
            // A missing prefab logs one warning and returns null.
            GameObject prefab = Prefab(prefabName);
            if (prefab == null) { if (Missing.Add(prefabName)) Debug.LogWarning("[PRIRONOR.Magic] Projectile not found: " + prefabName); return null; }
            // Channeled small shots take their speed and gravity from MagicProjectileRules and
            // their ttl from ProjectileLifetime.
            bool channeledSmallShot = MagicProjectileRules.RequiresChannel(spell);
            // Stone bullets are recognised by prefab name; they skip area scaling and charge
            // speed-up and get their heat written to the ZDO.
            bool hasStoneBullet = prefabName == "MT_BalaPiedra" || prefabName == "MT_CanonPiedra";
            float charge = ctx.Charge;

            // A zero direction falls back to the caster's forward.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : caster.transform.forward;
            Player caster0 = caster as Player;
            Vector3 origin0 = origin ?? (caster0 != null ? CastOrigin(caster0) : caster.transform.position + Vector3.up * OriginHeight + caster.transform.forward * OriginForward);
            if (damage.m_fire > 0f && origin == null) origin0 += Vector3.up * FireHeight;
            // How far the origin is ahead of the caster's centre along the shot; if it is only 0.2
            // m, a default origin is pushed 0.7 m further along the shot.
            float along = Vector3.Dot(origin0 - caster.GetCenterPoint(), dir);
            if (origin == null && along < OriginForward) origin0 += dir * (OriginForward - along);
            if (_solidMask == 0) _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "vehicle");
            // If solid geometry is within 2 m ahead, and the caster is not a player or the aim
            // point is over 4 m away, the origin is raised by 2 minus the hit distance, clamped to
            // 0.3–1.2 m. A wall at 1.5 m raises it 0.5 m; one at 0.2 m raises it 1.2 m.
            if (origin == null && Physics.Raycast(origin0, dir, out RaycastHit view, 2f, _solidMask, QueryTriggerInteraction.Ignore)
                && (caster0 == null || Vector3.Distance(AimPoint(caster0, 60f), origin0) > 4f))
                origin0 += Vector3.up * Mathf.Clamp(2f - view.distance, 0.3f, 1.2f);

            // The per-caster state is added on the first shot.
            MagicProjectilePresentationState state = caster.GetComponent<MagicProjectilePresentationState>();
            if (state == null) state = caster.gameObject.AddComponent<MagicProjectilePresentationState>();
            // Shot sound plays at most once per 0.08 s per caster.
            bool playSound = Time.time - state.LastSoundTime > 0.08f;
            if (playSound) state.LastSoundTime = Time.time;
            state.LastFrame = Time.frameCount;
            LastProjectileFrame = Time.frameCount;
            // A full Instantiate rather than LocalCopy, so the projectile keeps its Projectile and
            // network components.
            GameObject go = Object.Instantiate(prefab, origin0, Quaternion.LookRotation(dir));
            if (playSound) MagicShotAudio.Play(prefabName, go, origin0, dir * speed * Mathf.Sqrt(Mathf.Max(1f, charge)));
            // Scale is only applied above 1e-3, so a zero scale never collapses the object.
            float areaScale = scale * (hasStoneBullet ? 1f : ctx.AreaMult);
            if (areaScale > 1e-3f) go.transform.localScale = Vector3.one * areaScale;
            Projectile proj = go.GetComponent<Projectile>();
            // A prefab without a Projectile is removed through ZNetScene when this client owns a
            // valid view, otherwise destroyed locally.
            if (proj == null)
            {
                var zn = go.GetComponent<ZNetView>(); if (zn != null && zn.IsValid() && zn.IsOwner()) ZNetScene.instance.Destroy(go); else Object.Destroy(go);
                return null;
            }
            // Progression tagging, the talent payload and the talent speed multiplier apply only
            // to player casts with a spell; the speed multiplier is applied before the
            // charge-based speed changes.
            if (spell != null && caster0 != null)
            {
                (go.GetComponent<MagicProjectileProgressionTag>() ?? go.AddComponent<MagicProjectileProgressionTag>()).Configure(caster0, spell);
                MagicTalentProjectile payload = go.AddComponent<MagicTalentProjectile>();
                payload.Receipt = ctx.TalentCast;
                payload.Spell = spell; payload.Owner = caster0;
                speed *= MagicTalentEffects.ProjectileSpeed(caster0, spell);
            }
            if (hasStoneBullet)
            {
                var nv = go.GetComponent<ZNetView>();
                // An explicit non-negative visualHeat is clamped to 0..1; otherwise the context
                // heat is stored.
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(StoneBullet.HeatKey, visualHeat >= 0f ? Mathf.Clamp01(visualHeat) : ctx.Heat);
            }
            // Only grows the prefab's own aoe here; the rules below can still override it.
            if (aoe > 0f) proj.m_aoe = Mathf.Max(proj.m_aoe, aoe);
            // Non-channeled fireball-named shots, stone bullets and shots charged above 1.05 fly
            // with no gravity.
            if (!channeledSmallShot && (prefabName.Contains("fireball") || hasStoneBullet || charge > 1.05f)) proj.m_gravity = 0f; // floaty (base charge keeps its arc)
            // Such shots live at least 4 + 2(charge − 1) s, so charge 2 gives 6 s, before the
            // final 12 s cap.
            if (prefabName.Contains("fireball") || hasStoneBullet || charge > 1.05f) proj.m_ttl = Mathf.Max(proj.m_ttl, 4f + 2f * Mathf.Max(0f, charge - 1f));
            if (channeledSmallShot) proj.m_ttl = ProjectileLifetime;
            proj.m_spawnOnTtl = false; // fizzle quietly; explosion/chain only on an actual hit

            bool bolaFuego = spell != null && spell.Id == "bola_fuego";
            bool lanzaHielo = spell != null && spell.Id == "lanza_hielo";
            // The colour starts as the fire charge colour; "bola_fuego" replaces it with its stage
            // colour and "lanza_hielo" with its power colour.
            Color fxColor = FireChargeColor(charge);
            if (bolaFuego)
            {
                FireballStageRules.Color(ctx.SchoolRank, charge, out float r, out float g, out float b);
                fxColor = new Color(r, g, b);
            }
            if (lanzaHielo) fxColor = MagicPowerColor.OfCharge(spell, charge, false, ctx.Heat, ctx.SchoolRank);
            bool combatBurst = damage.m_fire > 0f || damage.m_lightning > 0f;
            // Concentration multiplies only the fire and lightning parts of this shot's damage.
            float concentration = MagicPowerRules.Concentration(ctx.SchoolRank, charge, combatBurst);
            if (concentration > 1f)
            {
                damage.m_fire *= concentration; damage.m_lightning *= concentration;
                if (!bolaFuego) fxColor = Purple;
                // The fire message is shown whenever the shot carries fire, otherwise the
                // lightning message.
                if (caster0 != null) caster0.Message(MessageHud.MessageType.TopLeft, Tr.Get(damage.m_fire > 0f ? "magic_concentrated_fire" : "magic_concentrated_lightning"));
            }
            // Impact look is chosen in order: "lanza_hielo", then fire (Fireball for "bola_fuego",
            // else Fire), then stone bullets or names containing "ice", then Default.
            int impactLook = lanzaHielo ? ProjectileImpact.IceLance : damage.m_fire > 0f ? (bolaFuego ? ProjectileImpact.Fireball : ProjectileImpact.Fire) : (hasStoneBullet || prefabName.Contains("ice")) ? ProjectileImpact.Ice : ProjectileImpact.Default;
            proj.m_spawnOnHit = null;
            // Later aoe rules override earlier ones: non-"bola_fuego" fire gets at least the
            // charge aoe; other shots lose any prefab aoe unless aoe was passed; "bola_fuego" uses
            // aoe clamped to 0–25; "lanza_hielo" uses its rule radius last.
            if (damage.m_fire > 0f && !bolaFuego) proj.m_aoe = Mathf.Max(proj.m_aoe, MagicChargeRules.FireChargeAoe(charge));
            else if (aoe <= 0f) proj.m_aoe = 0f;
            if (bolaFuego) proj.m_aoe = Mathf.Clamp(aoe, 0f, 25f);
            if (lanzaHielo) proj.m_aoe = IceLanceRules.Radius(ctx.SchoolRank, charge);
            // An explicit status effect wins; otherwise any frost damage chills.
            if (statusEffect != null) proj.m_statusEffect = statusEffect;
            else if (damage.m_frost > 0f) proj.m_statusEffect = "MT_Magic_IceChill_v1"; // every frost shot chills, no per-spell refs
            MagicProjectileMarker marker = go.AddComponent<MagicProjectileMarker>();
            if (damage.m_fire > 0f && caster0 != null) { marker.FireCaster = caster0; marker.SnowRadius = Mathf.Max(1f, proj.m_aoe); }
            marker.Fireball = bolaFuego; marker.IceLance = lanzaHielo; marker.IceRank = IceLanceRules.Rank(ctx.SchoolRank);
            if (lanzaHielo) { marker.Radius = proj.m_aoe; KeepOnlySounds(proj); }
            // Set for every projectile: the resolved stage plus one, so the first stage value
            // becomes 1.
            marker.FireballStage = (int)FireballStageRules.Resolve(ctx.SchoolRank, charge) + 1;
            // Fire area shots keep only the sound parts of their hit effects, with the marker
            // carrying radius and colour.
            if (damage.m_fire > 0f && proj.m_aoe > 0f) { marker.Radius = proj.m_aoe; marker.Color = fxColor; KeepOnlySounds(proj); }
            // For "bola_fuego" every prefab hit effect is removed.
            if (bolaFuego) { marker.Color = fxColor; proj.m_hitEffects = new EffectList(); } // its own boom
            // When destruction is allowed, fire also chops at 1.5×; 20 fire gives 30 chop.
            if (damage.m_fire > 0f && MagicVfxSettings.AllowDestruction) damage.m_chop = damage.m_fire * 1.5f;
            // A ttl of zero or less counts as 999 before the cap, so every projectile lives at
            // most 12 s.
            proj.m_ttl = Mathf.Min(proj.m_ttl > 0f ? proj.m_ttl : 999f, ProjectileLifetime);
            // Non-channeled, non-stone shots charged above 1.01 speed up by the square root of
            // charge: speed 20 at charge 4 becomes 40.
            if (channeledSmallShot)
            {
                speed = MagicProjectileRules.Speed(speed, charge, ctx.SchoolRank);
                proj.m_gravity = MagicProjectileRules.Gravity(spell, charge, ctx.SchoolRank);
            }
            else if (charge > 1.01f && !hasStoneBullet) speed *= Mathf.Sqrt(charge);

            // Built after all damage changes above, so concentration and chop are included.
            HitData hit = new HitData { m_damage = damage, m_skill = Skills.SkillType.ElementalMagic, m_pushForce = push, m_toolTier = 10, m_staggerMultiplier = stagger };
            if (lanzaHielo) hit.m_statusEffectHash = IceLanceStatusEffect.Hash(ctx.SchoolRank);
            hit.SetAttacker(caster);
            proj.Setup(caster, dir * speed, 10f, hit, null, null);
            // Publishes the final scale, charge, colour and impact look for the projectile's
            // visuals.
            ElementalProjectileVisual.Publish(proj, look, areaScale, charge, fxColor, damage.m_fire > 0f, impactLook);
            return proj;
        }

        internal static Color FireChargeColor(float charge)
        {
            ProjectileChargeColorRules.Fire(charge, out float r, out float g, out float b);
            return new Color(r, g, b);
        }

        /// <summary>
        /// Keeps only hit-effect entries whose prefab contains a ZSFX or whose name starts with
        /// "sfx" (case-insensitive), and replaces the list with a new EffectList. A projectile
        /// without hit effects is left unchanged.
        /// </summary>
        private static void KeepOnlySounds(Projectile proj)
        {
            if (proj.m_hitEffects == null || proj.m_hitEffects.m_effectPrefabs == null) return;
            List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData data in proj.m_hitEffects.m_effectPrefabs)
                if (data != null && data.m_prefab != null && (data.m_prefab.GetComponentInChildren<ZSFX>(true) != null || data.m_prefab.name.StartsWith("sfx", System.StringComparison.OrdinalIgnoreCase))) kept.Add(data);
            proj.m_hitEffects = new EffectList { m_effectPrefabs = kept.ToArray() };
        }

        /// <summary>
        /// Power is scaled by the stats' PowerFactor, and lightning and spirit are always zero.
        /// </summary>
        internal static HitData.DamageTypes Damage(float power, ProjectileSpellStats stats)
            => Damage(power * stats.PowerFactor, stats.Blunt, stats.Slash, stats.Pierce, stats.Fire, stats.Frost, 0f, stats.Poison, 0f);

        /// <summary>
        /// Null, dead and self are never targets; players only when both have PvP on; tamed
        /// creatures only when the caster has PvP on; Players-faction characters only when BaseAI
        /// counts them as enemies; everything else is valid.
        /// </summary>
        internal static bool IsValidTarget(Player caster, Character c)
        {
            if (caster == null || c == null || c == caster || c.IsDead()) return false;
            if (c.IsPlayer()) return caster.IsPVPEnabled() && ((Player)c).IsPVPEnabled();
            if (c.IsTamed()) return caster.IsPVPEnabled();
            if (c.m_faction == Character.Faction.Players && !BaseAI.IsEnemy(caster, c)) return false;
            return true;
        }

        // Range talents grow the reach multiplicatively: the school's talent range times its area
        // factor (gravity spells keep their base reach).
        internal static List<Character> EnemiesInRadius(Player p, Vector3 center, float radius)
        {
            // A talent range factor is used only when the current talent cast belongs to this
            // player and is not Gravity: Range times the school's area factor, else 1.
            MagicTalentCast talent = MagicTalentCapstone.Current;
            float range = talent != null && talent.Caster == p && talent.School != MagicSchool.Gravity
                ? MagicTalentProvider.Instance.For(p, (int)talent.School).Range * MagicTalentEffects.Area(p, talent.School)
                : 1f;
            return EnemiesInRadius(p, center, radius, range);
        }

        internal static List<Character> EnemiesInRadius(Player p, Vector3 center, float radius, float rangeFactor)
        {
            // Clearing the shared list discards whatever an earlier query returned.
            Targets.Clear();
            // The radius is scaled and compared squared against each character's transform
            // position, not its centre point.
            radius *= rangeFactor;
            float r2 = radius * radius;
            List<Character> all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++)
            { Character c = all[i]; if (IsValidTarget(p, c) && (c.transform.position - center).sqrMagnitude <= r2) Targets.Add(c); }
            return Targets;
        }

        internal static List<Character> EnemiesInCone(Player p, float range, float minDot)
        {
            // The aim is flattened, but each target offset keeps its height, so targets far above
            // or below give a lower dot. A minDot of 0.5 keeps targets within about 60° of the
            // aim.
            Vector3 fwd = AimDir(p); fwd.y = 0; fwd.Normalize();
            List<Character> targets = EnemiesInRadius(p, p.transform.position, range);
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                Vector3 to = targets[i].transform.position - p.transform.position;
                if (Vector3.Dot(fwd, to.normalized) < minDot) targets.RemoveAt(i);
            }
            return targets;
        }

        // All enemies inside a box along the aim: `range` long, `width` wide. Multi-target line/beam hit.
        internal static List<Character> EnemiesInLine(Player p, float range, float width)
        {
            MagicTalentCast talent = MagicTalentCapstone.Current;
            // Unlike EnemiesInRadius, this applies talent Range without the area factor and
            // without excluding Gravity.
            float range0 = talent != null && talent.Caster == p
                ? MagicTalentProvider.Instance.For(p, (int)talent.School).Range : 1f;
            return EnemiesInLine(p, range, width, range0);
        }

        internal static List<Character> EnemiesInLine(Player p, float range, float width, float rangeFactor)
        {
            // The line starts at the camera and follows its forward, so third-person aim matches
            // the crosshair.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            Vector3 start = cam.position, fwd = cam.forward;
            // Pre-filters with a sphere around the player of range × factor + 5 m, passing factor
            // 1 so the talent range is not applied twice.
            List<Character> targets = EnemiesInRadius(p, p.transform.position, range * rangeFactor + 5f, 1f);
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                Vector3 to = targets[i].GetCenterPoint() - start;
                // Keeps targets in front of the camera whose perpendicular distance from the ray
                // is at most width; since fwd is unit length, the cross product's magnitude is
                // that distance.
                if (Vector3.Dot(to, fwd) <= 0f || Vector3.Cross(fwd, to).magnitude > width) targets.RemoveAt(i);
            }
            // Hit the closest first (cheap insertion sort on a tiny list).
            for (int i = 1; i < targets.Count; i++)
            {
                // Distances are squared and recomputed for each comparison, which is cheap on the
                // small lists this sorts.
                Character cur = targets[i]; float curD = (cur.GetCenterPoint() - start).sqrMagnitude;
                int j = i - 1;
                while (j >= 0 && (targets[j].GetCenterPoint() - start).sqrMagnitude > curD) { targets[j + 1] = targets[j]; j--; }
                targets[j + 1] = cur;
            }
            return targets;
        }

    }
}
