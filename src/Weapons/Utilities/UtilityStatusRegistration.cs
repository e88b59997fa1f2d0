/*
 * Registers the mod's status effects with Jotunn at startup, after first letting the posture and
 * tactical-art catalogues register their own. Register creates each effect as a ScriptableObject
 * and sets its object name. It derives localization tokens from the key, sets the default duration
 * and an icon, then hands the effect to ItemManager. SetIcon is reachable from outside and does
 * nothing on headless instances or when the icon service has no texture.
 */
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Weapons.Clubs;
using PRIRONOR.Weapons.Knives;
using PRIRONOR.Weapons.Techniques;
using PRIRONOR.Weapons.Techniques.Runtime;
using PRIRONOR.Weapons.Tactical;
using UnityEngine;

namespace PRIRONOR.Weapons.Utilities
{
    internal static class UtilityStatusRegistration
    {
        internal static void Register()
        {
            MartialPostureEffect.RegisterAll();
            TacticalArtCatalog.Register();
            // Key "club_reinforce" produces the tokens $mtsword_club_reinforce and
            // $mtsword_club_reinforce_description.
            Register<ClubReinforceEffect>("PRIRONOR.Weapons.Stoneward", "club_reinforce",
                4f, "club_reinforce");
            Register<KnifeVeilEffect>("PRIRONOR.Weapons.KnifeVeil", "knife_veil", 20f, "knife_veil");
            Register<FlowDurationEffect>("PRIRONOR.Weapons.FlowDuration", "espada_tech_flow", 30f,
                "tecnica_flow");
            Register<SupersonicStanceEffect>("PRIRONOR.Sword.SupersonicStance",
                "espada_tech_supersonic", 12f, null);
            // With a null icon the key is used as the icon id, here util_breath.
            Register<BreathEffect>("PRIRONOR.Sword.CombatBreath", "util_breath", 20f, null);
            Register<BerserkerEffect>("PRIRONOR.Sword.Berserker", "util_berserk", 30f, null);
            Register<LastBreathEffect>("PRIRONOR.Sword.LastBreath", "util_last_breath", 30f, null);
            Register<Techniques.AirSlash.RendingEffect>("PRIRONOR.Sword.Rending", "rending", 7f, null);
            Register<Techniques.AirSlash.WindStanceEffect>("PRIRONOR.Sword.WindStance", "wind_stance", 30f, null);
            Register<ClubStandEffect>("MT_Sword_ClubStand_v2", "weapon_club_stand", 5f,
                null);
            Register<Bow.BowBindEffect>("MT_Sword_BowBind_v2", "bow_bind_effect", 4f, null);
            Register<Bow.WindrunEffect>("MT_Sword_Windrun_v2", "bow_windrun", 10f, "arco_retreat");
            Register<Bow.BowFocusEffect>("MT_Sword_BowFocus_v2", "bow_focus_effect", 20f,
                "arco_focus");
            Register<WeaponArts.SpearGuardEffect>("MT_ArmaGuardiaPuas", "spear_guard_effect",
                3f, "arma_spear_guard");
            Register<MasteryArts.MasteryFuryEffect>("PRIRONOR.Weapons.BlackForestFury",
                "axe_fury_effect", 8f, "axe_fury");
            Register<KnifeDanceEffect>("MT_Weapons_KnifeDance_v1",
                "knife_dance_effect", 20f, "arma_knife_dance");
            Register<WeaponArts.KnifeCounterEffect>("MT_ArmaContracorte",
                "knife_parry_effect", 1.2f, "arma_knife_parry");
        }

        internal static void SetIcon(StatusEffect effect, string id)
        {
            if (GUIManager.IsHeadless())
                return;
            var texture = IconService.GetIcon(id);
            if (texture != null)
                effect.m_icon = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
        }

        private static void Register<T>(string name, string key, float duration,
            string icon = null) where T : StatusEffect
        {
            var effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;
            effect.m_name = "$mtsword_" + key;
            effect.m_tooltip = "$mtsword_" + key + "_description";
            // m_ttl is the duration in seconds the effect lasts once applied.
            effect.m_ttl = duration;
            SetIcon(effect, icon ?? key);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        }
    }
}
