/*
 * Bends a player's spine and arms during a spear leap and mirrors that pose on other peers.
 * SpearDragonPoseRegistration adds a SpearDragonPoseNetwork to each Player as it wakes, and on
 * clients with a GUI that component attaches a SpearDragonPose. The owner's Send reaches each
 * peer's Receive, which drops stale messages and calls Begin or End. Begin lets LateUpdate layer
 * the offset onto the animated bones until the leap ends.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
  [DefaultExecutionOrder(120)]
  internal sealed class SpearDragonPose : MonoBehaviour
  {
    /// <summary>
    /// The three tables are parallel: entry n of each angle table is the Euler offset, in degrees,
    /// for bone Names[n].
    /// </summary>
    private static readonly string[] Names = { "Spine2", "RightArm", "LeftArm" };
    private static readonly Vector3[] RiseAngles =
    {
      new Vector3(-10f, 0f, 0f),
      new Vector3(-35f, 0f, -20f),
      new Vector3(-25f, 0f, 15f)
    };
    private static readonly Vector3[] DiveAngles =
    {
      new Vector3(24f, 0f, 0f),
      new Vector3(55f, 0f, -15f),
      new Vector3(35f, 0f, 20f)
    };
    private readonly Transform[] _bones = new Transform[Names.Length];
    private readonly Quaternion[] _native = new Quaternion[Names.Length];
    private readonly Quaternion[] _applied = new Quaternion[Names.Length];
    private Player _actor;
    private Rigidbody _body;
    private float _started;
    private bool _cached;
    private bool _hasPose;

    private void Awake()
    {
      _actor = GetComponent<Player>();
      _body = GetComponent<Rigidbody>();
      enabled = false;
    }

    /// <summary>
    /// _cached is set only once a body model exists, so earlier calls are retried later; names
    /// absent from the skeleton leave null slots that later loops skip.
    /// </summary>
    internal void Prepare()
    {
      if (_cached || _actor == null)
      {
        return;
      }
      SkinnedMeshRenderer model = _actor.GetVisEquipment()?.m_bodyModel;
      if (model == null)
      {
        return;
      }
      Transform[] bones = model.bones;
      for (int i = 0; i < bones.Length; i++)
      {
        for (int n = 0; n < Names.Length; n++)
        {
          if (bones[i] != null && bones[i].name == Names[n])
          {
            _bones[n] = bones[i];
          }
        }
      }
      _cached = true;
    }

    internal void Begin()
    {
      Prepare();
      Restore();
      _started = Time.time;
      // Enabled only if the bone lookup ran; the Restore above first clears any pose left from an
      // earlier leap.
      enabled = _cached;
    }

    internal void End()
    {
      Restore();
      enabled = false;
    }

    private void LateUpdate()
    {
      float elapsed = Time.time - _started;
      if (_actor == null || _actor.IsDead() || _actor.IsTeleporting() || _actor.IsStaggering() ||
          _actor.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Spears || elapsed >= 1.6f)
      {
        End();
        return;
      }
      // Undoing last frame's offset before reading _native keeps the offset from stacking on a
      // bone the animator did not rewrite.
      Restore();
      if (!SwordPresentationConfig.SlashEffects)
      {
        return;
      }
      float pose = PRIRONOR.Weapons.Spears.SpearLeapRules.PoseWeight(elapsed);
      float dive = PRIRONOR.Weapons.Spears.SpearLeapRules.Dive(_body != null ? _body.linearVelocity.y : 0f);
      for (int i = 0; i < _bones.Length; i++)
      {
        Transform bone = _bones[i];
        if (bone == null)
        {
          continue;
        }
        _native[i] = bone.localRotation;
        // Blends the rise angles toward the dive angles by dive, then scales by pose; with dive
        // 0.5 and pose 1 the right arm gets (10, 0, -17.5) degrees on top of its animated
        // rotation.
        _applied[i] = _native[i] * Quaternion.Euler(Vector3.Lerp(RiseAngles[i], DiveAngles[i], dive) * pose);
        bone.localRotation = _applied[i];
      }
      _hasPose = true;
    }

    private void Restore()
    {
      if (!_hasPose)
      {
        return;
      }
      for (int i = 0; i < _bones.Length; i++)
      {
        // Resets only a bone that still holds the rotation written here, within 0.01 degrees; a
        // newer rotation from the animator is kept.
        if (_bones[i] != null && Quaternion.Angle(_bones[i].localRotation, _applied[i]) < 0.01f)
        {
          _bones[i].localRotation = _native[i];
        }
      }
      _hasPose = false;
    }

    private void OnDisable() => Restore();

    private void OnDestroy() => Restore();
  }

  internal sealed class SpearDragonPoseNetwork : MonoBehaviour
  {
    private ZNetView _view;
    private Player _player;
    private SpearDragonPose _pose;
    private int _next;
    private int _seen;
    private long _owner;
    private bool _registered;
    private const string Rpc = "MT_Weapons_DragonPose_v1";

    private void Awake()
    {
      _view = GetComponent<ZNetView>();
      _player = GetComponent<Player>();
      Register();
    }

    /// <summary>
    /// Registering again covers a ZNetView that was not yet valid in Awake; headless instances get
    /// no pose component here.
    /// </summary>
    private void Start()
    {
      Register();
      if (Jotunn.Managers.GUIManager.IsHeadless())
      {
        return;
      }
      _pose = GetComponent<SpearDragonPose>();
      if (_pose == null)
      {
        _pose = gameObject.AddComponent<SpearDragonPose>();
      }
      _pose.Prepare();
    }

    private void Register()
    {
      if (_registered || _view == null || !_view.IsValid())
      {
        return;
      }
      _view.Register<int, bool>(Rpc, Receive);
      _registered = true;
    }

    internal static void Send(Player actor, bool active)
    {
      SpearDragonPoseNetwork network = actor != null ? actor.GetComponent<SpearDragonPoseNetwork>() : null;
      if (network == null || !network._registered || !network._view.IsValid() || !network._view.IsOwner())
      {
        return;
      }
      // Revisions run from 1 to int.MaxValue - 1 and then wrap back to 1.
      if (++network._next == int.MaxValue)
      {
        network._next = 1;
      }
      network._view.InvokeRPC(ZNetView.Everybody, Rpc, network._next, active);
    }

    private void Receive(long sender, int revision, bool active)
    {
      // Only the object's current owner is accepted, and a revision of 0 or below is rejected.
      if (!isActiveAndEnabled || _view == null || !_view.IsValid() || sender != _view.GetZDO().GetOwner() || revision <= 0)
      {
        return;
      }
      if (_owner != sender)
      {
        _owner = sender;
        _seen = 0;
      }
      // Older or repeated revisions are dropped except across the wrap: with _seen = int.MaxValue
      // - 1, revision 1 passes because _seen exceeds int.MaxValue - 10 and 1 is below 10.
      if (revision <= _seen && (_seen <= int.MaxValue - 10 || revision >= 10))
      {
        return;
      }
      // _seen advances even on headless peers, which then stop before touching any pose.
      _seen = revision;
      if (Jotunn.Managers.GUIManager.IsHeadless())
      {
        return;
      }
      if (_pose == null)
      {
        _pose = gameObject.AddComponent<SpearDragonPose>();
      }
      if (active && _player != null && !_player.IsDead())
      {
        _pose.Begin();
      }
      else
      {
        _pose.End();
      }
    }

    private void OnDisable()
    {
      if (_pose != null)
      {
        _pose.End();
      }
    }

    private void OnDestroy()
    {
      OnDisable();
      if (_registered && _view != null)
      {
        _view.Unregister(Rpc);
      }
    }
  }

  [HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
  internal static class SpearDragonPoseRegistration
  {
    /// <summary>
    /// Runs after Player.Awake and adds the network component only if one is not already there.
    /// </summary>
    private static void Postfix(Player __instance)
    {
      if (__instance.GetComponent<SpearDragonPoseNetwork>() == null)
      {
        __instance.gameObject.AddComponent<SpearDragonPoseNetwork>();
      }
    }
  }
}
