/*
 * Replays a humanoid's recent attack motion as up to three translucent ghost copies. Build mirrors
 * the actor's visible meshes onto proxy transforms under a hidden root, and BuildCopies clones
 * that root with separate materials and sounds. While enabled, RecordPose samples every source
 * transform into a ring buffer, and LateUpdate or UpdateReflections writes an older sample onto
 * each copy's proxies. Play starts trailing or spear-resonance echoes, while PlayReflection places
 * one copy per call at a given origin and facing. Both call Prepare first, and every instance
 * joins a shared list that ClearAll destroys.
 */
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Visuals;
using PRIRONOR.Weapons.UI;
namespace PRIRONOR.Weapons.Presentation{internal sealed class MeleeArtEchoView:MonoBehaviour{const int Frames=64,MaximumCopies=3;const float Delay=.1f,Life=.65f;static readonly List<MeleeArtEchoView> Active=new List<MeleeArtEchoView>();readonly List<Renderer> _sources=new List<Renderer>(32);readonly List<Transform> _from=new List<Transform>(96),_to=new List<Transform>(96);readonly Dictionary<Transform,Transform> _bones=new Dictionary<Transform,Transform>();Vector3[] _positions;Quaternion[] _rotations;GameObject _root,_weaponRoot;readonly float[] _times=new float[Frames];Vector3 _weaponTip;int _weaponPart=-1;Humanoid _actor;ItemDrop.ItemData _weapon;Material _material;Color _color;Vector3 _offset;int _head,_written;float _age,_playTime;int _copies=1;float _delay=Delay,_life=Life,_interval=.16f;
/// <summary>
/// Per-copy arrays are indexed 0..MaximumCopies-1. Copy 0 reuses _root and _material, and copies 1
/// and 2 are clones. _targets[copy][part] is the proxy in that copy that matches _from[part], and
/// _actorBone is the index of the proxy that follows the actor's own transform.
/// </summary>
readonly GameObject[] _roots=new GameObject[MaximumCopies];readonly Transform[][] _targets=new Transform[MaximumCopies][];readonly Material[] _materials=new Material[MaximumCopies];int _actorBone=-1;readonly AudioSource[] _thrustSounds=new AudioSource[MaximumCopies];readonly bool[] _sounded=new bool[MaximumCopies];
readonly ReflectionSlashTrails _slashes=new ReflectionSlashTrails(MaximumCopies);
/// <summary>
/// Play sets this for spear attacks with more than one copy. It makes LateUpdate line the copies up
/// ahead of the actor instead of offsetting them.
/// </summary>
bool _resonance;
Vector3 _resonanceAnchor,_resonanceStep;
Quaternion _resonanceFacing;
bool _reflectionMode;
/// <summary>
/// A PlayReflection call with a different sequence value restarts recording and clears all slots.
/// </summary>
long _reflectionSequence;
/// <summary>
/// Taken modulo MaximumCopies, this counter picks the slot for the next reflection, so a fourth
/// call reuses slot 0.
/// </summary>
int _nextReflection;
float _reflectionClipStart,_reflectionSpeed;
/// <summary>
/// UpdateReflections stops once the actor is more than 3 units from this position.
/// </summary>
Vector3 _reflectionOwnerAnchor;
readonly Vector3[] _reflectionOrigins=new Vector3[MaximumCopies];
readonly Quaternion[] _reflectionFacing=new Quaternion[MaximumCopies];
readonly float[] _reflectionStarts=new float[MaximumCopies];
/// <summary>
/// Reflections replay the recorded clip at 85% speed. ReflectionFade is both the fade-out time in
/// seconds and, for trailing copies, the alpha drop per copy index.
/// </summary>
const float ReflectionPlayback=.85f;
const float ReflectionFade=.18f;
/// <summary>
/// Flattens the look direction onto the ground plane, falling back to the actor's forward when
/// looking almost straight up or down.
/// </summary>
static Vector3 Aim(Humanoid actor){Vector3 direction=Vector3.ProjectOnPlane(actor.GetLookDir(),Vector3.up);return direction.sqrMagnitude>.0001f?direction.normalized:actor.transform.forward;}
/// <summary>
/// Returns false before any pose is recorded or for a copy outside the current count. Otherwise the
/// origin sits 1.1 above that copy's actor proxy, and the result reports whether the copy is
/// visible.
/// </summary>
internal bool TryResonanceOrigin(int copy,out Vector3 origin){origin=Vector3.zero;if(!_resonance||!enabled||copy<0||copy>=_copies||_actorBone<0||_targets[copy]==null||_written==0)return false;origin=_targets[copy][_actorBone].position+Vector3.up*1.1f;return _roots[copy].activeSelf;}
void Awake(){Active.Add(this);enabled=false;}
/// <summary>
/// Destroy is deferred, so the list is emptied here and each later OnDestroy removes nothing.
/// </summary>
internal static void ClearAll(){for(int index=Active.Count-1;index>=0;index--)if(Active[index]!=null)Destroy(Active[index]);Active.Clear();}
/// <summary>
/// Rebuilds only when nothing is built yet, the equipped weapon object changed, or a sampled source
/// transform was destroyed. The component is disabled before rebuilding.
/// </summary>
internal void Prepare(Humanoid actor){_actor=actor;_weapon=actor.GetCurrentWeapon();GameObject weapon=PreparedWeaponVisual.EquippedWeaponRoot(actor);bool missing=_root==null||weapon!=_weaponRoot||_from.Count==0;for(int index=0;!missing&&index<_from.Count;index++)missing=_from[index]==null;if(!missing)return;enabled=false;Build(weapon);}
/// <summary>
/// Resets the pose buffer, clamps copies to 1..3 and shifts copy n by ahead*(n+1) along the aim.
/// For spears with several copies the offset is dropped and copy n stands at anchor+step*(n+1); for
/// example, ahead .65 gives a step of .91, so copy 2 stands 2.73 ahead. If Build produced nothing,
/// the method returns without enabling.
/// </summary>
internal void Play(Humanoid actor,Color color,int copies,float ahead=.65f,float delay=Delay,float lifetime=Life,float interval=.16f){Prepare(actor);if(_root==null||_positions==null||_from.Count==0)return;_age=0;_playTime=Time.time;_head=_written=0;_color=color;_copies=Mathf.Clamp(copies,1,MaximumCopies);_offset=Aim(actor)*ahead;_delay=delay;_life=lifetime;_interval=interval;_reflectionMode=false;ApplyReflectionAppearance(false);_resonance=actor.GetCurrentWeapon()?.m_shared?.m_skillType==Skills.SkillType.Spears&&copies>1;if(_resonance){_offset=Vector3.zero;_delay=.14f;}_resonanceAnchor=actor.transform.position;_resonanceFacing=Quaternion.LookRotation(Aim(actor),Vector3.up);_resonanceStep=Aim(actor)*ahead*1.4f;System.Array.Clear(_sounded,0,_sounded.Length);for(int index=0;index<_roots.Length;index++)if(_roots[index]!=null)_roots[index].SetActive(false);enabled=true;}
/// <summary>
/// A new sequence resets through Play with three copies, no offset and no delay, then records a
/// first pose. Each call claims the next slot, hides what that slot showed, and replays the clip
/// from the given origin and facing.
/// </summary>
internal void PlayReflection(Humanoid actor,Color color,long sequence,Vector3 origin,Vector3 direction,float speed){Prepare(actor);if(!_reflectionMode||_reflectionSequence!=sequence){if(_reflectionMode)for(int slot=0;slot<MaximumCopies;slot++)ReleaseReflection(slot);Play(actor,color,MaximumCopies,0,0,Life);if(!enabled)return;_reflectionMode=true;_reflectionSequence=sequence;_nextReflection=0;_reflectionClipStart=Time.time;_reflectionSpeed=speed;_reflectionOwnerAnchor=actor.transform.position;for(int slot=0;slot<MaximumCopies;slot++)_reflectionStarts[slot]=float.NegativeInfinity;RecordPose();}int pose=_nextReflection++%MaximumCopies;ReleaseReflection(pose);_reflectionOrigins[pose]=origin;_reflectionFacing[pose]=Quaternion.LookRotation(direction,Vector3.up);_reflectionStarts[pose]=Time.time;ApplyReflectionAppearance(true);enabled=true;UpdateReflections();}
/// <summary>
/// Creates one proxy per source transform on first use and appends it to _from/_to, so its pose is
/// sampled like a mesh part. The proxy takes the source's world scale because it sits directly
/// under the root.
/// </summary>
Transform Bone(Transform source){if(source==null)return null;if(_bones.TryGetValue(source,out Transform copy))return copy;copy=new GameObject("echo_bone").transform;copy.SetParent(_root.transform,false);copy.localScale=source.lossyScale;_bones.Add(source,copy);_from.Add(source);_to.Add(copy);return copy;}
/// <summary>
/// Mirrors each enabled renderer that has a mesh, skipping two named effect renderers. Skinned
/// meshes are rebound to proxy bones, and every submesh gets the ghost material with shadows off.
/// The actor's transform is added last for re-anchoring. Buffers hold Frames*parts entries; for
/// example, 40 parts gives 2560. Returns false if there is no material or no part.
/// </summary>
bool Build(GameObject weapon){_reflectionMode=false;for(int copy=0;copy<_roots.Length;copy++)if(_roots[copy]!=null)Destroy(_roots[copy]);_root=null;_from.Clear();_to.Clear();_bones.Clear();_sources.Clear();_weaponPart=-1;if(_material==null)_material=GhostSilhouette.Create(Color.clear);if(_material==null)return false;SwordVisualResources.Counted(_material);_root=new GameObject("MT_AnimatedAttackEcho");_root.SetActive(false);_weaponRoot=weapon;_actor.GetComponentsInChildren(false,_sources);for(int index=0;index<_sources.Count;index++){Renderer source=_sources[index];if(source==null||!source.enabled||source.name=="MT_AuraCopia"||source.name=="MT_KnifeVeilBody")continue;SkinnedMeshRenderer sk=source as SkinnedMeshRenderer;MeshFilter mf=source is MeshRenderer ? source.GetComponent<MeshFilter>() : null;Mesh mesh=sk!=null?sk.sharedMesh:mf!=null?mf.sharedMesh:null;if(mesh==null)continue;GameObject part=new GameObject("echo_part");part.transform.SetParent(_root.transform,false);part.transform.localScale=source.transform.lossyScale;_from.Add(source.transform);_to.Add(part.transform);if(weapon!=null&&source.transform.IsChildOf(weapon.transform))MarkWeapon(mesh);Renderer renderer;if(sk!=null){SkinnedMeshRenderer echo=part.AddComponent<SkinnedMeshRenderer>();echo.sharedMesh=mesh;Transform[] from=sk.bones;Transform[] to=new Transform[from.Length];for(int bone=0;bone<from.Length;bone++)to[bone]=Bone(from[bone]);echo.bones=to;echo.rootBone=Bone(sk.rootBone);echo.localBounds=sk.localBounds;echo.updateWhenOffscreen=true;renderer=echo;}else{part.AddComponent<MeshFilter>().sharedMesh=mesh;renderer=part.AddComponent<MeshRenderer>();}Material[] materials=new Material[mesh.subMeshCount];for(int material=0;material<materials.Length;material++)materials[material]=_material;renderer.sharedMaterials=materials;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;}if(_from.Count==0)return false;Transform actorBone=Bone(_actor.transform);_actorBone=_to.IndexOf(actorBone);BuildCopies();_positions=new Vector3[Frames*_from.Count];_rotations=new Quaternion[_positions.Length];return true;}
/// <summary>
/// The transforms of a clone come back in the same order as the original's, so the index of each
/// _to entry finds its twin. Each clone gets its own material so the copies fade independently. One
/// 3D AudioSource per copy is rebuilt, using the first spear-throw clip if it exists and a fallback
/// clip otherwise.
/// </summary>
void BuildCopies(){_roots[0]=_root;_targets[0]=_to.ToArray();_materials[0]=_material;Transform[] sources=_root.GetComponentsInChildren<Transform>(true);for(int copy=1;copy<MaximumCopies;copy++){_roots[copy]=Instantiate(_root);_roots[copy].name="MT_DelayedAttackEcho";if(_materials[copy]==null)_materials[copy]=SwordVisualResources.Counted(GhostSilhouette.Create(Color.clear));Transform[] clone=_roots[copy].GetComponentsInChildren<Transform>(true);_targets[copy]=new Transform[_to.Count];for(int part=0;part<_to.Count;part++)_targets[copy][part]=clone[System.Array.IndexOf(sources,_to[part])];Renderer[] renderers=_roots[copy].GetComponentsInChildren<Renderer>(true);for(int renderer=0;renderer<renderers.Length;renderer++){Material[] materials=renderers[renderer].sharedMaterials;for(int material=0;material<materials.Length;material++)materials[material]=_materials[copy];renderers[renderer].sharedMaterials=materials;}}GameObject throwEffect=ZNetScene.instance!=null?ZNetScene.instance.GetPrefab("sfx_spear_throw"):null;ZSFX throwSound=throwEffect!=null?throwEffect.GetComponentInChildren<ZSFX>(true):null;for(int copy=0;copy<MaximumCopies;copy++){GameObject sound=new GameObject("MT_ResonantThrustSound");if(_thrustSounds[copy]!=null)Destroy(_thrustSounds[copy].gameObject);sound.transform.SetParent(transform,false);_thrustSounds[copy]=sound.AddComponent<AudioSource>();AudioSource audio=_thrustSounds[copy];audio.playOnAwake=false;audio.spatialBlend=1;audio.volume=.45f;audio.minDistance=2;audio.maxDistance=30;audio.clip=throwSound?.m_audioClips!=null&&throwSound.m_audioClips.Length>0?throwSound.m_audioClips[0]:SwordSonicAudio.AirCutClip;}}
/// <summary>
/// Copy n trails by n*_interval and shows the newest sample at or before the time EchoHold.Pose
/// gives. A copy is skipped until such a sample exists. With three copies, delay .1, life .65 and
/// interval .16, sampling runs while age is at most 1.07. Trailing copy n uses base alpha
/// a*(1-.18n), so copy 2 uses .64a, while resonance copies use .5. Each resonance copy plays its
/// sound once, when it first becomes visible.
/// </summary>
void LateUpdate(){if(_actor==null||_actor.IsDead()||_actor.IsTeleporting()||_actor.IsStaggering()||!SwordPresentationConfig.SlashEffects||_actor.GetCurrentWeapon()!=_weapon||(!_reflectionMode&&_age>=_delay+EchoHold.Life(_life)+(_copies-1)*_interval)){enabled=false;return;}if(_reflectionMode){UpdateReflections();return;}_age+=Time.deltaTime;int partCount=_from.Count;if(_age<=_delay+_life+(_copies-1)*_interval)RecordPose();if(!enabled)return;for(int copy=0;copy<_copies;copy++){float behind=copy*_interval;float age=_age-_delay-behind;float target=_playTime+EchoHold.Pose(age,_life);int frame=-1;for(int offset=0;offset<_written;offset++){int index=(_head-1-offset+Frames)%Frames;if(_times[index]<=target){frame=index;break;}}if(frame<0)continue;frame*=partCount;if(_resonance){Vector3 actorOrigin=_positions[frame+_actorBone];Quaternion turn=_resonanceFacing*Quaternion.Inverse(_rotations[frame+_actorBone]);for(int part=0;part<partCount;part++)_targets[copy][part].SetPositionAndRotation(_resonanceAnchor+_resonanceStep*(copy+1)+turn*(_positions[frame+part]-actorOrigin),turn*_rotations[frame+part]);}else for(int part=0;part<partCount;part++)_targets[copy][part].SetPositionAndRotation(_positions[frame+part]+_offset*(copy+1),_rotations[frame+part]);Color color=_color;color.a=EchoHold.Alpha(age,_life,_resonance?.5f:_color.a*(1-copy*ReflectionFade));GhostSilhouette.SetTint(_materials[copy],color);_roots[copy].SetActive(color.a>0);if(_resonance&&!_sounded[copy]&&color.a>0){_sounded[copy]=true;AudioSource source=_thrustSounds[copy];source.transform.position=_targets[copy][_actorBone].position;source.volume=.45f*Mathf.Clamp01(AudioMan.GetSFXVolume());if(SwordPresentationConfig.AbilitySounds&&source.clip!=null)source.Play();}}}
/// <summary>
/// Skips frames less than 1/120 s apart so the 64 slots cover more time, and disables the component
/// if a source is gone. _written caps at 64, after which the oldest frame is overwritten.
/// </summary>
void RecordPose(){if(_written>0&&Time.time-_times[(_head-1+Frames)%Frames]<1/120f)return;int count=_from.Count,offset=_head*count;for(int part=0;part<count;part++){Transform bone=_from[part];if(bone==null){enabled=false;return;}_positions[offset+part]=bone.position;_rotations[offset+part]=bone.rotation;}_times[_head]=Time.time;_head=(_head+1)%Frames;_written=Mathf.Min(Frames,_written+1);}
/// <summary>
/// Keeps the earlier weapon mesh if this one's extents are no longer than the stored tip vector.
/// The tip is the bounds centre pushed along the longest axis; for example, extents (.05,.8,.05)
/// give centre+up*.8.
/// </summary>
void MarkWeapon(Mesh mesh){Bounds bounds=mesh.bounds;Vector3 extents=bounds.extents;if(_weaponPart>=0&&extents.sqrMagnitude<=_weaponTip.sqrMagnitude)return;_weaponPart=_to.Count-1;_weaponTip=bounds.center+(extents.x>=extents.y&&extents.x>=extents.z?Vector3.right*extents.x:extents.y>=extents.z?Vector3.up*extents.y:Vector3.forward*extents.z);}
/// <summary>
/// Proxies and buffers are kept for reuse.
/// </summary>
void OnDisable(){for(int copy=0;copy<_roots.Length;copy++){if(_roots[copy]!=null)_roots[copy].SetActive(false);_slashes.Release(copy);}}
/// <summary>
/// Copy 0's material is _material, so this loop destroys it too.
/// </summary>
void OnDestroy(){Active.Remove(this);_slashes.Dispose();for(int copy=0;copy<_roots.Length;copy++){if(_roots[copy]!=null)Destroy(_roots[copy]);if(_materials[copy]!=null)Destroy(_materials[copy]);if(_thrustSounds[copy]!=null)Destroy(_thrustSounds[copy].gameObject);}}
/// <summary>
/// Replays a clip lasting .3/_reflectionSpeed seconds and fades each slot over its last .18 s;
/// speed 1 gives a slot life of about .53 s. The recorded pose is turned so the actor proxy lands
/// at the slot origin and facing. The component stops when no slot is showing and the newest
/// reflection began over a second ago.
/// </summary>
void UpdateReflections(){if((_actor.transform.position-_reflectionOwnerAnchor).sqrMagnitude>9){enabled=false;return;}float clip=.3f/_reflectionSpeed,life=clip/ReflectionPlayback+ReflectionFade;if(Time.time-_reflectionClipStart<=clip)RecordPose();if(!enabled||_written==0)return;bool any=false;int parts=_from.Count;for(int slot=0;slot<MaximumCopies;slot++){float slotAge=Time.time-_reflectionStarts[slot];if(slotAge<0||slotAge>=life){_roots[slot].SetActive(false);_slashes.Release(slot);continue;}any=true;int firstRecorded=(_head-_written+Frames)%Frames,frame=firstRecorded;float target=_reflectionClipStart+Mathf.Min(slotAge*ReflectionPlayback,clip);for(int offset=0;offset<_written;offset++){int index=(_head-1-offset+Frames)%Frames;if(_times[index]<=target){frame=index;break;}}int baseFrame=frame*parts;Vector3 actorOrigin=_positions[baseFrame+_actorBone];Quaternion turn=_reflectionFacing[slot]*Quaternion.Inverse(_rotations[baseFrame+_actorBone]);for(int part=0;part<parts;part++)_targets[slot][part].SetPositionAndRotation(_reflectionOrigins[slot]+turn*(_positions[baseFrame+part]-actorOrigin),turn*_rotations[baseFrame+part]);Color color=_color;color.a*=Mathf.Clamp01((life-slotAge)/ReflectionFade);GhostSilhouette.SetTint(_materials[slot],color);_roots[slot].SetActive(true);}if(!any&&Time.time-_reflectionStarts[(_nextReflection-1+MaximumCopies)%MaximumCopies]>1)enabled=false;}
void ReleaseReflection(int slot){if(_roots[slot]!=null)_roots[slot].SetActive(false);_slashes.Release(slot);}
/// <summary>
/// Materials without _Strength are left unchanged.
/// </summary>
void ApplyReflectionAppearance(bool reflection){for(int index=0;index<_materials.Length;index++){Material material=_materials[index];if(material==null||!material.HasProperty("_Strength"))continue;material.SetFloat("_Strength",reflection?.006f:.015f);material.SetFloat("_Ripple",reflection?.0015f:.004f);material.SetFloat("_Edge",reflection?.95f:.45f);material.SetFloat("_EdgePower",reflection?3.5f:3f);material.SetFloat("_InnerGlow",reflection?.13f:.06f);material.SetFloat("_Boost",reflection?2:2.5f);}}
}}
