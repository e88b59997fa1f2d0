using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// Per-npc state shared by the motors: the host ai, its body, and where it is anchored or whom it
/// follows.
/// </summary>
public sealed class NpcContext
{
    private readonly ZNetView _networkView;

    public MonsterAI Ai { get; }
    public Character Character { get; }
    public int AiInstanceId { get; }

    // Only the owner drives a networked monster; everyone else receives its movement.
    public bool HasAuthority => _networkView == null || _networkView.IsOwner();
    /// <summary>
    /// Falls back to the ai's transform, then to the origin, so callers always get a position.
    /// </summary>
    public Vector3 CurrentPosition => Character != null ? Character.transform.position : Ai != null ? Ai.transform.position : Vector3.zero;

    public Character Leader { get; set; }
    public Vector3 AnchorPosition { get; set; }
    public float AnchorRadius { get; set; }
    public bool IsAnchored { get; set; }
    public bool IsFollowing { get; set; }
    public Transform FollowTarget { get; set; }

    public NpcContext(MonsterAI ai, Character character)
    {
        Ai = ai;
        Character = character;
        // Zero stands for "no ai"; the id otherwise matches the key used by the arbitrator
        // registry.
        AiInstanceId = ai != null ? ai.GetInstanceID() : 0;
        _networkView = ai != null ? ai.GetComponent<ZNetView>() : null;

        AnchorPosition = Vector3.zero;
        // Default anchor radius is 15 m; anchoring stays off until set.
        AnchorRadius = 15f;
        IsAnchored = false;
        IsFollowing = false;
    }
}

/// <summary>
/// The state the host publishes about a conversation, for display over the speaker's head.
/// </summary>
public sealed class NpcConversationPresentation : MonoBehaviour
{
    public string Caption;

    /// <summary>Portrait badge.</summary>
    public Sprite Badge;

    /// <summary>
    /// A HUD icon id (see <c>StyleIcon</c>) for the portrait badge.
    /// </summary>
    public string PortraitBadgeIconId;

    // 0..1 complete; ignored while ShowProgress is false.
    public float Progress;

    public bool ShowProgress;
}
