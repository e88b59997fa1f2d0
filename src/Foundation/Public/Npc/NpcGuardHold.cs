namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>Shield up and feet planted until a deadline.</summary>
public sealed class NpcGuardHold
{
    public float Until { get; private set; }
    /// <summary>
    /// Zero means no guard; any positive deadline means one was begun and not yet lowered.
    /// </summary>
    public bool Active => Until > 0f;
    public bool Holding(float now) => Active && now < Until;

    public void Begin(Character body, BaseAI ai, float until)
    {
        Until = until;
        Raise(body, ai);
    }

    /// <summary>
    /// Raises the guard again every tick; a stagger or the deadline lowers it.
    /// </summary>
    public bool Sustain(Character body, BaseAI ai, float now)
    {
        if (!Active)
        {
            return false;
        }

        // A stagger breaks the guard even before the deadline.
        if (body != null && now < Until && !body.IsStaggering())
        {
            Raise(body, ai);
            return true;
        }

        Lower(body);
        return false;
    }

    public void Lower(Character body)
    {
        Until = 0f;
        // Only a humanoid has the blocking flag to clear.
        if (body is Humanoid)
        {
            ValheimAi.Blocking(body) = false;
        }
    }

    private static void Raise(Character body, BaseAI ai)
    {
        if (body != null)
        {
            ValheimAi.Blocking(body) = true;
        }

        // Planted feet: the ai's movement is stopped each time the guard is raised.
        ai?.StopMoving();
    }
}
