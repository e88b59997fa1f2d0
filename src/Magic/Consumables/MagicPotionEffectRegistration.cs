/*
 * Builds five 60-second status effects, gives each a localized name and tooltip token plus an
 * optional icon, and adds them to Jotunn's ItemManager. Register is the entry point and calls
 * RegisterEffect once per effect, and a static flag stops a second registration.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Localization;
using UnityEngine;

namespace PRIRONOR.Magic.Consumables
{
    // Registro de los efectos que van dentro del frasco (StatusEffect).
    internal static class MagicPotionEffectRegistration
    {
        /// <summary>
        /// Set only after all five effects are added, so repeated calls do not add duplicates.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            // When the manager does not exist yet, the method returns without setting the flag, so
            // a later call can still register.
            if (_registered || ItemManager.Instance == null)
            {
                return;
            }

            RegisterEffect<SE_Celeridad>(
                "MT_Celeridad",
                "magia_se_haste",
                "magia_se_haste_tt",
                60f,
                "viento");
            // The four oils share one tooltip key and differ only in name key and icon.
            RegisterEffect<SE_AceiteFuego>(
                "MT_AceiteFuego",
                "magia_potion_oil_fire",
                "magia_se_oil_tt",
                60f,
                "fuego");
            RegisterEffect<SE_AceiteHielo>(
                "MT_AceiteHielo",
                "magia_potion_oil_frost",
                "magia_se_oil_tt",
                60f,
                "agua");
            RegisterEffect<SE_AceiteVeneno>(
                "MT_AceiteVeneno",
                "magia_potion_oil_poison",
                "magia_se_oil_tt",
                60f,
                "desintoxicacion");
            RegisterEffect<SE_AceiteEspiritu>(
                "MT_AceiteEspiritu",
                "magia_potion_oil_spirit",
                "magia_se_oil_tt",
                60f,
                "sanacion");

            _registered = true;
        }

        private static void RegisterEffect<T>(
            string name,
            string nameKey,
            string tooltipKey,
            float ttl,
            string iconId)
            where T : StatusEffect
        {
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_name = Tr.Token(nameKey);
            effect.m_tooltip = Tr.Token(tooltipKey);
            effect.m_ttl = ttl;

            Texture2D texture = IconService.GetIcon(iconId);
            // With no texture, the effect is still registered, just without an icon.
            if (texture != null)
            {
                // The sprite covers the whole texture, with a centered pivot and 100 pixels per
                // unit.
                effect.m_icon = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
            }

            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }
    }
}
