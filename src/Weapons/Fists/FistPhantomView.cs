/*
 * Shows translucent phantom punches for an unarmed character by cloning the character's animator
 * hierarchy and skinned meshes into a pool of hidden copies. Each frame, every copy is posed by
 * sampling one of the character's own punch clips. Prepare builds the clip list and the pool, and
 * rebuilds both when the visible meshes change. Play and Around claim copies round-robin through a
 * shared cursor, schedule where, when and for how long each one shows, and enable the component.
 * LateUpdate then poses, places and fades each scheduled copy, and disables the component once
 * none are pending or visible.
 */
using System.Collections.Generic;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    /// <summary>
    /// Future fist shadows are cloned SkinnedMeshRenderers from the actual player model. Each clone owns
    /// its local bone transforms and follows its own translucent punching clip.
    /// </summary>
    internal sealed class FistPhantomView : MonoBehaviour
    {
        /// <summary>
        /// Size of the clone pool; once all slots are claimed, Play and Around reuse the oldest, so
        /// at most this many phantoms are scheduled at once.
        /// </summary>
        private const int Capacity = 8;
        private const float Beat = 0.2f;

        /// <summary>
        /// Ring buffer indexed by _cursor; slots stay null until Prepare succeeds.
        /// </summary>
        private readonly Ghost[] _ghosts = new Ghost[Capacity];
        private readonly List<AnimationClip> _clips = new List<AnimationClip>();
        /// <summary>
        /// Maps each source transform to its clone for the copy being built; it is cleared before
        /// each copy so meshes bind to that copy's own bones.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _bones = new Dictionary<Transform, Transform>();
        private Humanoid _actor;
        private int _cursor;
        private int _nextClip;
        private bool _built;
        private int _outfit;
        /// <summary>
        /// Static, so the clip list is logged once per process rather than once per instance.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// Schedule of one copy: Start is when it appears, Beat the pose period, Life how long it
        /// stays, Blows how many clips split one beat, First the clip index it starts from.
        /// </summary>
        private sealed class Ghost
        {
            public GameObject Root;
            public Material Material;
            public bool Active;
            public Vector3 Position, Direction;
            public float Start, Beat, Advance, Life;
            public int Hits, First, Blows;
        }

        /// <summary>Hash of the visible stock meshes; equipment changes rebuild the clones.</summary>
        private static int Outfit(Humanoid actor)
        {
            // Order-dependent hash: each enabled renderer with a mesh folds in its mesh instance
            // ID, so adding, swapping or hiding a mesh changes the result.
            int hash = 17;
            SkinnedMeshRenderer[] renderers = actor.GetComponentsInChildren<SkinnedMeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i].enabled && renderers[i].sharedMesh != null)
                    hash = hash * 31 + renderers[i].sharedMesh.GetInstanceID();
            return hash;
        }

        private static readonly string[] NotPunches =
        {
            "kick", "idle", "walk", "run", "jog", "sprint", "sneak", "crouch", "swim", "jump", "fall", "land",
            "dodge", "roll", "block", "stagger", "emote", "equip", "sit", "ride", "stand", "turn", "move"
        };

        /// <summary>
        /// Destroys each copy and its material and clears the clips, so the next Prepare rebuilds
        /// from scratch.
        /// </summary>
        private void Release()
        {
            for (int i = 0; i < Capacity; i++)
                if (_ghosts[i] != null)
                {
                    Destroy(_ghosts[i].Root);
                    Destroy(_ghosts[i].Material);
                    _ghosts[i] = null;
                }
            _clips.Clear();
            _built = false;
        }

        internal void Prepare(Humanoid actor)
        {
            if (actor == null || Jotunn.Managers.GUIManager.IsHeadless()) return;
            int outfit = Outfit(actor);
            // Play and Around call this every time; an existing pool with an unchanged outfit
            // needs no work.
            if (_built && outfit == _outfit) return;
            if (_built) Release();
            _actor = actor;
            _outfit = outfit;
            Animator source = actor.GetComponentInChildren<Animator>();
            // With no controller there are no clips, and _built stays false, so the next call
            // tries again.
            if (source?.runtimeAnimatorController == null) return;
            foreach (AnimationClip clip in source.runtimeAnimatorController.animationClips)
            {
                string lower = clip.name.ToLowerInvariant();
                // A clip qualifies when its lower-cased name mentions unarmed, punch or fist and
                // contains none of the NotPunches words, so a clip named like unarmed_idle is left
                // out.
                if (!(lower.Contains("unarmed") || lower.Contains("punch") || lower.Contains("fist"))) continue;
                if (Locomotion(lower)) continue;
                if (!_clips.Contains(clip)) _clips.Add(clip);
            }
            if (_clips.Count > 0 && !_logged)
            {
                _logged = true;
                string[] names = new string[_clips.Count];
                for (int i = 0; i < names.Length; i++) names[i] = _clips[i].name;
                Jotunn.Logger.LogInfo("Fist phantoms punch with: " + string.Join(", ", names));
            }
            // With no punch clips the pool is not built, and later calls rescan the controller.
            if (_clips.Count == 0)
            {
                Jotunn.Logger.LogWarning("Fist anticipations: no native punch animation clips found on this character.");
                return;
            }
            // This first material also checks that GhostSilhouette can make one; seat 0 reuses it
            // and every other seat gets its own, so each copy is tinted separately.
            Material sample = GhostSilhouette.Create(Color.clear);
            if (sample == null) return;
            for (int seat = 0; seat < Capacity; seat++)
            {
                Ghost ghost = new Ghost();
                ghost.Material = SwordVisualResources.Counted(seat == 0 ? sample : GhostSilhouette.Create(Color.clear));
                _bones.Clear();
                ghost.Root = CloneBones(source.transform, null).gameObject;
                ghost.Root.name = "MT_FuturePunch";
                // The Animator gets the source avatar but no controller; poses come from
                // SampleAnimation in LateUpdate.
                Animator animator = ghost.Root.AddComponent<Animator>();
                animator.avatar = source.avatar;
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                foreach (SkinnedMeshRenderer stock in source.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // Copies only the renderers that Outfit hashes, each attached to the clone of
                    // the transform it sat on.
                    if (!stock.enabled || stock.sharedMesh == null || !_bones.TryGetValue(stock.transform, out Transform host)) continue;
                    SkinnedMeshRenderer copy = host.gameObject.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = stock.sharedMesh;
                    Transform[] sourceBones = stock.bones;
                    Transform[] remapped = new Transform[sourceBones.Length];
                    for (int bone = 0; bone < sourceBones.Length; bone++)
                        if (sourceBones[bone] != null) _bones.TryGetValue(sourceBones[bone], out remapped[bone]);
                    copy.bones = remapped;
                    if (stock.rootBone != null && _bones.TryGetValue(stock.rootBone, out Transform rootBone)) copy.rootBone = rootBone;
                    copy.localBounds = stock.localBounds;
                    copy.updateWhenOffscreen = true;
                    Material[] materials = new Material[stock.sharedMesh.subMeshCount];
                    for (int sub = 0; sub < materials.Length; sub++) materials[sub] = ghost.Material;
                    copy.sharedMaterials = materials;
                    copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    copy.receiveShadows = false;
                }
                // Copies start hidden; LateUpdate shows them only while their schedule is live.
                ghost.Root.SetActive(false);
                _ghosts[seat] = ghost;
            }
            _bones.Clear();
            _built = true;
            // Nothing is scheduled yet, so LateUpdate stays off until Play or Around enables it.
            enabled = false;
        }

        private static bool Locomotion(string name)
        {
            for (int i = 0; i < NotPunches.Length; i++) if (name.Contains(NotPunches[i])) return true;
            return false;
        }

        /// <summary>
        /// Depth-first copy of the name and local transform of source and all its descendants under
        /// parent; returns the clone of source.
        /// </summary>
        private Transform CloneBones(Transform source, Transform parent)
        {
            Transform clone = new GameObject(source.name).transform;
            clone.SetParent(parent, false);
            clone.localPosition = source.localPosition;
            clone.localRotation = source.localRotation;
            clone.localScale = source.localScale;
            _bones[source] = clone;
            for (int i = 0; i < source.childCount; i++) CloneBones(source.GetChild(i), clone);
            return clone;
        }

        /// <summary>Plays the nearest full silhouette ahead until that original beat is reached.</summary>
        internal void Play(Humanoid actor, Vector3 center, Vector3 direction, int hits, bool future, bool flurry = false)
        {
            Prepare(actor);
            if (!_built || !SwordPresentationConfig.SlashEffects) return;
            // Future echoes use 2–3 copies at one spot, and other calls use 1–7 stepping forward:
            // hits 5 gives 3 copies when future and 5 otherwise.
            int count = future ? Mathf.Clamp(hits, 2, 3) : Mathf.Clamp(hits, 1, 7);
            // Lowers center by the actor's center height above its feet, because copies are placed
            // by their feet-level root.
            Vector3 offset = center - Vector3.up * (_actor.GetCenterPoint().y - _actor.transform.position.y);
            for (int i = 0; i < count; i++)
            {
                Ghost g = _ghosts[_cursor];
                _cursor = (_cursor + 1) % Capacity;
                float gap = future ? Beat : FistRules.CadenceInterval;
                // Non-future copies march ahead by 1.25 + 0.8i − 0.6 along direction: 0.65, 1.45
                // and 2.25 m for i = 0, 1, 2.
                g.Position = future ? offset : offset + direction * (1.25f + i * FistRules.CadenceAdvance) - direction * 0.6f;
                // Starts are staggered by gap (0, 0.3 and 0.6 s for three cadence copies), and
                // each copy's beat equals that gap.
                g.Direction = direction; g.Start = Time.time + i * gap; g.Hits = 1; g.Beat = gap; g.Advance = 0f;
                g.Blows = future ? 1 : FistRules.CadenceBlows(flurry);
                g.Life = EchoHold.Life(gap);
                // Successive copies take successive clips, with future ones shifted by one;
                // LateUpdate wraps the index by the clip count.
                g.First = _nextClip + (future ? 1 : 0) + i;
                g.Active = true;
            }
            // Advances once per call, so the next volley opens on a different clip.
            _nextClip = (_nextClip + 1) % _clips.Count;
            enabled = true;
        }

        /// <summary>A succinct translucent opening around the target, without paths or projectile presentation.</summary>
        internal void Around(Humanoid actor, Vector3 enemyCenter, Vector3 direction, int count)
        {
            Prepare(actor);
            if (!_built || !SwordPresentationConfig.SlashEffects) return;
            count = Mathf.Clamp(count, 1, 8);
            direction.y = 0f;
            // Flattened to the horizontal; a near-zero vector falls back to the actor's facing so
            // LookRotation gets a valid direction.
            if (direction.sqrMagnitude < .001f) direction = actor.transform.forward;
            float baseAngle = Quaternion.LookRotation(-direction.normalized).eulerAngles.y;
            float enemyY = enemyCenter.y - (_actor.GetCenterPoint().y - _actor.transform.position.y);
            for (int i = 0; i < count; i++)
            {
                Ghost g = _ghosts[_cursor];
                _cursor = (_cursor + 1) % Capacity;
                // Slot 0 sits at baseAngle and the rest alternate sides in steps of 360/count:
                // count 4 gives 0, +90, −90 and +180 degrees.
                float angle = baseAngle + (i == 0 ? 0f : ((i + 1) / 2) * (360f / Mathf.Max(2, count)) * ((i % 2) == 1 ? 1f : -1f));
                Vector3 edge = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                // Each copy stands 1.3 m from the enemy on its ray and faces back toward the
                // enemy; appearances are 0.1 s apart.
                Vector3 spot = new Vector3(enemyCenter.x, enemyY, enemyCenter.z) + edge * 1.3f;
                g.Position = spot; g.Direction = -edge; g.Start = Time.time + i * (FistRules.CadenceInterval / 3f); g.Hits = 1; g.Beat = FistRules.CadenceInterval; g.Advance = 0f;
                g.Blows = 1; g.Life = EchoHold.Life(g.Beat);
                g.First = _nextClip + i;
                g.Active = true;
            }
            _nextClip = (_nextClip + 1) % _clips.Count;
            enabled = true;
        }

        private void LateUpdate()
        {
            // Any of these conditions, including leaving the unarmed weapon, hides every phantom
            // at once.
            if (_actor == null || _actor.IsDead() || _actor.IsTeleporting() || _actor.IsStaggering() ||
                _actor.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Unarmed ||
                !SwordPresentationConfig.SlashEffects) { Stop(); return; }
            bool any = false;
            for (int cursor = 0; cursor < Capacity; cursor++)
            {
                Ghost g = _ghosts[cursor];
                if (g == null || !g.Active) continue;
                float age = Time.time - g.Start;
                // A copy that has not started yet still counts as pending, so the component stays
                // enabled.
                if (age < 0f) { any = true; continue; }
                if (age >= g.Life) { g.Active = false; g.Root.SetActive(false); continue; }
                any = true;
                int blow = 0;
                // Kept below 1 so the blow index never reaches Blows. With Blows 2 and progress
                // 0.6, blow 1 plays at local 0.2 and is sampled at lerp(0.1, 0.85, 0.2) = 0.25 of
                // the clip length.
                float progress = Mathf.Min(EchoHold.Pose(age, g.Beat) / g.Beat, 0.999f);
                int count = g.Blows;
                int which = Mathf.Min(count - 1, Mathf.FloorToInt(progress * count));
                float local = Mathf.Repeat(progress * count, 1f);
                AnimationClip clip = _clips[(g.First + blow * count + which) % _clips.Count];
                clip.SampleAnimation(g.Root, Mathf.Lerp(.1f, .85f, local) * clip.length);
                // Placed after sampling, so the root ends the frame at its scheduled spot and
                // facing.
                g.Root.transform.SetPositionAndRotation(g.Position, Quaternion.LookRotation(g.Direction));
                float alpha = EchoHold.Alpha(age, g.Beat, .85f);
                Color tint = new Color(.93f, .98f, 1f, alpha);
                GhostSilhouette.SetTint(g.Material, tint);
                g.Root.SetActive(true);
            }
            if (!any) enabled = false;
        }

        internal void Stop()
        {
            for (int i = 0; i < Capacity; i++)
                if (_ghosts[i] != null)
                {
                    _ghosts[i].Active = false;
                    _ghosts[i].Root.SetActive(false);
                }
            enabled = false;
        }

        /// <summary>
        /// Any disable, including the one from LateUpdate when nothing remains, also hides all
        /// copies.
        /// </summary>
        private void OnDisable() { Stop(); }
        private void OnDestroy() { Release(); }
    }
}
