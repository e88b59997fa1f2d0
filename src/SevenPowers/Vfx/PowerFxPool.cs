/*
 * Keeps reusable primitive GameObjects per shape and animates them every frame. Take pulls an
 * object from its shape's stack, or makes a new one, then detaches it, colours it and records an
 * Active entry. Update advances each entry by its Motion and hands expired ones to Return, which
 * hides them and reparents them under the pool. All objects share one material, and colour is set
 * per renderer through a single reused MaterialPropertyBlock. Awake keeps the first instance as
 * Instance and prewarms every shape.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Vfx
{
    /// <summary>The one shared primitive/material pool used by every power and bullet visual.</summary>
    public sealed class PowerFxPool : MonoBehaviour
    {
        public static PowerFxPool Instance { get; private set; }
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly PrimitiveType[] Shapes = { PrimitiveType.Cylinder, PrimitiveType.Sphere, PrimitiveType.Cube };
        private const int Prewarm = 6;
        private enum Motion { Flash, Wave, Travel }
        private struct Active
        {
            public GameObject Go; public MeshRenderer Renderer; public Motion Motion; public Color Color;
            public float Started, Duration, Radius; public Vector3 From, To;
        }
        private readonly Dictionary<PrimitiveType, Stack<GameObject>> _free = new Dictionary<PrimitiveType, Stack<GameObject>>();
        private readonly Dictionary<GameObject, PrimitiveType> _shape = new Dictionary<GameObject, PrimitiveType>();
        private readonly List<Active> _active = new List<Active>(64);
        private MaterialPropertyBlock _block; private Material _material;

        private void Awake()
        {
            // A second pool destroys only its own component, leaving the first one as Instance.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this; _block = new MaterialPropertyBlock();
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            _material = new Material(shader) { name = "MT_SevenPowers_Fx" };
            // Six objects per shape, so 18 hidden objects exist before any effect is shown.
            foreach (var shape in Shapes) { _free[shape] = new Stack<GameObject>(); for (int i = 0; i < Prewarm; i++) Return(Create(shape)); }
        }
        private void OnDestroy() { if (Instance == this) Instance = null; if (_material != null) Destroy(_material); }

        private GameObject Create(PrimitiveType shape)
        {
            var go = GameObject.CreatePrimitive(shape); go.name = $"MT_PowerFx_{shape}";
            // Disabling the collider first removes it from physics at once, because Destroy only
            // takes effect at the end of the frame.
            var collider = go.GetComponent<Collider>(); if (collider != null) { collider.enabled = false; Destroy(collider); }
            var renderer = go.GetComponent<MeshRenderer>(); renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            _shape[go] = shape; return go;
        }
        private void Return(GameObject go)
        {
            // Only objects made by Create can be returned here, since _shape records which stack
            // each one belongs to.
            if (go == null) return; go.SetActive(false); go.transform.SetParent(transform, false); _free[_shape[go]].Push(go);
        }
        private void Take(PrimitiveType shape, Vector3 position, Quaternion rotation, Vector3 scale, Color color,
            Motion motion, float duration, float radius, Vector3 from, Vector3 to)
        {
            // An empty stack grows the pool instead of failing, and the object is detached so the
            // effect stays in world space.
            var stack = _free[shape]; var go = stack.Count > 0 ? stack.Pop() : Create(shape); go.transform.SetParent(null, false);
            go.transform.SetPositionAndRotation(position, rotation); go.transform.localScale = scale;
            var renderer = go.GetComponent<MeshRenderer>(); _block.SetColor(ColorId, color); renderer.SetPropertyBlock(_block);
            go.SetActive(true);
            // Duration is floored at 0.01 s so the age / Duration division in Update never divides
            // by zero.
            _active.Add(new Active { Go = go, Renderer = renderer, Motion = motion, Color = color, Started = Time.time,
                Duration = Mathf.Max(0.01f, duration), Radius = radius, From = from, To = to });
        }
        public void Flash(PrimitiveType shape, Vector3 position, Quaternion rotation, Vector3 scale, Color color, float seconds)
        { Take(shape, position, rotation, scale, color, Motion.Flash, seconds, 0f, position, position); }
        public void Wave(Vector3 position, float radius, Color color, float seconds)
        { Take(PrimitiveType.Sphere, position, Quaternion.identity, Vector3.one * 0.2f, color, Motion.Wave, seconds, radius, position, position); }
        /// <summary>
        /// Travel time is distance over speed, with speed floored at 1. For example, 18 m at speed
        /// 50 takes 0.36 s, and at speed 0.5 it takes 18 s.
        /// </summary>
        public void Bullet(Vector3 from, Vector3 to, float speed, float size, Color color)
        { Take(PrimitiveType.Sphere, from, Quaternion.identity, Vector3.one * size, color, Motion.Travel,
            Vector3.Distance(from, to) / Mathf.Max(1f, speed), 0f, from, to); }

        private void Update()
        {
            float now = Time.time;
            // Walking backwards lets RemoveAt drop finished entries without skipping the next one.
            // An object destroyed or deactivated elsewhere also ends its entry.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var effect = _active[i]; float age = now - effect.Started;
                if (effect.Go == null || !effect.Go.activeSelf || age >= effect.Duration)
                { if (effect.Go != null) Return(effect.Go); _active.RemoveAt(i); continue; }
                float t = age / effect.Duration;
                switch (effect.Motion)
                {
                    // For a 1 s flash, alpha stays full until 0.66 s, then swings between half and
                    // full.
                    case Motion.Flash:
                        // Hold bright, then blink fast until the effect ends.
                        float alpha = t < 0.66f ? effect.Color.a : effect.Color.a * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(age * 25f)));
                        Tint(effect.Renderer, effect.Color, alpha); break;
                    case Motion.Wave:
                        // A wave grows from scale 0.2 to its diameter while fading to zero. With
                        // radius 6 it reaches scale 12 at the end and is at half alpha midway.
                        effect.Go.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, effect.Radius * 2f, t);
                        Tint(effect.Renderer, effect.Color, effect.Color.a * (1f - t)); break;
                    case Motion.Travel: effect.Go.transform.position = Vector3.Lerp(effect.From, effect.To, t); break;
                }
            }
        }
        private void Tint(MeshRenderer renderer, Color color, float alpha)
        { _block.SetColor(ColorId, new Color(color.r, color.g, color.b, alpha)); renderer.SetPropertyBlock(_block); }
    }
}
