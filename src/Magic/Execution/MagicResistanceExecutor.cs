/*
 * Registers the magic resistance status effect once with Jotunn and applies it to players with a
 * chosen duration. TryApply rejects dead or null players, non-finite or non-positive durations,
 * and the case where ObjectDB has no entry for the hash. It adds the effect by hash and then
 * overwrites the ttl of the returned instance.
 */
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;

namespace PRIRONOR.Magic.Execution
{
    internal static class MagicResistanceExecutor
    {
        private static bool _registered;
        internal static void Register()
        {
            if (_registered || ItemManager.Instance == null) return;
            var effect = UnityEngine.ScriptableObject.CreateInstance<MagicResistanceStatusEffect>();
            effect.name = MagicResistanceStatusEffect.EffectName;
            effect.m_name = PRIRONOR.Magic.Localization.Tr.Token("status_resistance_name");
            effect.m_tooltip = PRIRONOR.Magic.Localization.Tr.Token("status_resistance_description");
            // 120 seconds is the registered default. TryApply replaces it on each applied
            // instance.
            effect.m_ttl = 120f;

            var texture = IconService.GetIcon("hechizo_resistencia");
            if (texture != null)
                effect.m_icon = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, texture.width, texture.height), new UnityEngine.Vector2(0.5f, 0.5f), 100f);

            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect));
            _registered = true;
        }
        internal static bool TryApply(Player player, float duration)
        {
            if (player == null || player.IsDead() || duration <= 0f || float.IsNaN(duration) || float.IsInfinity(duration) ||
                ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(MagicResistanceStatusEffect.Hash) == null)
                return false;
            SEMan manager = player.GetSEMan();
            if (manager == null ||
                !(manager.AddStatusEffect(MagicResistanceStatusEffect.Hash, true, 0, 0f) is MagicResistanceStatusEffect applied))
                return false;
            applied.m_ttl = duration;
            return true;
        }
    }
}
