/*
 * Plays fist ability visuals from one pool that Initialize builds under a host. Building loads two
 * embedded meshes and one shared material, then creates 32 inactive slot objects with mesh, line
 * and trail renderers; the root is switched on only if all of that succeeds. Show dispatches on
 * the visual kind: echo and around kinds go to the actor's FistPhantomView, others go to AirWarp,
 * FistBodyEcho or FistPalmWave, and Punch, Palm, Projectile and the remaining kinds claim a slot.
 * Update advances each active slot by elapsed time over its duration and releases it at the end.
 * The static _current is the pool that all static calls use.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Sword;
using PRIRONOR.Visuals;

namespace PRIRONOR.Weapons.Fists
{
    // Fixed local-object pool for fist visuals; all meshes, materials and renderers
    // are created once during initialization.
    internal sealed class FistVisualPool : MonoBehaviour
    {
        private const int Capacity = 32, Points = 24;
        /// <summary>
        /// Cleared in OnDestroy so a later Initialize can build a new pool.
        /// </summary>
        private static FistVisualPool _current;
        private readonly Slot[] _slots = new Slot[Capacity];
        private Mesh _right, _left;
        private Material _material;
        /// <summary>
        /// Round-robin index; when all slots are busy, the oldest is overwritten.
        /// </summary>
        private int _cursor;

        internal static void Initialize(Transform host)
        {
            // A second call is ignored while a pool exists.
            if (Jotunn.Managers.GUIManager.IsHeadless() || _current != null) return;
            GameObject root = new GameObject("MT_FistPresentation");
            // Begin inactive and switch on only after every mesh/material exists.
            root.SetActive(false);
            root.transform.SetParent(host, false);
            FistVisualPool pool = root.AddComponent<FistVisualPool>();
            try { pool.Build(); _current = pool; root.SetActive(true); }
            catch { if (_current == pool) _current = null; pool.DisposeMaterial(); UnityEngine.Object.Destroy(root); throw; }
        }

        private void Build()
        {
            Assembly assembly = typeof(FistVisualPool).Assembly;
            _right = SwordEmbeddedModel.LoadGeometry(assembly, "energy_fist_right");
            _left = SwordEmbeddedModel.LoadGeometry(assembly, "energy_fist_left");
            if (_right == null || _left == null) throw new InvalidOperationException("Embedded energy fist meshes are missing.");
            Shader shader = SwordVisualResources.FindShader("Sprites/Default");
            if (shader == null) throw new InvalidOperationException("Sprites/Default is unavailable after vanilla prefab loading.");
            _material = SwordVisualResources.Counted(new Material(shader));
            _material.SetTexture("_MainTex", Texture2D.whiteTexture);
            // Queue 3000 is Unity's transparent queue, matching the fading alpha Draw writes.
            _material.renderQueue = 3000;
            for (int i = 0; i < _slots.Length; i++)
            {
                GameObject obj = new GameObject("FistVisual");
                obj.transform.SetParent(transform, false);
                Slot s = new Slot { Root = obj.transform, Mesh = obj.AddComponent<MeshFilter>(), Renderer = obj.AddComponent<MeshRenderer>() };
                s.Renderer.sharedMaterial = _material;
                s.Renderer.shadowCastingMode = ShadowCastingMode.Off; s.Renderer.receiveShadows = false;
                s.Line = obj.AddComponent<LineRenderer>(); s.Line.sharedMaterial = _material; s.Line.useWorldSpace = true; s.Line.positionCount = Points; s.Line.widthMultiplier = .11f;
                s.Line.shadowCastingMode = ShadowCastingMode.Off; s.Line.receiveShadows = false;
                // Trails are used only by projectiles, so every slot starts with emission off.
                s.Tail = obj.AddComponent<TrailRenderer>(); s.Tail.sharedMaterial = SwordVisualResources.AirRibbon; s.Tail.time = .24f;
                s.Tail.minVertexDistance = .06f; s.Tail.startWidth = .5f; s.Tail.endWidth = 0f; s.Tail.startColor = new Color(.72f,.92f,1f,.65f); s.Tail.endColor = new Color(.72f,.92f,1f,0f);
                s.Tail.shadowCastingMode = ShadowCastingMode.Off; s.Tail.receiveShadows = false; s.Tail.emitting = false;
                obj.SetActive(false);
                _slots[i] = s;
            }
        }

        internal static void Show(ZDOID actor, long id, FistVisualKind kind, Vector3 origin, Vector3 direction, float size)
        {
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            FistAudio.Show(kind, origin);
            // For CadenceAround the integer part of size is the blow count, clamped to 1–7; for
            // example, size 3.6 gives 3 blows.
            if (kind == FistVisualKind.CadenceAround)
            {
                GameObject actorByAround = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(actor);
                if (actorByAround == null) return;
                FistAudio.Sequence(actorByAround.GetComponent<Humanoid>(), origin, Mathf.Clamp((int)size, 1, 7), .1f);
                FistPhantomView aroundView = actorByAround.GetComponent<FistPhantomView>();
                if (aroundView == null) aroundView = actorByAround.AddComponent<FistPhantomView>();
                aroundView.Around(actorByAround.GetComponent<Humanoid>(), origin, direction, Mathf.Clamp((int)size, 1, 7)); return;
            }
            if (kind == FistVisualKind.FutureEcho || kind == FistVisualKind.CadenceEcho)
            {
                GameObject echoActor = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(actor);
                if (echoActor == null) return;
                bool cadence = kind == FistVisualKind.CadenceEcho;
                // A fractional part above .25 acts as a flag; for example, size 4.5 gives 4 blows
                // with the flag set, the audio plays 4 × repeats hits, and the interval is .3 /
                // repeats.
                int repeats = cadence ? FistRules.CadenceBlows(size - (int)size > .25f) : 1;
                FistAudio.Sequence(echoActor.GetComponent<Humanoid>(), origin, (int)size * repeats, cadence ? .3f / repeats : .2f);
                FistPhantomView view = echoActor.GetComponent<FistPhantomView>();
                if (view == null) view = echoActor.AddComponent<FistPhantomView>();
                view.Play(echoActor.GetComponent<Humanoid>(), origin, direction, Mathf.Clamp((int)size,1,7), kind == FistVisualKind.FutureEcho, size - (int)size > .25f); return;
            }
            // Prepare is audio only. From here on, everything also depends on slash effects being
            // enabled, which the echo kinds above do not.
            if (kind == FistVisualKind.Prepare || !SwordPresentationConfig.SlashEffects) return;
            // Impact is placed .15 back along the direction with a radius of at least .8; for
            // example, size .3 gives .8 and size 1 gives 2.
            if (kind == FistVisualKind.Impact) { AirWarp.Burst(origin - direction * .15f, direction, Mathf.Max(.8f,size*2), .24f, 70f, .7f); return; }
            // Punch does not return here and also goes on to claim a slot.
            if (kind == FistVisualKind.Punch) AirWarp.Burst(origin, direction, 1.8f, .28f, 55f, .65f);
            if (kind == FistVisualKind.Expansion)
            {
                // The domes sit one unit below the origin; the outer radius is clamped to 2–14 and
                // the inner one is 45% of it.
                Vector3 earthCenter = origin - Vector3.up;
                AirWarp.Dome(earthCenter, Mathf.Clamp(size,2f,14f), .75f, .9f);
                AirWarp.Dome(earthCenter, Mathf.Clamp(size,2f,14f) * .45f, .45f, .7f);
                return;
            }
            if (kind == FistVisualKind.Finale) { AirWarp.PressureImpact(origin - direction*.45f - Vector3.up, Mathf.Clamp(size,3f,8f)); return; }
            if (kind == FistVisualKind.BodyEcho) { GameObject echoActor = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(actor); FistBodyEcho.Show(echoActor == null ? null : echoActor.GetComponent<Humanoid>(), direction); return; }
            if (kind == FistVisualKind.Step) { GameObject stepActor = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(actor); Humanoid humanoid = stepActor == null ? null : stepActor.GetComponent<Humanoid>(); if (humanoid != null) FistBodyEcho.Step(humanoid); return; }
            // Palm and Projectile also fall through to a pooled slot.
            if (kind == FistVisualKind.Palm) FistPalmWave.Play(origin, direction, size);
            if (kind == FistVisualKind.Projectile) FistPalmWave.Travel(actor, origin, direction, size, 24f);
            // Without a pool, only the non-slot effects above play.
            if (_current == null) return;
            // For StopProjectile, size carries the event id of the projectile to stop, compared as
            // a long against each slot's Event.
            if (kind == FistVisualKind.StopProjectile)
            {
                FistPalmWave.Land(actor, origin, direction);
                for (int stopped = 0; stopped < Capacity; stopped++)
                { Slot projectile = _current._slots[stopped]; if (projectile.Active && projectile.Actor == actor && projectile.Event == (long)size) _current.Release(projectile); }
                return;
            }
            // The slot is taken whether or not it is active; Tail.Clear drops any trail it left
            // behind.
            Slot s = _current._slots[_current._cursor];
            _current._cursor = (_current._cursor + 1) % Capacity;
            // A near-zero direction falls back to forward so LookRotation and the cross products
            // stay valid.
            s.Actor = actor; s.Event = id; s.Kind = kind; s.Origin = origin; s.Direction = direction.sqrMagnitude > .001f ? direction.normalized : Vector3.forward;
            s.Size = Mathf.Clamp(size, 0f, 50f); s.Started = Time.time; s.Active = true; s.Root.position = origin; s.Tail.Clear();
            s.Tail.emitting = kind == FistVisualKind.Projectile; s.Tail.enabled = kind == FistVisualKind.Projectile;
            // A projectile's duration is size over 24, matching the speed passed to Travel; for
            // example, size 12 gives 0.5 s. Guard lasts .65 s and everything else .38 s.
            s.Duration = kind == FistVisualKind.Projectile ? s.Size / 24f : (kind == FistVisualKind.Guard ? .65f : .38f);
            s.Renderer.enabled = kind == FistVisualKind.Punch || kind == FistVisualKind.Palm || kind == FistVisualKind.Projectile;
            // Punch shows only its mesh; Palm and Projectile draw the line only when FistPalmWave
            // is unavailable, and all other kinds always draw it.
            s.Line.enabled = kind != FistVisualKind.Punch && ((kind != FistVisualKind.Palm && kind != FistVisualKind.Projectile) || !FistPalmWave.Available);
            // A punch with size above .5 uses the left mesh; everything else uses the right one.
            s.Mesh.sharedMesh = kind == FistVisualKind.Punch && size > .5f ? _current._left : _current._right;
            s.Root.gameObject.SetActive(true); _current.Draw(s, 0f);
        }

        private void Update()
        {
            float now = Time.time;
            for (int i = 0; i < _slots.Length; i++)
            {
                Slot s = _slots[i]; if (!s.Active) continue;
                // A zero duration gives 1 and releases at once; the 4 s cap and the NaN check
                // release slots whose timing is broken.
                float normalized = s.Duration > 0f ? (now - s.Started) / s.Duration : 1f;
                if (normalized >= 1f || now - s.Started > 4f || float.IsNaN(normalized)) Release(s);
                else Draw(s, normalized);
            }
        }

        private void Draw(Slot s, float t)
        {
            bool projectile = s.Kind == FistVisualKind.Projectile;
            // Projectiles travel size × t and reach size at t = 1; Punch and Palm push .9 units
            // forward, and other kinds stay at their origin.
            Vector3 reach = s.Direction * (projectile ? s.Size * t : (s.Kind == FistVisualKind.Punch || s.Kind == FistVisualKind.Palm ? .9f : 0f) * t);
            Vector3 position = s.Origin + reach; s.Root.position = position; s.Root.rotation = Quaternion.LookRotation(s.Direction);
            float airDistance = projectile ? FistRules.AirScale(t) : 1f;
            s.Root.localScale = Vector3.one * (projectile ? 1.7f * airDistance : 1.5f); s.Line.widthMultiplier = .11f * airDistance;
            // Alpha fades over the last 60% of life; for example, t = .7 gives a lerp factor of
            // .5.
            Color c = Color.Lerp(new Color(1f,.9f,.58f,1f), new Color(1f,.98f,.86f,0f), Mathf.Clamp01((t-.4f)/.6f));
            if (projectile) c = new Color(.95f, .98f, 1f, c.a * .6f);
            // The per-slot property block tints each slot without changing the shared material.
            s.Properties.SetColor("_Color", c); s.Renderer.SetPropertyBlock(s.Properties);
            s.Line.startColor = new Color(.95f,.98f,1f,c.a*.8f); s.Line.endColor = new Color(.95f,.98f,1f,0f);
            if (!s.Line.enabled) return;
            Vector3 side = Vector3.Cross(Vector3.up, s.Direction).normalized;
            // A vertical direction makes the cross product zero, so right is used instead.
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            Vector3 up = Vector3.Cross(s.Direction, side).normalized;
            for (int i = 0; i < Points; i++)
            {
                float fraction = i / (float)(Points - 1);
                Vector3 point;
                if (projectile || s.Kind == FistVisualKind.Punch)
                {
                    // Three helix turns whose radius swells mid-line; a projectile's helix trails
                    // 1.2 units behind, while a punch's stretches 2.2 × t ahead.
                    float angle = fraction * Mathf.PI * 6f;
                    float radius = Mathf.Sin(fraction * Mathf.PI) * .2f * airDistance;
                    point = position + s.Direction * (fraction * (projectile ? -1.2f : 2.2f * t)) + (side*Mathf.Cos(angle) + up*Mathf.Sin(angle))*radius;
                }
                else if (s.Kind == FistVisualKind.Palm)
                {
                    // Palm draws a ±60° arc whose radius grows to size.
                    float angle = Mathf.Lerp(-60f,60f,fraction) * Mathf.Deg2Rad;
                    point = position + (s.Direction*Mathf.Cos(angle) + side*Mathf.Sin(angle)) * (s.Size*t);
                }
                else
                {
                    // Guard keeps a fixed ring of .45; other kinds grow to size (at least .2) as t
                    // goes to 1.
                    float angle=fraction*Mathf.PI*2f; float radius=s.Kind==FistVisualKind.Guard?.45f:Mathf.Max(.2f,s.Size)*t;
                    point = position + (side*Mathf.Cos(angle)+up*Mathf.Sin(angle))*radius;
                }
                s.Line.SetPosition(i, point);
            }
        }

        private void Release(Slot s) { s.Active=false; s.Tail.emitting=false; s.Tail.Clear(); s.Root.gameObject.SetActive(false); }
        /// <summary>
        /// Every slot owned by the actor is released, whether active or not.
        /// </summary>
        internal static void Hide(ZDOID actor) { if (_current == null) return; for (int i=0;i<Capacity;i++) if (_current._slots[i].Actor == actor) _current.Release(_current._slots[i]); }
        /// <summary>
        /// Null checks cover slots that Build never filled.
        /// </summary>
        private void OnDisable() { for (int i=0;i<_slots.Length;i++) if (_slots[i] != null) Release(_slots[i]); }
        private void DisposeMaterial() { if (_material != null) UnityEngine.Object.Destroy(_material); _material = null; }
        private void OnDestroy() { if (_current == this) _current = null; DisposeMaterial(); }

        private sealed class Slot
        {
            /// <summary>
            /// Each slot has its own property block so colours never touch the shared material.
            /// </summary>
            internal Transform Root; internal MeshFilter Mesh; internal MeshRenderer Renderer; internal LineRenderer Line; internal TrailRenderer Tail; internal MaterialPropertyBlock Properties = new MaterialPropertyBlock();
            /// <summary>
            /// Event is the id that StopProjectile matches; Started and Duration drive the
            /// normalized time used by Update.
            /// </summary>
            internal ZDOID Actor; internal long Event; internal Vector3 Origin, Direction; internal float Started, Duration, Size; internal FistVisualKind Kind; internal bool Active;
        }
    }
}
