/*
 * Shows four small rocks circling a captured character, then flinging outward and dropping. Before
 * releaseAt the ring follows the target, spinning at radius 1 and 0.7 m up. After release the
 * centre and angle freeze, the radius grows 5 m/s and the height falls quadratically. The object
 * removes itself one second after release.
 */
using Jotunn.Managers;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs;

internal sealed class ClubLiftRocks : MonoBehaviour
{
    private readonly Transform[] _rocks = new Transform[4];
    private Transform _target;
    private Vector3 _center;
    private float _age, _releaseAt;

    internal static void Spawn(Character target, float releaseAt)
    {
        if (GUIManager.IsHeadless() || !SwordPresentationConfig.SlashEffects) return;
        var host = new GameObject("MT_GravityCapturedRocks");
        var effect = host.AddComponent<ClubLiftRocks>();
        // The target must not be null, because its transform is read here.
        effect._target = target.transform;
        effect._center = target.transform.position;
        effect._releaseAt = releaseAt;
        for (var i = 0; i < effect._rocks.Length; i++)
        {
            var fragment = new GameObject("MT_GravityRock");
            fragment.transform.SetParent(host.transform, false);
            fragment.transform.localScale = Vector3.one * 0.4f;
            fragment.AddComponent<MeshFilter>().sharedMesh = ClubRockPool.GetRockMesh(i);
            fragment.AddComponent<MeshRenderer>().sharedMaterial = ClubRockPool.SharedStoneMaterial();
            effect._rocks[i] = fragment.transform;
        }
        ClubGravitySphereFx.Pulse(effect._center, 2f);
    }

    private void Update()
    {
        _age += Time.deltaTime;
        if (_age >= _releaseAt + 1f) { Destroy(gameObject); return; }
        if (_target != null && _age < _releaseAt) _center = _target.position;
        // For example, 0.5 s after release each rock sits at radius 3.5 and 0.7 - 1 = -0.3 m
        // relative to the frozen centre.
        var release = Mathf.Max(0f, _age - _releaseAt);
        for (var i = 0; i < _rocks.Length; i++)
        {
            var angle = i * Mathf.PI * 0.5f + Mathf.Min(_age, _releaseAt) * 2.8f;
            var radius = 1f + release * 5f;
            var offset = new Vector3(Mathf.Cos(angle) * radius, 0.7f - release * release * 4f, Mathf.Sin(angle) * radius);
            _rocks[i].position = _center + offset;
            _rocks[i].Rotate(40f * Time.deltaTime, 90f * Time.deltaTime, 30f * Time.deltaTime);
        }
    }
}
