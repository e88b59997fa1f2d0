/*
 * Draws short-lived ink pictograms of weapons as camera-facing meshes and keeps one optional
 * "prepared" pictogram hovering over an actor. Initialize creates one hidden pool object with 64
 * renderer slots, and the static Draw and Prepare calls do nothing until it exists. Draw claims
 * the next slot round-robin, and Set gives it a mesh, colour and spin. Update then ages every
 * active slot, and Paint moves, rolls, scales and fades it through a per-slot property block.
 * Prepare reserves one slot that Take skips, so timed glyphs never overwrite it. WeaponGlyphMeshes
 * builds one mesh per kind once, and OnDestroy frees that mesh and material set.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    // Pooled ink swashes and silhouettes. Meshes and the material are built
    // once and the slots share mesh data. A hard pool cap means a flurry
    // of blows reuses the oldest glyphs instead of stacking draw primitives.
    internal sealed class WeaponGlyphPool : MonoBehaviour
    {
        /// <summary>
        /// Mutable state for one renderer. Each slot has its own property block, so every glyph
        /// gets its own colour and alpha while all share the pool's material.
        /// </summary>
        private sealed class Slot
        {
            internal Transform Root;
            internal Transform Follow;
            internal MeshRenderer Renderer;
            internal readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
            internal Vector3 Origin;
            internal Vector3 Direction;
            internal Quaternion Rotation;
            internal Color Color;
            internal float Age;
            internal float Size;
            internal float Travel;
            internal int Motion;
            internal bool Active;
            internal bool Prepared;
        }

        private const int Capacity = 64;
        private readonly Slot[] _slots = new Slot[Capacity];
        /// <summary>
        /// Indexed by the integer value of WeaponGlyph. Build fills indices 0 to 7 by casting, and
        /// Set indexes it with the kind it is given, so kinds passed to Draw must fall in that
        /// range.
        /// </summary>
        private readonly Mesh[] _meshes = new Mesh[8];
        private Material _material;
        /// <summary>
        /// The single live pool used by the static entry points. It stays null when running
        /// headless or before Initialize, which turns Draw and Prepare into no-ops.
        /// </summary>
        private static WeaponGlyphPool _current;
        /// <summary>
        /// At most one slot is held for Prepare at a time. Take never hands it out, and it is not
        /// retired by age.
        /// </summary>
        private Slot _prepared;
        /// <summary>
        /// Round-robin cursor. Once all 64 slots are busy, the next Draw overwrites the glyph
        /// started longest ago.
        /// </summary>
        private int _next;

        internal static void Initialize(Transform parent)
        {
            // A second Initialize while a pool exists returns early. A headless process never
            // builds renderers.
            if (_current != null || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }

            GameObject owner = new GameObject("MT_WeaponInkGlyphs");
            owner.transform.SetParent(parent, false);
            WeaponGlyphPool pool = owner.AddComponent<WeaponGlyphPool>();
            pool.Build();
            _current = pool;
        }

        private void Build()
        {
            // Sprites/Default with a white texture makes the mesh's vertex colours, multiplied by
            // the per-slot _Color, give the final look.
            _material = SwordVisualResources.Counted(new Material(SwordVisualResources.FindShader("Sprites/Default")));
            _material.mainTexture = Texture2D.whiteTexture;
            for (int kind = 0; kind < _meshes.Length; kind++)
            {
                _meshes[kind] = WeaponGlyphMeshes.Build((WeaponGlyph)kind);
            }

            // All slots are created up front and left inactive. Draw then only re-points meshes
            // and never instantiates during play.
            for (int i = 0; i < Capacity; i++)
            {
                GameObject owner = new GameObject("InkWeapon");
                owner.transform.SetParent(transform, false);
                owner.AddComponent<MeshFilter>();
                MeshRenderer renderer = owner.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // The MeshFilter is not stored. Set fetches it with GetComponent each time a slot
                // is reused.
                _slots[i] = new Slot { Root = owner.transform, Renderer = renderer };
                owner.SetActive(false);
            }
        }

        /// <summary>
        /// Unarmed, Axes, Clubs, Spears and Polearms have their own glyphs, and any other skill
        /// type falls back to Sword. Hammer and Bell are never produced here.
        /// </summary>
        internal static WeaponGlyph Kind(Skills.SkillType skill)
        {
            if (skill == Skills.SkillType.Unarmed) return WeaponGlyph.Fist;
            if (skill == Skills.SkillType.Axes) return WeaponGlyph.Axe;
            if (skill == Skills.SkillType.Clubs) return WeaponGlyph.Mace;
            if (skill == Skills.SkillType.Spears) return WeaponGlyph.Spear;
            if (skill == Skills.SkillType.Polearms) return WeaponGlyph.Polearm;
            return WeaponGlyph.Sword;
        }

        internal static void Draw(WeaponGlyph kind, Vector3 origin, Vector3 forward, Color color, float size = 1.8f,
            int motion = 0, float travel = 1.5f)
        {
            if (_current == null || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }

            // Take may return a slot that is still active. Set simply reinitialises it, which is
            // how the pool cap is enforced.
            Slot slot = _current.Take();
            _current.Set(slot, kind, origin, forward, color, size, motion, travel);
        }

        internal static void Prepare(Humanoid actor, bool active)
        {
            if (_current == null)
            {
                return;
            }

            // The previous prepared glyph is always dismissed first, so a call with active false
            // acts as a cancel.
            if (_current._prepared != null)
            {
                _current._prepared.Root.gameObject.SetActive(false);
                _current._prepared.Active = false;
                _current._prepared = null;
            }
            if (!active || actor == null || !SwordPresentationConfig.SlashEffects)
            {
                return;
            }
            // An actor with no current weapon, or with no shared data, is treated as Swords and
            // gets the Sword glyph.
            Skills.SkillType skill = actor.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.Swords;
            if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows)
            {
                return;
            }

            // Set resets Follow and Prepared, so both must be assigned after it. With Prepared
            // set, Paint ignores motion 2 and travel 0.
            Slot ready = _current.Take();
            _current.Set(ready, Kind(skill), actor.GetCenterPoint(), actor.transform.forward,
                new Color(1f, 0.8f, 0.45f), 1.1f, 2, 0f);
            ready.Follow = actor.transform;
            ready.Prepared = true;
            _current._prepared = ready;
        }

        /// <summary>
        /// Walks forward from the cursor and skips only the prepared slot. Because just one slot
        /// can be excluded, the loop returns within two steps.
        /// </summary>
        private Slot Take()
        {
            for (int scan = 0; scan < Capacity; scan++)
            {
                Slot slot = _slots[_next];
                _next = (_next + 1) % Capacity;
                if (slot != _prepared)
                {
                    return slot;
                }
            }
            return _slots[0];
        }

        private void Set(Slot slot, WeaponGlyph kind, Vector3 origin, Vector3 direction, Color color, float size,
            int motion, float travel)
        {
            // The shared mesh is assigned by reference, so every slot showing the same kind draws
            // the same Mesh object.
            slot.Root.GetComponent<MeshFilter>().sharedMesh = _meshes[(int)kind];
            slot.Origin = origin;
            // A near-zero direction (length under about 0.032) falls back to world forward, so
            // normalisation never divides by almost nothing.
            slot.Direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            slot.Age = 0f;
            slot.Size = size;
            slot.Motion = motion;
            // The stored colour moves only 28% from white toward the caller's colour. For example,
            // pure red (1,0,0) becomes (1,0.72,0.72).
            slot.Color = Color.Lerp(Color.white, color, 0.28f);
            slot.Travel = travel;
            slot.Follow = null;
            slot.Prepared = false;
            slot.Active = true;
            Camera camera = Utils.GetMainCamera();
            // Local +Z faces the camera as it stood at spawn time. Paint reuses this rotation, so
            // the glyph does not turn to follow later camera movement.
            slot.Rotation = camera != null ? Quaternion.LookRotation(-camera.transform.forward, camera.transform.up) : Quaternion.identity;
            // A motion-1 glyph is rolled so its long axis lines up with the on-screen direction of
            // travel. Local X is screen-left here, so the angle is mirrored and offset by 90 to make
            // the mesh's +Y axis point along that direction.
            if (camera != null && motion == 1)
            {
                Vector3 screenSlope = camera.WorldToScreenPoint(origin + slot.Direction) - camera.WorldToScreenPoint(origin);
                // Worked example: travel straight right on screen gives atan2 = 0 and a tilt of 90
                // degrees. Travel straight up gives 90 and a tilt of 0, leaving the mesh upright.
                float tilt = 90f - Mathf.Atan2(screenSlope.y, screenSlope.x) * Mathf.Rad2Deg;
                slot.Rotation *= Quaternion.AngleAxis(tilt, Vector3.forward);
            }
            // The object is activated before the first Paint, so the glyph appears already placed
            // on the frame it is drawn.
            slot.Root.gameObject.SetActive(true);
            Paint(slot);
        }

        private void Update()
        {
            for (int i = 0; i < Capacity; i++)
            {
                Slot slot = _slots[i];
                if (!slot.Active)
                {
                    continue;
                }
                // Age also grows on prepared slots, and Paint uses it for their bob and grow-in.
                slot.Age += Time.deltaTime;
                // Timed glyphs retire at 0.72 s, the same moment their alpha from Paint reaches
                // zero.
                if (!slot.Prepared && slot.Age >= 0.72f)
                {
                    slot.Active = false;
                    slot.Root.gameObject.SetActive(false);
                }
                else if (slot.Prepared && slot.Follow == null)
                {
                    slot.Active = false;
                    slot.Root.gameObject.SetActive(false);
                }
                else
                {
                    Paint(slot);
                }
            }
        }

        private static void Paint(Slot slot)
        {
            // late ramps from 0 to 1 over the first 0.36 s. life holds full alpha until 0.42 s,
            // then fades linearly to 0 at 0.72 s (age 0.57 gives 0.5). A prepared glyph is fixed
            // at half alpha.
            float late = Mathf.Clamp01(slot.Age / 0.36f);
            float life = slot.Prepared ? 0.5f : Mathf.Clamp01((0.72f - slot.Age) / 0.3f);
            // A followed glyph sits 1.35 above and 0.65 ahead of the actor's root. Otherwise the
            // spawn origin is used.
            Vector3 anchor = slot.Follow != null
                ? slot.Follow.position + Vector3.up * 1.35f + slot.Follow.forward * 0.65f
                : slot.Origin;
            Quaternion orientation = slot.Rotation;
            if (slot.Prepared)
            {
                // A gentle bob of ±0.06 units at 3 radians per second.
                anchor += Vector3.up * (Mathf.Sin(slot.Age * 3f) * 0.06f);
            }
            else if (slot.Motion == 1)
            {
                anchor += slot.Direction * slot.Travel * late;
            }
            else
            {
                // Motion 0 is a falling swing arc. At age 0.18 s, late is 0.5, so the glyph is 0.3
                // along its direction, 0.4 above the origin and rolled -7.5 degrees.
                anchor += slot.Direction * 0.6f * late + Vector3.up * (1f - late) * 0.8f;
                orientation *= Quaternion.AngleAxis(Mathf.Lerp(-55f, 40f, late), Vector3.forward);
            }
            slot.Root.SetPositionAndRotation(anchor, orientation);
            // A prepared glyph grows from 30% scale to full size by age 0.7 s. With Prepare's size
            // of 1.1, that is 0.33 to 1.1.
            slot.Root.localScale = Vector3.one * slot.Size * (slot.Prepared ? Mathf.Min(1f, 0.3f + late) : 1f);
            Color color = slot.Color;
            color.a = life;
            slot.Block.SetColor("_Color", color);
            // Colour goes through the property block, so the shared material itself is never
            // modified.
            slot.Renderer.SetPropertyBlock(slot.Block);
        }

        internal static void Clear()
        {
            // Destroy takes effect later in the frame, so the static is cleared here right away to
            // stop further Draw calls reaching the dying pool.
            if (_current != null) Destroy(_current.gameObject);
            _current = null;
        }

        private void OnDestroy()
        {
            if (_material != null)
            {
                Destroy(_material);
            }
            for (int i = 0; i < _meshes.Length; i++)
            {
                if (_meshes[i] != null) Destroy(_meshes[i]);
            }
            // Only clears the static if it still points here. A new pool may have been initialised
            // after Clear but before this deferred destroy ran.
            if (_current == this)
            {
                _current = null;
            }
        }
    }

    // Flat ink pictograms, one mesh per kind, vertex-coloured, no texture.
    // Every polygon is drawn over a slightly larger dark outline.
    internal static class WeaponGlyphMeshes
    {
        /// <summary>
        /// Meshes lie in the local XY plane with the weapon's tip along +Y, which is the axis Set
        /// aligns with travel. Each polygon is filled with one of three flat colours.
        /// </summary>
        internal static Mesh Build(WeaponGlyph kind)
        {
            System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Color> colors = new System.Collections.Generic.List<Color>();
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
            Color sumi = new Color(0.46f, 0.25f, 0.1f);
            Color kinari = new Color(0.93f, 0.87f, 0.68f);
            Color iron = new Color(0.54f, 0.43f, 0.3f);
            // Every kind except Fist and Bell gets the same brown shaft, running from y = -0.8 to
            // 0.45.
            if (kind != WeaponGlyph.Fist && kind != WeaponGlyph.Bell)
            {
                Polygon(vertices, colors, triangles, sumi,
                    new Vector2(-0.06f, -0.8f), new Vector2(0.06f, -0.8f), new Vector2(0.06f, 0.45f), new Vector2(-0.06f, 0.45f));
            }
            if (kind == WeaponGlyph.Spear || kind == WeaponGlyph.Polearm)
            {
                Polygon(vertices, colors, triangles, kinari,
                    new Vector2(-0.16f, 0.42f), new Vector2(0f, 1f), new Vector2(0.16f, 0.42f), new Vector2(0f, 0.55f));
                if (kind == WeaponGlyph.Polearm)
                {
                    Polygon(vertices, colors, triangles, kinari,
                        new Vector2(0.04f, 0.3f), new Vector2(0.5f, 0.42f), new Vector2(0.65f, 0.9f), new Vector2(0.25f, 0.72f), new Vector2(0.04f, 0.85f));
                }
            }
            else if (kind == WeaponGlyph.Axe)
            {
                Polygon(vertices, colors, triangles, kinari,
                    new Vector2(0f, 0.3f), new Vector2(0.5f, 0.18f), new Vector2(0.7f, 0.35f), new Vector2(0.65f, 0.88f), new Vector2(0.4f, 0.68f), new Vector2(0f, 0.64f));
            }
            else if (kind == WeaponGlyph.Sword)
            {
                // The Sword gets a crossguard bar across the shaft, then a pale pointed blade
                // starting at the guard.
                Polygon(vertices, colors, triangles, sumi,
                    new Vector2(-0.3f, -0.2f), new Vector2(0.3f, -0.2f), new Vector2(0.3f, -0.1f), new Vector2(-0.3f, -0.1f));
                Polygon(vertices, colors, triangles, kinari,
                    new Vector2(-0.09f, -0.1f), new Vector2(0.09f, -0.1f), new Vector2(0.09f, 0.8f), new Vector2(0f, 1f), new Vector2(-0.09f, 0.8f));
            }
            else if (kind == WeaponGlyph.Hammer)
            {
                Polygon(vertices, colors, triangles, iron,
                    new Vector2(-0.7f, 0.25f), new Vector2(0.7f, 0.25f), new Vector2(0.7f, 0.85f), new Vector2(-0.7f, 0.85f));
            }
            else if (kind == WeaponGlyph.Bell)
            {
                Polygon(vertices, colors, triangles, kinari,
                    new Vector2(-0.55f, 0.08f), new Vector2(-0.3f, 0.55f), new Vector2(-0.15f, 0.8f), new Vector2(0.15f, 0.8f), new Vector2(0.3f, 0.55f), new Vector2(0.55f, 0.08f));
            }
            else if (kind == WeaponGlyph.Fist)
            {
                Polygon(vertices, colors, triangles, sumi,
                    new Vector2(-0.35f, -0.15f), new Vector2(0.3f, -0.15f), new Vector2(0.45f, 0.45f), new Vector2(0.25f, 0.8f), new Vector2(-0.35f, 0.8f), new Vector2(-0.5f, 0.45f));
                // Three pale knuckle blocks, each 0.15 wide and spaced 0.2 apart along X, are laid
                // over the dark fist.
                for (int knuckle = 0; knuckle < 3; knuckle++)
                {
                    Polygon(vertices, colors, triangles, kinari,
                        new Vector2(-0.3f + knuckle * 0.2f, 0.5f), new Vector2(-0.15f + knuckle * 0.2f, 0.5f), new Vector2(-0.15f + knuckle * 0.2f, 0.76f), new Vector2(-0.3f + knuckle * 0.2f, 0.76f));
                }
            }
            else
            {
                // Mace, and any kind without its own branch, gets an iron head on top of the
                // shaft.
                Polygon(vertices, colors, triangles, iron,
                    new Vector2(-0.48f, 0.28f), new Vector2(-0.55f, 0.7f), new Vector2(-0.3f, 0.93f), new Vector2(0.3f, 0.93f), new Vector2(0.55f, 0.7f), new Vector2(0.48f, 0.28f));
            }
            Mesh mesh = new Mesh { name = "MT_Ink_" + kind };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            // Only positions, colours and triangles are set. Bounds are recomputed so renderer
            // culling matches the drawn shape.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Adds each shape twice. A dark copy is scaled 1.14× about the average of the points, then
        /// the fill is drawn at its true size, each triangulated as a fan from the first point. The
        /// callers always pass at least four points.
        /// </summary>
        private static void Polygon(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<Color> c,
            System.Collections.Generic.List<int> triangles, Color fill, params Vector2[] points)
        {
            Vector2 centre = Vector2.zero;
            for (int i = 0; i < points.Length; i++) centre += points[i];
            centre /= points.Length;
            for (int pass = 0; pass < 2; pass++)
            {
                int start = v.Count;
                Color color = pass == 0 ? new Color(0.08f, 0.035f, 0.015f) : fill;
                for (int i = 0; i < points.Length; i++)
                {
                    // For example, a 0.12-wide bar gains an outline 0.1368 wide, showing about
                    // 0.008 of border on each side.
                    Vector2 p = centre + (points[i] - centre) * (pass == 0 ? 1.14f : 1f);
                    // The fill sits 0.025 further along local +Z, which Set turns toward the
                    // camera, so it lies in front of its outline.
                    v.Add(new Vector3(p.x, p.y, pass * 0.025f));
                    c.Add(color);
                }
                for (int i = 1; i < points.Length - 1; i++)
                {
                    triangles.Add(start); triangles.Add(start + i); triangles.Add(start + i + 1);
                }
            }
        }
    }
}
