/*
 * Ensures the monster body shader on this object's Character whenever enabled; objects without one
 * are skipped.
 */
using UnityEngine;

namespace PRIRONOR.Monsters.Presentation;

internal sealed class AncestralGuardView : MonoBehaviour
{
    private void OnEnable()
    {
        Character? body = GetComponent<Character>();
        if (body != null)
        {
            MonsterBodyShaderView.Ensure(body);
        }
    }
}
