using UnityEngine;

namespace PRIRONOR.Monsters.Presentation;

/// <summary>
/// Makes sure a mini-boss body has the monster body shader when it is enabled.
/// </summary>
public sealed class MiniBossPowerView : MonoBehaviour
{
    private void OnEnable()
    {
        // Checked each time the component is enabled. A body without a Character is left alone.
        Character? body = GetComponent<Character>();
        if (body != null)
        {
            MonsterBodyShaderView.Ensure(body);
        }
    }
}
